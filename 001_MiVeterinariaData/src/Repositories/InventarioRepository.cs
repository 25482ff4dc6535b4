/*
 * Changes a product's stock by a signed quantity and logs the resulting stock alongside the
 * movement. ListarPorProducto reads that log back newest first. Reading, updating and logging
 * share one transaction, so either the stock change and its log row are both kept or neither is.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    // Entrada o salida de existencia con trail de auditoria, en una sola transaccion: mueve la existencia
    // del producto y registra el movimiento.
    public class InventarioRepository : RepositoryBase, IInventarioRepository
    {
        public InventarioRepository(IDbConnectionFactory factory) : base(factory) { }

        public decimal AplicarMovimiento(InventarioMovimiento m)
        {
            using (IDbConnection cn = Open())
            using (IDbTransaction tr = cn.BeginTransaction())
            {
                decimal actual = cn.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id = @id", new { id = m.ProductoId }, tr);
                // Cantidad is added as is, so an exit must arrive negative: stock 10 with -3 gives
                // 7. Nothing here stops the result from going below zero.
                decimal resultante = actual + m.Cantidad;
                cn.Execute("UPDATE productos SET existencia = @resultante, fecha_modificacion = @f WHERE id = @id", new { resultante, f = DateTime.Now, id = m.ProductoId }, tr);
                const string ins = @"INSERT INTO inventario_movimientos
                    (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                    VALUES (@ProductoId, @Tipo, @Cantidad, @resultante, @Motivo, @Referencia, @UsuarioId, @Fecha)";
                // A movement without a date is stamped with the current local time.
                cn.Execute(ins, new { m.ProductoId, m.Tipo, m.Cantidad, resultante, m.Motivo, m.Referencia, m.UsuarioId, Fecha = m.Fecha == default(DateTime) ? DateTime.Now : m.Fecha }, tr);
                tr.Commit();
                return resultante;
            }
        }

        public List<InventarioMovimiento> ListarPorProducto(int productoId, int limite)
        {
            // Sorted by id, descending, so the most recently inserted movements come first, up to
            // limite rows.
            const string sql = @"SELECT im.id, im.producto_id, im.tipo, im.cantidad, im.existencia_resultante,
                im.motivo, im.referencia, im.usuario_id, im.fecha, p.nombre AS ProductoNombre
                FROM inventario_movimientos im JOIN productos p ON p.id = im.producto_id
                WHERE im.producto_id = @productoId ORDER BY im.id DESC LIMIT @limite";
            using (IDbConnection cn = Open()) return cn.Query<InventarioMovimiento>(sql, new { productoId, limite }).AsList();
        }
    }
}
