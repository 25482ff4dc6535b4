/*
 * Exercises CompraService against a throwaway database from BaseDePrueba. Each test creates a user
 * and a product and registers a purchase through the service, which is backed by a real
 * CompraRepository. It then checks either the stored product row with raw Dapper queries or the
 * service's own listing.
 */
using System;
using System.Collections.Generic;
using Dapper;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Services;
using Xunit;

namespace MiVeterinaria.Tests.Services
{
    public class CompraServiceTests
    {
        [Fact]
        public void UnaCompraSubeLaExistenciaYActualizaElCosto()
        {
            using (var db = new BaseDePrueba())
            {
                int usuario = db.CrearUsuario("encargado"), producto = db.CrearProducto();
                var lineas = new List<CompraLinea> { new CompraLinea { ProductoId = producto, Nombre = "Croquetas 1kg", Cantidad = 10m, CostoUnitario = 55m } };

                var compra = new CompraService(new CompraRepository(db.Factory)).RegistrarCompra(null, lineas, " Factura 123 ", true, usuario);

                Assert.True(compra.Id > 0);
                // The total is quantity times unit cost: 10 × 55 = 550.
                Assert.Equal(550m, compra.Total);
                using (var cn = db.Factory.CreateOpenConnection())
                {
                    // The expected 15 means the product from CrearProducto starts with 5 units, to
                    // which the 10 bought are added. With the true flag passed above, the cost is
                    // expected to become the line's 55.
                    Assert.Equal(15m, cn.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @producto", new { producto }));
                    Assert.Equal(55m, cn.ExecuteScalar<decimal>("SELECT costo FROM productos WHERE id = @producto", new { producto }));
                }
            }
        }

        [Fact]
        public void ElListadoQueTerminaHoyIncluyeLaCompraDeHoy()
        {
            using (var db = new BaseDePrueba())
            {
                int usuario = db.CrearUsuario("encargado"), producto = db.CrearProducto();
                var servicio = new CompraService(new CompraRepository(db.Factory));
                var compra = servicio.RegistrarCompra(null, new List<CompraLinea> { new CompraLinea { ProductoId = producto, Nombre = "Croquetas 1kg", Cantidad = 1m, CostoUnitario = 50m } }, "", false, usuario);

                // ComprasForm passes the pickers' dates, whose "Al" value is today at midnight.
                var lista = servicio.Listar(DateTime.Today.AddDays(-30), DateTime.Today, null);

                // The purchase is stamped when it is registered, later than today's midnight, so
                // this passes only if Listar treats the end date as covering the whole day.
                Assert.Contains(lista, c => c.Id == compra.Id);
            }
        }
    }
}
