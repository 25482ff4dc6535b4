using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using Kodomo.Access;
using Kodomo.Access.Reports;
using MiVeterinaria.Data;

namespace MiVeterinaria.Services
{
    /// <summary>Posts signed report requests to the reports service ("registro", "envios").</summary>
    public sealed class EmailReportClient
    {
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
        readonly string baseAddress;

        /// <summary>Without an address, ServidoresNube.Nube + "/veterinaria-local-informes/api/v1/", read on each request.</summary>
        public EmailReportClient(string baseAddress = null) { this.baseAddress = baseAddress; }

        public EmailReportReply Send(string route, SignedRequest request)
        {
            var uri = new Uri(new Uri(baseAddress ?? ServidoresNube.Nube + "/veterinaria-local-informes/api/v1/"), route);
            if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http")) throw new EmailReportException("Los informes por correo requieren HTTPS.");
            using (var content = new ByteArrayContent(WireJson.Encode(request)))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                using (var response = Http.PostAsync(uri, content).ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    var body = response.Content.ReadAsByteArrayAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    EmailReportReply reply = null;
                    try { reply = WireJson.Decode<EmailReportReply>(body); } catch (SerializationException) { } catch (FormatException) { }
                    if (!response.IsSuccessStatusCode) throw new EmailReportException(reply?.Message ?? "El servicio de informes respondió " + (int)response.StatusCode + ".");
                    return reply ?? throw new EmailReportException("El servicio de informes no devolvió una respuesta válida.");
                }
            }
        }
    }

    [DataContract]
    public sealed class EmailReportReply
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "clientId")] public string ClientId { get; set; }
        [DataMember(Name = "estado")] public string State { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; }
    }

    /// <summary>Payload of "registro": the public key and where this branch's reports go.</summary>
    [DataContract]
    public sealed class EmailReportRegistration
    {
        [DataMember(Name = "modulus")] public string Modulus { get; set; }
        [DataMember(Name = "exponent")] public string Exponent { get; set; }
        [DataMember(Name = "email")] public string Email { get; set; }
        [DataMember(Name = "business")] public string Business { get; set; }
        [DataMember(Name = "branch")] public string Branch { get; set; }
        [DataMember(Name = "machine")] public string Machine { get; set; }
    }

    /// <summary>Payload of "envio": one report; Id is unique per kind and period.</summary>
    [DataContract]
    public sealed class EmailReportMessage
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "kind")] public string Kind { get; set; }
        [DataMember(Name = "period")] public string Period { get; set; }
        [DataMember(Name = "subject")] public string Subject { get; set; }
        [DataMember(Name = "body")] public string Body { get; set; }
    }

    public sealed class EmailReportException : InvalidOperationException
    {
        public EmailReportException(string message) : base(message) { }
    }
}
