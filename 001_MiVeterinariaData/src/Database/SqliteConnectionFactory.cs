using System.Data;
using Microsoft.Data.Sqlite;
using MiVeterinaria.Core.Interfaces;

namespace MiVeterinaria.Data.Database
{
    public class SqliteConnectionFactory : IDbConnectionFactory
    {
        private readonly string _connectionString;

        public SqliteConnectionFactory(string databasePath)
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            };
            _connectionString = builder.ToString();
        }

        public IDbConnection CreateOpenConnection()
        {
            SqliteConnection conn = new SqliteConnection(_connectionString);
            conn.Open();
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // foreign_keys and busy_timeout apply only to the connection that sets them, so
                // they are set on every open. The wait on a locked database is 10000 ms when
                // RedConfig.EsRed is true and 4000 ms otherwise.
                cmd.CommandText = "PRAGMA foreign_keys = ON; " +
                                  "PRAGMA synchronous = NORMAL; " +
                                  "PRAGMA busy_timeout = " + (RedConfig.EsRed ? "10000" : "4000") + ";";
                cmd.ExecuteNonQuery();
            }
            return conn;
        }
    }
}
