using System;
using System.IO;
using MiVeterinaria.Data.Database;

namespace MiVeterinaria.Tests
{
    // Una base SQLite nueva en una carpeta temporal, con el esquema completo.
    public sealed class BaseDePrueba : IDisposable
    {
        public string Carpeta { get; }
        public string Ruta { get; }
        public SqliteConnectionFactory Factory { get; }

        public BaseDePrueba(bool inicializar = true)
        {
            Carpeta = Path.Combine(Path.GetTempPath(), "mivet-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Carpeta);
            Ruta = Path.Combine(Carpeta, "miveterinaria.db");
            Factory = new SqliteConnectionFactory(Ruta);
            if (inicializar) DbInitializer.Inicializar(Factory);
        }

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(Carpeta, true); } catch (IOException) { }
        }
    }
}
