/*
 * BackupService is built on the test database's path. The first test covers the daily check,
 * creating copies and pruning them. The second covers restoring a copy and refusing a file that is
 * not a database. Tables reads table names straight from a SQLite file, so a copy can be compared
 * with the live database.
 */
using System;
using System.IO;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using MiVeterinaria.Services;
using Xunit;

namespace MiVeterinaria.Tests.Services
{
    public class BackupServiceTests
    {
        private static string[] Tablas(string ruta)
        {
            // The file is opened read-only with pooling off, so closing the connection releases
            // the file.
            using (var cn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = ruta, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
                return cn.Query<string>("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").ToArray();
        }

        [Fact]
        public void ElRespaldoAutomaticoEsDiarioYConservaSoloLasCopiasMasRecientes()
        {
            using (var db = new BaseDePrueba())
            {
                var backup = new BackupService(db.Ruta);
                // An empty last date means a backup is due. Today's date in yyyy-MM-dd form means
                // one has already been made.
                Assert.True(backup.DebeRespaldarHoy(""));
                Assert.False(backup.DebeRespaldarHoy(DateTime.Today.ToString("yyyy-MM-dd")));

                var carpeta = Path.Combine(db.Carpeta, "respaldos");
                Directory.CreateDirectory(carpeta);
                // This file does not carry the service's name pattern. It must survive pruning, as
                // asserted below.
                var ajeno = Path.Combine(carpeta, "miveterinaria-copia-manual.db");
                File.WriteAllText(ajeno, "no es una copia del servicio");
                // Los nombres llevan segundos: las dos primeras copias se pasan a días anteriores en
                // lugar de esperar.
                File.Move(backup.CrearRespaldoYPodar(carpeta, 2), Path.Combine(carpeta, "miveterinaria-20240101-080000.db"));
                File.Move(backup.CrearRespaldoYPodar(carpeta, 2), Path.Combine(carpeta, "miveterinaria-20240102-080000.db"));
                var nueva = backup.CrearRespaldoYPodar(carpeta, 2);

                Assert.Equal(new[] { nueva, Path.Combine(carpeta, "miveterinaria-20240102-080000.db") }, backup.ListarRespaldos(carpeta));
                Assert.True(File.Exists(ajeno));
                // The copy must hold the same tables as the live database.
                Assert.Equal(Tablas(db.Ruta), Tablas(nueva));
            }
        }

        [Fact]
        public void RestaurarDevuelveLaCopiaYRechazaUnArchivoAjeno()
        {
            using (var db = new BaseDePrueba())
            {
                var backup = new BackupService(db.Ruta);
                var copia = backup.CrearRespaldoYPodar(Path.Combine(db.Carpeta, "respaldos"), 0);
                using (var cn = db.Factory.CreateOpenConnection())
                    cn.Execute("INSERT INTO clientes (nombre) VALUES ('Ana López')");

                var ajeno = Path.Combine(db.Carpeta, "otra.db");
                File.WriteAllText(ajeno, "no es una base de datos");
                // A text file must be refused with InvalidOperationException before anything is
                // replaced.
                Assert.Throws<InvalidOperationException>(() => backup.Restaurar(ajeno));

                // Restoring the copy brings the clients table back to its count at copy time,
                // which is zero.
                backup.Restaurar(copia);
                using (var cn = db.Factory.CreateOpenConnection())
                    Assert.Equal(0, cn.ExecuteScalar<int>("SELECT COUNT(*) FROM clientes"));
            }
        }
    }
}
