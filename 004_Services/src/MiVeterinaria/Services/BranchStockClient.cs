using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Kodomo.Access;
using Kodomo.Access.BranchStock;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// The cloud's branch stock API (base …/inventario-sucursales/): POST publish with this
    /// branch's rows, POST search with a <see cref="StockQuery"/>. Both carry the device token.
    /// </summary>
    public sealed class BranchStockClient : IDisposable
    {
        private readonly HttpClient http;

        public BranchStockClient(string baseUrl)
        {
            var uri = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/");
            // Plain http only for a loopback address, as in TransferClient.
            if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http"))
                throw new ArgumentException("La consulta de existencias requiere HTTPS.");
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                BaseAddress = uri, Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 8388608L
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("MiVeterinaria/" + typeof(BranchStockClient).Assembly.GetName().Version.ToString(3));
        }

        public Task PublishAsync(string token, StockPublication publication, CancellationToken cancellation) =>
            EnviarAsync("publish", token, WireJson.Encode(publication), cancellation);

        public async Task<StockSearchReply> SearchAsync(string token, StockQuery query, CancellationToken cancellation)
        {
            var payload = await EnviarAsync("search", token, WireJson.Encode(query), cancellation).ConfigureAwait(false);
            try { return WireJson.Decode<StockSearchReply>(payload); }
            catch (Exception x) when (x is SerializationException || x is FormatException) { throw new InvalidDataException("La nube no devolvió una respuesta de existencias válida."); }
        }

        /// <summary>Non-success statuses throw InvalidOperationException with the cloud's message.</summary>
        private async Task<byte[]> EnviarAsync(string ruta, string token, byte[] cuerpo, CancellationToken cancellation)
        {
            if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Vincula esta sucursal desde Cuenta y servicios.");
            using (var request = new HttpRequestMessage(HttpMethod.Post, ruta) { Content = new ByteArrayContent(cuerpo) })
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response;
                try { response = await http.SendAsync(request, cancellation).ConfigureAwait(false); }
                catch (Exception x) when (x is HttpRequestException || x is TaskCanceledException && !cancellation.IsCancellationRequested)
                { throw new InvalidOperationException("No se pudo conectar con la nube. Revisa la conexión a internet.", x); }
                using (response)
                {
                    var payload = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (response.IsSuccessStatusCode) return payload;
                    string mensaje = null;
                    try { mensaje = WireJson.Decode<StockSearchReply>(payload)?.Message; } catch (Exception) { }
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(mensaje) ? "La nube no aceptó la consulta de existencias." : mensaje);
                }
            }
        }

        public void Dispose() => http.Dispose();
    }

    /// <summary>
    /// All of this branch's active products, replacing what it published before. BranchId and
    /// Generation must still be the token's branch and its current primary generation.
    /// </summary>
    [DataContract]
    public sealed class StockPublication
    {
        [DataMember(Name = "branchId")] public string BranchId { get; set; }
        [DataMember(Name = "generation")] public int Generation { get; set; }
        /// <summary>Code, name, stock, price and updatedUtc; the branch fields stay empty.</summary>
        [DataMember(Name = "rows")] public List<StockSearchRow> Rows { get; set; }
    }
}
