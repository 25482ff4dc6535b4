using System;
using System.Collections.Generic;
using System.Linq;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Services.Security;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// Sign-in with user name and password. Five wrong passwords in a row lock the account for
    /// fifteen minutes (usuarios.intentos_fallidos and bloqueado_hasta); a right password clears
    /// the count.
    /// </summary>
    public class AuthService
    {
        public const int IntentosMaximos = 5;
        public static readonly TimeSpan DuracionBloqueo = TimeSpan.FromMinutes(15);
        private readonly UsuarioRepository _usuarios;

        public AuthService(UsuarioRepository usuarios) { _usuarios = usuarios; }

        /// <summary>Returns the user, or null when refused (unknown, inactive, locked or wrong password).</summary>
        public Usuario Login(string nombreUsuario, string password)
        {
            var u = _usuarios.ObtenerPorNombreUsuario(nombreUsuario);
            if (u == null || !u.Activo) return null;
            var ahora = DateTime.Now;
            if (u.BloqueadoHasta.HasValue)
            {
                if (u.BloqueadoHasta.Value > ahora) return null;
                // The lock ran out, so counting starts again.
                _usuarios.ReiniciarIntentos(u.Id);
                u.IntentosFallidos = 0;
                u.BloqueadoHasta = null;
            }
            if (!PasswordHasher.Verificar(password, u.PasswordHash, u.Salt))
            {
                _usuarios.RegistrarIntentoFallido(u.Id, u.IntentosFallidos + 1 >= IntentosMaximos ? ahora.Add(DuracionBloqueo) : (DateTime?)null);
                return null;
            }
            if (u.IntentosFallidos != 0) _usuarios.ReiniciarIntentos(u.Id);
            u.IntentosFallidos = 0;
            return u;
        }

        /// <summary>Until when the account is locked, or null; lets sign-in say why it was refused.</summary>
        public DateTime? BloqueadaHasta(string nombreUsuario)
        {
            var u = _usuarios.ObtenerPorNombreUsuario(nombreUsuario);
            return u?.BloqueadoHasta > DateTime.Now ? u.BloqueadoHasta : null;
        }

        public HashSet<string> ObtenerPermisos(int usuarioId) => _usuarios.ObtenerPermisos(usuarioId);

        public static void ValidarPasswordNueva(string password)
        {
            if (string.IsNullOrEmpty(password) || password.Length < 8)
                throw new ArgumentException("La contraseña debe tener al menos 8 caracteres.");
        }

        /// <summary>An empty PIN passes (it means no PIN); otherwise 4 to 8 digits.</summary>
        public static void ValidarPinNuevo(string pin, bool enUso)
        {
            if (string.IsNullOrEmpty(pin)) return;
            if (pin.Length < 4 || pin.Length > 8 || !pin.All(char.IsDigit))
                throw new ArgumentException("El PIN debe tener de 4 a 8 dígitos.");
            if (enUso) throw new ArgumentException("Ese PIN ya lo usa otro usuario. Elige otro.");
        }
    }
}
