/*
 * Manages cash register sessions in SQLite through Dapper: opening a session, recording cash
 * movements, summarising a session's sales and payments, and closing it with a stored cut. Each
 * public method opens its own connection, and opening and closing a session each run inside a
 * transaction. The write statements carry their rules in their WHERE clauses: one open session per
 * user, and movements and closing only on the caller's own open session. A zero row count
 * therefore signals a broken rule and becomes an InvalidOperationException. CalcularResumen and
 * CerrarCaja share the totals logic through a private overload that accepts a transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    public class CajaRepository : RepositoryBase, ICajaRepository
    {
        public CajaRepository(IDbConnectionFactory factory) : base(factory)
        { }

        /// <summary>
        /// A shared SELECT prefix that ends in a space so callers can append their WHERE clause.
        /// The inner JOIN on usuarios means a session whose user row is missing is not returned.
        /// </summary>
        private const string SelectSesion = @"
            SELECT s.id, s.usuario_id, s.fecha_apertura, s.monto_inicial,
                   s.fecha_cierre, s.estado, u.nombre AS UsuarioNombre
            FROM caja_sesiones s JOIN usuarios u ON u.id = s.usuario_id ";

        /// <summary>
        /// Returns the most recent open session of any user, or null if no session is open.
        /// </summary>
        public CajaSesion ObtenerAbierta()
        {
            using var cn = Open();
            return cn.QueryFirstOrDefault<CajaSesion>(
                SelectSesion + "WHERE s.estado = 'abierta' ORDER BY s.id DESC LIMIT 1");
        }

        public CajaSesion ObtenerAbiertaPorUsuario(int usuarioId)
        {
            using var cn = Open();
            return cn.QueryFirstOrDefault<CajaSesion>(
                SelectSesion + "WHERE s.estado = 'abierta' AND s.usuario_id = @usuarioId ORDER BY s.id DESC LIMIT 1",
                new { usuarioId });
        }

        /// <summary>
        /// Returns the open sessions of all users, oldest first.
        /// </summary>
        public List<CajaSesion> ListarAbiertas()
        {
            using var cn = Open();
            return cn.Query<CajaSesion>(
                SelectSesion + "WHERE s.estado = 'abierta' ORDER BY s.id").AsList();
        }

        public CajaSesion ObtenerPorId(int id)
        {
            using var cn = Open();
            return cn.QueryFirstOrDefault<CajaSesion>(
                SelectSesion + "WHERE s.id = @id", new { id });
        }

        public int AbrirCaja(int usuarioId, decimal montoInicial)
        {
            using var cn = Open();
            using var tx = cn.BeginTransaction();
            var ahora = DateTime.Now;
            // Insert-if-not-exists: the row is added only when this user has no open session, so
            // the affected row count tells whether the open succeeded.
            int filas = cn.Execute(
                @"INSERT INTO caja_sesiones (usuario_id, fecha_apertura, monto_inicial, estado)
                  SELECT @usuarioId, @ahora, @montoInicial, 'abierta'
                  WHERE NOT EXISTS (SELECT 1 FROM caja_sesiones
                                   WHERE usuario_id = @usuarioId AND estado = 'abierta')",
                new { usuarioId, ahora, montoInicial }, tx);
            // Throwing here disposes the transaction without Commit, which rolls it back.
            if (filas != 1)
                throw new InvalidOperationException("Usted ya tiene una caja abierta.");
            // last_insert_rowid is tracked per connection, so it must run on this same connection
            // right after the insert to return the new session id.
            var id = cn.ExecuteScalar<int>("SELECT last_insert_rowid();", transaction: tx);
            // The opening amount is also logged as an apertura movement. The summary leaves it out
            // because it sums only entrada and salida movements.
            cn.Execute(
                @"INSERT INTO movimientos_caja (caja_sesion_id, tipo, monto, motivo, usuario_id, fecha)
                  VALUES (@id, 'apertura', @montoInicial, 'Apertura de caja', @usuarioId, @ahora)",
                new { id, montoInicial, usuarioId, ahora }, tx);
            tx.Commit();
            return id;
        }

        public void RegistrarMovimiento(MovimientoCaja m)
        {
            using var cn = Open();
            // Inserts only when the session exists, belongs to m.UsuarioId and is still open.
            // Otherwise zero rows are affected and the call throws.
            int filas = cn.Execute(
                @"INSERT INTO movimientos_caja (caja_sesion_id, tipo, monto, motivo, usuario_id, fecha)
                  SELECT @CajaSesionId, @Tipo, @Monto, @Motivo, @UsuarioId, @Fecha
                  WHERE EXISTS (SELECT 1 FROM caja_sesiones
                               WHERE id = @CajaSesionId AND usuario_id = @UsuarioId AND estado = 'abierta')",
                new
                {
                    m.CajaSesionId, m.Tipo, m.Monto, m.Motivo, m.UsuarioId,
                    Fecha = m.Fecha == default ? DateTime.Now : m.Fecha
                });
            if (filas != 1)
                throw new InvalidOperationException("La caja ya no está abierta o no pertenece al usuario actual.");
        }

        public List<MovimientoCaja> ListarMovimientos(int cajaSesionId)
        {
            using var cn = Open();
            return cn.Query<MovimientoCaja>(
                @"SELECT id, caja_sesion_id, tipo, monto, motivo, usuario_id, fecha
                  FROM movimientos_caja WHERE caja_sesion_id = @cajaSesionId
                  ORDER BY id", new { cajaSesionId }).AsList();
        }

        public ResumenCorte CalcularResumen(int cajaSesionId)
        {
            using var cn = Open();
            return CalcularResumen(cn, null, cajaSesionId);
        }

        /// <summary>
        /// Works on the connection and optional transaction it is given, so CerrarCaja can compute
        /// totals inside its own transaction. Returns null for an unknown session.
        /// </summary>
        private static ResumenCorte CalcularResumen(IDbConnection c, IDbTransaction tx, int cajaSesionId)
        {
            var sesion = c.QueryFirstOrDefault<CajaSesion>(
                SelectSesion + "WHERE s.id = @id", new { id = cajaSesionId }, tx);
            if (sesion == null) return null;

            var resumen = new ResumenCorte
            {
                CajaSesionId = cajaSesionId,
                CajeroNombre = sesion.UsuarioNombre,
                FechaApertura = sesion.FechaApertura,
                MontoInicial = sesion.MontoInicial
            };

            // Counts and sums only completed sales, e.g. totals of 100 and 50 give NumeroVentas 2
            // and TotalVentas 150.
            foreach (var total in c.Query<decimal>(
                "SELECT total FROM ventas WHERE caja_sesion_id = @id AND estado = 'completada'",
                new { id = cajaSesionId }, tx))
            {
                resumen.NumeroVentas++;
                resumen.TotalVentas += total;
            }

            // Card and transfer payments count only for completed sales, while cash payments are
            // included whatever the sale's state. Payments with any other method name are ignored.
            foreach (var p in c.Query<PagoVenta>(
                @"SELECT pv.metodo, pv.monto FROM pagos_venta pv
                  JOIN ventas v ON v.id = pv.venta_id
                  WHERE v.caja_sesion_id = @id AND (v.estado = 'completada' OR pv.metodo = 'efectivo')",
                new { id = cajaSesionId }, tx))
            {
                if (p.Metodo == "efectivo") resumen.TotalEfectivo += p.Monto;
                else if (p.Metodo == "tarjeta") resumen.TotalTarjeta += p.Monto;
                else if (p.Metodo == "transferencia") resumen.TotalTransferencia += p.Monto;
            }

            // Only manual entrada and salida movements are summed. The apertura movement is left
            // out because MontoInicial already comes from the session row.
            foreach (var m in c.Query<MovimientoCaja>(
                "SELECT tipo, monto FROM movimientos_caja WHERE caja_sesion_id = @id AND tipo IN ('entrada','salida')",
                new { id = cajaSesionId }, tx))
            {
                if (m.Tipo == "entrada") resumen.TotalEntradas += m.Monto;
                else if (m.Tipo == "salida") resumen.TotalSalidas += m.Monto;
            }

            return resumen;
        }

        public CorteCaja CerrarCaja(int cajaSesionId, decimal efectivoReal, int usuarioId)
        {
            using var cn = Open();
            using var tx = cn.BeginTransaction();
            // Confirms that the session exists, belongs to this user and is open before any totals
            // are computed.
            var autorizada = cn.ExecuteScalar<int>(
                "SELECT COUNT(1) FROM caja_sesiones WHERE id = @cajaSesionId AND usuario_id = @usuarioId AND estado = 'abierta'",
                new { cajaSesionId, usuarioId }, tx);
            if (autorizada != 1)
                throw new InvalidOperationException(
                    "La caja no existe, ya fue cerrada o pertenece a otro usuario.");

            var resumen = CalcularResumen(cn, tx, cajaSesionId);
            var esperado = resumen.EfectivoEsperado;
            // A positive difference means more cash was counted than expected and a negative one
            // means less, e.g. 480 counted against 500 expected gives -20.
            var diferencia = efectivoReal - esperado;
            var ahora = DateTime.Now;

            // El UPDATE retorna 0 si otro proceso cerró la caja entre
            // el SELECT inicial y este punto -> abortar sin registrar corte.
            var filasCierre = cn.Execute(
                @"UPDATE caja_sesiones SET estado = 'cerrada', fecha_cierre = @ahora
                  WHERE id = @cajaSesionId AND usuario_id = @usuarioId AND estado = 'abierta'",
                new { ahora, cajaSesionId, usuarioId }, tx);
            if (filasCierre != 1)
                throw new InvalidOperationException("La caja ya fue cerrada por otra operación.");

            // The insert and the id lookup run as one batch inside the transaction, so the
            // returned id belongs to this cut.
            int id = cn.ExecuteScalar<int>(
                @"INSERT INTO cortes_caja (caja_sesion_id, fecha, total_ventas, total_efectivo,
                      total_tarjeta, total_transferencia, efectivo_esperado, efectivo_real, diferencia,
                      usuario_id) VALUES (@cajaSesionId, @ahora, @TotalVentas, @TotalEfectivo,
                      @TotalTarjeta, @TotalTransferencia, @esperado, @efectivoReal, @diferencia,
                      @usuarioId); SELECT last_insert_rowid();",
                new
                {
                    cajaSesionId, ahora, resumen.TotalVentas, resumen.TotalEfectivo,
                    resumen.TotalTarjeta, resumen.TotalTransferencia,
                    esperado, efectivoReal, diferencia, usuarioId
                }, tx);

            tx.Commit();

            // Built from the values just stored plus the session's cashier name, opening amount
            // and opening time, so callers need no second query.
            return new CorteCaja
            {
                Id = id,
                CajaSesionId = cajaSesionId,
                Fecha = ahora,
                TotalVentas = resumen.TotalVentas,
                TotalEfectivo = resumen.TotalEfectivo,
                TotalTarjeta = resumen.TotalTarjeta,
                TotalTransferencia = resumen.TotalTransferencia,
                EfectivoEsperado = esperado,
                EfectivoReal = efectivoReal,
                Diferencia = diferencia,
                UsuarioId = usuarioId,
                UsuarioNombre = resumen.CajeroNombre,
                MontoInicial = resumen.MontoInicial,
                FechaApertura = resumen.FechaApertura
            };
        }

        public List<CorteCaja> ListarCortes(DateTime desde, DateTime hasta)
        {
            using var cn = Open();
            // The LEFT JOIN on caja_sesiones keeps a cut even when its session row is missing,
            // while the inner JOIN on usuarios drops cuts whose user is missing. BETWEEN includes
            // both bounds.
            return cn.Query<CorteCaja>(
                @"SELECT cc.id, cc.caja_sesion_id, cc.fecha, cc.total_ventas, cc.total_efectivo,
                         cc.total_tarjeta, cc.total_transferencia, cc.efectivo_esperado,
                         cc.efectivo_real, cc.diferencia, cc.usuario_id, u.nombre AS UsuarioNombre,
                         s.monto_inicial AS MontoInicial, s.fecha_apertura AS FechaApertura
                  FROM cortes_caja cc
                  JOIN usuarios u ON u.id = cc.usuario_id
                  LEFT JOIN caja_sesiones s ON s.id = cc.caja_sesion_id
                  WHERE cc.fecha BETWEEN @desde AND @hasta
                  ORDER BY cc.id DESC", new { desde, hasta }).AsList();
        }
    }
}
