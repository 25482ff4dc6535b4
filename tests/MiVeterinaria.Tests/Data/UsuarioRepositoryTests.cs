/*
 * Checks that a user's effective permissions are the role's permissions with the per-user
 * overrides applied: a granted override adds a permission the role lacks and a denied override
 * removes one the role has.
 */
using System.Linq;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using Xunit;

namespace MiVeterinaria.Tests.Data
{
    public class UsuarioRepositoryTests
    {
        [Fact]
        public void LosPermisosEfectivosSonLosDelRolMasLasExcepcionesDelUsuario()
        {
            using (var db = new BaseDePrueba())
            {
                var repo = new UsuarioRepository(db.Factory);
                int id = repo.Crear(new Usuario { Nombre = "Caja", NombreUsuario = "caja1", PasswordHash = "h", Salt = "s", RolId = 3, Activo = true });
                var rol = repo.ObtenerPermisosDeRol(3);
                var permisos = repo.ListarPermisos();
                // First throws unless role 3 both lacks at least one permission and has at least
                // one, so the catalogue and role seed must keep both kinds.
                var concedido = permisos.First(p => !rol.Contains(p.Clave));
                var negado = permisos.First(p => rol.Contains(p.Clave));
                Assert.DoesNotContain(concedido.Clave, repo.ObtenerPermisos(id));
                Assert.Contains(negado.Clave, repo.ObtenerPermisos(id));

                repo.EstablecerOverride(id, concedido.Id, true);
                repo.EstablecerOverride(id, negado.Id, false);

                var efectivos = repo.ObtenerPermisos(id);
                Assert.Contains(concedido.Clave, efectivos);
                Assert.DoesNotContain(negado.Clave, efectivos);
                // One added and one removed leave the count unchanged; a role with 10 permissions
                // gives 10 - 1 + 1 = 10 effective permissions.
                Assert.Equal(rol.Count, efectivos.Count);
            }
        }
    }
}
