/*
 * Sends authenticated requests for branch transfers to a remote service over HTTPS and returns the
 * decoded reply. The constructor fixes one HttpClient with base address, timeout, response size
 * cap and user agent, and every call to RequestAsync reuses it until Dispose. RequestAsync checks
 * the token and the route against a fixed set, encodes the payload by its type, sends GET for
 * query routes and POST with JSON for the rest, then maps error statuses to
 * TransferRequestException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Kodomo.Access.Transfers;
namespace MiVeterinaria.Services
{
    public sealed class TransferClient : ITransferClient, IDisposable
    {
        private readonly HttpClient http;
        public TransferClient(HttpMessageHandler handler = null,string baseUrl = "https://transfers.example/veterinaria-local-traspasos/api/v1/")
        {
            var uri = new Uri(baseUrl);
            // Plain http is accepted only for loopback addresses, so a local test server can run
            // without a certificate.
            if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http"))
                throw new ArgumentException("Los traspasos requieren HTTPS.");
            // Only the default handler gets redirects turned off; a handler passed in by the
            // caller keeps its own settings.
            if(handler == null){handler=new HttpClientHandler();((HttpClientHandler)handler).AllowAutoRedirect=false;}
            http = new HttpClient(handler){BaseAddress=uri,Timeout=TimeSpan.FromSeconds(30),MaxResponseContentBufferSize=8388608L};
            http.DefaultRequestHeaders.UserAgent.ParseAdd("MiVeterinaria/" + typeof(TransferClient).Assembly.GetName().Version.ToString(3));
        }
        public async Task<TransferReply> RequestAsync(string route,string token,object data,string epoch,CancellationToken cancellation = default(CancellationToken))
        {
            if(string.IsNullOrWhiteSpace(token))throw new InvalidOperationException("Vincula la cuenta de nube de la computadora principal antes de usar traspasos.");
            // && binds tighter than ||, so a route is a query either when it is "directory" or
            // when it is "returns/options/" followed by a Guid in "N" form, which is 32 hex digits
            // with no hyphens.
            Guid returnId; var query = route=="directory" || route.StartsWith("returns/options/",StringComparison.Ordinal) && Guid.TryParseExact(route.Substring("returns/options/".Length),"N",out returnId);
            if(!query && route!="returns/reserve" && route!="returns/cancel" && route!="enable" && route!="context" && route!="sync" && route!="dispatch" && route!="receipts/reserve" && route!="operations/ack") throw new ArgumentException("Ruta de traspasos no permitida.");
            // Query routes send an empty body; any other data type encodes to null and is
            // rejected, and encoded bodies above 262144 bytes are refused before sending.
            var body = query?new byte[0]:data is TransferReturnRequest rq?TransfersJson.Encode(rq):data is TransferGrantRequest gr?TransfersJson.Encode(gr):data is TransferContextRequest cx?TransfersJson.Encode(cx):data is TransferDispatchRequest dsp?TransfersJson.Encode(dsp):data is TransferReceiptRequest rec?TransfersJson.Encode(rec):data is TransferAckRequest ack?TransfersJson.Encode(ack):null;if(body == null)throw new ArgumentException("Solicitud de traspasos inválida.");if(body.Length>262144)throw new ArgumentException("El documento supera el tamaño permitido.");
            using(var request=new HttpRequestMessage(query?HttpMethod.Get:HttpMethod.Post,route)){
                request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
                // The epoch header is sent only when the caller has one.
                if(!string.IsNullOrEmpty(epoch))request.Headers.Add("X-Transfers-Epoch",epoch);
                if(!query){request.Content=new ByteArrayContent(body);request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");}
                using(var response=await http.SendAsync(request,cancellation).ConfigureAwait(false)){
                    // The whole body is read before checking its length against the same
                    // 8388608-byte limit used for decoding.
                    var payload=await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false); if(payload.Length>8388608)throw new InvalidDataException("La respuesta de traspasos supera el límite permitido.");
                    // Decode errors are swallowed so that an error status is still reported below,
                    // with the fallback message in place of the server's.
                    TransferReply reply=null; try{reply=TransfersJson.Decode<TransferReply>(payload,8388608);}catch(SerializationException){}catch(FormatException){}
                    // On failure the server's message and code are used when the body decoded,
                    // otherwise the generic message and a null code.
                    if(!response.IsSuccessStatusCode)throw new TransferRequestException((int)response.StatusCode,reply?.Message??"No se pudo confirmar la operación con la nube. Conserva el documento y vuelve a sincronizar.",reply?.Code);
                    // A success status whose body did not decode still throws.
                    return reply??throw new InvalidDataException("El servicio no devolvió una respuesta de traspasos válida.");
                }
            }
        }
        public void Dispose() { http.Dispose(); }
    }
    /// <summary>
    /// Pairs a device token with its transfer context, with no behaviour of its own.
    /// </summary>
    public sealed class TransferConnection {
        public string DeviceToken { get; set; }
        public TransferContext Context { get; set; }
    }
}
