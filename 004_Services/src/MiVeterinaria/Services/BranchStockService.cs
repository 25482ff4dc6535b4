using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Kodomo.Access.BranchStock;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Data.Repositories;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// Publishes this branch's stock to the cloud while it is linked as the primary computer, and
    /// searches the other branches of the same business.
    /// </summary>
    public class BranchStockService
    {
        private static readonly TimeSpan Intervalo = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan Reintento = TimeSpan.FromMinutes(1);
        private readonly IDbConnectionFactory factory;
        private readonly BranchStockClient client;
        private readonly Func<BranchStockConnection> conexion;

        public BranchStockService(IDbConnectionFactory factory, BranchStockClient client, Func<BranchStockConnection> conexion)
        {
            this.factory = factory; this.client = client; this.conexion = conexion;
        }

        /// <summary>
        /// Until cancelled: publishes, then waits 5 minutes; after a failure, or while not linked,
        /// waits 1 minute. The connection is read on every round, so unlinking stops publishing.
        /// </summary>
        public async Task RunAgent(CancellationToken cancel)
        {
            while (!cancel.IsCancellationRequested)
            {
                var espera = Reintento;
                try
                {
                    var c = conexion();
                    if (c != null) { await Publicar(c, cancel).ConfigureAwait(false); espera = Intervalo; }
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return; }
                catch (Exception) { }
                try { await Task.Delay(espera, cancel).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }

        public Task<StockSearchReply> Search(StockQuery query, CancellationToken cancel)
        {
            var c = conexion() ?? throw new InvalidOperationException("Vincula esta sucursal desde Cuenta y servicios.");
            return client.SearchAsync(c.DeviceToken, query, cancel);
        }

        /// <summary>
        /// Active products with a code: the trimmed barcode, else the trimmed clave (the sync's
        /// rule). fecha_modificacion is local time and is sent as UTC.
        /// </summary>
        private Task Publicar(BranchStockConnection c, CancellationToken cancel)
        {
            var filas = new ProductoRepository(factory).Listar(true)
                .Select(p => new { p, codigo = !string.IsNullOrWhiteSpace(p.CodigoBarras) ? p.CodigoBarras.Trim() : p.Clave?.Trim() })
                .Where(x => !string.IsNullOrEmpty(x.codigo))
                .Select(x => new StockSearchRow
                {
                    Code = x.codigo, Name = x.p.Nombre, Stock = x.p.Existencia, Price = x.p.PrecioVenta,
                    UpdatedUtc = x.p.FechaModificacion == default(DateTime) ? null
                        : DateTime.SpecifyKind(x.p.FechaModificacion, DateTimeKind.Local).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                }).ToList();
            return client.PublishAsync(c.DeviceToken, new StockPublication { BranchId = c.BranchId, Generation = c.Generation, Rows = filas }, cancel);
        }
    }

    /// <summary>This primary computer's link to its branch, read on each use (AppServices.ConexionStock).</summary>
    public sealed class BranchStockConnection
    {
        public string DeviceToken { get; set; }
        public string DeviceId { get; set; }
        public string BranchId { get; set; }
        public string BusinessId { get; set; }
        public int Generation { get; set; }
    }
}
