/*
 * Resolves the folder and file paths the app uses for data, license, backups, logos and images. It
 * chooses between a portable layout next to the executable and a shared folder under the
 * machine-wide application data folder. In cashier (Caja) network mode with a server path set in
 * RedConfig, the data folder moves to that server path, while the license folder stays local. The
 * data folder is computed once and cached in a static field until ReiniciarCache clears it, which
 * RedConfig.Guardar does after saving new settings. AsegurarUbicacionEscribible checks write
 * access to a data folder before it is used.
 */
using System;
using System.IO;
using System.Reflection;

namespace MiVeterinaria.Data
{
    public static class AppPaths
    {
        /// <summary>
        /// Cached result of DataDirectory. Null means it has not been computed yet, and
        /// ReiniciarCache sets it back to null so the next read picks up changed network settings.
        /// </summary>
        private static string _dataDir;

        // Carpeta del propio ejecutable (donde queda instalada la app)
        public static string AppDirectory
        {
            get
            {
                // GetEntryAssembly can return null when there is no managed entry point, so the
                // executing assembly's location is used as the fallback.
                var location = Assembly.GetEntryAssembly()?.Location
                               ?? Assembly.GetExecutingAssembly().Location;
                return Path.GetDirectoryName(location);
            }
        }

        /// <summary>
        /// The mere presence of a portable.flag file beside the executable switches to portable
        /// mode; the file's contents are never read.
        /// </summary>
        public static bool EsPortable =>
            File.Exists(Path.Combine(AppDirectory ?? ".", "portable.flag"));

        public static string RaizLocal
        {
            get
            {
                // Portable installs keep data, license and red.config beside the executable.
                // Otherwise these go to a MiVeterinaria folder under CommonApplicationData, which
                // all users of the machine share.
                if (EsPortable) return AppDirectory ?? ".";
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "MiVeterinaria");
            }
        }

        public static string CarpetaDatosLocal => Path.Combine(RaizLocal, "datos");

        public static string DataDirectory
        {
            get
            {
                if (_dataDir != null) return _dataDir;

                // Only Caja mode with a non-blank server path redirects data. Servidor and
                // Autonoma modes, or Caja with a blank path, use the local datos folder.
                if (RedConfig.Modo == ModoRed.Caja
                    && !string.IsNullOrWhiteSpace(RedConfig.RutaServidor))
                    _dataDir = RedConfig.RutaServidor;
                else
                    _dataDir = CarpetaDatosLocal;

                // The folder is created only on the first resolution, because later calls return
                // the cached value above.
                Directory.CreateDirectory(_dataDir);
                return _dataDir;
            }
        }

        public static void ReiniciarCache() => _dataDir = null;

        public static string LicenciaDirectory
        {
            get
            {
                // Built from RaizLocal rather than DataDirectory, so license files stay on this
                // machine even when data lives on a server path.
                var p = Path.Combine(RaizLocal, "licencia");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static string DatabasePath =>
            Path.Combine(DataDirectory, "miveterinaria.db");

        public static void AsegurarUbicacionEscribible()
        {
            AsegurarUbicacionEscribible(DataDirectory);
        }

        public static void AsegurarUbicacionEscribible(string directorio)
        {
            if (string.IsNullOrWhiteSpace(directorio))
                throw new ArgumentException(
                    "La carpeta de datos no es válida.",
                    nameof(directorio));

            try
            {
                Directory.CreateDirectory(directorio);
                // The database and its -wal and -shm sidecar files are cleared of the read-only
                // flag before the write test; files that do not exist are skipped.
                QuitarSoloLectura(Path.Combine(directorio, "miveterinaria.db"));
                QuitarSoloLectura(Path.Combine(directorio, "miveterinaria.db-wal"));
                QuitarSoloLectura(Path.Combine(directorio, "miveterinaria.db-shm"));

                // A random GUID name avoids clashing with an existing file or with another
                // instance running the same check at the same time.
                var prueba = Path.Combine(
                    directorio,
                    ".prueba-escritura-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    File.WriteAllText(prueba, "Mi Veterinaria");
                    File.Delete(prueba);
                }
                finally
                {
                    // Reached when WriteAllText or Delete failed partway. It clears the file's
                    // attributes and retries the delete, swallowing errors so that the original
                    // exception is the one that surfaces.
                    if (File.Exists(prueba))
                    {
                        try { File.SetAttributes(prueba,
                            FileAttributes.Normal); }
                        catch { }
                        try { File.Delete(prueba); }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
                when (ex is UnauthorizedAccessException
                      || ex is IOException)
            {
                // Only access and I/O failures are rewrapped with a user-facing message, with the
                // original kept as the inner exception. Other exception types propagate unchanged.
                throw new IOException(
                    "Windows no permite modificar la carpeta de datos:\n" +
                    directorio + "\n\n" +
                    "Instale la actualización para reparar los permisos. " +
                    "Si usa la versión portable, descomprímala en Documentos " +
                    "o en el Escritorio; no la ejecute desde el archivo ZIP " +
                    "ni desde Archivos de programa.",
                    ex);
            }
        }

        private static void QuitarSoloLectura(string ruta)
        {
            if (!File.Exists(ruta)) return;

            var attrs = File.GetAttributes(ruta);
            // Only the ReadOnly bit is cleared and the other attributes are kept, e.g.
            // ReadOnly|Archive becomes Archive.
            if ((attrs & FileAttributes.ReadOnly) == 0) return;

            File.SetAttributes(
                ruta,
                attrs & ~FileAttributes.ReadOnly);
        }

        public static string DefaultBackupsDirectory
        {
            get
            {
                // Backups, logos and images follow DataDirectory, so in Caja mode with a server
                // path these folders are created on the server location.
                var p = Path.Combine(DataDirectory, "respaldos");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static string LogosDirectory
        {
            get
            {
                var p = Path.Combine(DataDirectory, "logos");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static string ImagenesDirectory
        {
            get
            {
                var p = Path.Combine(DataDirectory, "imagenes");
                Directory.CreateDirectory(p);
                return p;
            }
        }
    }
}
