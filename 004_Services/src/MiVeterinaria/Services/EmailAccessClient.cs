using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using Kodomo.Access;
using MiVeterinaria.Data;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// Posts to the access service ("codigo", "verificar", "avisos"). Its answers come signed;
    /// EmailAccessService checks them.
    /// </summary>
    public sealed class EmailAccessClient
    {
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
        readonly string baseAddress;

        /// <summary>Without an address, ServidoresNube.Nube + "/veterinaria-local-acceso/api/v1/", read on each request.</summary>
        public EmailAccessClient(string baseAddress = null) { this.baseAddress = baseAddress; }

        public AccessSignedReply Send(string route, AccessRequest request)
        {
            var uri = new Uri(new Uri(baseAddress ?? ServidoresNube.Nube + "/veterinaria-local-acceso/api/v1/"), route);
            if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http")) throw new InvalidOperationException("El acceso por correo requiere HTTPS.");
            using (var content = new ByteArrayContent(WireJson.Encode(request)))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                using (var response = Http.PostAsync(uri, content).ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    var body = response.Content.ReadAsByteArrayAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    AccessSignedReply reply = null;
                    try { reply = WireJson.Decode<AccessSignedReply>(body); } catch (SerializationException) { } catch (FormatException) { }
                    if (!response.IsSuccessStatusCode) throw new InvalidOperationException(reply?.Message ?? "El servicio de acceso respondió " + (int)response.StatusCode + ".");
                    return reply ?? throw new InvalidOperationException("El servicio de acceso no devolvió una respuesta válida.");
                }
            }
        }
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
