using System;
using System.Globalization;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Services.Security;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// Sets a forgotten password once the owner's recovery code was confirmed
    /// (EmailAccessService.VerifyRecovery). The request is kept in seguridad.recuperacion.*: it
    /// names the user, lasts 30 minutes and is consumed by the first new password.
    /// </summary>
    public class PasswordRecoveryService
    {
        private const string Solicitud = "seguridad.recuperacion.solicitud", Consumida = "seguridad.recuperacion.consumida";
        private readonly UsuarioRepository _usuarios;
        private readonly AuthService _auth;
        private readonly ConfiguracionService _config;

        public PasswordRecoveryService(UsuarioRepository usuarios, AuthService auth, ConfiguracionService config)
        {
            _usuarios = usuarios;
            _auth = auth;
            _config = config;
        }

        /// <summary>Called after the code was confirmed for this user.</summary>
        public void Autorizar(string usuario)
        {
            var u = _usuarios.ObtenerPorNombreUsuario((usuario ?? "").Trim());
            if (u == null || !u.Activo) throw new ArgumentException("Ese usuario no existe o está desactivado.");
            _config.Guardar(Solicitud, u.Id.ToString(CultureInfo.InvariantCulture) + "|" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            _config.Guardar(Consumida, "0");
        }

        /// <summary>Sets the new password, clears the lock, consumes the request and signs the user in.</summary>
        public Usuario Restablecer(string usuario, string nuevaPassword)
        {
            AuthService.ValidarPasswordNueva(nuevaPassword);
            var u = _usuarios.ObtenerPorNombreUsuario((usuario ?? "").Trim());
            var partes = _config.Get(Solicitud, "").Split('|');
            DateTime cuando;
            if (u == null || _config.GetBool(Consumida, true) || partes.Length != 2 || partes[0] != u.Id.ToString(CultureInfo.InvariantCulture)
                || !DateTime.TryParse(partes[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out cuando) || DateTime.UtcNow - cuando.ToUniversalTime() > TimeSpan.FromMinutes(30))
                throw new InvalidOperationException("Pide un nuevo código de recuperación.");
            string hash, salt;
            PasswordHasher.CrearHash(nuevaPassword, out hash, out salt);
            _usuarios.CambiarPassword(u.Id, hash, salt);
            _usuarios.ReiniciarIntentos(u.Id);
            _config.Guardar(Consumida, "1");
            return _auth.Login(u.NombreUsuario, nuevaPassword);
        }
    }
}
