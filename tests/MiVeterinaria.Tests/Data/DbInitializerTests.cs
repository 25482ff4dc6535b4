/*
 * Checks that a new database gets the current schema version and the core tables with no users,
 * and that running the initializer again changes neither the schema nor the configuration rows. A
 * second test saves and reads back a client. Esquema turns sqlite_master into one string, so
 * comparing two snapshots detects any table, index or trigger that was added or changed.
 */
using System.Linq;
using Dapper;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Database;
using MiVeterinaria.Data.Repositories;
using Xunit;

namespace MiVeterinaria.Tests.Data
{
    public class DbInitializerTests
    {
        private static string Esquema(BaseDePrueba db)
        {
            using (var cn = db.Factory.CreateOpenConnection())
                return string.Join("\n", cn.Query<string>("SELECT type || ' ' || name || ' ' || IFNULL(sql,'') FROM sqlite_master ORDER BY type, name"));
        }

        [Fact]
        public void UnaBaseNuevaLlegaALaVersion16YUnaSegundaPasadaNoCambiaNada()
        {
            using (var db = new BaseDePrueba())
            {
                using (var cn = db.Factory.CreateOpenConnection())
                {
                    // Compared with the constant rather than a literal 16, so raising
                    // VersionEsquemaActual does not break this check.
                    Assert.Equal(DbInitializer.VersionEsquemaActual, cn.ExecuteScalar<int>("PRAGMA user_version"));
                    var tablas = cn.Query<string>("SELECT name FROM sqlite_master WHERE type='table'").ToList();
                    foreach (var t in new[] { "usuarios", "roles", "configuracion", "productos", "ventas", "caja_sesiones", "cortes_caja", "mascotas", "consultas", "vacunas", "citas", "recetas", "lab_estudios", "traspasos", "auditoria" })
                        Assert.Contains(t, tablas);
                    // El primer arranque se reconoce por no tener usuarios.
                    Assert.Equal(0, cn.ExecuteScalar<int>("SELECT COUNT(*) FROM usuarios"));
                }
                string antes = Esquema(db);
                int filasConfig;
                // The row count is taken before the second run to prove that run inserts no
                // duplicate default settings.
                using (var cn = db.Factory.CreateOpenConnection()) filasConfig = cn.ExecuteScalar<int>("SELECT COUNT(*) FROM configuracion");

                DbInitializer.Inicializar(db.Factory);

                // Any difference at all in type, name or SQL text between the two snapshots fails
                // here.
                Assert.Equal(antes, Esquema(db));
                using (var cn = db.Factory.CreateOpenConnection()) Assert.Equal(filasConfig, cn.ExecuteScalar<int>("SELECT COUNT(*) FROM configuracion"));
            }
        }

        [Fact]
        public void UnClienteSeGuardaYSeLeeDeNuevo()
        {
            using (var db = new BaseDePrueba())
            {
                var repo = new ClienteRepository(db.Factory);
                int id = repo.Crear(new Cliente { Nombre = "Ana López", Telefono = "555-0101", Direccion = "Calle 1", Activo = true });
                var leido = repo.ObtenerPorId(id);
                Assert.Equal("Ana López", leido.Nombre);
                Assert.Equal("Calle 1", leido.Direccion);
                Assert.True(leido.Activo);
            }
        }
    }
}
