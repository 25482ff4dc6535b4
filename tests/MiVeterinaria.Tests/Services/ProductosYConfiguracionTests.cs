/*
 * Runs ProductosForm and ConfiguracionVetForm flows through the services exposed by
 * AppDePrueba.ConDuena, whose current user id is used for every write. One test checks that a
 * stock adjustment lands in the inventory history and that a CSV import reports results row by
 * row. The other saves tax and folio settings and checks that the next sale picks them up.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Enums;
using MiVeterinaria.Core.Models;
using Xunit;

namespace MiVeterinaria.Tests.Services
{
    public class ProductosYConfiguracionTests
    {
        // ProductosForm: a stock adjustment leaves its movement, and the CSV import creates the
        // good rows and names the bad one.
        [Fact]
        public void UnAjusteDejaSuMovimientoYLaImportacionReportaLaFilaMala()
        {
            using (var db = new BaseDePrueba())
            {
                var s = AppDePrueba.ConDuena(db);
                int usuario = s.Session.UsuarioActual.Id, producto = db.CrearProducto();

                // The call returns the resulting stock: the product starts at 5, so adding 3 gives
                // 8, and the reason is expected back trimmed.
                Assert.Equal(8m, s.Productos.AjustarInventario(producto, 3m, "ajuste", " Conteo físico ", usuario));
                // The test expects this adjustment to be the first entry in the product's history.
                var movimiento = s.Productos.HistorialInventario(producto).First();
                Assert.Equal(("ajuste", 3m, 8m, "Conteo físico"), (movimiento.Tipo, movimiento.Cantidad, movimiento.ExistenciaResultante, movimiento.Motivo));

                var csv = Path.Combine(db.Carpeta, "productos.csv");
                // There is a header plus three rows. The header counts as row 1, so the 7502 row
                // with price abc is row 3. The quoted "85,5" stays a single field, and its comma
                // is read as a decimal point.
                File.WriteAllLines(csv, new[] { "codigo,nombre,precio,costo,existencia,categoria", "7501,Collar rojo,120.50,60,4,Accesorios", "7502,Correa,abc,30,2,Accesorios", "7503,Plato,\"85,5\",40,6,Accesorios" });
                var r = s.Productos.ImportarProductos(csv, usuario);
                // Two rows are created, none are updated, and one is rejected.
                Assert.Equal((2, 0, 1), (r.Creados, r.Actualizados, r.Errores));
                Assert.Equal("Fila 3: El precio no es un número válido.", Assert.Single(r.Mensajes));
                var plato = s.Productos.BuscarParaVenta("7503");
                Assert.Equal((85.5m, 6m), (plato.PrecioVenta, plato.Existencia));
                // The rejected row must not have created a product.
                Assert.Null(s.Productos.BuscarParaVenta("7502"));
            }
        }

        // ConfiguracionVetForm: the tax rate and folio prefix it saves are what the next sale uses.
        [Fact]
        public void LaTasaYElPrefijoGuardadosLosUsaLaSiguienteVenta()
        {
            using (var db = new BaseDePrueba())
            {
                var s = AppDePrueba.ConDuena(db);
                int usuario = s.Session.UsuarioActual.Id, producto = db.CrearProducto();
                // A cash session is opened first because RegistrarVenta takes its id.
                var caja = s.Caja.AbrirCaja(usuario, 0m);
                s.Config.GuardarVarios(new Dictionary<string, string>
                {
                    [ConfigKeys.ImpuestoActivo] = "1", [ConfigKeys.ImpuestoTasa] = "0.08", [ConfigKeys.ImpuestoIncluido] = "0", [ConfigKeys.FolioPrefijo] = "MV-"
                });
                // Reload after saving so that the configuration the sale reads reflects the new
                // values.
                s.Config.Recargar();

                var linea = new VentaLinea { ProductoId = producto, Nombre = "Croquetas 1kg", Unidad = "pieza", Cantidad = 1m, PrecioNormal = 100m, PrecioUnitario = 100m, ExistenciaDisponible = 5m };
                decimal cambio;
                var venta = s.Ventas.RegistrarVenta(new List<VentaLinea> { linea }, new List<PagoInput> { new PagoInput { Metodo = MetodoPago.Efectivo, Monto = 108m } }, 0m, usuario, caja.Id, out cambio);

                Assert.StartsWith("MV-", venta.Folio);
                // Tax is not included, so it is added on top: 100 × 0.08 = 8, giving a total of
                // 108, which the 108 cash payment covers exactly.
                Assert.Equal((8m, 108m), (venta.Impuesto, venta.Total));
            }
        }
    }
}
