/*
 * The sale, cancellation and consultation-charge rules are exercised through VentaService,
 * CajaService and ConsultaService, built directly on repositories over a BaseDePrueba. Each test
 * opens a register with 500 for a user from db.CrearUsuario, builds lines with Linea, pays in
 * cash, and checks totals, change and stock. The stock is read with raw SQL. The assertions imply
 * that the product from db.CrearProducto sells at 100 with 5 in stock: two units total 200 and
 * leave 3.
 */
using System.Collections.Generic;
using Dapper;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Enums;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Services;
using Xunit;

namespace MiVeterinaria.Tests.Pantallas
{
    // Las reglas de VentaForm, DevolucionesForm y CobroOrdenUnificadoForm, por los servicios que
    // llaman, armados como los arma AppServices (sin impresora: ninguna regla imprime).
    public class VentasPantallasTests
    {
        /// <summary>
        /// Each call builds a new service over the same database factory, so a second Ventas(db)
        /// sees what an earlier one wrote.
        /// </summary>
        private static VentaService Ventas(BaseDePrueba db) =>
            new VentaService(new VentaRepository(db.Factory), new ProductoRepository(db.Factory),
                new ConfiguracionService(new ConfiguracionRepository(db.Factory)), null);

        // La partida tal como la arma la pantalla a partir del producto vigente.
        private static VentaLinea Linea(BaseDePrueba db, int productoId, decimal cantidad)
        {
            // The product is read at call time, so price and stock come from the database as it
            // stands now.
            var p = new ProductoRepository(db.Factory).ObtenerPorId(productoId);
            // The unit price is the normal price (PrecioVenta), not the wholesale one.
            return new VentaLinea
            {
                ProductoId = p.Id, Nombre = p.Nombre, CodigoBarras = p.CodigoBarras, Unidad = p.Unidad, Cantidad = cantidad,
                PrecioNormal = p.PrecioVenta, PrecioMayoreo = p.PrecioMayoreo, PrecioUnitario = p.PrecioVenta, ExistenciaDisponible = p.Existencia
            };
        }

        private static decimal Existencia(BaseDePrueba db, int producto)
        {
            using (var cn = db.Factory.CreateOpenConnection())
                return cn.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @producto", new { producto });
        }

        private static List<PagoInput> Efectivo(decimal monto) => new List<PagoInput> { new PagoInput { Metodo = MetodoPago.Efectivo, Monto = monto } };

        [Fact]
        public void UnaVentaPagadaConDeMasDaCambioYDescuentaExistencia()
        {
            using (var db = new BaseDePrueba())
            {
                int usuario = db.CrearUsuario(), producto = db.CrearProducto();
                var caja = new CajaService(new CajaRepository(db.Factory)).AbrirCaja(usuario, 500m);
                var ventas = Ventas(db);

                decimal cambio;
                // Two units at 100 make 200. Paying 300 in cash leaves 100 in change.
                var venta = ventas.RegistrarVenta(new List<VentaLinea> { Linea(db, producto, 2m) }, Efectivo(300m), 0m, usuario, caja.Id, null, out cambio);

                Assert.Equal(100m, cambio);
                Assert.Equal(200m, venta.Total);
                // Selling 2 from the 5 in stock leaves 3.
                Assert.Equal(3m, Existencia(db, producto));
                // En caja queda lo cobrado, no lo recibido.
                var pago = Assert.Single(ventas.ObtenerPorId(venta.Id).Pagos);
                // The one payment stored is 200, the amount charged, not the 300 handed over.
                Assert.Equal(200m, pago.Monto);
            }
        }

        [Fact]
        public void UnaCancelacionRegresaExistenciaYSacaElEfectivoDeLaCajaAbierta()
        {
            using (var db = new BaseDePrueba())
            {
                int usuario = db.CrearUsuario(), producto = db.CrearProducto();
                var cajas = new CajaService(new CajaRepository(db.Factory));
                var caja = cajas.AbrirCaja(usuario, 500m);
                var ventas = Ventas(db);
                decimal cambio;
                // This time the payment is exact, 200 for 200.
                var venta = ventas.RegistrarVenta(new List<VentaLinea> { Linea(db, producto, 2m) }, Efectivo(200m), 0m, usuario, caja.Id, null, out cambio);

                // The reason is padded with spaces so that the trimming asserted below is
                // exercised.
                var res = ventas.Cancelar(venta.Id, usuario, "  Producto dañado ", true, caja.Id);

                Assert.Equal(200m, res.EfectivoDevuelto);
                Assert.Equal(5m, Existencia(db, producto));
                // Expected cash is 500 opening + 200 sale - 200 returned = 500.
                Assert.Equal(500m, cajas.CalcularResumen(caja.Id).EfectivoEsperado);
                var cancelada = ventas.ObtenerPorId(venta.Id);
                Assert.Equal("cancelada", cancelada.Estado);
                Assert.Equal("Producto dañado", cancelada.MotivoCancelacion);
            }
        }

        [Fact]
        public void CobrarUnaConsultaConUnProductoLaEntregaYRegistraLaVenta()
        {
            using (var db = new BaseDePrueba())
            {
                int usuario = db.CrearUsuario(), producto = db.CrearProducto();
                var caja = new CajaService(new CajaRepository(db.Factory)).AbrirCaja(usuario, 500m);
                var mascotas = new MascotaRepository(db.Factory);
                var servicios = new ServicioVetRepository(db.Factory);
                var consultasRepo = new ConsultaRepository(db.Factory);
                var consultas = new ConsultaService(consultasRepo, mascotas, servicios, Ventas(db), () => true);
                // The pet is "chico", so the service is charged at PrecioChico, 300.
                int mascota = mascotas.Crear(new Mascota { Nombre = "Firulais", Especie = "Perro", Tamano = "chico" });
                int servicio = servicios.Crear(new ServicioVet { Nombre = "Consulta general", PrecioChico = 300m, PrecioMediano = 350m, PrecioGrande = 400m });
                int id = consultas.Crear(mascota, new[] { servicio }, "Dra. Ruiz", "Revisión", "", usuario);
                consultas.Iniciar(id);
                consultas.MarcarLista(id);

                var productos = new List<VentaLinea> { Linea(db, producto, 1m) };
                // 300 for the service plus 100 for one unit of the product gives 400.
                Assert.Equal(400m, consultas.CalcularTotalesConProductos(id, productos).Total);
                // Paying 500 leaves 100 in change.
                var resultado = consultas.Cobrar(id, productos, Efectivo(500m), usuario, caja.Id);

                Assert.Equal(100m, resultado.Cambio);
                Assert.Equal(400m, resultado.Venta.Total);
                var entregada = consultas.ObtenerPorId(id);
                Assert.Equal("entregada", entregada.Estado);
                Assert.Equal(resultado.Venta.Id, entregada.VentaId);
                // The sale has two details, one for the service and one for the product.
                Assert.Equal(2, Ventas(db).ObtenerPorId(resultado.Venta.Id).Detalles.Count);
                // Handing over 1 unit from 5 leaves 4.
                Assert.Equal(4m, Existencia(db, producto));
            }
        }
    }
}
