using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Kodomo.Access.Transfers;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// Cloud transfers between the business's branches, run by the branch's primary computer:
    /// enabling with the owner's grant, the periodic context and sync, and the branch directory.
    /// </summary>
    public sealed class TransferService
    {
        private readonly TransferRepository repo;
        private readonly ITransferClient client;
        private readonly Func<TransferConnection> connection;
        private readonly bool primaryAtStart;
        private readonly AppSession session;
        private int running;
        private DateTime? lastSyncUtc;
        private string lastError;
        private List<TransferPeer> peers = new List<TransferPeer>();

        /// <summary>
        /// The primary when the program started, or since: a link made later (the first-run
        /// wizard links only from the computer that keeps the data) counts without a restart.
        /// </summary>
        private bool isPrimary => primaryAtStart || connection() != null;

        public TransferService(IDbConnectionFactory factory, ITransferClient client, Func<TransferConnection> connection, bool isPrimary, AppSession session)
        {
            repo = new TransferRepository(factory); this.client = client; this.connection = connection; primaryAtStart = isPrimary; this.session = session;
        }

        public TransferStatus State()
        {
            var local = repo.Estado(); var c = connection();
            return new TransferStatus
            {
                IsPrimary = isPrimary, Linked = c != null, Enabled = local.Enabled, BlockedReason = local.BlockedReason,
                Pending = repo.Pendientes().Count, LastSyncUtc = lastSyncUtc, LastError = lastError, Context = c?.Context, Peers = peers
            };
        }

        /// <summary>The owner's one-time grant (authority) enables transfers for this branch.</summary>
        public async Task HabilitarDesdeCuentaAsync(string owner, string authority)
        {
            var c = Conexion();
            var reply = await client.RequestAsync("enable", c.DeviceToken, new TransferGrantRequest { Context = c.Context, Owner = owner, Authority = authority }, null).ConfigureAwait(false);
            repo.GuardarContexto(reply.Context ?? c.Context, reply.Epoch, true);
        }

        /// <summary>The business's branches as the cloud lists them (traspasos.ver).</summary>
        public async Task<List<TransferPeer>> DirectoryAsync()
        {
            if (!session.TienePermiso(Permisos.TraspasosVer)) throw new UnauthorizedAccessException("Tu usuario no tiene permiso para consultar las sucursales.");
            var c = Conexion();
            var reply = await client.RequestAsync("directory", c.DeviceToken, null, repo.Estado().Epoch).ConfigureAwait(false);
            return peers = reply.Peers ?? new List<TransferPeer>();
        }

        /// <summary>
        /// Timer work of the primary while linked and enabled: refreshes the context and epoch,
        /// sends the outbox and syncs. A 410 or a generation conflict means another computer is
        /// now the branch's primary: transfers stay blocked here until enabled again.
        /// </summary>
        public async Task TickAsync()
        {
            if (!isPrimary || Interlocked.Exchange(ref running, 1) == 1) return;
            try
            {
                var c = connection(); var local = repo.Estado();
                if (c == null || !local.Enabled || local.BlockedReason != null) return;
                var reply = await client.RequestAsync("context", c.DeviceToken, new TransferContextRequest { Context = c.Context, Cursor = local.SyncCursor, LocalSequence = local.LocalStockSequence }, local.Epoch).ConfigureAwait(false);
                repo.GuardarContexto(reply.Context ?? c.Context, reply.Epoch, false);
                foreach (var e in repo.Pendientes())
                {
                    await client.RequestAsync(e.OperationType, c.DeviceToken, Solicitud(e), reply.Epoch).ConfigureAwait(false);
                    repo.Confirmar(e);
                }
                local = repo.Estado();
                reply = await client.RequestAsync("sync", c.DeviceToken, new TransferContextRequest { Context = c.Context, Cursor = local.SyncCursor, LocalSequence = local.ServerAckSequence }, local.Epoch).ConfigureAwait(false);
                repo.GuardarCursor(reply.Cursor);
                if (reply.Peers != null) peers = reply.Peers;
                lastSyncUtc = DateTime.UtcNow; lastError = null;
            }
            catch (TransferRequestException ex) when (ex.Status == 410 || ex.Code == "generacion")
            {
                repo.Bloquear("Otra computadora es ahora la principal de esta sucursal. Vuelve a habilitar los traspasos desde Cuenta y servicios.");
                lastError = ex.Message;
            }
            catch (Exception ex) { lastError = ex.Message; }
            finally { Interlocked.Exchange(ref running, 0); }
        }

        private TransferConnection Conexion()
        {
            if (!isPrimary) throw new InvalidOperationException("Los traspasos en nube se usan desde la computadora principal.");
            return connection() ?? throw new InvalidOperationException("Vincula la cuenta de nube de la computadora principal antes de usar traspasos.");
        }

        private static object Solicitud(TransferOutboxEntry e)
        {
            switch (e.OperationType)
            {
                case "dispatch": return TransferRepository.Decode<TransferDispatchRequest>(e.Payload, e.PayloadHash);
                case "receipts/reserve": return TransferRepository.Decode<TransferReceiptRequest>(e.Payload, e.PayloadHash);
                case "returns/reserve": case "returns/cancel": return TransferRepository.Decode<TransferReturnRequest>(e.Payload, e.PayloadHash);
                default: throw new InvalidDataException("Operación de traspaso desconocida: " + e.OperationType);
            }
        }
    }
}
