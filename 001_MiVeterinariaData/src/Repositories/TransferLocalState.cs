/*
 * Plain data holders for local transfer synchronisation: account and device state with sequence
 * counters, queued outbound operations with their payload and request hashes, and locally stored
 * receipts. Only the receipt type has logic, decoding its payload on demand.
 */
using Dapper;
using Kodomo.Access.Transfers;
using MiVeterinaria.Core.Interfaces;

namespace MiVeterinaria.Data.Repositories;

public sealed class TransferLocalState
{
    public string AccountId{get;set;} public string BusinessId{get;set;}
    public string BranchId{get;set;} public string DatabaseId{get;set;}
    public string DeviceId{get;set;} public int Generation{get;set;}
    public string Epoch{get;set;} public bool Enabled{get;set;}
    public long LocalStockSequence{get;set;} public long ServerAckSequence{get;set;}
    public long SyncCursor{get;set;} public string BlockedReason{get;set;}
}
public sealed class TransferOutboxEntry
{
    public string OperationId{get;set;} public string OperationType{get;set;}
    public string DocumentId{get;set;} public string ReceiptId{get;set;}
    public string Payload{get;set;} public string PayloadHash{get;set;}
    public string RequestHash{get;set;} public long LocalSequence{get;set;}
}
public sealed class TransferLocalReceipt
{
    public string Id{get;set;} public string DocumentId{get;set;} public string Payload{get;set;} public string PayloadHash{get;set;}
    public string Phase{get;set;} public long? LocalSequence{get;set;} public int UserId{get;set;}
    /// <summary>
    /// Decoding runs on every read of this property, with the stored hash passed alongside the
    /// payload; the result is not cached.
    /// </summary>
    public TransferReceiptRequest Request => TransferRepository.Decode<TransferReceiptRequest>(Payload,PayloadHash);
}
