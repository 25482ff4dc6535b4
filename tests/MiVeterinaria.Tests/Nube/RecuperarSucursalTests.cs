/*
 * Tests recovering a branch onto a new computer from its cloud backup. First an old primary is
 * built: owner set up, a product added, account verified by mailed code, "Centro" linked, backups
 * enabled and one package uploaded. Then the outbox is emptied and the recovery screen's static
 * helpers run. They request and verify a fresh code, list the owner's single branch and restore it
 * into an empty folder. The restored database is checked for the user, the product and
 * configuration; finally SQLite pools are cleared so the folder can be deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using MiVeterinaria.Data.Database;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Licensing;
using MiVeterinaria.Services;
using MiVeterinaria.UI.Forms;
using Xunit;

namespace MiVeterinaria.Tests.Nube
{
    public class RecuperarSucursalTests
    {
        [Fact]
        public async Task ElRespaldoEnLaNubeDeUnaSucursalSeInstalaEnUnaCarpetaVaciaConSusDatos()
        {
            // A unique temp folder outside both fixtures, so nothing exists there before the
            // restore.
            var nueva = Path.Combine(Path.GetTempPath(), "mivet-recuperar-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var nube = new NubeDePrueba())
                using (var db = new BaseDePrueba())
                {
                    // The old primary of "Centro": linked by the owner, cloud backup on, one package uploaded.
                    const string clave = "clave-segura-1";
                    new FirstRunService(db.Factory).Completar("Ana", "ana", clave, "Veterinaria Ana", "", "");
                    db.CrearProducto();
                    var auth = new AuthService(new UsuarioRepository(db.Factory));
                    var sesion = new AppSession();
                    var ana = auth.Login("ana", clave);
                    sesion.Iniciar(ana, auth.ObtenerPermisos(ana.Id));
                    var config = new ConfiguracionService(new ConfiguracionRepository(db.Factory));
                    var acceso = new EmailAccessService(db.Factory, auth, sesion, config, new EmailAccessClient(nube.Base + "/veterinaria-local-acceso/api/v1/"), "EQUIPO-1", ServerKeySettings.RsaModulus, ServerKeySettings.RsaExponent, ServerKeySettings.Fingerprint);
                    var respaldos = new CloudBackupService(db.Factory, db.Carpeta, "1.0.0", true, nube.Base + "/veterinaria-local-respaldos/api/v1/");
                    // No report service and a no-op audit callback; only access and backup are
                    // needed for this flow.
                    var flujo = new AccountServicesService(db.Factory, sesion, auth, config, acceso, null, respaldos, null, (u, d) => { });
                    flujo.RequestCode("ana@correo.com");
                    flujo.VerifyCode(Codigo(nube));
                    var centro = flujo.Link("Veterinaria Ana", "Centro", "new-business", clave);
                    await flujo.EnableServices(new EmailServicesSetupDraft("ana@correo.com", "Centro", false, true, false, false, false, false, 8), clave);
                    respaldos.Tick();

                    // The new computer: the owner's code, the branch, then the restore the screen runs.
                    Directory.Delete(Path.Combine(nube.Carpeta, "buzon"), true);
                    Directory.CreateDirectory(Path.Combine(nube.Carpeta, "buzon"));
                    var datos = Path.Combine(nueva, "datos");
                    Directory.CreateDirectory(datos);
                    var propio = RecuperarSucursalForm.Acceso(nube.Base + "/veterinaria-local-acceso/api/v1/");
                    propio.RequestCode("ana@correo.com");
                    // The verification yields an owner token, which is all the listing and restore
                    // calls need.
                    var token = propio.VerifyCode("ana@correo.com", Codigo(nube)).OwnerToken;
                    var cuenta = RecuperarSucursalForm.Nube(datos, nube.Base + "/veterinaria-local-respaldos/api/v1/");
                    // Single at both levels requires the owner to have exactly one business
                    // holding exactly one branch.
                    var sucursal = cuenta.Businesses(token).Single().Branches.Single();
                    RecuperarSucursalForm.Restaurar(cuenta, token, sucursal.Id, datos);

                    // Only "datos" exists under the new folder afterwards, so the restore wrote
                    // nothing beside it.
                    Assert.Equal(new[] { "datos" }, Directory.GetDirectories(nueva).Select(Path.GetFileName));
                    var restaurada = new SqliteConnectionFactory(Path.Combine(datos, "miveterinaria.db"));
                    // Signing in with the old password on the restored database shows the users
                    // table came across.
                    Assert.NotNull(new AuthService(new UsuarioRepository(restaurada)).Login("ana", clave));
                    using (var c = restaurada.CreateOpenConnection())
                    {
                        Assert.Equal("Croquetas 1kg", c.ExecuteScalar<string>("SELECT nombre FROM productos"));
                        // The business name and the cloud branch id must match the old primary's.
                        Assert.Equal(("Veterinaria Ana", centro.Branch.Id), (c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='negocio.nombre'"), c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='nube.sucursal-id'")));
                    }
                }
            }
            finally
            {
                // Pooled SQLite connections can keep the restored file open. Clearing them first
                // lets the delete succeed, and an IOException on delete is ignored.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                try { Directory.Delete(nueva, true); } catch (IOException) { }
            }
        }

        // The one code mail in the server's outbox.
        private static string Codigo(NubeDePrueba nube) =>
            Directory.GetFiles(Path.Combine(nube.Carpeta, "buzon")).Select(f => Regex.Match(File.ReadAllText(f), @"Tu código es: (\d{6})")).Single(m => m.Success).Groups[1].Value;
    }
}
