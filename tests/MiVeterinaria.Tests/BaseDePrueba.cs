/*
 * Gives each test its own SQLite file in a uniquely named temp folder and builds the connection
 * factory over it, with the schema applied by default. It can insert a bare user and a sample
 * product by plain SQL, and Dispose releases pooled connections and then removes the folder.
 */
using System;
using System.IO;
using Dapper;
using MiVeterinaria.Data.Database;

namespace MiVeterinaria.Tests
{
    // Una base SQLite nueva en una carpeta temporal, con el esquema completo.
    public sealed class BaseDePrueba : IDisposable
    {
        public string Carpeta { get; }
        public string Ruta { get; }
        public SqliteConnectionFactory Factory { get; }

        /// <summary>
        /// Pass false to get a factory over a database the initializer has not touched, for tests
        /// that run DbInitializer themselves.
        /// </summary>
        public BaseDePrueba(bool inicializar = true)
        {
            Carpeta = Path.Combine(Path.GetTempPath(), "mivet-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Carpeta);
            Ruta = Path.Combine(Carpeta, "miveterinaria.db");
            Factory = new SqliteConnectionFactory(Ruta);
            if (inicializar) DbInitializer.Inicializar(Factory);
        }

        // Un usuario administrador sin contraseña utilizable, para las pruebas que sólo necesitan su id.
        public int CrearUsuario(string usuario = "cajera")
        {
            // The INSERT and last_insert_rowid() run in one command on the same connection, so the
            // scalar returned is the new row's id.
            using (var cn = Factory.CreateOpenConnection())
                return cn.ExecuteScalar<int>(@"INSERT INTO usuarios (nombre, usuario, password_hash, rol_id, activo, fecha_creacion)
                    VALUES (@usuario, @usuario, 'x', 1, 1, @f); SELECT last_insert_rowid();", new { usuario, f = DateTime.Now });
        }

        // Croquetas a 100 con costo 60 y 5 piezas.
        public int CrearProducto()
        {
            using (var cn = Factory.CreateOpenConnection())
                return cn.ExecuteScalar<int>(@"INSERT INTO productos (nombre, precio_venta, costo, existencia)
                    VALUES ('Croquetas 1kg', '100', '60', '5'); SELECT last_insert_rowid();");
        }

        public void Dispose()
        {
            // Pooled connections keep the file open and would make the delete fail. A delete that
            // still fails with IOException leaves the folder behind without failing the test.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(Carpeta, true); } catch (IOException) { }
        }
    }
}
