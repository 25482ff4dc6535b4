/*
 * Tests branch synchronization through the test server's demo chain. Each Sucursal builds its own
 * database, wires configuration, products, transfers and SyncService, and enrolls under "DEMO" in
 * its constructor. Data moves only when the sender syncs before the receiver, so each test syncs
 * in that order. A confirmed transfer needs a sync from the receiver and then from the sender
 * before the sender sees it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Services;
using Xunit;

namespace MiVeterinaria.Tests.Nube
{
    public class SincronizacionTests
    {
        // Una sucursal: su base, SyncService y TraspasoService armados como en AppServices, y su alta
        // en la cadena de ejemplo (DEMO, cuya matriz es "Matriz") del servidor de prueba.
        private sealed class Sucursal : IDisposable
        {
            public readonly BaseDePrueba Db = new BaseDePrueba();
            public readonly ConfiguracionService Config;
            public readonly ProductoRepository Productos;
            public readonly SyncService Sync;
            public readonly TraspasoService Traspasos;
            public readonly int Usuario;

            public Sucursal(NubeDePrueba nube, string nombre)
            {
                Config = new ConfiguracionService(new ConfiguracionRepository(Db.Factory));
                Productos = new ProductoRepository(Db.Factory);
                var traspasos = new TraspasoRepository(Db.Factory);
                // The same TraspasoRepository instance goes to both SyncService and
                // TraspasoService, so transfers created locally are the ones sync exchanges.
                Sync = new SyncService(Config, Productos, new InventarioRemotoRepository(Db.Factory), new ExpedienteRemotoRepository(Db.Factory), traspasos, new VentaRepository(Db.Factory));
                Traspasos = new TraspasoService(traspasos, Productos, Config);
                Usuario = Db.CrearUsuario();
                // Enrollment runs in the constructor, so construction order decides which branch
                // enrolls first. A failed enrollment fails the test with the server's message.
                var alta = Sync.Enroll("DEMO", nombre, nube.Base, true);
                Assert.True(alta.Ok, alta.Mensaje);
            }

            /// <summary>
            /// Fails the test with the returned message whenever a sync does not succeed.
            /// </summary>
            public void Sincronizar() { var r = Sync.SincronizarAhora(); Assert.True(r.Ok, r.Mensaje); }
            public void Producto(string codigo, decimal existencia) =>
                Productos.Crear(new Producto { CodigoBarras = codigo, Nombre = "Croquetas 1kg", PrecioVenta = 100m, Costo = 60m, Existencia = existencia });
            public decimal Existencia(string codigo) => Productos.ObtenerPorCodigo(codigo).Existencia;
            public void Dispose() => Db.Dispose();
        }

        [Fact]
        public void LaExistenciaDeUnaSucursalSeVeEnLaOtra()
        {
            using (var nube = new NubeDePrueba())
            using (var matriz = new Sucursal(nube, "Matriz"))
            using (var centro = new Sucursal(nube, "Centro"))
            {
                matriz.Producto("7501", 12m);
                matriz.Sincronizar();
                centro.Sincronizar();

                // The remote search by code, limited to 10 rows, returns Matriz's single row with
                // its 12 units.
                var fila = Assert.Single(centro.Sync.BuscarRemoto("7501", 10));
                Assert.Equal(("Matriz", 12m), (fila.SucursalNombre, fila.Existencia));
            }
        }

        [Fact]
        public void UnTraspasoEnviadoYConfirmadoDejaBienAmbasExistencias()
        {
            using (var nube = new NubeDePrueba())
            using (var matriz = new Sucursal(nube, "Matriz"))
            using (var centro = new Sucursal(nube, "Centro"))
            {
                matriz.Producto("7501", 10m);
                // With two branches enrolled, Matriz's network list holds only Centro. Its Key and
                // Value are passed as the destination.
                var destino = Assert.Single(matriz.Sync.ObtenerSucursalesRed());
                // Two lines of the same product, each within stock but not together, send nothing.
                Assert.Throws<InvalidOperationException>(() => matriz.Traspasos.Crear(destino.Key, destino.Value,
                    new List<TraspasoItemLocal> { new TraspasoItemLocal { Codigo = "7501", Cantidad = 6m }, new TraspasoItemLocal { Codigo = "7501", Cantidad = 6m } }, "", matriz.Usuario));
                Assert.Equal(10m, matriz.Existencia("7501"));
                // Sending 4 returns the transfer's folio, which the receiver must show unchanged.
                string folio = matriz.Traspasos.Crear(destino.Key, destino.Value, new List<TraspasoItemLocal> { new TraspasoItemLocal { Codigo = "7501", Cantidad = 4m } }, "", matriz.Usuario);
                matriz.Sincronizar();
                centro.Sincronizar();

                // After Matriz and then Centro sync, Centro lists one incoming transfer marked
                // "Por recibir".
                var entrante = Assert.Single(centro.Traspasos.Listar());
                Assert.Equal((folio, "Por recibir"), (entrante.Folio, entrante.EstadoTexto));
                centro.Traspasos.Confirmar(entrante.Uid, centro.Usuario);
                // The confirmation travels back: Centro syncs first and then Matriz, after which
                // Matriz reads state "recibido".
                centro.Sincronizar();
                matriz.Sincronizar();

                Assert.Equal("recibido", matriz.Traspasos.Obtener(entrante.Uid).Estado);
                // Matriz holds 10 - 4 = 6 and Centro holds 4 after receiving.
                Assert.Equal((6m, 4m), (matriz.Existencia("7501"), centro.Existencia("7501")));
            }
        }

        [Fact]
        public void LaMatrizQueEligeElServidorPublicaElCatalogoALasDemas()
        {
            using (var nube = new NubeDePrueba())
            using (var matriz = new Sucursal(nube, "Matriz"))
            using (var centro = new Sucursal(nube, "Centro"))
            {
                matriz.Producto("7501", 10m);
                matriz.Sincronizar();
                centro.Sincronizar();

                // After syncing, only the branch named "Matriz" is flagged as matrix in its
                // configuration.
                Assert.Equal((true, false), (matriz.Config.GetBool("sucursal.es_matriz", false), centro.Config.GetBool("sucursal.es_matriz", false)));
                var recibido = centro.Productos.ObtenerPorCodigo("7501");
                // The published catalog brings name and price to Centro, but stock arrives as 0
                // rather than Matriz's 10.
                Assert.Equal(("Croquetas 1kg", 100m, 0m), (recibido.Nombre, recibido.PrecioVenta, recibido.Existencia));
            }
        }
    }
}
