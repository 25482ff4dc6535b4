using MiVeterinaria.Data.Repositories;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// Access recovery for a forgotten password. The sign-in screen that uses it comes with the
    /// start; until then only AppServices builds it.
    /// </summary>
    public class PasswordRecoveryService
    {
        public PasswordRecoveryService(UsuarioRepository usuarios, AuthService auth, ConfiguracionService config) { }
    }
}
