// Stand-in for the maker's Kodomo.Access client library, written only from this program's calls.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Kodomo.Access.Transfers
{
    /// <summary>The account, business, branch and device this principal works for.</summary>
    [DataContract]
    public sealed class TransferContext
    {
        [DataMember(Name = "accountId")] public string AccountId { get; set; }
        [DataMember(Name = "businessId")] public string BusinessId { get; set; }
        [DataMember(Name = "businessName")] public string BusinessName { get; set; }
        [DataMember(Name = "branchId")] public string BranchId { get; set; }
        [DataMember(Name = "branchName")] public string BranchName { get; set; }
        [DataMember(Name = "databaseId")] public string DatabaseId { get; set; }
        [DataMember(Name = "deviceId")] public string DeviceId { get; set; }
        [DataMember(Name = "generation")] public int Generation { get; set; }
    }

    /// <summary>One branch of the business in the directory. Dates are ISO-8601 UTC text or null.</summary>
    [DataContract]
    public sealed class TransferPeer
    {
        [DataMember(Name = "businessId")] public string BusinessId { get; set; }
        [DataMember(Name = "branchId")] public string BranchId { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "hasPrimary")] public bool HasPrimary { get; set; }
        [DataMember(Name = "enabled")] public bool Enabled { get; set; }
        [DataMember(Name = "returnsSupported")] public bool ReturnsSupported { get; set; }
        [DataMember(Name = "lastCommunicationUtc")] public string LastCommunicationUtc { get; set; }
        [DataMember(Name = "lastBackupUtc")] public string LastBackupUtc { get; set; }
    }

    /// <summary>
    /// Every transfers response. Message and Code describe an error (or a notice); Peers is the
    /// directory and Context the server's view of this branch, when the route returns them.
    /// </summary>
    [DataContract]
    public sealed class TransferReply
    {
        [DataMember(Name = "message")] public string Message { get; set; }
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "peers")] public List<TransferPeer> Peers { get; set; }
        [DataMember(Name = "context")] public TransferContext Context { get; set; }
        /// <summary>The branch's current transfers epoch ("enable", "context", "sync"); sent back as X-Transfers-Epoch.</summary>
        [DataMember(Name = "epoch")] public string Epoch { get; set; }
        /// <summary>The server sequence the branch has reached ("sync") or was given to an operation.</summary>
        [DataMember(Name = "cursor")] public long Cursor { get; set; }
    }
}
