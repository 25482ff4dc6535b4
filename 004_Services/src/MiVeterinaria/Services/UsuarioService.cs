/*
 * Manages user accounts over IUsuarioRepository. Crear and Actualizar run the same required-field
 * check and trim both names before saving; Crear also rejects a taken user name, hashes the
 * password with its own salt and stores the PIN as a self-contained hash, or null when none is
 * given. Password and PIN can later be replaced on their own, and the role, permission and
 * override methods pass straight through to the repository.
 */
using System;
using System.Collections.Generic;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Services.Security;
namespace MiVeterinaria.Services
{
    public class UsuarioService
    {
        private readonly IUsuarioRepository _usuarios;
        public UsuarioService(IUsuarioRepository usuarios) { _usuarios = usuarios; }
        public List<Usuario> Listar(bool incluirInactivos = true) { return _usuarios.Listar(incluirInactivos); }
        public List<Rol> ListarRoles() { return _usuarios.ListarRoles(); }
        public Usuario ObtenerPorId(int id) { return _usuarios.ObtenerPorId(id); }
        /// <summary>Crea un usuario con la contraseña hasheada. Devuelve su Id.</summary>
        public int Crear(Usuario usuario, string password, string pin)
        {
            // Validar runs first so the Trim calls below never meet a null name.
            Validar(usuario);
            AuthService.ValidarPasswordNueva(password);
            // The duplicate lookup uses the trimmed name, so "ana " and "ana" clash.
            if (_usuarios.ObtenerPorNombreUsuario(usuario.NombreUsuario.Trim()) != null)
                throw new ArgumentException("Ya existe un usuario con ese nombre de usuario.");
            string hash, salt;
            // The password gets a separate hash and salt, while the PIN below uses one
            // self-contained string.
            PasswordHasher.CrearHash(password, out hash, out salt);
            usuario.NombreUsuario = usuario.NombreUsuario.Trim();
            usuario.Nombre = usuario.Nombre.Trim();
            usuario.PasswordHash = hash;
            usuario.Salt = salt;
            // enUso is false, so the PIN is not checked against PINs of other users.
            AuthService.ValidarPinNuevo(pin, enUso: false);
            // A null or empty PIN leaves PinHash null, meaning the user has no PIN.
            usuario.PinHash = string.IsNullOrEmpty(pin) ? null : PasswordHasher.CrearHashAutocontenido(pin);
            usuario.Activo = true;
            // New users are always saved active, whatever the caller set, with a local-time
            // creation date.
            usuario.FechaCreacion = DateTime.Now;
            return _usuarios.Crear(usuario);
        }
        public void Actualizar(Usuario usuario)
        {
            // The required-field check and trimming match Crear; no password or PIN is passed
            // here.
            Validar(usuario);
            usuario.NombreUsuario = usuario.NombreUsuario.Trim();
            usuario.Nombre = usuario.Nombre.Trim();
            _usuarios.Actualizar(usuario);
        }
        /// <summary>Cambia la contraseña sin pedir la anterior (lo hace un dueño).</summary>
        public void CambiarPassword(int usuarioId, string nuevaPassword)
        {
            // The same password rules as Crear apply, and a fresh hash and salt replace the old
            // ones.
            AuthService.ValidarPasswordNueva(nuevaPassword);
            string hash, salt;
            PasswordHasher.CrearHash(nuevaPassword, out hash, out salt);
            _usuarios.CambiarPassword(usuarioId, hash, salt);
        }
        /// <summary>Establece (o quita, con pin vacío) el PIN de un usuario.</summary>
        public void EstablecerPin(int usuarioId, string pin)
        {
            AuthService.ValidarPinNuevo(pin, enUso: false);
            // An empty PIN is stored as null, which removes it.
            _usuarios.CambiarPin(usuarioId, string.IsNullOrEmpty(pin) ? null : PasswordHasher.CrearHashAutocontenido(pin));
        }
        public void CambiarActivo(int usuarioId, bool activo) { _usuarios.CambiarActivo(usuarioId, activo); }
        public List<Permiso> ListarPermisos() { return _usuarios.ListarPermisos(); }
        public HashSet<string> PermisosDeRol(int rolId) { return _usuarios.ObtenerPermisosDeRol(rolId); }
        public Dictionary<int, bool> ObtenerOverrides(int usuarioId) { return _usuarios.ObtenerOverrides(usuarioId); }
        public HashSet<string> PermisosEfectivos(int usuarioId) { return _usuarios.ObtenerPermisos(usuarioId); }
        /// <summary>
        /// The nullable value is passed unchanged to the repository.
        /// </summary>
        public void EstablecerOverride(int usuarioId, int permisoId, bool? permitido) { _usuarios.EstablecerOverride(usuarioId, permisoId, permitido); }
        private static void Validar(Usuario u)
        {
            // A user needs a non-blank name, a non-blank user name and a positive role id.
            if (u == null) throw new ArgumentNullException("u");
            if (string.IsNullOrWhiteSpace(u.Nombre)) throw new ArgumentException("El nombre es obligatorio.");
            if (string.IsNullOrWhiteSpace(u.NombreUsuario)) throw new ArgumentException("El nombre de usuario es obligatorio.");
            if (u.RolId <= 0) throw new ArgumentException("Debe seleccionar un rol.");
        }
    }
}
