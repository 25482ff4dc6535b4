using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dapper;
using Kodomo.Access;
using Kodomo.Access.Transfers;
using MiVeterinaria.Core.Interfaces;

namespace MiVeterinaria.Data.Repositories;

/// <summary>
/// Local state of cloud transfers (transfers-schema.sql): the transfer_state row and the outbox.
/// </summary>
public sealed class TransferRepository : RepositoryBase
{
    /// <summary>Same limit the transfers client puts on a request body.</summary>
    private const int MaxPayload = 262144;

    public TransferRepository(IDbConnectionFactory factory) : base(factory) { }

    public TransferLocalState Estado()
    {
        using (var c = Open())
            return c.QuerySingle<TransferLocalState>("SELECT * FROM transfer_state WHERE id = 1");
    }

    /// <summary>Stores the context and epoch the server gave; enabling also clears a block.</summary>
    public void GuardarContexto(TransferContext x, string epoch, bool habilitar)
    {
        using (var c = Open())
            c.Execute(@"UPDATE transfer_state SET account_id = @AccountId, business_id = @BusinessId, branch_id = @BranchId,
                database_id = @DatabaseId, device_id = @DeviceId, generation = @Generation, epoch = @epoch,
                enabled = CASE WHEN @habilitar THEN 1 ELSE enabled END,
                blocked_reason = CASE WHEN @habilitar THEN NULL ELSE blocked_reason END
                WHERE id = 1", new { x.AccountId, x.BusinessId, x.BranchId, x.DatabaseId, x.DeviceId, x.Generation, epoch, habilitar });
    }

    public void Bloquear(string motivo)
    {
        using (var c = Open())
            c.Execute("UPDATE transfer_state SET blocked_reason = @motivo WHERE id = 1", new { motivo });
    }

    public void GuardarCursor(long cursor)
    {
        using (var c = Open())
            c.Execute("UPDATE transfer_state SET sync_cursor = @cursor WHERE id = 1", new { cursor });
    }

    public List<TransferOutboxEntry> Pendientes()
    {
        using (var c = Open())
            return c.Query<TransferOutboxEntry>("SELECT * FROM transfer_outbox ORDER BY local_sequence, operation_id").ToList();
    }

    /// <summary>The server accepted the operation: it leaves the outbox and its sequence counts as acknowledged.</summary>
    public void Confirmar(TransferOutboxEntry e)
    {
        using (var c = Open())
        using (var tx = c.BeginTransaction())
        {
            c.Execute("DELETE FROM transfer_outbox WHERE operation_id = @OperationId", new { e.OperationId }, tx);
            c.Execute("UPDATE transfer_state SET server_ack_sequence = MAX(server_ack_sequence, @LocalSequence) WHERE id = 1", new { e.LocalSequence }, tx);
            tx.Commit();
        }
    }

    /// <summary>
    /// Decodes a stored request after checking it against its hash (AccessTokens.Hash of the
    /// payload text); a payload changed since it was written throws InvalidDataException.
    /// </summary>
    public static T Decode<T>(string payload, string payloadHash)
    {
        if (payload == null || !string.Equals(AccessTokens.Hash(payload), payloadHash, StringComparison.Ordinal))
            throw new InvalidDataException("El documento de traspaso guardado no coincide con su huella.");
        return TransfersJson.Decode<T>(Encoding.UTF8.GetBytes(payload), MaxPayload);
    }
}
