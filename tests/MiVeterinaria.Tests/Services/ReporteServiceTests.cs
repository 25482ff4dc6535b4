/*
 * Builds a day of sales directly through VentaRepository, then has ReporteService assemble today's
 * sales report and write it as PDF, CSV and Excel files in the test folder. Each output is checked
 * in its own format. The PDF is checked by its leading signature, the CSV as text, and the xlsx by
 * opening it as a zip and reading the first worksheet's XML. Both the CSV and the worksheet must
 * contain both folios.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Dapper;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Services;
using Xunit;

namespace MiVeterinaria.Tests.Services
{
    public class ReporteServiceTests
    {
        [Fact]
        public void ElReporteDeVentasSeExportaAPdfCsvYExcel()
        {
            using (var db = new BaseDePrueba())
            {
                int usuario = db.CrearUsuario();
                using (var cn = db.Factory.CreateOpenConnection())
                {
                    // One UPDATE sets both folio keys, with the CASE giving prefix T- and
                    // consecutive 101, so the generated folios start from a known point.
                    cn.Execute("UPDATE configuracion SET valor = CASE clave WHEN 'folio.prefijo' THEN 'T-' ELSE '101' END WHERE clave IN ('folio.prefijo','folio.consecutivo')");
                }
                int caja = new CajaRepository(db.Factory).AbrirCaja(usuario, 0m);
                var ventas = new VentaRepository(db.Factory);
                string[] folios = new string[2];
                for (int i = 0; i < 2; i++)
                {
                    var v = new Venta { UsuarioId = usuario, CajaSesionId = caja, Subtotal = 150m, Total = 150m };
                    v.Detalles.Add(new DetalleVenta { Descripcion = "Consulta general", Cantidad = 1m, PrecioUnitario = 150m, Subtotal = 150m });
                    v.Pagos.Add(new PagoVenta { Metodo = "efectivo", Monto = 150m });
                    // Registrar fills in the folio, and each one is kept so it can be looked for
                    // in the exported files.
                    folios[i] = ventas.Registrar(v).Folio;
                }
                var servicio = new ReporteService(ventas, new ConfiguracionService(new ConfiguracionRepository(db.Factory)));
                var rep = servicio.VentasDelDia(DateTime.Today);
                string pdf = Path.Combine(db.Carpeta, "ventas.pdf"), csv = Path.Combine(db.Carpeta, "ventas.csv"), xlsx = Path.Combine(db.Carpeta, "ventas.xlsx");

                servicio.ExportarPdf(rep, pdf);
                servicio.ExportarCsv(rep, csv);
                servicio.ExportarExcel(rep, xlsx);

                // A PDF file begins with the ASCII bytes %PDF.
                Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
                var textoCsv = File.ReadAllText(csv);
                Assert.Contains(folios[0], textoCsv);
                Assert.Contains(folios[1], textoCsv);
                // An xlsx file is a zip package, and the first sheet's cells live in
                // xl/worksheets/sheet1.xml.
                using (var zip = ZipFile.OpenRead(xlsx))
                using (var hoja = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open()))
                {
                    var xml = hoja.ReadToEnd();
                    Assert.Contains(folios[0], xml);
                    Assert.Contains(folios[1], xml);
                }
            }
        }
    }
}
