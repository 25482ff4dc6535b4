/*
 * Sends the reports service's requests. Send posts a SignedRequest built by the caller to a route
 * under the given base address, or under the default address when none was given, and reads back
 * an EmailReportReply. Failures raised through NubeHttp.Post are built as EmailReportException
 * from a message. Because that type derives from InvalidOperationException, EmailReportService
 * records its message as the send error. The DataContract classes fix the JSON names of the reply
 * and of the two payloads the caller signs.
 */
using System;
using System.Runtime.Serialization;
using Kodomo.Access.Reports;
using MiVeterinaria.Data;

namespace MiVeterinaria.Services
{
    /// <summary>Posts signed report requests to the reports service ("registro", "envios").</summary>
    public sealed class EmailReportClient
    {
        readonly string baseAddress;

        /// <summary>Without an address, ServidoresNube.Nube + "/veterinaria-local-informes/api/v1/", read on each request.</summary>
        public EmailReportClient(string baseAddress = null) { this.baseAddress = baseAddress; }

        public EmailReportReply Send(string route, SignedRequest request) =>
            NubeHttp.Post<SignedRequest, EmailReportReply>(baseAddress ?? ServidoresNube.Nube + "/veterinaria-local-informes/api/v1/", route, request, r => r.Message, "informes", "Los informes por correo requieren HTTPS.", m => new EmailReportException(m));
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
        /// <summary>
        /// EmailReportService builds it as kind, a dash and period, for example "corte-12", and
        /// uses it as the informes_envios row id. INSERT OR IGNORE on that id keeps a second
        /// queueing of the same report from adding a row.
        /// </summary>
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "kind")] public string Kind { get; set; }
        [DataMember(Name = "period")] public string Period { get; set; }
        [DataMember(Name = "subject")] public string Subject { get; set; }
        [DataMember(Name = "body")] public string Body { get; set; }
    }

    /// <summary>
    /// Deriving from InvalidOperationException lets EmailReportService.Send catch it in its
    /// InvalidOperationException handler and store the message on the row as its error.
    /// </summary>
    public sealed class EmailReportException : InvalidOperationException
    {
        public EmailReportException(string message) : base(message) { }
    }
}
