/*
 * Coordinates one supplier invoice that several terminals fill in together. Abrir finds or creates
 * the open reception for a supplier and folio; Escanear and Agregar add one unit per call;
 * CambiarPartida edits or removes a line; Confirmar turns the lines into a purchase. Except for
 * Abrir, every change goes through Aplicar, which in a single transaction checks for a stored
 * result of the operation, reloads the reception with its lines, runs the change, raises revision
 * by one and stores the result. Each change callback works on the reception as read inside that
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    /// <summary>
    /// A supplier invoice received from several terminals at once. Every change raises revision,
    /// and each terminal's operation carries a receipt in red_operaciones, so a retransmitted
    /// operation returns its first result instead of applying twice.
    /// </summary>
    public sealed class RecepcionCompartidaRepository : RepositoryBase
    {
        public RecepcionCompartidaRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Terminals that open the same supplier and folio join the same open reception.
        /// </summary>
        public int Abrir(int proveedorId, string folio)
        {
            // A null folio becomes empty, and trimming makes " F1 " and "F1" the same reception.
            folio = (folio ?? "").Trim();
            if (folio.Length == 0) throw new ArgumentException("Escribe el folio de la factura del proveedor.");
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                var existente = c.QueryFirstOrDefault<RecepcionCompartida>("SELECT id, estado FROM recepciones_compartidas WHERE proveedor_id=@proveedorId AND folio=@folio", new { proveedorId, folio }, tx);
                // An open reception is reused, so a second terminal gets the same id; any other
                // estado refuses the folio.
                if (existente != null && existente.Estado != "abierta") throw new InvalidOperationException("Esa factura ya fue recibida.");
                // A new reception starts as 'abierta' with revision 0.
                int id = existente?.Id ?? c.ExecuteScalar<int>("INSERT INTO recepciones_compartidas (proveedor_id, folio, estado, revision, fecha) VALUES (@proveedorId, @folio, 'abierta', 0, @fecha); SELECT last_insert_rowid();",
                    new { proveedorId, folio, fecha = DateTime.Now }, tx);
                tx.Commit();
                return id;
            }
        }

        public RecepcionCompartida Obtener(int id)
        {
            // Reads outside any transaction; an unknown id gives null.
            using (var c = Open()) return Obtener(c, null, id);
        }

        public List<RecepcionCompartida> Pendientes()
        {
            // Only open receptions, oldest first; the LEFT JOIN keeps one whose supplier row is
            // missing, with a null ProveedorNombre.
            using (var c = Open())
                return c.Query<RecepcionCompartida>(@"SELECT r.id, r.proveedor_id, p.nombre AS ProveedorNombre, r.folio, r.estado, r.revision, r.fecha
                    FROM recepciones_compartidas r LEFT JOIN proveedores p ON p.id=r.proveedor_id WHERE r.estado='abierta' ORDER BY r.fecha").AsList();
        }

        /// <summary>
        /// One unit of the product whose barcode or clave matches the code. Returns the new revision.
        /// </summary>
        public int Escanear(int id, string codigo, OperacionRed operacion)
        {
            // No revision is passed, so scans from different terminals are never refused as stale;
            // each still raises revision by one.
            return Aplicar(id, null, operacion, "recepcion.escanear", (c, tx, r) =>
            {
                // Only active products match, and among several matches the lowest id wins; a
                // barcode hit is not preferred over a clave hit.
                var productoId = c.QueryFirstOrDefault<int?>(@"SELECT id FROM productos WHERE activo=1 AND (TRIM(codigo_barras)=@codigo COLLATE NOCASE OR TRIM(clave)=@codigo COLLATE NOCASE) ORDER BY id LIMIT 1",
                    new { codigo = (codigo ?? "").Trim() }, tx);
                // Throwing inside the callback leaves the transaction uncommitted, so neither the
                // revision nor the stored result is written.
                if (!productoId.HasValue) throw new InvalidOperationException("Producto no encontrado: " + codigo);
                SumarUnidad(c, tx, r, productoId.Value);
                // The returned text is stored as the operation's detail, not returned to the
                // caller.
                return codigo;
            });
        }

        public int Agregar(int id, int productoId, OperacionRed operacion)
        {
            return Aplicar(id, null, operacion, "recepcion.agregar", (c, tx, r) =>
            {
                // This count includes inactive products, unlike the lookup in Escanear.
                if (c.ExecuteScalar<int>("SELECT COUNT(1) FROM productos WHERE id=@productoId", new { productoId }, tx) == 0)
                    throw new InvalidOperationException("El producto ya no existe.");
                SumarUnidad(c, tx, r, productoId);
                return "producto " + productoId;
            });
        }

        /// <summary>
        /// Changes or removes one line. The caller's revision must still be current, so an edit
        /// made on stale data is refused.
        /// </summary>
        public int CambiarPartida(int id, int revision, int partida, decimal cantidad, decimal costo, bool quitar, OperacionRed operacion)
        {
            return Aplicar(id, revision, operacion, quitar ? "recepcion.quitar" : "recepcion.partida", (c, tx, r) =>
            {
                // Amounts are validated only for edits; a removal ignores cantidad and costo.
                if (!quitar && cantidad <= 0m) throw new ArgumentException("La cantidad debe ser mayor a cero.");
                if (!quitar && costo < 0m) throw new ArgumentException("El costo no puede ser negativo.");
                // Both statements also filter by recepcion_id, so a line id from another reception
                // affects no row and is reported as gone.
                int filas = quitar
                    ? c.Execute("DELETE FROM recepciones_partidas WHERE id=@partida AND recepcion_id=@id", new { partida, id }, tx)
                    : c.Execute("UPDATE recepciones_partidas SET cantidad=@cantidad, costo_unitario=@costo WHERE id=@partida AND recepcion_id=@id", new { cantidad, costo, partida, id }, tx);
                if (filas != 1) throw new InvalidOperationException("La partida ya no existe.");
                return "partida " + partida;
            });
        }

        /// <summary>
        /// Records the purchase through CompraRepository inside this transaction and closes the
        /// reception. Returns the purchase id.
        /// </summary>
        public int Confirmar(int id, int revision, bool actualizarCosto, OperacionRed operacion)
        {
            int compraId = 0;
            // The resultado callback makes Aplicar store compraId, not the new revision, as the
            // operation's result.
            Aplicar(id, revision, operacion, "recepcion.confirmar", (c, tx, r) =>
            {
                if (r.Partidas.Count == 0) throw new InvalidOperationException("La recepción no tiene partidas.");
                var ahora = DateTime.Now;
                // Total sums the subtotals from Obtener; for example lines of 3 × 10 and 2 × 4.5
                // give 39. Detalles reuses the reception lines.
                var compra = new Compra { ProveedorId = r.ProveedorId, UsuarioId = operacion.UsuarioId, Nota = "Recepción " + r.Folio, Total = r.Partidas.Sum(p => p.Subtotal), Detalles = r.Partidas };
                // Registrar shares this connection and transaction, so if it throws, the purchase,
                // the state change and the revision are all rolled back.
                compraId = CompraRepository.Registrar(c, tx, compra, actualizarCosto, ahora);
                c.Execute("UPDATE recepciones_compartidas SET estado='confirmada' WHERE id=@id", new { id }, tx);
                return "compra " + compraId;
            }, () => compraId);
            return compraId;
        }

        private static RecepcionCompartida Obtener(IDbConnection c, IDbTransaction tx, int id)
        {
            var r = c.QueryFirstOrDefault<RecepcionCompartida>(@"SELECT r.id, r.proveedor_id, p.nombre AS ProveedorNombre, r.folio, r.estado, r.revision, r.fecha
                FROM recepciones_compartidas r LEFT JOIN proveedores p ON p.id=r.proveedor_id WHERE r.id=@id", new { id }, tx);
            if (r == null) return null;
            // The recepcion_id is aliased to CompraId so the lines can serve as purchase details;
            // ordering by id keeps the order they were added.
            r.Partidas = c.Query<DetalleCompra>(@"SELECT d.id, d.recepcion_id AS CompraId, d.producto_id, pr.nombre AS ProductoNombre, d.cantidad, d.costo_unitario
                FROM recepciones_partidas d LEFT JOIN productos pr ON pr.id=d.producto_id WHERE d.recepcion_id=@id ORDER BY d.id", new { id }, tx).AsList();
            // Subtotal is not stored; it is derived here for every line.
            foreach (var d in r.Partidas) d.Subtotal = d.Cantidad * d.CostoUnitario;
            return r;
        }

        private static void SumarUnidad(IDbConnection c, IDbTransaction tx, RecepcionCompartida r, int productoId)
        {
            // Uses the lines loaded at the start of this transaction and takes the first line for
            // the product.
            var linea = r.Partidas.FirstOrDefault(p => p.ProductoId == productoId);
            // An existing line gains one unit, e.g. 4 becomes 5; otherwise a new line starts at 1
            // with the product's current costo as its unit cost.
            if (linea != null)
                c.Execute("UPDATE recepciones_partidas SET cantidad=@cantidad WHERE id=@Id", new { cantidad = linea.Cantidad + 1m, linea.Id }, tx);
            else
                c.Execute("INSERT INTO recepciones_partidas (recepcion_id, producto_id, cantidad, costo_unitario) VALUES (@Id, @productoId, @cantidad, (SELECT costo FROM productos WHERE id=@productoId))",
                    new { r.Id, productoId, cantidad = 1m }, tx);
        }

        /// <summary>
        /// Runs one change in a transaction: a repeated operation returns its stored result; an
        /// open reception and, when given, the current revision are required; the revision goes
        /// up by one and the receipt is written with the change.
        /// </summary>
        private int Aplicar(int id, int? revision, OperacionRed operacion, string accion,
            Func<IDbConnection, IDbTransaction, RecepcionCompartida, string> cambio, Func<int> resultado = null)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // This runs before the reception is loaded, so a retransmitted operation gets its
                // stored result even after the reception has been confirmed.
                var previo = OperacionesRedRepository.Buscar(c, tx, operacion);
                if (previo.HasValue) return (int)previo.Value;
                var r = Obtener(c, tx, id);
                if (r == null || r.Estado != "abierta") throw new InvalidOperationException("La recepción ya no está abierta.");
                // A null revision skips this check. For example, a caller holding revision 3 is
                // refused once another terminal has raised it to 4.
                if (revision.HasValue && revision.Value != r.Revision) throw new InvalidOperationException("Otra caja modificó la recepción. Vuelve a cargarla.");
                string detalle = cambio(c, tx, r);
                int nueva = r.Revision + 1;
                // Revision goes up exactly once per applied operation, whatever the change was.
                c.Execute("UPDATE recepciones_compartidas SET revision=@nueva WHERE id=@id", new { nueva, id }, tx);
                int salida = resultado != null ? resultado() : nueva;
                // The stored result is written in the same transaction, so the change and its
                // record commit together or not at all.
                OperacionesRedRepository.Registrar(c, tx, operacion, salida, accion, "recepcion", id, detalle);
                tx.Commit();
                return salida;
            }
        }
    }
}
