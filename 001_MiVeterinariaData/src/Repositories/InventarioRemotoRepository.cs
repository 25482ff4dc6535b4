/*
 * Keeps a local copy of stock and prices reported by other branches in inventario_remoto, with one
 * row per branch and product code. Upsert writes batches in a single transaction, replacing
 * existing rows. Buscar searches across all branches. ContarSucursales counts the branches
 * present.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    public class InventarioRemotoRepository : RepositoryBase, IInventarioRemotoRepository
    {
        public InventarioRemotoRepository(IDbConnectionFactory factory) : base(factory) { }

        public void Upsert(IEnumerable<InventarioRemoto> filas)
        {
            if (filas == null) return;
            using (IDbConnection cn = Open())
            using (IDbTransaction tr = cn.BeginTransaction())
            {
                foreach (var f in filas)
                {
                    // Rows without a branch or code are skipped, since those two columns form the
                    // conflict key.
                    if (string.IsNullOrWhiteSpace(f.SucursalId) || string.IsNullOrWhiteSpace(f.Codigo)) continue;
                    const string sql = @"INSERT INTO inventario_remoto
                        (sucursal_id, sucursal_nombre, codigo, nombre, existencia, precio, actualizado_utc, version)
                        VALUES (@SucursalId,@SucursalNombre,@Codigo,@Nombre,@Existencia,@Precio,@ActualizadoUtc,@Version)
                        ON CONFLICT(sucursal_id, codigo) DO UPDATE SET sucursal_nombre=excluded.sucursal_nombre,
                        nombre=excluded.nombre, existencia=excluded.existencia, precio=excluded.precio,
                        actualizado_utc=excluded.actualizado_utc, version=excluded.version";
                    // Quantities and prices are written as invariant-culture strings, so 12.5 is
                    // always stored as "12.5" and never "12,5" under the machine's locale. The
                    // timestamp uses a fixed format, or null when absent.
                    cn.Execute(sql, new { f.SucursalId, f.SucursalNombre, f.Codigo, f.Nombre,
                        Existencia = f.Existencia.ToString(CultureInfo.InvariantCulture),
                        Precio = f.Precio.ToString(CultureInfo.InvariantCulture),
                        ActualizadoUtc = f.ActualizadoUtc.HasValue ? f.ActualizadoUtc.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : null,
                        f.Version }, tr);
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Matches an exact code, or the term anywhere in the code or name. The term is not
        /// trimmed. A null term yields the pattern %%, which matches every non-null code. Results
        /// are sorted by product, then by branch.
        /// </summary>
        public List<InventarioRemoto> Buscar(string termino, int limite)
        {
            string like = "%" + termino + "%";
            const string sql = @"SELECT sucursal_id, sucursal_nombre, codigo, nombre, existencia, precio, actualizado_utc, version
                FROM inventario_remoto WHERE codigo = @exacto OR codigo LIKE @like OR nombre LIKE @like
                ORDER BY nombre, sucursal_nombre LIMIT @limite";
            using (IDbConnection cn = Open()) return cn.Query<InventarioRemoto>(sql, new { exacto = termino, like, limite }).AsList();
        }

        public int ContarSucursales()
        {
            const string sql = "SELECT COUNT(DISTINCT sucursal_id) FROM inventario_remoto";
            using (IDbConnection cn = Open()) return cn.ExecuteScalar<int>(sql);
        }
    }
}
