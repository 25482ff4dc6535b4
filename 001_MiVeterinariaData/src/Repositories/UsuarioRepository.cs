using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    /// <summary>
    /// Users, roles and permissions. A user's effective permissions are the role's, changed by the
    /// per-user overrides in usuario_permisos (permitido 1 grants, 0 denies, no row inherits).
    /// </summary>
    public class UsuarioRepository : RepositoryBase, IUsuarioRepository
    {
        public UsuarioRepository(IDbConnectionFactory factory) : base(factory)
        { }

        // The column "usuario" cannot map to a property named like the class, hence the alias.
        // LEFT JOIN so a user whose role row is missing is still found (with a null RolNombre).
        private const string SelectUsuario = @"
            SELECT u.id, u.nombre, u.usuario AS NombreUsuario, u.password_hash, u.salt, u.pin_hash,
                   u.rol_id, r.nombre AS RolNombre, u.activo, u.fecha_creacion,
                   u.intentos_fallidos, u.bloqueado_hasta
            FROM usuarios u LEFT JOIN roles r ON r.id = u.rol_id ";

        public List<Usuario> Listar(bool incluirInactivos)
        {
            // Only one of two fixed strings is appended; no caller input goes into the SQL text.
            string where = incluirInactivos ? "" : "WHERE u.activo = 1 ";
            using var cn = Open();
            return cn.Query<Usuario>(SelectUsuario + where + "ORDER BY u.nombre").AsList();
        }

        public List<Rol> ListarRoles()
        {
            using var cn = Open();
            return cn.Query<Rol>("SELECT id, nombre FROM roles ORDER BY id").AsList();
        }

        public Usuario ObtenerPorId(int id)
        {
            using var cn = Open();
            return cn.QueryFirstOrDefault<Usuario>(SelectUsuario + "WHERE u.id = @id", new { id });
        }

        /// <summary>
        /// The name is trimmed and compared case-insensitively (NOCASE folds ASCII letters only).
        /// A blank or null name returns null without querying.
        /// </summary>
        public Usuario ObtenerPorNombreUsuario(string nombreUsuario)
        {
            if (string.IsNullOrWhiteSpace(nombreUsuario)) return null;
            using var cn = Open();
            return cn.QueryFirstOrDefault<Usuario>(
                SelectUsuario + "WHERE u.usuario = @nombreUsuario COLLATE NOCASE",
                new { nombreUsuario = nombreUsuario.Trim() });
        }

        public int Crear(Usuario usuario)
        {
            using var cn = Open();
            return cn.ExecuteScalar<int>(
                @"INSERT INTO usuarios (nombre, usuario, password_hash, salt, pin_hash, rol_id, activo, fecha_creacion)
                  VALUES (@Nombre, @NombreUsuario, @PasswordHash, @Salt, @PinHash, @RolId, @Activo, @FechaCreacion);
                  SELECT last_insert_rowid();",
                new
                {
                    usuario.Nombre, usuario.NombreUsuario, usuario.PasswordHash, usuario.Salt,
                    usuario.PinHash, usuario.RolId, Activo = usuario.Activo ? 1 : 0,
                    FechaCreacion = usuario.FechaCreacion == default ? DateTime.Now : usuario.FechaCreacion
                });
        }

        /// <summary>
        /// Password, PIN and the lock columns are left untouched; they have their own methods.
        /// </summary>
        public void Actualizar(Usuario usuario)
        {
            using var cn = Open();
            cn.Execute(
                @"UPDATE usuarios SET nombre = @Nombre, usuario = @NombreUsuario, rol_id = @RolId,
                  activo = @Activo WHERE id = @Id",
                new { usuario.Nombre, usuario.NombreUsuario, usuario.RolId, Activo = usuario.Activo ? 1 : 0, usuario.Id });
        }

        public void CambiarPassword(int usuarioId, string hash, string salt)
        {
            using var cn = Open();
            cn.Execute("UPDATE usuarios SET password_hash = @hash, salt = @salt WHERE id = @usuarioId",
                new { hash, salt, usuarioId });
        }

        /// <summary>
        /// A null pinHash clears the PIN.
        /// </summary>
        public void CambiarPin(int usuarioId, string pinHash)
        {
            using var cn = Open();
            cn.Execute("UPDATE usuarios SET pin_hash = @pinHash WHERE id = @usuarioId",
                new { pinHash, usuarioId });
        }

        public void CambiarActivo(int usuarioId, bool activo)
        {
            using var cn = Open();
            cn.Execute("UPDATE usuarios SET activo = @activo WHERE id = @usuarioId",
                new { activo = activo ? 1 : 0, usuarioId });
        }

        public List<Permiso> ListarPermisos()
        {
            using var cn = Open();
            return cn.Query<Permiso>("SELECT id, clave, descripcion FROM permisos ORDER BY id").AsList();
        }

        public HashSet<string> ObtenerPermisosDeRol(int rolId)
        {
            using var cn = Open();
            return new HashSet<string>(cn.Query<string>(
                @"SELECT p.clave FROM rol_permisos rp JOIN permisos p ON p.id = rp.permiso_id
                  WHERE rp.rol_id = @rolId", new { rolId }));
        }

        /// <summary>
        /// Maps permiso id to permitido. Permissions without a row inherit the role and are absent.
        /// </summary>
        public Dictionary<int, bool> ObtenerOverrides(int usuarioId)
        {
            using var cn = Open();
            return cn.Query<(int PermisoId, bool Permitido)>(
                "SELECT permiso_id, permitido FROM usuario_permisos WHERE usuario_id = @usuarioId",
                new { usuarioId }).ToDictionary(o => o.PermisoId, o => o.Permitido);
        }

        /// <summary>
        /// An override row decides a permission; without one the role does. An unknown or inactive
        /// user gets an empty set, never null.
        /// </summary>
        public HashSet<string> ObtenerPermisos(int usuarioId)
        {
            using var cn = Open();
            return new HashSet<string>(cn.Query<string>(
                @"SELECT p.clave FROM permisos p
                  JOIN usuarios u ON u.id = @usuarioId AND u.activo = 1
                  WHERE COALESCE(
                      (SELECT up.permitido FROM usuario_permisos up
                       WHERE up.usuario_id = u.id AND up.permiso_id = p.id),
                      EXISTS (SELECT 1 FROM rol_permisos rp
                              WHERE rp.rol_id = u.rol_id AND rp.permiso_id = p.id)) = 1",
                new { usuarioId }));
        }

        /// <summary>
        /// A null permitido removes the override, so the user inherits the role again.
        /// </summary>
        public void EstablecerOverride(int usuarioId, int permisoId, bool? permitido)
        {
            using var cn = Open();
            if (permitido == null)
                cn.Execute("DELETE FROM usuario_permisos WHERE usuario_id = @usuarioId AND permiso_id = @permisoId",
                    new { usuarioId, permisoId });
            else
                cn.Execute(
                    @"INSERT OR REPLACE INTO usuario_permisos (usuario_id, permiso_id, permitido)
                      VALUES (@usuarioId, @permisoId, @permitido)",
                    new { usuarioId, permisoId, permitido = permitido.Value ? 1 : 0 });
        }

        /// <summary>
        /// Adds one failed login. A null bloqueadoHasta keeps any lock already set.
        /// </summary>
        public void RegistrarIntentoFallido(int usuarioId, DateTime? bloqueadoHasta)
        {
            using var cn = Open();
            cn.Execute(
                @"UPDATE usuarios SET intentos_fallidos = intentos_fallidos + 1,
                  bloqueado_hasta = COALESCE(@bloqueadoHasta, bloqueado_hasta) WHERE id = @usuarioId",
                new { bloqueadoHasta, usuarioId });
        }

        public void ReiniciarIntentos(int usuarioId)
        {
            using var cn = Open();
            cn.Execute("UPDATE usuarios SET intentos_fallidos = 0, bloqueado_hasta = NULL WHERE id = @usuarioId",
                new { usuarioId });
        }
    }
}
