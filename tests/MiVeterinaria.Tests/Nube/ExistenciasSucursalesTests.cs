/*
 * Tests that two branches sharing one test cloud can see each other's stock. Sucursal registers a
 * branch and its device in an account state and returns the matching connection. Producto inserts
 * a row straight into a branch's products table. Both BranchStockService agents run in the
 * background on one shared client until cancelled. Searches are polled until each branch sees the
 * other's data, then exact-code searches are checked.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Kodomo.Access.BranchStock;
using MiVeterinaria.Services;
using NubeLocal;
using Xunit;

namespace MiVeterinaria.Tests.Nube
{
    public class ExistenciasSucursalesTests
    {
        private static BranchStockConnection Sucursal(EstadoCuentas e, string id, string nombre, string token)
        {
            // The device id is "d-" plus the branch id, and generation is 1 on branch, device and
            // connection. This keeps the returned connection consistent with what the server
            // stores.
            e.Sucursales.Add(new SucursalNube { Id = id, NegocioId = "n1", Nombre = nombre, Generacion = 1, DispositivoId = "d-" + id });
            e.Dispositivos.Add(new DispositivoNube { Id = "d-" + id, Token = token, SucursalId = id, Generacion = 1 });
            return new BranchStockConnection { DeviceToken = token, DeviceId = "d-" + id, BranchId = id, BusinessId = "n1", Generation = 1 };
        }

        private static void Producto(BaseDePrueba db, string codigo, string nombre, decimal existencia)
        {
            using (var cn = db.Factory.CreateOpenConnection())
                cn.Execute(@"INSERT INTO productos (codigo_barras, nombre, precio_venta, costo, existencia, fecha_modificacion)
                VALUES (@codigo, @nombre, '100', '60', @existencia, @f)", new { codigo, nombre, existencia, f = DateTime.Now });
        }

        [Fact]
        public async Task LaExistenciaDeOtraSucursalSeEncuentraPorTextoYPorCodigoExacto()
        {
            using (var nube = new NubeDePrueba())
            using (var dbA = new BaseDePrueba())
            using (var dbB = new BaseDePrueba())
            using (var cliente = new BranchStockClient(nube.Base + "/veterinaria-local-respaldos/api/v1/inventario-sucursales/"))
            using (var fin = new CancellationTokenSource())
            {
                var e = new EstadoCuentas();
                e.Cuentas.Add(new CuentaNube { Id = "c1", Correo = "dueña@correo.com" });
                e.Negocios.Add(new NegocioNube { Id = "n1", CuentaId = "c1", Nombre = "Veterinaria Ana" });
                var a = Sucursal(e, "sa", "Centro", "token-a");
                var b = Sucursal(e, "sb", "Norte", "token-b");
                Cuentas.Guardar(nube.Servidor, e);
                Producto(dbA, "7501234567890", "Croquetas Adulto 2kg", 7);
                Producto(dbB, "7509999999999", "Croquetas Cachorro 1kg", 3);
                var stockA = new BranchStockService(dbA.Factory, cliente, () => a);
                var stockB = new BranchStockService(dbB.Factory, cliente, () => b);
                // The agents run until fin is cancelled. Awaiting agentes later surfaces any
                // exception they threw.
                var agentes = Task.WhenAll(stockA.RunAgent(fin.Token), stockB.RunAgent(fin.Token));

                // Los agentes publican al arrancar; se espera a ver lo de cada una desde la otra.
                StockSearchReply desdeB = null;
                // Up to 100 tries, 100 ms apart, so roughly ten seconds. If data never appears,
                // the assertions below fail on empty results.
                for (int i = 0; i < 100; i++)
                {
                    desdeB = await stockB.Search(new StockQuery { Text = "croquetas" }, CancellationToken.None);
                    var desdeA = await stockA.Search(new StockQuery { Text = "croquetas" }, CancellationToken.None);
                    // Both directions must show rows before the agents are stopped.
                    if (desdeB.Rows.Count > 0 && desdeA.Rows.Count > 0) break;
                    await Task.Delay(100);
                }
                fin.Cancel();
                await agentes;

                // Branch B sees only A's product, with A's id, name "Centro" and stock 7. B's own
                // product is not in the result.
                var fila = Assert.Single(desdeB.Rows);
                Assert.Equal(("sa", "Centro", "7501234567890", "Croquetas Adulto 2kg", 7m), (fila.BranchId, fila.BranchName, fila.Code, fila.Name, fila.Stock));
                var exacto = await stockB.Search(new StockQuery { Text = "7501234567890", ExactCode = true }, CancellationToken.None);
                Assert.Equal("Croquetas Adulto 2kg", Assert.Single(exacto.Rows).Name);
                // An exact-code search does not match a prefix, so "750123" finds nothing.
                Assert.Empty((await stockB.Search(new StockQuery { Text = "750123", ExactCode = true }, CancellationToken.None)).Rows);
                // B's own code finds nothing as well, which shows remote search leaves out the
                // searching branch's products.
                Assert.Empty((await stockB.Search(new StockQuery { Text = "7509999999999", ExactCode = true }, CancellationToken.None)).Rows);
            }
        }
    }
}
