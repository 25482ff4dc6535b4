/*
 * Records, cancels, reads and reports point-of-sale tickets over a SQLite connection through
 * Dapper. Registrar and Cancelar each run every read and write inside one transaction, so a thrown
 * InvalidOperationException leaves none of their changes behind. Registrar takes the next folio
 * from the configuracion table, writes the sale with its lines and payments, takes stock, clears a
 * suspended ticket and closes a ready consultation. Cancelar marks the sale cancelled, can return
 * stock and can record the cash refund on an open register. The report methods count only
 * 'completada' sales and add up money values in C#.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    /// <summary>
    /// Sales, cancellations and sales reports. Money and quantity columns are TEXT, so sums are
    /// done in C# and stock is compared with CAST(... AS REAL).
    /// </summary>
    public class VentaRepository : RepositoryBase, IVentaRepository
    {
        public VentaRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// LEFT JOIN, so a sale whose user row is gone is still listed, with a null UsuarioNombre.
        /// </summary>
        private const string SelectResumen = @"
            SELECT v.id, v.folio, v.fecha, u.nombre AS UsuarioNombre, v.subtotal, v.descuento,
                   v.impuesto, v.total, v.estado
            FROM ventas v LEFT JOIN usuarios u ON u.id = v.usuario_id ";

        /// <summary>
        /// Everything commits together: folio counter, sale, lines, payments, stock, the removed
        /// suspended ticket and the charged consultation. Any exception rolls it all back. The
        /// folio skips ahead past numbers already used in ventas, so a counter set back by hand
        /// does not block sales.
        /// </summary>
        public Venta Registrar(Venta venta)
        {
            using var cn = Open();
            using var tx = cn.BeginTransaction();
            // One timestamp taken here is used for the sale date, the stock changes, the movements
            // and the consultation delivery, so they all match.
            var ahora = DateTime.Now;

            // The sale is refused before anything is written unless exactly one open session has
            // this id and belongs to the seller.
            var cajaValida = cn.ExecuteScalar<int>(
                @"SELECT COUNT(1) FROM caja_sesiones
                  WHERE id = @CajaSesionId AND usuario_id = @UsuarioId AND estado = 'abierta'",
                new { venta.CajaSesionId, venta.UsuarioId }, tx);
            if (cajaValida != 1)
                throw new InvalidOperationException(
                    "La caja no está abierta o pertenece a otro usuario. Abra su caja antes de cobrar.");

            // A missing prefix row gives an empty prefix, so folios are plain numbers.
            var prefijo = cn.ExecuteScalar<string>(
                "SELECT valor FROM configuracion WHERE clave = @clave",
                new { clave = ConfigKeys.FolioPrefijo }, tx) ?? "";
            var textoConsecutivo = cn.ExecuteScalar<string>(
                "SELECT valor FROM configuracion WHERE clave = @clave",
                new { clave = ConfigKeys.FolioConsecutivo }, tx);
            // A missing, non-numeric or non-positive counter starts at 1. For example "abc" or "0"
            // gives 1.
            if (!long.TryParse(textoConsecutivo, NumberStyles.Integer, CultureInfo.InvariantCulture, out var consecutivo)
                || consecutivo < 1)
                consecutivo = 1;
            var folio = prefijo + consecutivo.ToString(CultureInfo.InvariantCulture);
            // For example, prefix "A" and counter 5 while A5 and A6 already exist: the loop stops
            // at A7.
            while (cn.ExecuteScalar<int>("SELECT COUNT(1) FROM ventas WHERE folio = @folio", new { folio }, tx) > 0)
            {
                consecutivo++;
                folio = prefijo + consecutivo.ToString(CultureInfo.InvariantCulture);
            }
            // Stores the next number after the folio used (8 in that example) and creates the key
            // if it is missing. Because this is inside the transaction, a failed sale does not use
            // up a number.
            cn.Execute(
                @"INSERT INTO configuracion (clave, valor) VALUES (@clave, @valor)
                  ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor",
                new { clave = ConfigKeys.FolioConsecutivo, valor = (consecutivo + 1).ToString(CultureInfo.InvariantCulture) }, tx);

            // Subtotal, discount, tax and total are stored as the caller sent them; this method
            // does not recompute them.
            var id = cn.ExecuteScalar<int>(
                @"INSERT INTO ventas (folio, fecha, usuario_id, caja_sesion_id, consulta_id,
                      subtotal, descuento, impuesto, total, estado)
                  VALUES (@folio, @ahora, @UsuarioId, @CajaSesionId, @ConsultaId,
                      @Subtotal, @Descuento, @Impuesto, @Total, 'completada');
                  SELECT last_insert_rowid();",
                new
                {
                    folio, ahora, venta.UsuarioId, venta.CajaSesionId, venta.ConsultaId,
                    venta.Subtotal, venta.Descuento, venta.Impuesto, venta.Total
                }, tx);

            foreach (var d in venta.Detalles)
            {
                // Each line is written, including service lines, before any stock is checked.
                cn.Execute(
                    @"INSERT INTO detalle_ventas (venta_id, producto_id, descripcion, cantidad,
                          precio_unitario, costo_unitario, descuento, subtotal)
                      VALUES (@id, @ProductoId, @Descripcion, @Cantidad,
                          @PrecioUnitario, @CostoUnitario, @Descuento, @Subtotal)",
                    new
                    {
                        id, d.ProductoId, d.Descripcion, d.Cantidad,
                        d.PrecioUnitario, d.CostoUnitario, d.Descuento, d.Subtotal
                    }, tx);

                // Lines with a product id of zero or less carry no stock, so no stock change or
                // movement is recorded for them.
                if (d.ProductoId <= 0) continue;

                // Reads the product in the transaction to get its name for messages and the stock
                // that the new value is based on.
                var producto = cn.QueryFirstOrDefault<Producto>(
                    "SELECT id, nombre, existencia FROM productos WHERE id = @ProductoId",
                    new { d.ProductoId }, tx);
                if (producto == null)
                    throw new InvalidOperationException("El producto '" + d.Descripcion + "' ya no existe.");
                // The guard in the WHERE makes the stock check and the update one statement, so
                // stock is never taken below what is on hand.
                var nueva = producto.Existencia - d.Cantidad;
                var filas = cn.Execute(
                    @"UPDATE productos SET existencia = @nueva, fecha_modificacion = @ahora
                      WHERE id = @ProductoId AND CAST(existencia AS REAL) >= CAST(@Cantidad AS REAL)",
                    new { nueva, ahora, d.ProductoId, d.Cantidad }, tx);
                // Zero rows means stock is short. For example, on hand 2 and requested 3 gives
                // this message, and the whole sale is rolled back.
                if (filas != 1)
                    throw new InvalidOperationException(
                        "Existencia insuficiente de '" + producto.Nombre + "'. Disponible: " +
                        producto.Existencia.ToString("0.###", CultureInfo.CurrentCulture) + ", solicitado: " +
                        d.Cantidad.ToString("0.###", CultureInfo.CurrentCulture) + ".");

                // The movement stores the quantity as a negative number and the folio as
                // reference. Selling 3 from 10 records -3 with a resulting stock of 7.
                cn.Execute(
                    @"INSERT INTO inventario_movimientos
                      (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                      VALUES (@ProductoId, 'venta', @cantidad, @nueva, 'Venta', @folio, @UsuarioId, @ahora)",
                    new { d.ProductoId, cantidad = -d.Cantidad, nueva, folio, venta.UsuarioId, ahora }, tx);
            }

            foreach (var p in venta.Pagos)
            {
                // One row per payment as given. Cancelar later adds up the 'efectivo' rows, and
                // GenerarReporte adds up each method.
                cn.Execute(
                    "INSERT INTO pagos_venta (venta_id, metodo, monto) VALUES (@id, @Metodo, @Monto)",
                    new { id, p.Metodo, p.Monto }, tx);
            }

            if (venta.PendienteId.HasValue)
            {
                // The suspended ticket's detail rows are removed first, then the ticket itself.
                cn.Execute("DELETE FROM pendientes_detalle WHERE pendiente_id = @PendienteId",
                    new { venta.PendienteId }, tx);
                cn.Execute("DELETE FROM pendientes WHERE id = @PendienteId", new { venta.PendienteId }, tx);
            }

            if (venta.ConsultaId.HasValue)
            {
                // This conditional update is the guard against charging a consultation twice, also
                // across processes: only a 'lista' consultation with no sale is changed.
                var cobradas = cn.Execute(
                    @"UPDATE consultas SET estado = 'entregada', venta_id = @id,
                          caja_sesion_id = @CajaSesionId, fecha_entrega = @ahora
                      WHERE id = @ConsultaId AND estado = 'lista' AND venta_id IS NULL",
                    new { id, venta.CajaSesionId, ahora, venta.ConsultaId }, tx);
                // If this fails, the folio counter, sale, stock and suspended ticket changes are
                // all rolled back as well.
                if (cobradas != 1)
                    throw new InvalidOperationException("La consulta ya fue cobrada o ya no está lista para cobro.");
            }

            // The caller's object gets its id, folio, date and state only after the commit, so a
            // failed sale leaves those fields as they were.
            tx.Commit();
            venta.Id = id;
            venta.Folio = folio;
            venta.Fecha = ahora;
            venta.Estado = "completada";
            return venta;
        }

        /// <summary>
        /// Whole-ticket cancellation. The refund is a 'salida' movement of the given register,
        /// because the register summary still counts cash payments of cancelled sales; it is
        /// written only when that register is open and belongs to usuarioId. Without a register,
        /// no cash movement is recorded and EfectivoDevuelto is 0.
        /// </summary>
        public DevolucionResultado Cancelar(int ventaId, int usuarioId, string motivo, bool reintegrarStock, int? cajaSesionDevolucionId)
        {
            using var cn = Open();
            using var tx = cn.BeginTransaction();
            var ahora = DateTime.Now;

            // Loaded in the transaction to get the folio for messages and the total for the
            // result.
            var venta = cn.QueryFirstOrDefault<Venta>(
                "SELECT id, folio, total, estado FROM ventas WHERE id = @ventaId", new { ventaId }, tx);
            if (venta == null)
                throw new InvalidOperationException("La venta no existe.");
            if (venta.Estado == "cancelada")
                throw new InvalidOperationException("La venta " + venta.Folio + " ya fue cancelada.");

            // The state check is repeated here, so a cancellation made by someone else after the
            // read above updates zero rows and gets the same error.
            var filas = cn.Execute(
                @"UPDATE ventas SET estado = 'cancelada', motivo_cancelacion = @motivo, fecha_cancelacion = @ahora
                  WHERE id = @ventaId AND estado <> 'cancelada'",
                new { motivo, ahora, ventaId }, tx);
            if (filas != 1)
                throw new InvalidOperationException("La venta " + venta.Folio + " ya fue cancelada.");

            if (reintegrarStock)
            {
                // Only product lines are read, in their original order.
                var lineas = cn.Query<DetalleVenta>(
                    "SELECT producto_id, cantidad FROM detalle_ventas WHERE venta_id = @ventaId AND producto_id > 0 ORDER BY id",
                    new { ventaId }, tx).AsList();
                foreach (var d in lineas)
                {
                    // A product row that no longer exists gets nothing back.
                    var actual = cn.ExecuteScalar<decimal?>(
                        "SELECT existencia FROM productos WHERE id = @ProductoId", new { d.ProductoId }, tx);
                    if (!actual.HasValue) continue;
                    // For example, 4 on hand and a line of 3 gives 7.
                    var nueva = actual.Value + d.Cantidad;
                    cn.Execute(
                        "UPDATE productos SET existencia = @nueva, fecha_modificacion = @ahora WHERE id = @ProductoId",
                        new { nueva, ahora, d.ProductoId }, tx);
                    // A positive quantity with type 'cancelacion', referencing the sale's folio.
                    cn.Execute(
                        @"INSERT INTO inventario_movimientos
                          (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
                          VALUES (@ProductoId, 'cancelacion', @Cantidad, @nueva, 'Cancelación de venta', @Folio, @usuarioId, @ahora)",
                        new { d.ProductoId, d.Cantidad, nueva, venta.Folio, usuarioId, ahora }, tx);
                }
            }

            decimal efectivoDevuelto = 0m;
            if (cajaSesionDevolucionId.HasValue)
            {
                // All cash payments of the sale are added up. For example, 100 and 50 in cash give
                // a refund of 150.
                var efectivo = cn.Query<decimal>(
                    "SELECT monto FROM pagos_venta WHERE venta_id = @ventaId AND metodo = 'efectivo'",
                    new { ventaId }, tx).Sum();
                // A sale with no cash payment records no register movement and does not check the
                // register at all.
                if (efectivo > 0m)
                {
                    // The INSERT ... SELECT ... WHERE EXISTS inserts a row only if the register is
                    // open and belongs to usuarioId, so the check and the write are one statement.
                    var insertadas = cn.Execute(
                        @"INSERT INTO movimientos_caja (caja_sesion_id, tipo, monto, motivo, usuario_id, fecha)
                          SELECT @caja, 'salida', @efectivo, @motivoCaja, @usuarioId, @ahora
                          WHERE EXISTS (SELECT 1 FROM caja_sesiones
                                       WHERE id = @caja AND usuario_id = @usuarioId AND estado = 'abierta')",
                        new { caja = cajaSesionDevolucionId.Value, efectivo, motivoCaja = "Cancelación " + venta.Folio, usuarioId, ahora }, tx);
                    // Zero rows inserted rolls back the whole cancellation, including the state
                    // change and the returned stock.
                    if (insertadas != 1)
                        throw new InvalidOperationException(
                            "La caja de la devolución ya no está abierta o no pertenece al usuario actual.");
                    efectivoDevuelto = efectivo;
                }
            }

            tx.Commit();
            // TotalCancelado is the full sale total, whatever share of it was paid in cash.
            return new DevolucionResultado
            {
                VentaId = venta.Id,
                Folio = venta.Folio,
                TotalCancelado = venta.Total,
                EfectivoDevuelto = efectivoDevuelto,
                StockReintegrado = reintegrarStock
            };
        }

        public Venta ObtenerPorId(int id)
        {
            using var cn = Open();
            var venta = cn.QueryFirstOrDefault<Venta>(
                @"SELECT v.id, v.folio, v.fecha, v.usuario_id, u.nombre AS UsuarioNombre, v.caja_sesion_id,
                         v.consulta_id, v.subtotal, v.descuento, v.impuesto, v.total, v.estado,
                         v.motivo_cancelacion, v.fecha_cancelacion
                  FROM ventas v LEFT JOIN usuarios u ON u.id = v.usuario_id
                  WHERE v.id = @id", new { id });
            // An unknown id returns null without querying lines or payments.
            if (venta == null) return null;
            // Lines and payments come back in id order, which is the order in which Registrar
            // wrote them.
            venta.Detalles = cn.Query<DetalleVenta>(
                @"SELECT id, venta_id, producto_id, descripcion, cantidad, precio_unitario,
                         costo_unitario, descuento, subtotal
                  FROM detalle_ventas WHERE venta_id = @id ORDER BY id", new { id }).AsList();
            venta.Pagos = cn.Query<PagoVenta>(
                "SELECT id, venta_id, metodo, monto FROM pagos_venta WHERE venta_id = @id ORDER BY id",
                new { id }).AsList();
            return venta;
        }

        /// <summary>
        /// Every state, newest first. BETWEEN includes both ends, so hasta must be the end of the
        /// last day.
        /// </summary>
        public List<VentaResumen> ListarTickets(DateTime desde, DateTime hasta)
        {
            using var cn = Open();
            return cn.Query<VentaResumen>(
                SelectResumen + "WHERE v.fecha BETWEEN @desde AND @hasta ORDER BY v.fecha DESC, v.id DESC",
                new { desde, hasta }).AsList();
        }

        /// <summary>
        /// Completed sales from the start of desde's day on, one row per calendar day, oldest first.
        /// </summary>
        public List<VentaDiaResumen> ResumenPorDia(DateTime desde)
        {
            using var cn = Open();
            // desde is cut to midnight, so sales earlier on the first day are included. Rows come
            // out in date order and are grouped in C#.
            var filas = cn.Query<VentaDiaResumen>(
                @"SELECT date(fecha) AS Fecha, total AS Total FROM ventas
                  WHERE estado = 'completada' AND fecha >= @desde ORDER BY fecha, id",
                new { desde = desde.Date });
            // GroupBy keeps the order of first appearance, so days stay oldest first. Two sales of
            // 100 and 50 on one day give Total 150 and Tickets 2. Days without sales get no row.
            return filas
                .GroupBy(f => f.Fecha)
                .Select(g => new VentaDiaResumen { Fecha = g.Key, Total = g.Sum(f => f.Total), Tickets = g.Count() })
                .ToList();
        }

        /// <summary>
        /// Completed sales only, oldest first. UtilidadEstimada is the net line amount minus the
        /// line cost, so a general discount is not taken off it.
        /// </summary>
        public ReporteVentas GenerarReporte(DateTime desde, DateTime hasta, int top)
        {
            using var cn = Open();
            var rep = new ReporteVentas { Desde = desde, Hasta = hasta };
            rep.Ventas = cn.Query<VentaResumen>(
                SelectResumen + "WHERE v.estado = 'completada' AND v.fecha BETWEEN @desde AND @hasta ORDER BY v.fecha, v.id",
                new { desde, hasta }).AsList();
            // Receives the same range and the loaded sales list before the totals are worked out.
            ConceptosVentaReporte.Cargar(cn, desde, hasta, rep.Ventas);
            rep.NumeroVentas = rep.Ventas.Count;
            rep.TotalVendido = rep.Ventas.Sum(v => v.Total);
            rep.TotalDescuentos = rep.Ventas.Sum(v => v.Descuento);

            // Payments with a method other than efectivo, tarjeta or transferencia are left out of
            // all three totals.
            foreach (var p in cn.Query<PagoVenta>(
                @"SELECT pv.metodo, pv.monto FROM pagos_venta pv JOIN ventas v ON v.id = pv.venta_id
                  WHERE v.estado = 'completada' AND v.fecha BETWEEN @desde AND @hasta",
                new { desde, hasta }))
            {
                if (p.Metodo == "efectivo") rep.TotalEfectivo += p.Monto;
                else if (p.Metodo == "tarjeta") rep.TotalTarjeta += p.Monto;
                else if (p.Metodo == "transferencia") rep.TotalTransferencia += p.Monto;
            }

            var lineas = cn.Query<DetalleVenta>(
                @"SELECT d.descripcion, d.cantidad, d.costo_unitario, d.subtotal
                  FROM detalle_ventas d JOIN ventas v ON v.id = d.venta_id
                  WHERE v.estado = 'completada' AND v.fecha BETWEEN @desde AND @hasta",
                new { desde, hasta }).AsList();
            // For example, a line with subtotal 300, cost 80 and quantity 3 adds 300 - 240 = 60.
            rep.UtilidadEstimada = lineas.Sum(d => d.Subtotal - d.CostoUnitario * d.Cantidad);
            // Grouped by description, so services (no product id) are ranked too.
            rep.MasVendidos = lineas
                .GroupBy(d => string.IsNullOrWhiteSpace(d.Descripcion) ? "Concepto sin descripción registrada" : d.Descripcion)
                .Select(g => new ProductoVendido
                {
                    Nombre = g.Key,
                    CantidadVendida = g.Sum(d => d.Cantidad),
                    ImporteTotal = g.Sum(d => d.Subtotal),
                    UtilidadEstimada = g.Sum(d => d.Subtotal - d.CostoUnitario * d.Cantidad)
                })
                .OrderByDescending(p => p.ImporteTotal)
                .ThenBy(p => p.Nombre, StringComparer.CurrentCulture)
                .Take(top)
                .ToList();
            return rep;
        }

        /// <summary>
        /// Completed sales only. The cut figures cover the whole calendar day of corte.
        /// </summary>
        public ResumenNegocio GenerarResumenNegocio(DateTime desde, DateTime hasta, DateTime corte)
        {
            using var cn = Open();
            var totales = cn.Query<decimal>(
                "SELECT total FROM ventas WHERE estado = 'completada' AND fecha BETWEEN @desde AND @hasta",
                new { desde, hasta }).AsList();
            var utilidades = cn.Query<DetalleVenta>(
                @"SELECT d.cantidad, d.costo_unitario, d.subtotal
                  FROM detalle_ventas d JOIN ventas v ON v.id = d.venta_id
                  WHERE v.estado = 'completada' AND v.fecha BETWEEN @desde AND @hasta",
                new { desde, hasta });
            // The cut day ends one tick before the next midnight, so BETWEEN covers the whole day
            // of corte, independently of desde and hasta.
            var corteDesde = corte.Date;
            var corteHasta = corte.Date.AddDays(1).AddTicks(-1);
            var totalesCorte = cn.Query<decimal>(
                "SELECT total FROM ventas WHERE estado = 'completada' AND fecha BETWEEN @corteDesde AND @corteHasta",
                new { corteDesde, corteHasta }).AsList();
            // The cut figures use their own query, so they need not fall inside desde to hasta.
            return new ResumenNegocio
            {
                Desde = desde,
                Hasta = hasta,
                NumeroVentas = totales.Count,
                TotalVendido = totales.Sum(),
                UtilidadEstimada = utilidades.Sum(d => d.Subtotal - d.CostoUnitario * d.Cantidad),
                VentasDelCorte = totalesCorte.Count,
                TotalDelCorte = totalesCorte.Sum()
            };
        }
    }
}
