/*
 * Tests the owner's cloud account flow, wired as the desktop app wires it. A mailed code verifies
 * the owner, and linking makes this computer the primary of a new branch. The primary's backup
 * tick then uploads one package and records its confirmed time. The private Cuenta class sets up
 * the database, signs in the administrator and connects the email-access, report and backup
 * services, including their callbacks into each other. CodigoDelBuzon reads the code the test
 * server wrote to its outbox folder, so RequestCode has to run before it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Kodomo.Access.Backups;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Licensing;
using MiVeterinaria.Services;
using NubeLocal;
using Xunit;

namespace MiVeterinaria.Tests.Nube
{
    public class CuentaNubeTests
    {
        [Fact]
        public void ElDuenoVerificadoVinculaEstaComputadoraComoPrincipalDeSuSucursal()
        {
            using (var nube = new NubeDePrueba())
            using (var db = new BaseDePrueba())
            {
                var c = new Cuenta(nube, db);
                string verificado = null;
                // The callback stores what it receives, so the assertion after linking can check
                // its arguments. It stays null if the callback never fires.
                c.Flujo.AccountVerified = (owner, mask) => verificado = owner + " " + mask;

                Assert.Equal("an***@correo.com", c.Flujo.RequestCode(" Ana@Correo.com "));
                Assert.Equal("ana@correo.com", c.Flujo.VerifyCode(c.CodigoDelBuzon()));
                // Linking with "new-business" and the administrator's password is expected to
                // create a fresh business whose branch starts at generation 1, with this computer
                // as primary.
                c.Flujo.Link("Veterinaria Ana", "Centro", "new-business", Cuenta.Clave);

                var estado = c.Nube.State();
                Assert.Equal(("Veterinaria Ana", "Centro", 1), (estado.Branch.Business, estado.Branch.Name, estado.Branch.Generation));
                Assert.True(c.Nube.IsPrimary);
                Assert.Equal("ana@correo.com an***@correo.com", verificado);
                // The four ids reported by the cloud state must also be stored in local
                // configuration under these keys. Select keeps the key order, so each id is
                // compared with its own key.
                Assert.Equal(new[] { estado.AccountId, estado.Branch.BusinessId, estado.Branch.Id, estado.Branch.DatabaseId },
                    new[] { "nube.cuenta-id", "nube.negocio-id", "nube.sucursal-id", "nube.base-id" }.Select(k => c.Config.Get(k, null)));
                // Reads the server's saved account state directly. It confirms that the single
                // branch recorded there points at this computer's device id.
                var sucursal = Cuentas.Leer(nube.Servidor).Sucursales.Single();
                Assert.Equal((estado.Branch.Id, estado.DeviceId), (sucursal.Id, sucursal.DispositivoId));
            }
        }

        [Fact]
        public async Task LaPrincipalSubeUnRespaldoCompletoAlDiaYGuardaSuFechaConfirmada()
        {
            using (var nube = new NubeDePrueba())
            using (var db = new BaseDePrueba())
            {
                var c = new Cuenta(nube, db);
                c.Flujo.RequestCode("ana@correo.com");
                c.Flujo.VerifyCode(c.CodigoDelBuzon());
                var estado = c.Flujo.Link("Veterinaria Ana", "Centro", "new-business", Cuenta.Clave);
                await c.Flujo.EnableServices(new EmailServicesSetupDraft("ana@correo.com", "Centro", false, true, false, false, false, false, 8), Cuenta.Clave);

                // Ticked twice, yet exactly one zip is expected below. The second tick on the same
                // day must not upload again.
                c.Nube.Tick();
                c.Nube.Tick();

                // Uploaded packages are stored under the server's estado/respaldos/<branch id>
                // folder.
                var guardados = Directory.GetFiles(Path.Combine(nube.Carpeta, "estado", "respaldos", estado.Branch.Id), "*.zip");
                Assert.Single(guardados);
                // BackupArchive.Validate reads the package back, and its database id must equal
                // the linked branch's DatabaseId.
                Assert.Equal(estado.Branch.DatabaseId, BackupArchive.Validate(guardados[0], null).DatabaseId);
                // The backup service saved its confirmation through its own db.Factory connection.
                // Reloading makes Config read those values instead of what it held before.
                c.Config.Recargar();
                // The confirmed date is the local calendar day. The -utc key must equal the
                // server's UltimoRespaldoUtc exactly.
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), c.Config.Get("nube.respaldo-confirmado", null));
                Assert.Equal(Cuentas.Leer(nube.Servidor).Sucursales.Single().UltimoRespaldoUtc, c.Config.Get("nube.respaldo-confirmado-utc", null));
            }
        }

        // The cloud services wired as AppServices wires them, pointed at the test server, with the
        // administrator signed in.
        private sealed class Cuenta
        {
            /// <summary>
            /// The same constant is both the administrator's sign-in password and the confirmation
            /// password passed to Link and EnableServices.
            /// </summary>
            public const string Clave = "clave-segura-1";
            public ConfiguracionService Config { get; }
            public CloudBackupService Nube { get; }
            public AccountServicesService Flujo { get; }
            private readonly NubeDePrueba nube;

            public Cuenta(NubeDePrueba nube, BaseDePrueba db)
            {
                this.nube = nube;
                // First run creates user "ana" with Clave, which is why the Login below returns
                // her.
                new FirstRunService(db.Factory).Completar("Ana", "ana", Clave, "Veterinaria Ana", "", "");
                var auth = new AuthService(new UsuarioRepository(db.Factory));
                var sesion = new AppSession();
                var ana = auth.Login("ana", Clave);
                sesion.Iniciar(ana, auth.ObtenerPermisos(ana.Id));
                Config = new ConfiguracionService(new ConfiguracionRepository(db.Factory));
                // The access service gets the cloud access endpoint, device name "EQUIPO-1" and
                // the server key values from ServerKeySettings.
                var acceso = new EmailAccessService(db.Factory, auth, sesion, Config, new EmailAccessClient(nube.Base + "/veterinaria-local-acceso/api/v1/"), "EQUIPO-1", ServerKeySettings.RsaModulus, ServerKeySettings.RsaExponent, ServerKeySettings.Fingerprint);
                var informes = new EmailReportService(db.Factory, new ReportIdentity(db.Ruta, Path.Combine(db.Carpeta, "informes")), new EmailReportClient(nube.Base + "/veterinaria-local-informes/api/v1/"), sesion, "EQUIPO-1", false);
                Nube = new CloudBackupService(db.Factory, db.Carpeta, "1.0.0", true, nube.Base + "/veterinaria-local-respaldos/api/v1/");
                // The report and backup services point at each other. The report service asks the
                // backup service whether this computer is primary. The backup service sends the
                // report service's CloudProof and calls RetireForCloudTransfer after a primary
                // replacement.
                informes.EnsureCloudPrimary = Nube.EnsureReportPrimary;
                Nube.ReportProof = informes.CloudProof;
                Nube.AfterPrimaryReplacement = informes.RetireForCloudTransfer;
                var auditoria = new AuditoriaService(new AuditoriaRepository(db.Factory));
                // Each authorization event is logged to the audit trail under action
                // "autorizacion" for the given user.
                Flujo = new AccountServicesService(db.Factory, sesion, auth, Config, acceso, informes, Nube, null, (user, detail) => auditoria.Registrar(user, "autorizacion", null, null, detail));
            }

            // The one code mail the server wrote to its outbox.
            public string CodigoDelBuzon() =>
                Directory.GetFiles(Path.Combine(nube.Carpeta, "buzon")).Select(f => Regex.Match(File.ReadAllText(f), @"Tu código es: (\d{6})")).Single(m => m.Success).Groups[1].Value;
        }
    }
}
