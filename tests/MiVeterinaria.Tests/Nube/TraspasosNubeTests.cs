/*
 * Tests enabling cloud transfers with the owner's one-time permission and then reading the branch
 * directory. The account state saved on the server holds one business with two branches, and only
 * Centro has a device. TransferService gets a connection for that device and a session with
 * transfer-view permission. Enabling and one tick must leave it enabled with a sync time and no
 * error. The directory then lists both branches with their primary and enabled flags.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Kodomo.Access.Transfers;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Services;
using NubeLocal;
using Xunit;

namespace MiVeterinaria.Tests.Nube
{
    public class TraspasosNubeTests
    {
        [Fact]
        public async Task ElDirectorioDeSucursalesSeLeeTrasHabilitarConLaAutorizacionDelDueno()
        {
            using (var nube = new NubeDePrueba())
            using (var db = new BaseDePrueba())
            using (var cliente = new TransferClient(null, nube.Base + "/veterinaria-local-traspasos/api/v1/"))
            {
                // Un negocio con dos sucursales; este equipo es la principal de "Centro" y el dueño
                // ya dio el permiso de un solo uso para traspasos.
                var e = new EstadoCuentas();
                e.Cuentas.Add(new CuentaNube { Id = "c1", Correo = "duena@correo.com" });
                e.Negocios.Add(new NegocioNube { Id = "n1", CuentaId = "c1", Nombre = "Veterinaria Ana" });
                // Generation 2 on branch, device and connection, so the three agree.
                e.Sucursales.Add(new SucursalNube { Id = "s1", NegocioId = "n1", Nombre = "Centro", BaseId = "b1", Generacion = 2, DispositivoId = "d1" });
                e.Sucursales.Add(new SucursalNube { Id = "s2", NegocioId = "n1", Nombre = "Norte", BaseId = "b2" });
                e.Dispositivos.Add(new DispositivoNube { Id = "d1", Token = "token-d1", SucursalId = "s1", Generacion = 2 });
                // The permission is for service "traspasos" on branch s1. It expires ten minutes
                // ahead in round-trip format, so it is still valid when used.
                e.Autorizaciones.Add(new AutorizacionNube { Token = "permiso-1", CuentaId = "c1", SucursalId = "s1", Servicio = "traspasos", VenceUtc = DateTime.UtcNow.AddMinutes(10).ToString("o") });
                Cuentas.Guardar(nube.Servidor, e);
                var sesion = new AppSession();
                // The session holds only TraspasosVer for a freshly created user.
                sesion.Iniciar(new Usuario { Id = db.CrearUsuario() }, new[] { Permisos.TraspasosVer });
                var traspasos = new TransferService(db.Factory, cliente, () => new TransferConnection
                {
                    DeviceToken = "token-d1",
                    Context = new TransferContext { AccountId = "c1", BusinessId = "n1", BusinessName = "Veterinaria Ana", BranchId = "s1", BranchName = "Centro", DatabaseId = "b1", DeviceId = "d1", Generation = 2 }
                }, true, sesion);

                await traspasos.HabilitarDesdeCuentaAsync("duena@correo.com", "permiso-1");
                await traspasos.TickAsync();
                var estado = traspasos.State();
                Assert.True(estado.Enabled);
                Assert.Null(estado.LastError);
                Assert.NotNull(estado.LastSyncUtc);

                var sucursales = await traspasos.DirectoryAsync();
                // Ordering by name makes the comparison independent of server order. Centro has a
                // primary and is enabled; Norte has neither.
                Assert.Equal(new[] { ("Centro", true, true), ("Norte", false, false) },
                    sucursales.OrderBy(x => x.Name).Select(x => (x.Name, x.HasPrimary, x.Enabled)));
                Assert.All(sucursales, x => Assert.Equal("n1", x.BusinessId));
            }
        }
    }
}
