/*
 * Keeps one receipt per (equipo, operacion) pair in red_operaciones along with its result, so a
 * retransmitted operation can be answered with the stored result instead of being applied again.
 * The static methods take the caller's connection and transaction. This lets the lookup, the work
 * and Registrar share one transaction.
 */
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;
using System;
using System.Data;

namespace MiVeterinaria.Data.Repositories
{
    /// <summary>
    /// Garantiza que cada operación de red surta efecto una sola vez, sin importar cuántas
    /// veces se retransmita tras un tiempo de espera vencido.
    /// </summary>
    public sealed class OperacionesRedRepository : RepositoryBase
    {
        public OperacionesRedRepository(IDbConnectionFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Opens its own connection and runs the lookup outside any transaction.
        /// </summary>
        public decimal? Buscar(OperacionRed operacion)
        {
            using (var c = Open())
                return Buscar(c, null, operacion);
        }

        /// <summary>
        /// Returns null for an unseen pair. For a known pair, the user, action and content must
        /// match the stored receipt exactly, otherwise it throws because the id was reused for
        /// different data. On a match, it returns the stored result.
        /// </summary>
        internal static decimal? Buscar(IDbConnection c, IDbTransaction tx, OperacionRed operacion)
        {
            var recibo = c.QuerySingleOrDefault<Recibo>(
                "SELECT accion, contenido, usuario_id AS UsuarioId, resultado FROM red_operaciones WHERE equipo=@Equipo AND operacion=@Id",
                operacion, tx);
            if (recibo == null) return null;
            if (recibo.UsuarioId != operacion.UsuarioId || recibo.Accion != operacion.Accion || recibo.Contenido != operacion.Contenido)
                throw new InvalidOperationException("La operación ya fue registrada con otros datos.");
            return recibo.Resultado;
        }

        internal static void Registrar(IDbConnection c, IDbTransaction tx, OperacionRed operacion, decimal resultado,
            string accion, string entidad, int entidadId, string detalle)
        {
            // With no operacion, nothing is written, not even the audit row.
            if (operacion == null) return;
            const string r = @"INSERT INTO red_operaciones (equipo, operacion, accion, contenido, usuario_id, resultado)
                        VALUES (@Equipo, @Id, @Accion, @Contenido, @UsuarioId, @resultado)";
            c.Execute(r, new
            {
                operacion.Equipo,
                operacion.Id,
                operacion.Accion,
                operacion.Contenido,
                operacion.UsuarioId,
                resultado
            }, tx);

            // The audit row uses the operation's user and the local clock.
            const string a = @"INSERT INTO auditoria (usuario_id, accion, entidad, entidad_id, detalle, fecha)
                        VALUES (@UsuarioId, @accion, @entidad, @entidadId, @detalle, @fecha)";
            c.Execute(a, new
            {
                operacion.UsuarioId,
                accion,
                entidad,
                entidadId,
                detalle,
                fecha = DateTime.Now
            }, tx);
        }

        /// <summary>
        /// Holds the receipt columns Buscar compares. usuario_id is aliased to UsuarioId to fill
        /// it.
        /// </summary>
        private sealed class Recibo
        {
            public string Accion { get; set; }
            public string Contenido { get; set; }
            public int UsuarioId { get; set; }
            public decimal Resultado { get; set; }
        }
    }
}
