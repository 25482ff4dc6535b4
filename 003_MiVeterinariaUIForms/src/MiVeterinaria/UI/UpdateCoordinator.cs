/*
 * Finds, downloads and hands off application updates for the running program. Start captures the
 * UI synchronization context, schedules a check every six hours and one four seconds later, and
 * shows a tray icon. Checks can also be requested manually, but a semaphore lets only one run at a
 * time. Each check publishes its progress through Status, Busy, Ready and Pending, and raises
 * Changed on the captured context. Installation is two-step. RequestInstall checks permission and
 * the verified package and sets InstallOnExit, and LaunchAfterClose starts the handoff only if
 * that flag is still set.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MiVeterinaria.Data;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Services.Updates;

namespace MiVeterinaria.UI
{
    public sealed class UpdateCoordinator
    {
        private readonly AppServices app;
        /// <summary>
        /// One permit, taken with a zero timeout. A check started while another runs returns
        /// immediately instead of queuing a second download.
        /// </summary>
        private readonly SemaphoreSlim single = new SemaphoreSlim(1, 1);
        private CancellationTokenSource lifetime;
        private System.Windows.Forms.Timer timer;
        private SynchronizationContext context;
        private NotifyIcon notification;
        private string notifiedVersion;

        public UpdateCheck Pending { get; private set; }
        public event System.EventHandler Changed;
        public string Status { get; private set; } = "Aún no se han buscado actualizaciones.";
        public bool Ready { get; private set; }
        public bool Busy { get; private set; }
        public bool InstallOnExit { get; private set; }
        /// <summary>
        /// The version of the assembly containing AppServices. The "up to date" message prints it
        /// to three components.
        /// </summary>
        public Version Current => typeof(AppServices).Assembly.GetName().Version;

        public UpdateCoordinator(AppServices app)
        {
            this.app = app;
        }

        /// <summary>
        /// Reloads the session user from the database each time. It requires the account to still
        /// be active, its password hash unchanged since login, and the "configuracion.editar"
        /// permission. Any exception counts as no permission.
        /// </summary>
        public bool CanInstall
        {
            get
            {
                try
                {
                    var u = app.Session.UsuarioActual;
                    if (u == null) return false;
                    var r = new UsuarioRepository(app.Factory);
                    var current = r.ObtenerPorId(u.Id);
                    return current != null && current.Activo && current.PasswordHash == u.PasswordHash
                        && r.ObtenerPermisos(current.Id).Contains("configuracion.editar");
                }
                catch { return false; }
            }
        }

        private void Notify()
        {
            // Changed is posted to the context captured in Start so handlers run on the UI thread.
            // Before Start it fires synchronously on the caller's thread.
            if (context != null) context.Post(_ => Changed?.Invoke(this, System.EventArgs.Empty), null);
            else Changed?.Invoke(this, System.EventArgs.Empty);
        }

        public void Start(Form owner)
        {
            // Stopping first releases any previous timer, tray icon and token, so calling Start
            // twice leaves only one schedule running.
            Stop();
            InstallOnExit = false;
            context = SynchronizationContext.Current;
            lifetime = new CancellationTokenSource();
            var token = lifetime.Token;
            // 6 × 60 × 60 × 1000 = 21,600,000 ms, i.e. one check every six hours.
            timer = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };
            timer.Tick += async (s, e) => await CheckAsync(token);
            timer.Start();
            notification = new NotifyIcon
            {
                Icon = UiTheme.AppIcon,
                Text = "Mi Veterinaria - Actualizaciones",
                Visible = true
            };
            notification.BalloonTipClicked += (s, e) =>
            {
                if (!owner.IsDisposed)
                {
                    owner.WindowState = FormWindowState.Maximized;
                    owner.Activate();
                }
            };
            // Not awaited. The four-second delay lets the window finish opening before the first
            // network call.
            FirstCheck(token);
        }

        private async Task FirstCheck(CancellationToken token)
        {
            try
            {
                await Task.Delay(4000, token);
                await CheckAsync(token);
            }
            catch (System.OperationCanceledException) { }
        }

        public void Stop()
        {
            // Cancelling makes any running check exit quietly and skip its final Notify.
            lifetime?.Cancel();
            lifetime?.Dispose();
            lifetime = null;
            timer?.Dispose();
            timer = null;
            notification?.Dispose();
            notification = null;
        }

        /// <summary>Solicitud manual cancelable; no inicia una segunda revisión ni una segunda descarga.</summary>
        public Task CheckAsync() => CheckAsync(lifetime?.Token ?? CancellationToken.None);

        /// <summary>
        /// Each new package found resets Ready and InstallOnExit. A download already approved for
        /// install is therefore never swapped silently.
        /// </summary>
        private async Task CheckAsync(CancellationToken token)
        {
            if (!await single.WaitAsync(0)) return;
            try
            {
                Busy = true;
                Status = "Buscando una versión nueva…";
                Notify();
                using (var client = new UpdateClient())
                {
                    var update = await client.CheckAsync(Current, token);
                    if (token.IsCancellationRequested) return;
                    if (update == null)
                    {
                        Pending = null;
                        Ready = false;
                        InstallOnExit = false;
                        Status = "Mi Veterinaria está actualizado (" + Current.ToString(3) + ").";
                        return;
                    }
                    // A package that is replaced or not ready any more is no longer the one the
                    // user asked to install, so the request is dropped with it.
                    Pending = update;
                    Ready = false;
                    InstallOnExit = false;
                    Status = "Descargando Mi Veterinaria " + update.Release.Version + "…";
                    Notify();
                    var p = new Progress<int>(v =>
                    {
                        // Progress reports are ignored once the check was cancelled, has finished,
                        // or a different package became pending.
                        if (!token.IsCancellationRequested && Busy && !Ready && Pending == update)
                        {
                            Status = "Descargando Mi Veterinaria " + update.Release.Version + ": " + v + "%";
                            Notify();
                        }
                    });
                    await client.DownloadAsync(update,
                        UpdateStorage.PackageDirectory(update.Release), p, token);
                    if (token.IsCancellationRequested) return;
                    Ready = true;
                    Status = "La versión " + update.Release.Version + " está lista para instalar al cerrar el programa.";
                    // notifiedVersion keeps the balloon from repeating every six hours for a
                    // version already announced.
                    if (notification != null && notifiedVersion != update.Release.Version)
                    {
                        notifiedVersion = update.Release.Version;
                        notification.ShowBalloonTip(8000, "Nueva versión de Mi Veterinaria",
                            Status + " Abre Actualizaciones para continuar.", ToolTipIcon.Info);
                    }
                }
            }
            catch (System.OperationCanceledException)
            {
                // Reaching this handler without cancellation of this token means the client's own
                // timeout fired, not Stop.
                if (!token.IsCancellationRequested) Status = "La revisión tardó demasiado. Puedes intentarlo de nuevo.";
            }
            catch (System.Exception x)
            {
                if (!token.IsCancellationRequested)
                {
                    Ready = false;
                    InstallOnExit = false;
                    Status = "No se pudo preparar la actualización. " + x.Message;
                }
            }
            finally
            {
                Busy = false;
                single.Release();
                if (!token.IsCancellationRequested) Notify();
            }
        }

        /// <summary>
        /// Every precondition is checked again, and the envelope is verified against the current
        /// UTC time. The installer is opened and released so that any failure surfaces here, before
        /// the flag is set.
        /// </summary>
        public void RequestInstall()
        {
            if (!CanInstall)
                throw new System.InvalidOperationException("Instalar actualizaciones requiere permiso vigente de Configuración.");
            if (Busy || !Ready || Pending == null)
                throw new System.InvalidOperationException("Primero termina de descargar una actualización verificada.");
            UpdateManifest.Verify(Pending.Envelope, DateTimeOffset.UtcNow);
            using (UpdateStorage.OpenInstaller(Pending.Release)) { }
            InstallOnExit = true;
        }

        /// <summary>
        /// Does nothing unless RequestInstall succeeded. Permission is checked again because it may
        /// have been revoked after the request. The flag is cleared only after the handoff starts.
        /// </summary>
        public void LaunchAfterClose()
        {
            if (!InstallOnExit) return;
            if (!CanInstall) throw new System.InvalidOperationException("Tu permiso de Configuración cambió; no se inició la instalación.");
            using (UpdateStorage.StartHandoff(UpdateStorage.CreateHandoff(Pending, AppPaths.AppDirectory, AppPaths.DatabasePath))) { }
            InstallOnExit = false;
        }
    }
}
