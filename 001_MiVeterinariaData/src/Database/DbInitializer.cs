using System;
using System.Data;
using System.IO;
using System.Reflection;
using Dapper;
using Microsoft.Data.Sqlite;
using MiVeterinaria.Core.Interfaces;

namespace MiVeterinaria.Data.Database
{
    public static class DbInitializer
    {
        public const int VersionEsquemaActual = 16;
        /// <summary>
        /// Set once ConfigurarDapper has run, so later calls skip the global mapping change.
        /// </summary>
        private static bool _dapperConfigured;

        public static void Inicializar(IDbConnectionFactory factory)
        {
            // ConfigurarDapper returns early on repeat calls, so calling Inicializar more than
            // once does no harm at this step.
            ConfigurarDapper();
            using (IDbConnection check = factory.CreateOpenConnection())
            using (IDbCommand ch = check.CreateCommand())
            {
                // A database with no user tables counts as new and skips the ownership check
                // below. SQLite's internal sqlite_ tables are left out of the count.
                ch.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
                if (Convert.ToInt32(ch.ExecuteScalar()) > 0)
                {
                    ch.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('mascotas','consultas')";
                    // Both tables must exist, so a count of 0 or 1 throws. For example, a file
                    // with five unrelated tables gives 0 here and is refused before any backup or
                    // schema change.
                    if (Convert.ToInt32(ch.ExecuteScalar()) != 2)
                        throw new InvalidOperationException("La base existente no pertenece a Mi Veterinaria. Recupera únicamente el respaldo de este sistema.");
                }
            }
            RespaldarSiHayActualizacion(factory);
            using (IDbConnection conn = factory.CreateOpenConnection())
            {
                // Uses WAL when RedConfig.EsRed is false and the DELETE journal when it is true.
                // It is set before the schema so that later writes use the chosen mode.
                Ejecutar(conn, RedConfig.EsRed ? "PRAGMA journal_mode = DELETE;" : "PRAGMA journal_mode = WAL;");
                Ejecutar(conn, "PRAGMA synchronous = NORMAL;");
                // The embedded base schema runs on every start, also on databases already built,
                // and it runs before the migrations, which then add columns and tables on top of
                // it.
                Ejecutar(conn, LeerSchema());
                AplicarMigraciones(conn);
                // Runs after the migrations, so it works on the final table layout.
                AsegurarIndicesUnicos(conn);
                // The indexes and both triggers are created in one transaction, so a failure
                // leaves none of them half added.
                using (IDbTransaction tx = conn.BeginTransaction())
                {
                    AsegurarCodigosProductos(conn, tx);
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Makes a verified copy of the database before a schema upgrade. It returns at once when
        /// user_version already equals or exceeds VersionEsquemaActual. It also returns without
        /// copying when there is no usuarios table, which covers a brand-new empty file at version
        /// 0.
        /// </summary>
        private static void RespaldarSiHayActualizacion(IDbConnectionFactory factory)
        {
            try
            {
                using (IDbConnection conn = factory.CreateOpenConnection())
                {
                    int actual;
                    using (IDbCommand cmd = conn.CreateCommand()) { cmd.CommandText = "PRAGMA user_version;"; actual = Convert.ToInt32(cmd.ExecuteScalar()); }
                    if (actual >= VersionEsquemaActual) return;

                    var origen = conn as SqliteConnection;
                    // BackupDatabase is a SqliteConnection method, so a factory that hands out
                    // another connection type cannot be backed up, and startup stops.
                    if (origen == null) throw new InvalidOperationException("El respaldo requiere una conexión SQLite local.");
                    using (IDbCommand verificar = conn.CreateCommand())
                    {
                        verificar.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='usuarios'";
                        if (Convert.ToInt32(verificar.ExecuteScalar()) == 0) return;
                    }
                    // Backups go into a respaldos-actualizacion folder beside the database file.
                    // CreateDirectory does nothing when the folder already exists.
                    string carpeta = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(origen.DataSource)), "respaldos-actualizacion");
                    Directory.CreateDirectory(carpeta);
                    // The file name holds the old version, a local timestamp to the second and a
                    // random GUID, so two upgrades started in the same second still write
                    // different files.
                    string salida = Path.Combine(carpeta, "antes-de-actualizar-v" + actual + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".db");
                    var builder = new SqliteConnectionStringBuilder { DataSource = salida };
                    using (var destino = new SqliteConnection(builder.ToString()))
                    {
                        destino.Open();
                        // Copies the whole live database into the new file through SQLite's online
                        // backup.
                        origen.BackupDatabase(destino);
                        using (var cmd = destino.CreateCommand())
                        {
                            cmd.CommandText = "PRAGMA integrity_check";
                            // integrity_check yields the single value ok for a sound file, and any
                            // other first value rejects the copy.
                            if (Convert.ToString(cmd.ExecuteScalar()) != "ok")
                                throw new IOException("El respaldo no superó la comprobación de integridad.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure in this method, including the checks above, is wrapped in one
                // exception with the original as its inner exception, and Inicializar stops before
                // any schema change.
                throw new InvalidOperationException("No se pudo respaldar la base antes de actualizar. No se modificó el esquema.", ex);
            }
        }

        /// <summary>
        /// Applies, in order, each schema block whose number is above the stored user_version. Each
        /// block makes its changes and then writes its own number, so a database at 9 runs blocks
        /// 10 through 16 in turn. The blocks use IF NOT EXISTS, AgregarColumnaSiFalta or filtered
        /// updates, so a block that fails before its version write can run again on the next start.
        /// </summary>
        private static void AplicarMigraciones(IDbConnection conn)
        {
            int version;
            using (IDbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA user_version;";
                version = Convert.ToInt32(cmd.ExecuteScalar());
            }
            // A file written by a newer build is refused rather than used with an older schema.
            if (version > VersionEsquemaActual)
                throw new InvalidOperationException("La base de datos pertenece a una versión más nueva de Mi Veterinaria.");
            // Version 0, the value of a file that was never stamped, becomes 1 with no other
            // change.
            if (version < 1) { Ejecutar(conn, "PRAGMA user_version = 1;"); version = 1; }
            if (version < 2)
            {
                AgregarColumnaSiFalta(conn, "usuarios", "intentos_fallidos", "INTEGER NOT NULL DEFAULT 0");
                AgregarColumnaSiFalta(conn, "usuarios", "bloqueado_hasta", "TEXT");
                Ejecutar(conn, "PRAGMA user_version = 2;");
                version = 2;
            }
            if (version < 3)
            {
                AgregarColumnaSiFalta(conn, "pendientes", "descuento_general", "TEXT NOT NULL DEFAULT '0'");
                AgregarColumnaSiFalta(conn, "pendientes_detalle", "producto_fecha_modificacion", "TEXT");
                AgregarColumnaSiFalta(conn, "detalle_ventas", "costo_unitario", "TEXT NOT NULL DEFAULT '0'");
                // Fills the new cost column from the current product cost for rows still at '0',
                // and keeps '0' when the product no longer exists.
                Ejecutar(conn, "UPDATE detalle_ventas SET costo_unitario = COALESCE((SELECT costo FROM productos WHERE productos.id = detalle_ventas.producto_id), '0') WHERE costo_unitario = '0'");
                Ejecutar(conn, "PRAGMA user_version = 3;");
                version = 3;
            }
            if (version < 4)
            {
                // Removes every configuracion row whose key begins with balanza. The dot is not a
                // LIKE wildcard, and SQLite's LIKE ignores ASCII case.
                Ejecutar(conn, "DELETE FROM configuracion WHERE clave LIKE 'balanza.%';");
                Ejecutar(conn, "PRAGMA user_version = 4;");
                version = 4;
            }
            if (version < 5)
            {
                AgregarColumnaSiFalta(conn, "productos", "es_vendible", "INTEGER NOT NULL DEFAULT 1");
                AgregarColumnaSiFalta(conn, "productos", "es_insumo", "INTEGER NOT NULL DEFAULT 0");
                // Covers a column that already existed before this step and may hold NULL. A
                // freshly added column already carries its default.
                Ejecutar(conn, "UPDATE productos SET es_vendible = 1 WHERE es_vendible IS NULL;");
                Ejecutar(conn, "UPDATE productos SET es_insumo = 0 WHERE es_insumo IS NULL;");
                // Marks six specific products, each matched by both barcode and clave, as supplies
                // that are not for sale.
                Ejecutar(conn, "UPDATE productos SET es_vendible = 0, es_insumo = 1 WHERE (codigo_barras='750000000001' AND clave='SHA5') OR (codigo_barras='750000000002' AND clave='CERA') OR (codigo_barras='750000000003' AND clave='DESG') OR (codigo_barras='750000000004' AND clave='LLAN') OR (codigo_barras='750000000007' AND clave='GUAN') OR (codigo_barras='750000000008' AND clave='BOLS');");
                Ejecutar(conn, "PRAGMA user_version = 5;");
                version = 5;
            }
            if (version < 6)
            {
                AgregarColumnaSiFalta(conn, "pendientes_detalle", "es_promocion", "INTEGER NOT NULL DEFAULT 0");
                Ejecutar(conn, "PRAGMA user_version = 6;");
                version = 6;
            }
            if (version < 7)
            {
                AgregarColumnaSiFalta(conn, "mascotas", "foto", "TEXT");
                Ejecutar(conn, "PRAGMA user_version = 7;");
                version = 7;
            }
            // v8: carné de vacunas
            if (version < 8)
            {
                // ON DELETE CASCADE removes a pet's vaccine rows along with the pet when
                // foreign_keys is on for the connection, as SqliteConnectionFactory sets it.
                Ejecutar(conn, "CREATE TABLE IF NOT EXISTS vacunas (id INTEGER PRIMARY KEY AUTOINCREMENT, mascota_id INTEGER NOT NULL, tipo TEXT NOT NULL DEFAULT 'vacuna', nombre TEXT NOT NULL, fecha_aplicacion TEXT NOT NULL, proxima_dosis TEXT, veterinario TEXT, lote TEXT, nota TEXT, fecha_registro TEXT NOT NULL, FOREIGN KEY (mascota_id) REFERENCES mascotas(id) ON DELETE CASCADE);");
                Ejecutar(conn, "PRAGMA user_version = 8;");
                version = 8;
            }
            // v9: agenda de citas
            if (version < 9)
            {
                // mascota_id and cliente_id can be null and have no cascade, so an appointment may
                // name neither.
                Ejecutar(conn, "CREATE TABLE IF NOT EXISTS citas (id INTEGER PRIMARY KEY AUTOINCREMENT, fecha TEXT NOT NULL, mascota_id INTEGER, cliente_id INTEGER, motivo TEXT, veterinario TEXT, nota TEXT, estado TEXT NOT NULL DEFAULT 'agendada', fecha_registro TEXT NOT NULL, FOREIGN KEY (mascota_id) REFERENCES mascotas(id), FOREIGN KEY (cliente_id) REFERENCES clientes(id));");
                Ejecutar(conn, "PRAGMA user_version = 9;");
                version = 9;
            }
            // v10: catálogo de veterinarios y folio de cita
            if (version < 10)
            {
                Ejecutar(conn, "CREATE TABLE IF NOT EXISTS veterinarios (id INTEGER PRIMARY KEY AUTOINCREMENT, nombre TEXT NOT NULL, cedula TEXT, especialidad TEXT, telefono TEXT, activo INTEGER NOT NULL DEFAULT 1);");
                AgregarColumnaSiFalta(conn, "citas", "folio", "TEXT");
                Ejecutar(conn, "PRAGMA user_version = 10;");
                version = 10;
            }
            // v11: inventario y precios de otras sucursales
            if (version < 11)
            {
                // Keyed by branch id and product code, so each branch has one row per code.
                Ejecutar(conn, "CREATE TABLE IF NOT EXISTS inventario_remoto (sucursal_id TEXT NOT NULL, sucursal_nombre TEXT, codigo TEXT NOT NULL, nombre TEXT, existencia TEXT NOT NULL DEFAULT '0', precio TEXT NOT NULL DEFAULT '0', actualizado_utc TEXT, version INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (sucursal_id, codigo));");
                Ejecutar(conn, "PRAGMA user_version = 11;");
                version = 11;
            }
            // v12: expediente clínico compartido entre sucursales (uid y marca de sincronización
            // en mascotas, consultas y vacunas, más las tablas de expedientes remotos).
            if (version < 12)
            {
                AgregarColumnaSiFalta(conn, "mascotas", "uid", "TEXT");
                // Both existing and new rows start with sync_pendiente = 1 through the column
                // default.
                AgregarColumnaSiFalta(conn, "mascotas", "sync_pendiente", "INTEGER NOT NULL DEFAULT 1");
                AgregarColumnaSiFalta(conn, "consultas", "uid", "TEXT");
                AgregarColumnaSiFalta(conn, "consultas", "sync_pendiente", "INTEGER NOT NULL DEFAULT 1");
                AgregarColumnaSiFalta(conn, "vacunas", "uid", "TEXT");
                AgregarColumnaSiFalta(conn, "vacunas", "sync_pendiente", "INTEGER NOT NULL DEFAULT 1");
                // randomblob(16) in lower-case hex gives each row a 32-character id. Rows that
                // already hold a non-empty uid keep it.
                Ejecutar(conn, "UPDATE mascotas SET uid = lower(hex(randomblob(16))) WHERE uid IS NULL OR uid='';");
                Ejecutar(conn, "UPDATE consultas SET uid = lower(hex(randomblob(16))) WHERE uid IS NULL OR uid='';");
                Ejecutar(conn, "UPDATE vacunas SET uid = lower(hex(randomblob(16))) WHERE uid IS NULL OR uid='';");
                Ejecutar(conn, "CREATE TABLE IF NOT EXISTS exp_remoto_mascotas (sucursal_id TEXT NOT NULL, sucursal_nombre TEXT, uid TEXT NOT NULL, nombre TEXT, especie TEXT, raza TEXT, sexo TEXT, fecha_nacimiento TEXT, peso TEXT, color TEXT, esterilizado INTEGER NOT NULL DEFAULT 0, microchip TEXT, dueno_nombre TEXT, dueno_telefono TEXT, foto_hash TEXT, activo INTEGER NOT NULL DEFAULT 1, version INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (sucursal_id, uid));");
                Ejecutar(conn, "CREATE TABLE IF NOT EXISTS exp_remoto_consultas (sucursal_id TEXT NOT NULL, sucursal_nombre TEXT, uid TEXT NOT NULL, mascota_uid TEXT, folio TEXT, fecha TEXT, motivo TEXT, diagnostico TEXT, tratamiento TEXT, peso TEXT, temperatura TEXT, veterinario TEXT, version INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (sucursal_id, uid));");
                Ejecutar(conn, "CREATE TABLE IF NOT EXISTS exp_remoto_vacunas (sucursal_id TEXT NOT NULL, sucursal_nombre TEXT, uid TEXT NOT NULL, mascota_uid TEXT, tipo TEXT, nombre TEXT, fecha_aplicacion TEXT, proxima_dosis TEXT, veterinario TEXT, lote TEXT, version INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (sucursal_id, uid));");
                Ejecutar(conn, "PRAGMA user_version = 12;");
                version = 12;
            }
            // v13: traspasos entre sucursales
            if (version < 13)
            {
                // Keyed by uid rather than an integer id, and all the aplicado_ flags start at 0.
                Ejecutar(conn, "CREATE TABLE IF NOT EXISTS traspasos (uid TEXT PRIMARY KEY, folio TEXT, origen_id TEXT, origen_nombre TEXT, destino_id TEXT, destino_nombre TEXT, fecha TEXT, estado TEXT NOT NULL DEFAULT 'enviado', nota TEXT, es_mio_origen INTEGER NOT NULL DEFAULT 0, sync_pendiente INTEGER NOT NULL DEFAULT 0, aplicado_salida INTEGER NOT NULL DEFAULT 0, aplicado_entrada INTEGER NOT NULL DEFAULT 0, aplicado_restauro INTEGER NOT NULL DEFAULT 0, version_remota INTEGER NOT NULL DEFAULT 0);");
                Ejecutar(conn, "CREATE TABLE IF NOT EXISTS traspaso_items (traspaso_uid TEXT NOT NULL, codigo TEXT NOT NULL, nombre TEXT, cantidad TEXT NOT NULL DEFAULT '0', PRIMARY KEY (traspaso_uid, codigo));");
                Ejecutar(conn, "PRAGMA user_version = 13;");
            }
            if (version < 14)
            {
                // Block 14 only records the version number.
                Ejecutar(conn, "PRAGMA user_version = 14;");
            }
            // v15: dirección del cliente
            if (version < 15)
            {
                AgregarColumnaSiFalta(conn, "clientes", "direccion", "TEXT");
                Ejecutar(conn, "PRAGMA user_version = 15;");
            }
            if (version < 16)
            {
                // The three embedded scripts and the version write share one transaction, so the
                // database either reaches 16 with all of them or stays at its previous number.
                using (var tx = conn.BeginTransaction())
                {
                    EjecutarOnline(conn, tx, LeerOnline("online-schema.sql"));
                    EjecutarOnline(conn, tx, LeerOnline("transfers-schema.sql"));
                    EjecutarOnline(conn, tx, LeerOnline("transfer-returns-schema.sql"));
                    EjecutarOnline(conn, tx, "PRAGMA user_version=16;");
                    tx.Commit();
                }
            }
        }

        private static void AgregarColumnaSiFalta(IDbConnection conn, string tabla, string columna, string definicion)
        {
            bool existe = false;
            using (IDbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(" + tabla + ");"; // parámetros internos fijos, nunca entrada de usuario
                using (IDataReader reader = cmd.ExecuteReader())
                    while (reader.Read()) if (string.Equals(Convert.ToString(reader[1]), columna, StringComparison.OrdinalIgnoreCase)) { existe = true; break; }
            }
            if (!existe) Ejecutar(conn, "ALTER TABLE " + tabla + " ADD COLUMN " + columna + " " + definicion + ";"); // parámetros internos fijos, nunca entrada de usuario
        }

        /// <summary>
        /// Product identifiers are compared after TRIM and without case, and blank values skip the
        /// checks through NULLIF. On insert, the trigger aborts when the new clave equals any
        /// existing clave or barcode, or the new barcode equals an existing clave. For example,
        /// with an existing clave ' ab1 ', inserting clave 'AB1' compares 'ab1' with 'AB1' under
        /// NOCASE and aborts. On update, the row itself is excluded by id, and the checks run only
        /// when the value changed.
        /// </summary>
        private static void AsegurarCodigosProductos(IDbConnection conn, IDbTransaction tx)
        {
            using (var cmd = conn.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = @"
CREATE INDEX IF NOT EXISTS idx_productos_sku_normalizado ON productos(TRIM(clave) COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS idx_productos_barras_normalizado ON productos(TRIM(codigo_barras) COLLATE NOCASE);

CREATE TRIGGER IF NOT EXISTS trg_productos_identificadores_alta
BEFORE INSERT ON productos
BEGIN
    SELECT RAISE(ABORT, 'La clave / SKU coincide con un SKU o código de barras de otro producto.')
    WHERE NULLIF(TRIM(NEW.clave), '') IS NOT NULL AND EXISTS (
        SELECT 1 FROM productos
        WHERE TRIM(clave) COLLATE NOCASE = TRIM(NEW.clave)
           OR TRIM(codigo_barras) COLLATE NOCASE = TRIM(NEW.clave)
    );
    SELECT RAISE(ABORT, 'El código de barras coincide con la clave / SKU de otro producto.')
    WHERE NULLIF(TRIM(NEW.codigo_barras), '') IS NOT NULL AND EXISTS (
        SELECT 1 FROM productos WHERE TRIM(clave) COLLATE NOCASE = TRIM(NEW.codigo_barras)
    );
END;

CREATE TRIGGER IF NOT EXISTS trg_productos_identificadores_edicion
BEFORE UPDATE OF clave, codigo_barras ON productos
BEGIN
    SELECT RAISE(ABORT, 'La clave / SKU coincide con un SKU o código de barras de otro producto.')
    WHERE NULLIF(TRIM(NEW.clave), '') IS NOT NULL
      AND TRIM(NEW.clave) COLLATE NOCASE IS NOT TRIM(OLD.clave)
      AND EXISTS (
        SELECT 1 FROM productos WHERE id <> OLD.id
          AND (TRIM(clave) COLLATE NOCASE = TRIM(NEW.clave)
               OR TRIM(codigo_barras) COLLATE NOCASE = TRIM(NEW.clave))
    );
    SELECT RAISE(ABORT, 'El código de barras coincide con la clave / SKU de otro producto.')
    WHERE NULLIF(TRIM(NEW.codigo_barras), '') IS NOT NULL
      AND NEW.codigo_barras IS NOT OLD.codigo_barras
      AND EXISTS (
        SELECT 1 FROM productos
        WHERE id <> OLD.id AND TRIM(clave) COLLATE NOCASE = TRIM(NEW.codigo_barras)
    );
END;
"; cmd.ExecuteNonQuery(); }
        }

        /// <summary>
        /// A unique index cannot be built over existing duplicates, so each index is created only
        /// when no key is duplicated. For example, two open sessions for one user give a count of
        /// 1, and that index is skipped without stopping startup. The first index is partial and
        /// covers only rows with estado='abierta'.
        /// </summary>
        private static void AsegurarIndicesUnicos(IDbConnection conn)
        {
            if (EscalarInt(conn, "SELECT COUNT(1) FROM (SELECT usuario_id FROM caja_sesiones WHERE estado='abierta' GROUP BY usuario_id HAVING COUNT(1) > 1)") == 0)
                Ejecutar(conn, "CREATE UNIQUE INDEX IF NOT EXISTS ux_caja_abierta_usuario ON caja_sesiones(usuario_id) WHERE estado='abierta';");
            if (EscalarInt(conn, "SELECT COUNT(1) FROM (SELECT caja_sesion_id FROM cortes_caja GROUP BY caja_sesion_id HAVING COUNT(1) > 1)") == 0)
                Ejecutar(conn, "CREATE UNIQUE INDEX IF NOT EXISTS ux_corte_por_caja ON cortes_caja(caja_sesion_id);");
        }

        /// <summary>
        /// Runs a query that returns one value and converts the result to int.
        /// </summary>
        private static int EscalarInt(IDbConnection conn, string sql) { using (IDbCommand cmd = conn.CreateCommand()) { cmd.CommandText = sql; return Convert.ToInt32(cmd.ExecuteScalar()); } }

        /// <summary>
        /// Sets the global Dapper rule that maps underscore column names to properties, and the
        /// flag makes repeat calls do nothing.
        /// </summary>
        public static void ConfigurarDapper()
        {
            if (_dapperConfigured) return;
            DefaultTypeMap.MatchNamesWithUnderscores = true; // columna locales_nombre -> propiedad LocalesNombre
            _dapperConfigured = true;
        }

        private static void Ejecutar(IDbConnection conn, string sql)
        {
            using (IDbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        private static string LeerSchema()
        {
            Assembly asm = typeof(DbInitializer).Assembly;
            // The resource name is the assembly name followed by .Database.schema.sql, so the
            // embedded file's resource path must match it.
            string recurso = asm.GetName().Name + ".Database.schema.sql";
            using (Stream stream = asm.GetManifestResourceStream(recurso))
            {
                // A missing resource stops startup instead of running an empty schema.
                if (stream == null) throw new InvalidOperationException("No se encontró el recurso de esquema: " + recurso);
                using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        private static string LeerOnline(string name)
        {
            Assembly asm = typeof(DbInitializer).Assembly;
            // Uses the same resource naming as LeerSchema, with the given file name after
            // .Database.
            using (Stream stream = asm.GetManifestResourceStream(asm.GetName().Name + ".Database." + name))
            { if (stream == null) throw new InvalidOperationException("No se encontró el esquema de servicios."); using (StreamReader r = new StreamReader(stream)) return r.ReadToEnd(); }
        }
        /// <summary>
        /// Microsoft.Data.Sqlite requires a command on a connection with an open transaction to
        /// carry that transaction, so cmd.Transaction is set before the command runs.
        /// </summary>
        private static void EjecutarOnline(IDbConnection c, IDbTransaction tx, string sql)
        { using (IDbCommand cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = sql; cmd.ExecuteNonQuery(); } }
    }
}
