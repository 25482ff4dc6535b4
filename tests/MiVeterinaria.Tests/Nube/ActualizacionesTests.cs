/*
 * Runs the update client against the in-process test cloud. A check from version 0.0.1 must find
 * the release the server's settings name. The installer is then downloaded into the cloud's temp
 * folder and verified against that release. A second check from the release's own version must
 * find nothing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MiVeterinaria.Services.Updates;
using Xunit;

namespace MiVeterinaria.Tests.Nube
{
    public class ActualizacionesTests
    {
        // UpdateClient lee la dirección de ServidoresNube.Descargas; este manejador manda cada
        // petición a la nube de prueba con la misma ruta.
        private sealed class HaciaNube : DelegatingHandler
        {
            private readonly Uri _base;
            /// <summary>
            /// Redirects are turned off on the inner handler, so a redirect response from the
            /// server reaches the client as-is instead of being followed by the handler.
            /// </summary>
            public HaciaNube(string baseUrl) : base(new HttpClientHandler { AllowAutoRedirect = false }) { _base = new Uri(baseUrl); }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Only the path and query of the original address are kept. A request for /a/b?c
                // on any host therefore goes to /a/b?c on the test server.
                request.RequestUri = new Uri(_base, request.RequestUri.PathAndQuery);
                return base.SendAsync(request, cancellationToken);
            }
        }

        [Fact]
        public async Task UnaActualizacionSeEncuentraYSeDescargaVerificada()
        {
            using (var nube = new NubeDePrueba())
            using (var cliente = new UpdateClient(new HaciaNube(nube.Base)))
            {
                var update = await cliente.CheckAsync(new Version(0, 0, 1), CancellationToken.None);

                Assert.NotNull(update);
                Assert.Equal(nube.Servidor.Ajustes.Get("actualizaciones.version"), update.Release.Version);
                var archivo = await cliente.DownloadAsync(update, Path.Combine(nube.Carpeta, "descargas"), null, CancellationToken.None);
                using (var f = File.OpenRead(archivo)) UpdateManifest.VerifyInstaller(f, update.Release);
                // Checking from exactly the released version returns null, so an equal version
                // does not count as an update.
                Assert.Null(await cliente.CheckAsync(new Version(update.Release.Version), CancellationToken.None));
            }
        }
    }
}
