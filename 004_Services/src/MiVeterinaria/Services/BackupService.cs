using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;
using MiVeterinaria.Data.Database;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// Local copies of the database file, named miveterinaria-yyyyMMdd-HHmmss.db. Only files with
    /// that exact name are listed or pruned, so anything else in the folder is left alone.
    /// </summary>
    public class BackupService
    {
        private static readonly Regex NombreRespaldo = new Regex(@"^miveterinaria-\d{8}-\d{6}\.db$", RegexOptions.IgnoreCase);
        private readonly string _rutaBaseDatos;
        public BackupService(string rutaBaseDatos) { _rutaBaseDatos = rutaBaseDatos; }

        /// <summary>True unless ultimoIso is today's date as "yyyy-MM-dd".</summary>
        public bool DebeRespaldarHoy(string ultimoIso)
        {
            return !DateTime.TryParseExact((ultimoIso ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                       DateTimeStyles.None, out var ultimo)
                   || ultimo.Date != DateTime.Today;
        }

        /// <summary>
        /// The copy is written under a temporary name and only takes its final name after passing
        /// integrity_check, so a failed copy never counts as a backup. Then the oldest copies beyond
        /// the newest conservar are deleted (0 keeps all). A second copy within the same second
        /// replaces the first. Returns the new file's path.
        /// </summary>
        public string CrearRespaldoYPodar(string carpeta, int conservar)
        {
            if (string.IsNullOrWhiteSpace(carpeta)) throw new ArgumentException("Indique la carpeta de respaldos.");
            Directory.CreateDirectory(carpeta);
            var destino = Path.Combine(carpeta, "miveterinaria-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".db");
            var temporal = destino + ".tmp";
            try
            {
                using (var origen = Abrir(_rutaBaseDatos, SqliteOpenMode.ReadWrite))
                using (var copia = Abrir(temporal, SqliteOpenMode.ReadWriteCreate))
                {
                    origen.BackupDatabase(copia);
                    // The live database is in WAL mode; the copy becomes a single self-contained file.
                    copia.Execute("PRAGMA journal_mode = DELETE");
                    if (copia.ExecuteScalar<string>("PRAGMA integrity_check") != "ok")
                        throw new IOException("El respaldo no superó la comprobación de integridad.");
                }
                if (File.Exists(destino)) File.Delete(destino);
                File.Move(temporal, destino);
            }
            finally
            {
                if (File.Exists(temporal)) File.Delete(temporal);
            }
            if (conservar > 0)
                foreach (var viejo in ListarRespaldos(carpeta).Skip(conservar))
                    File.Delete(viejo);
            return destino;
        }

        /// <summary>Full paths of this service's copies in the folder, newest first.</summary>
        public List<string> ListarRespaldos(string carpeta)
        {
            if (string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta)) return new List<string>();
            // The timestamp in the name sorts chronologically, unlike file times after a copy.
            return Directory.GetFiles(carpeta, "miveterinaria-*.db")
                .Where(f => NombreRespaldo.IsMatch(Path.GetFileName(f)))
                .OrderByDescending(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Replaces the live database with the copy. The file must pass integrity_check, hold the
        /// usuarios, mascotas and consultas tables and have a schema no newer than this program's;
        /// otherwise nothing is touched. An older schema is migrated at the next start. Every
        /// other connection must be closed, so the program should restart afterwards.
        /// </summary>
        public void Restaurar(string archivoRespaldo)
        {
            if (string.IsNullOrWhiteSpace(archivoRespaldo) || !File.Exists(archivoRespaldo))
                throw new FileNotFoundException("No se encontró el archivo de respaldo.", archivoRespaldo);
            SqliteConnection.ClearAllPools();
            using (var origen = Abrir(archivoRespaldo, SqliteOpenMode.ReadOnly))
            {
                bool valido;
                try
                {
                    valido = origen.ExecuteScalar<string>("PRAGMA integrity_check") == "ok"
                        && origen.ExecuteScalar<int>(
                            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('usuarios','mascotas','consultas')") == 3;
                }
                catch (SqliteException) { valido = false; }
                if (!valido)
                    throw new InvalidOperationException("El archivo no es un respaldo válido de Mi Veterinaria.");
                if (origen.ExecuteScalar<int>("PRAGMA user_version") > DbInitializer.VersionEsquemaActual)
                    throw new InvalidOperationException("El respaldo es de una versión más reciente del sistema. Actualice el programa antes de restaurarlo.");
                using (var destino = Abrir(_rutaBaseDatos, SqliteOpenMode.ReadWriteCreate))
                    origen.BackupDatabase(destino);
            }
            SqliteConnection.ClearAllPools();
        }

        // Pooling is off so disposing the connection really closes the file (needed to rename the
        // temporary copy and to leave the restored database free).
        private static SqliteConnection Abrir(string ruta, SqliteOpenMode modo)
        {
            var cn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = ruta, Mode = modo, Pooling = false }.ToString());
            cn.Open();
            return cn;
        }
    }
}
