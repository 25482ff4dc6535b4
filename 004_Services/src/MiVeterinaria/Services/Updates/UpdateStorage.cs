using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using MiVeterinaria.Data;

namespace MiVeterinaria.Services.Updates
{
    /// <summary>
    /// What the installer is told when it starts after the program closes. Written as JSON beside
    /// the installer; the installer waits for Pid to exit and backs up DatabasePath first.
    /// </summary>
    [DataContract]
    public sealed class UpdateHandoff
    {
        [DataMember(Name = "installer")] public string Installer { get; set; }
        [DataMember(Name = "appDirectory")] public string AppDirectory { get; set; }
        [DataMember(Name = "databasePath")] public string DatabasePath { get; set; }
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "pid")] public int Pid { get; set; }
        public string Archivo { get; set; }
        public UpdateRelease Release { get; set; }
    }

    public static class UpdateStorage
    {
        public static string PackageDirectory(UpdateRelease release) =>
            Path.Combine(AppPaths.RaizLocal, "actualizaciones");

        private static string Instalador(UpdateRelease release) =>
            Path.Combine(PackageDirectory(release), "MiVeterinaria-Setup-" + release.Version + ".exe");

        /// <summary>
        /// Opens the downloaded installer read-only, denying writers, and verifies it. The caller
        /// keeps the returned stream open for as long as the file must not change.
        /// </summary>
        public static IDisposable OpenInstaller(UpdateRelease release)
        {
            var s = new FileStream(Instalador(release), FileMode.Open, FileAccess.Read, FileShare.Read);
            try { UpdateManifest.VerifyInstaller(s, release); return s; }
            catch { s.Dispose(); throw; }
        }

        public static UpdateHandoff CreateHandoff(UpdateCheck update, string appDir, string dbPath)
        {
            if (update?.Release == null) throw new ArgumentException("Falta una actualización verificada.");
            var h = new UpdateHandoff
            {
                Installer = Instalador(update.Release), AppDirectory = appDir, DatabasePath = dbPath,
                Version = update.Release.Version, Pid = Process.GetCurrentProcess().Id,
                Archivo = Path.Combine(PackageDirectory(update.Release), "instalar-" + update.Release.Version + ".json"),
                Release = update.Release
            };
            using (var f = new FileStream(h.Archivo, FileMode.Create, FileAccess.Write, FileShare.None))
                new DataContractJsonSerializer(typeof(UpdateHandoff)).WriteObject(f, h);
            return h;
        }

        /// <summary>
        /// Starts the installer with the hand-off file; it waits for this process to exit. The
        /// installer is held open and verified again while it is started, so it cannot be swapped.
        /// The shell start on Windows lets the installer ask for elevation; under Mono the .exe is
        /// run directly, and the failure to start it propagates.
        /// </summary>
        public static IDisposable StartHandoff(UpdateHandoff handoff)
        {
            using (OpenInstaller(handoff.Release))
                return Process.Start(new ProcessStartInfo(handoff.Installer, "/HANDOFF=\"" + handoff.Archivo + "\"")
                {
                    UseShellExecute = Environment.OSVersion.Platform != PlatformID.Unix,
                    WorkingDirectory = Path.GetDirectoryName(handoff.Installer)
                }) ?? throw new InvalidOperationException("No se pudo iniciar el instalador de la actualización.");
        }
    }
}
