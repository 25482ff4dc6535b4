using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using Kodomo.Access;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// The JSON POST that the access and report clients share: https, or http only to a loopback
    /// address; no redirects; the service's own message on an error status.
    /// </summary>
    internal static class NubeHttp
    {
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>servicio names the service in messages ("acceso", "informes"); https is the refusal of a plain address; error builds the exception thrown.</summary>
        public static T Post<TRequest, T>(string baseAddress, string route, TRequest request, Func<T, string> mensaje, string servicio, string https, Func<string, Exception> error) where T : class
        {
            var uri = new Uri(new Uri(baseAddress), route);
            if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http")) throw error(https);
            using (var content = new ByteArrayContent(WireJson.Encode(request)))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                using (var response = Http.PostAsync(uri, content).ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    var body = response.Content.ReadAsByteArrayAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    T reply = null;
                    try { reply = WireJson.Decode<T>(body); } catch (SerializationException) { } catch (FormatException) { }
                    if (!response.IsSuccessStatusCode) throw error((reply == null ? null : mensaje(reply)) ?? "El servicio de " + servicio + " respondió " + (int)response.StatusCode + ".");
                    return reply ?? throw error("El servicio de " + servicio + " no devolvió una respuesta válida.");
                }
            }
        }
    }
}
