/*
 * Tests the daily email report. The setup is a verified owner plus a branch whose report proof is
 * this computer's identity. A sale of 150 is recorded, and the report service is registered and
 * ticked twice after the due hour. The test expects exactly one accepted send record and one mail
 * in the server's outbox, addressed to the owner and showing the total.
 */
using System;
using System.IO;
using System.Linq;
using Dapper;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Services;
using NubeLocal;
using Xunit;

namespace MiVeterinaria.Tests.Nube
{
    public class InformesPorCorreoTests
    {
        [Fact]
        public void UnInformeDiarioVencidoSeEncolaYSeEnviaUnaVezYLaNubeLoEscribeEnElBuzon()
        {
            using (var db = new BaseDePrueba())
            using (var nube = new NubeDePrueba())
            {
                // La dueña verificada y su sucursal, cuya principal presentó esta identidad (CloudProof).
                var identidad = new ReportIdentity(db.Ruta, Path.Combine(db.Carpeta, "identidad"));
                // Create builds the identity, and its ClientId is stored as the branch's
                // PruebaInformes so the server matches this client to branch "Centro".
                identidad.Create();
                Cuentas.Guardar(nube.Servidor, new EstadoCuentas
                {
                    Cuentas = { new CuentaNube { Id = "cuenta-1", Correo = "duena@correo.com" } },
                    Sucursales = { new SucursalNube { Id = "sucursal-1", Nombre = "Centro", PruebaInformes = identidad.ClientId } }
                });
                int usuario = db.CrearUsuario();
                // The sale needs an open cash session; AbrirCaja with an opening amount of 0
                // supplies its id.
                var venta = new Venta { UsuarioId = usuario, CajaSesionId = new CajaRepository(db.Factory).AbrirCaja(usuario, 0m), Subtotal = 150m, Total = 150m };
                venta.Detalles.Add(new DetalleVenta { Descripcion = "Consulta general", Cantidad = 1m, PrecioUnitario = 150m, Subtotal = 150m });
                venta.Pagos.Add(new PagoVenta { Metodo = "efectivo", Monto = 150m });
                new VentaRepository(db.Factory).Registrar(venta);
                var informes = new EmailReportService(db.Factory, identidad,
                    new EmailReportClient(nube.Base + "/veterinaria-local-informes/api/v1/"), new AppSession(), "equipo-1", false) { EnsureCloudPrimary = () => true };
                informes.Register(new EmailReportSetupDraft("Duena@Correo.com", "Centro"));

                // Mañana después de las 8: vence el informe de hoy.
                var despuesDeLaHora = DateTime.Today.AddDays(1).AddHours(9);
                informes.Tick(despuesDeLaHora);
                // A second tick at the same moment must not send again; only one record and one
                // mail may remain.
                informes.Tick(despuesDeLaHora);

                using (var cn = db.Factory.CreateOpenConnection())
                    Assert.Equal(new[] { "diario-" + DateTime.Today.ToString("yyyy-MM-dd") + " aceptado" }, cn.Query<string>("SELECT id || ' ' || estado FROM informes_envios").ToArray());
                var correo = File.ReadAllText(Assert.Single(Directory.GetFiles(nube.Servidor.Buzon.Carpeta)));
                Assert.Contains("Para: duena@correo.com", correo);
                Assert.Contains("Total vendido: $150.00", correo);
            }
        }
    }
}
