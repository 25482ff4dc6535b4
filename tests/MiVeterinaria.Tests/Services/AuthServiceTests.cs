/*
 * A user is created through UsuarioService, and AuthService logs in on the same repository. The
 * test then enters wrong passwords up to AuthService.IntentosMaximos, reading the failure counter
 * and the lock date from the repository after each try.
 */
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Services;
using Xunit;

namespace MiVeterinaria.Tests.Services
{
    public class AuthServiceTests
    {
        [Fact]
        public void ElLoginAceptaLaContrasenaYBloqueaTrasCincoFallos()
        {
            using (var db = new BaseDePrueba())
            {
                var repo = new UsuarioRepository(db.Factory);
                int id = new UsuarioService(repo).Crear(new Usuario { Nombre = "Ana", NombreUsuario = "ana", RolId = 3, Activo = true }, "secreta123", "");
                var auth = new AuthService(repo);

                // " ANA " still finds "ana", so the login trims the user name and ignores its
                // case.
                Assert.Equal(id, auth.Login(" ANA ", "secreta123").Id);

                // The loop runs IntentosMaximos - 1 times. After each failure the counter equals i
                // and there is no lock yet. The failure after the loop is the one that sets
                // BloqueadoHasta.
                for (int i = 1; i < AuthService.IntentosMaximos; i++)
                {
                    Assert.Null(auth.Login("ana", "equivocada"));
                    Assert.Equal(i, repo.ObtenerPorId(id).IntentosFallidos);
                    Assert.Null(repo.ObtenerPorId(id).BloqueadoHasta);
                }
                Assert.Null(auth.Login("ana", "equivocada"));
                Assert.NotNull(repo.ObtenerPorId(id).BloqueadoHasta);
                // Bloqueada, ni la contraseña correcta entra.
                Assert.Null(auth.Login("ana", "secreta123"));
            }
        }
    }
}
