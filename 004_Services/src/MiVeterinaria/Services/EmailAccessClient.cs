using System;
using System.Runtime.Serialization;
using MiVeterinaria.Data;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// Posts to the access service ("codigo", "verificar", "avisos"). Its answers come signed;
    /// EmailAccessService checks them.
    /// </summary>
    public sealed class EmailAccessClient
    {
        readonly string baseAddress;

        /// <summary>Without an address, ServidoresNube.Nube + "/veterinaria-local-acceso/api/v1/", read on each request.</summary>
        public EmailAccessClient(string baseAddress = null) { this.baseAddress = baseAddress; }

        public AccessSignedReply Send(string route, AccessRequest request) =>
            NubeHttp.Post<AccessRequest, AccessSignedReply>(baseAddress ?? ServidoresNube.Nube + "/veterinaria-local-acceso/api/v1/", route, request, r => r.Message, "acceso", "El acceso por correo requiere HTTPS.", m => new InvalidOperationException(m));
    }

    /// <summary>Body of every access request. Purpose is "cuenta" (owner verification) or "recuperacion" (sign-in).</summary>
    [DataContract]
    public sealed class AccessRequest
    {
        [DataMember(Name = "email")] public string Email { get; set; }
        [DataMember(Name = "machine")] public string Machine { get; set; }
        [DataMember(Name = "purpose")] public string Purpose { get; set; }
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "nonce")] public string Nonce { get; set; }
        [DataMember(Name = "subject")] public string Subject { get; set; }
        [DataMember(Name = "text")] public string Text { get; set; }
    }

    /// <summary>
    /// The server's answer: Payload is an AccessAnswer as JSON text and Signature the base64
    /// RSA PKCS#1 v1.5 SHA-256 signature of its UTF-8 bytes. Errors carry only Message.
    /// </summary>
    [DataContract]
    public sealed class AccessSignedReply
    {
        [DataMember(Name = "payload")] public string Payload { get; set; }
        [DataMember(Name = "signature")] public string Signature { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
    }

    /// <summary>What the server signs: the request it answers (operation, purpose, email, machine, nonce) and the result.</summary>
    [DataContract]
    public sealed class AccessAnswer
    {
        [DataMember(Name = "operation")] public string Operation { get; set; }
        [DataMember(Name = "purpose")] public string Purpose { get; set; }
        [DataMember(Name = "email")] public string Email { get; set; }
        [DataMember(Name = "machine")] public string Machine { get; set; }
        [DataMember(Name = "nonce")] public string Nonce { get; set; }
        [DataMember(Name = "mask")] public string Mask { get; set; }
        [DataMember(Name = "accountId")] public string AccountId { get; set; }
        /// <summary>Owner session for the account service (Bearer), given by "verificar" with purpose "cuenta".</summary>
        [DataMember(Name = "ownerToken")] public string OwnerToken { get; set; }
        [DataMember(Name = "expiresUtc")] public string ExpiresUtc { get; set; }
    }
}
