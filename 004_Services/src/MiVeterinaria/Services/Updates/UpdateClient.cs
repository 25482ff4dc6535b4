/*
 * Checks the download server for a newer signed release and downloads its installer into a given
 * directory. CheckAsync fetches the notice, verifies it through UpdateManifest and returns an
 * UpdateCheck only when the release is newer than the running version. DownloadAsync takes that
 * result, reuses an installer already on disk if it still verifies, and otherwise streams a new
 * copy into a temporary file that is verified before being renamed. Both calls share one
 * HttpClient, are capped at three minutes and read bodies through CopyBounded.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace MiVeterinaria.Services.Updates
{
    public sealed class UpdateCheck
    {
        /// <summary>
        /// Holds the exact bytes that passed verification, kept next to the parsed release.
        /// </summary>
        public byte[] Envelope { get; set; }
        public UpdateRelease Release { get; set; }
    }

    public sealed class UpdateClient : IDisposable
    {
        private readonly HttpClient client;

        public UpdateClient(HttpMessageHandler handler = null)
        {
            // The default handler does not follow redirects, so any 3xx answer is treated as a
            // non-200 failure. A handler supplied by the caller is used as given.
            client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false });
            client.Timeout = TimeSpan.FromMinutes(3);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("MiVeterinaria-Updater/1.0");
            client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
        }

        public async Task<UpdateCheck> CheckAsync(Version current, CancellationToken cancellation,
            string publicKey = null)
        {
            // The linked source cancels when the caller cancels or after three minutes, whichever
            // comes first.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                timeout.CancelAfter(TimeSpan.FromMinutes(3));
                cancellation = timeout.Token;
                // ResponseHeadersRead lets the size be checked before any of the body is read.
                using (var response = await client.GetAsync(
                    MiVeterinaria.Data.ServidoresNube.Descargas + "/actualizaciones/mi-veterinaria-pos/windows/stable.json",
                    HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new IOException("No se pudo consultar la actualización. Intenta de nuevo más tarde.");
                    // A missing Content-Length makes this comparison false, so in that case the
                    // 128 KiB limit is enforced only by CopyBounded.
                    if (response.Content.Headers.ContentLength > 128L * 1024L)
                        throw new InvalidDataException("El aviso de actualización es demasiado grande.");
                    byte[] bytes;
                    // Disposing the response on cancellation also interrupts a pending read that
                    // does not observe the token.
                    using (cancellation.Register(() => response.Dispose()))
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new MemoryStream())
                    {
                        await CopyBounded(input, output, 128L * 1024L, null, cancellation)
                            .ConfigureAwait(false);
                        bytes = output.ToArray();
                    }

                    // Verification uses the current UTC time and the optional public key. A
                    // release that is not newer yields null.
                    UpdateRelease release = UpdateManifest.Verify(bytes, DateTimeOffset.UtcNow, publicKey);
                    return UpdateManifest.IsNewer(release, current)
                        ? new UpdateCheck { Envelope = bytes, Release = release }
                        : null;
                }
            }
        }

        public async Task<string> DownloadAsync(
            UpdateCheck update, string protectedDirectory,
            IProgress<int> progress, CancellationToken cancellation)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                timeout.CancelAfter(TimeSpan.FromMinutes(3));
                cancellation = timeout.Token;
                if (update?.Release == null)
                    throw new ArgumentException("Falta una actualización verificada.");
                UpdateRelease release = update.Release;
                Directory.CreateDirectory(protectedDirectory);
                // The file name contains the release version, so each version has its own target
                // path.
                string target = Path.Combine(protectedDirectory,
                    "MiVeterinaria-Setup-" + release.Version + ".exe");
                // An existing installer is returned if it still verifies. On InvalidDataException
                // it is deleted and downloaded again, while any other exception propagates.
                if (File.Exists(target))
                {
                    try
                    {
                        using (var existing = File.Open(
                            target, FileMode.Open,
                            FileAccess.Read, FileShare.Read))
                            UpdateManifest.VerifyInstaller(existing, release);
                        return target;
                    }
                    catch (InvalidDataException)
                    {
                        File.Delete(target);
                    }
                }
                // A unique .part name opened with CreateNew keeps parallel downloads from sharing
                // a file. The finally block removes it on any failure, and after a successful move
                // it no longer exists.
                string partial = target + "." + Guid.NewGuid().ToString("N") + ".part";
                try
                {
                    using (var response = await client.GetAsync(
                        release.InstallerUrl, HttpCompletionOption.ResponseHeadersRead,
                        cancellation).ConfigureAwait(false))
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw new IOException("No se pudo descargar la actualización.");
                        using (cancellation.Register(() => response.Dispose()))
                        {
                            // The declared length must equal the signed Size exactly. If no length
                            // is declared, CopyBounded with Size as the limit still stops an
                            // oversized body.
                            if (response.Content.Headers.ContentLength.HasValue
                                && response.Content.Headers.ContentLength.Value != release.Size)
                                throw new InvalidDataException(
                                    "El tamaño de descarga no coincide con el aviso firmado.");
                            using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var output = new FileStream(partial, FileMode.CreateNew,
                                FileAccess.ReadWrite, FileShare.None))
                            {
                                await CopyBounded(input, output, release.Size, progress,
                                    cancellation).ConfigureAwait(false);
                                // Flushing first makes sure the buffered bytes are written before
                                // VerifyInstaller reads the stream.
                                output.Flush();
                                UpdateManifest.VerifyInstaller(output, release);
                            }
                        }
                    }
                    File.Move(partial, target);
                    return target;
                }
                finally
                {
                    if (File.Exists(partial)) File.Delete(partial);
                }
            }
        }

        private static async Task CopyBounded(Stream input, Stream output, long limit,
            IProgress<int> progress, CancellationToken cancellation)
        {
            // The byte count is checked before each write, so a chunk that crosses the limit is
            // never written. Progress is total × 100 / limit, so 32768 bytes of 131072 reports 25.
            byte[] buffer = new byte[64 * 1024];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellation)
                .ConfigureAwait(false)) != 0)
            {
                total += read;
                if (total > limit)
                    throw new InvalidDataException("La descarga superó el tamaño permitido.");
                await output.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
                if (progress != null) progress.Report((int)(total * 100 / limit));
            }
        }

        public void Dispose() => client.Dispose();
    }
}
