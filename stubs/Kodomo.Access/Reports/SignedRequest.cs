// Stand-in for the maker's Kodomo.Access client library, written only from this program's calls.
using System.Runtime.Serialization;

namespace Kodomo.Access.Reports
{
    /// <summary>
    /// A signed report request, built by <see cref="ReportSigning.Sign{T}"/>. Payload is the
    /// request body as JSON text; see ReportSigning for the signed canonical string.
    /// </summary>
    [DataContract]
    public sealed class SignedRequest
    {
        [DataMember(Name = "clientId")] public string ClientId { get; set; }
        [DataMember(Name = "operation")] public string Operation { get; set; }
        [DataMember(Name = "payload")] public string Payload { get; set; }
        [DataMember(Name = "issuedUtc")] public string IssuedUtc { get; set; }
        [DataMember(Name = "nonce")] public string Nonce { get; set; }
        [DataMember(Name = "signature")] public string Signature { get; set; }
    }
}
