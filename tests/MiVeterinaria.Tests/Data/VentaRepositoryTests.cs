/*
 * Covers sale registration, cancellation and charging a consultation against a seeded cashier with
 * an open cash session and a product with 5 units. The tests check stock, folio numbering, cash
 * totals and that rejected sales leave no rows behind.
 */
using System;
using Dapper;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using Xunit;

namespace MiVeterinaria.Tests.Data
{
    public class VentaRepositoryTests
    {
        // Una cajera con su caja abierta (500 iniciales) y un producto con 5 piezas.
        private static (int usuario, int caja, int producto) Sembrar(BaseDePrueba db)
        {
            int usuario = db.CrearUsuario(), producto = db.CrearProducto();
            // The opening cash of 500 is the base for the expected-cash figures in the
            // cancellation test.
            int caja = new CajaRepository(db.Factory).AbrirCaja(usuario, 500m);
            return (usuario, caja, producto);
        }

        private static Venta NuevaVenta(int usuario, int caja, int productoId, decimal cantidad, int? consultaId = null)
        {
            // Priced at 100 with cost 60, paid in full in cash; for example, quantity 2 gives a
            // subtotal, total and payment of 200 each.
            var v = new Venta { UsuarioId = usuario, CajaSesionId = caja, ConsultaId = consultaId, Subtotal = cantidad * 100m, Total = cantidad * 100m };
            v.Detalles.Add(new DetalleVenta { ProductoId = productoId, Descripcion = "Croquetas 1kg", Cantidad = cantidad, PrecioUnitario = 100m, CostoUnitario = 60m, Subtotal = cantidad * 100m });
            v.Pagos.Add(new PagoVenta { Metodo = "efectivo", Monto = cantidad * 100m });
            return v;
        }

        [Fact]
        public void UnaVentaDescuentaExistenciaYNumeraSuFolio()
        {
            using (var db = new BaseDePrueba())
            {
                var (usuario, caja, producto) = Sembrar(db);
                using (var cn = db.Factory.CreateOpenConnection())
                    cn.Execute("UPDATE configuracion SET valor = CASE clave WHEN 'folio.prefijo' THEN 'T-' ELSE '7' END WHERE clave IN ('folio.prefijo','folio.consecutivo')");
                var repo = new VentaRepository(db.Factory);

                // The folio is the prefix plus the counter, and each sale advances the counter:
                // T-7, then T-8.
                Assert.Equal("T-7", repo.Registrar(NuevaVenta(usuario, caja, producto, 2m)).Folio);
                Assert.Equal("T-8", repo.Registrar(NuevaVenta(usuario, caja, producto, 1m)).Folio);
                // Quedan 2 piezas: pedir 3 se rechaza y no deja rastro.
                var ex = Assert.Throws<InvalidOperationException>(() => repo.Registrar(NuevaVenta(usuario, caja, producto, 3m)));
                Assert.Contains("Croquetas 1kg", ex.Message);

                using (var cn = db.Factory.CreateOpenConnection())
                {
                    // Nothing from the rejected sale may remain: stock stays 2, there are two
                    // sales and two sale movements, and the counter is at 9, so no folio number
                    // was used up.
                    Assert.Equal(2m, cn.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @producto", new { producto }));
                    Assert.Equal(2, cn.ExecuteScalar<int>("SELECT COUNT(*) FROM ventas"));
                    Assert.Equal(2, cn.ExecuteScalar<int>("SELECT COUNT(*) FROM inventario_movimientos WHERE tipo = 'venta'"));
                    Assert.Equal("9", cn.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave = 'folio.consecutivo'"));
                }
            }
        }

        [Fact]
        public void UnaConsultaCobradaNoSeCobraDosVeces()
        {
            using (var db = new BaseDePrueba())
            {
                var (usuario, caja, _) = Sembrar(db);
                int consulta;
                using (var cn = db.Factory.CreateOpenConnection())
                    consulta = cn.ExecuteScalar<int>(
                        @"INSERT INTO clientes (nombre) VALUES ('Ana López');
                          INSERT INTO mascotas (cliente_id, nombre) VALUES (last_insert_rowid(), 'Firulais');
                          INSERT INTO consultas (folio, mascota_id, usuario_id, fecha_ingreso, estado, total)
                          VALUES ('CONS-000001', last_insert_rowid(), @usuario, @f, 'lista', '100');
                          SELECT last_insert_rowid();", new { usuario, f = DateTime.Now });
                var repo = new VentaRepository(db.Factory);

                // Uses product id 0 instead of the seeded product, so this test checks only the
                // consultation link, not stock.
                var venta = repo.Registrar(NuevaVenta(usuario, caja, 0, 1m, consulta));
                var cobrada = new ConsultaRepository(db.Factory).ObtenerPorId(consulta);
                // Charging marks the consultation delivered and records which sale paid it.
                Assert.Equal("entregada", cobrada.Estado);
                Assert.Equal(venta.Id, cobrada.VentaId);

                // The second sale for the same consultation throws, and the count of 1 shows it
                // left no sale row.
                Assert.Throws<InvalidOperationException>(() => repo.Registrar(NuevaVenta(usuario, caja, 0, 1m, consulta)));
                using (var cn = db.Factory.CreateOpenConnection())
                    Assert.Equal(1, cn.ExecuteScalar<int>("SELECT COUNT(*) FROM ventas"));
            }
        }

        [Fact]
        public void UnaCancelacionDevuelveExistenciaYRegistraLaSalidaEnCaja()
        {
            using (var db = new BaseDePrueba())
            {
                var (usuario, caja, producto) = Sembrar(db);
                var repo = new VentaRepository(db.Factory);
                var cajas = new CajaRepository(db.Factory);
                var venta = repo.Registrar(NuevaVenta(usuario, caja, producto, 2m));
                // Opening cash 500 plus the 200 cash sale gives 700 expected.
                Assert.Equal(700m, cajas.CalcularResumen(caja).EfectivoEsperado);

                // Cancelled with the refund taken from the open cash session, which brings the
                // expected cash back to 700 - 200 = 500.
                var resultado = repo.Cancelar(venta.Id, usuario, "Cliente devolvió", true, caja);

                Assert.Equal(200m, resultado.EfectivoDevuelto);
                Assert.Equal(500m, cajas.CalcularResumen(caja).EfectivoEsperado);
                Assert.Equal("cancelada", repo.ObtenerPorId(venta.Id).Estado);
                using (var cn = db.Factory.CreateOpenConnection())
                    Assert.Equal(5m, cn.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @producto", new { producto }));
            }
        }
    }
}
