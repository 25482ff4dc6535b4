/*
 * Records supplier purchases and reads them back with supplier, user and product names. The public
 * Registrar opens a connection and a transaction and delegates every write to the internal static
 * overload. It then commits and copies the id and timestamp onto the purchase. The overload works
 * on a connection and transaction it is handed, so other code in the assembly can fold a purchase
 * into a larger transaction. For each line it inserts the detail, adds the quantity to product
 * stock, optionally replaces the cost, and logs an inventory movement carrying the resulting
 * stock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    public class CompraRepository : RepositoryBase, ICompraRepository
    {
        public CompraRepository(IDbConnectionFactory factory) : base(factory) { }

        public Compra Registrar(Compra compra, bool actualizarCosto)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                // A single timestamp is shared by the header, each product's fecha_modificacion
                // and every movement, so all rows of one purchase carry the same time.
                var ahora = DateTime.Now;
                var id = Registrar(connection, transaction, compra, actualizarCosto, ahora);
                // Id and Fecha are set only after the commit. If any write throws, disposing the
                // uncommitted transaction rolls it back and leaves compra unchanged.
                transaction.Commit();
                compra.Id = id;
                compra.Fecha = ahora;
                return compra;
            }
        }

        /// <summary>
        /// The caller owns c and tx and must commit. This overload returns the header id but does
        /// not set compra.Id.
        /// </summary>
        internal static int Registrar(IDbConnection c, IDbTransaction tx, Compra compra, bool actualizarCosto, DateTime ahora)
        {
            var id = c.ExecuteScalar<int>(
                @"INSERT INTO compras (proveedor_id, fecha, total, usuario_id, nota)
                  VALUES (@ProveedorId, @ahora, @Total, @UsuarioId, @Nota);
                  SELECT last_insert_rowid();",
                new { compra.ProveedorId, ahora, compra.Total, compra.UsuarioId, compra.Nota }, tx);

            // Detalles must not be null. An empty list stores only the header.
            foreach (var d in compra.Detalles)
            {
                c.Execute(
                    @"INSERT INTO detalle_compras (compra_id, producto_id, cantidad, costo_unitario, subtotal)
                      VALUES (@compraId, @ProductoId, @Cantidad, @CostoUnitario, @Subtotal)",
                    new { compraId = id, d.ProductoId, d.Cantidad, d.CostoUnitario, d.Subtotal }, tx);

                // Stock is read, then written back inside the transaction. Each line sees the
                // stock left by the previous line, so a product appearing twice accumulates. For
                // example, stock 5 plus quantity 3 gives nueva 8.
                var exist = c.ExecuteScalar<decimal>(
                    "SELECT existencia FROM productos WHERE id = @id", new { id = d.ProductoId }, tx);
                var nueva = exist + d.Cantidad;

                // With actualizarCosto the product cost becomes this line's unit cost, so the last
                // line for a repeated product sets the final cost.
                if (actualizarCosto)
                    c.Execute(
                        "UPDATE productos SET existencia = @nueva, costo = @costo, fecha_modificacion = @ahora WHERE id = @id",
                        new { nueva, costo = d.CostoUnitario, ahora, id = d.ProductoId }, tx);
                else
                    c.Execute(
                        "UPDATE productos SET existencia = @nueva, fecha_modificacion = @ahora WHERE id = @id",
                        new { nueva, ahora, id = d.ProductoId }, tx);

                // nueva is stored as existencia_resultante, and the reference reads like "Compra
                // #17" using the header id.
                c.Execute(
                    @"INSERT INTO inventario_movimientos
                      (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                      VALUES (@id, 'compra', @cantidad, @nueva, 'Compra', @ref, @UsuarioId, @ahora)",
                    new { id = d.ProductoId, cantidad = d.Cantidad, nueva, @ref = "Compra #" + id,
                        compra.UsuarioId, ahora }, tx);
            }
            return id;
        }

        /// <summary>
        /// Returns null when there is no header. The detail query uses an inner join, so any line
        /// whose product row is gone is left out.
        /// </summary>
        public Compra ObtenerPorId(int id)
        {
            using (var c = Open())
            {
                var compra = c.QueryFirstOrDefault<Compra>(
                    @"SELECT co.id, co.proveedor_id, co.fecha, co.total, co.usuario_id, co.nota,
                      p.nombre AS ProveedorNombre, u.nombre AS UsuarioNombre
                      FROM compras co
                      LEFT JOIN proveedores p ON p.id = co.proveedor_id
                      LEFT JOIN usuarios u ON u.id = co.usuario_id
                      WHERE co.id = @id", new { id });
                if (compra == null) return null;
                compra.Detalles = c.Query<DetalleCompra>(
                    @"SELECT dc.id, dc.compra_id, dc.producto_id, dc.cantidad, dc.costo_unitario, dc.subtotal,
                      pr.nombre AS ProductoNombre
                      FROM detalle_compras dc
                      JOIN productos pr ON pr.id = dc.producto_id
                      WHERE dc.compra_id = @id", new { id }).AsList();
                return compra;
            }
        }

        /// <summary>
        /// BETWEEN includes both ends, unlike the half-open range used for appointments.
        /// proveedorId is always bound but is referenced only when it has a value.
        /// </summary>
        public List<Compra> Listar(DateTime desde, DateTime hasta, int? proveedorId)
        {
            var extra = proveedorId.HasValue ? "AND co.proveedor_id = @proveedorId " : "";
            var sql = @"SELECT co.id, co.proveedor_id, co.fecha, co.total, co.usuario_id, co.nota,
                        p.nombre AS ProveedorNombre, u.nombre AS UsuarioNombre
                        FROM compras co
                        LEFT JOIN proveedores p ON p.id = co.proveedor_id
                        LEFT JOIN usuarios u ON u.id = co.usuario_id
                        WHERE co.fecha BETWEEN @desde AND @hasta " + extra + "ORDER BY co.id DESC";
            using (var c = Open())
                return c.Query<Compra>(sql, new { desde, hasta, proveedorId }).AsList();
        }
    }
}
