// Stand-in for the maker's Kodomo.Access client library, written only from this program's calls.
// The callers only test these types and encode them; the fields below are the few a transfers
// service naturally sends (ids, a JSON payload, sequence numbers).
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Kodomo.Access.Transfers
{
    /// <summary>Body of "returns/reserve" and "returns/cancel".</summary>
    [DataContract]
    public sealed class TransferReturnRequest
    {
        [DataMember(Name = "operationId")] public string OperationId { get; set; }
        [DataMember(Name = "returnId")] public string ReturnId { get; set; }
        [DataMember(Name = "documentId")] public string DocumentId { get; set; }
        [DataMember(Name = "payload")] public string Payload { get; set; }
    }

    /// <summary>Body of "enable": the owner's grant that lets this principal use transfers.</summary>
    [DataContract]
    public sealed class TransferGrantRequest
    {
        [DataMember(Name = "context")] public TransferContext Context { get; set; }
        [DataMember(Name = "owner")] public string Owner { get; set; }
        [DataMember(Name = "authority")] public string Authority { get; set; }
    }

    /// <summary>Body of "context" and "sync": who this principal is and where it left off.</summary>
    [DataContract]
    public sealed class TransferContextRequest
    {
        [DataMember(Name = "context")] public TransferContext Context { get; set; }
        [DataMember(Name = "cursor")] public long Cursor { get; set; }
        [DataMember(Name = "localSequence")] public long LocalSequence { get; set; }
    }

    /// <summary>Body of "dispatch": an outgoing transfer document.</summary>
    [DataContract]
    public sealed class TransferDispatchRequest
    {
        [DataMember(Name = "operationId")] public string OperationId { get; set; }
        [DataMember(Name = "documentId")] public string DocumentId { get; set; }
        [DataMember(Name = "localSequence")] public long LocalSequence { get; set; }
        [DataMember(Name = "payload")] public string Payload { get; set; }
    }

    /// <summary>Body of "receipts/reserve": the receipt of an incoming document (also kept in the local outbox).</summary>
    [DataContract]
    public sealed class TransferReceiptRequest
    {
        [DataMember(Name = "operationId")] public string OperationId { get; set; }
        [DataMember(Name = "documentId")] public string DocumentId { get; set; }
        [DataMember(Name = "receiptId")] public string ReceiptId { get; set; }
        [DataMember(Name = "localSequence")] public long LocalSequence { get; set; }
        [DataMember(Name = "payload")] public string Payload { get; set; }
    }

    /// <summary>Body of "operations/ack": operations and the server sequence this principal has applied.</summary>
    [DataContract]
    public sealed class TransferAckRequest
    {
        [DataMember(Name = "operationIds")] public List<string> OperationIds { get; set; }
        [DataMember(Name = "serverSequence")] public long ServerSequence { get; set; }
    }
}
