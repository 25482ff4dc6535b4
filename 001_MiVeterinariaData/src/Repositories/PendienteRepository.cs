using System;
using System.Collections.Generic;
using Dapper;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    /// <summary>
    /// Suspended tickets ("tickets pendientes") and their lines.
    /// </summary>
    public class PendienteRepository : RepositoryBase
    {
        public PendienteRepository(IDbConnectionFactory factory) : base(factory) { }

        private const string Select = @"
            SELECT pe.id, pe.numero, pe.usuario_id, u.nombre AS UsuarioNombre, pe.fecha,
                   pe.descuento_general, pe.total,
                   (SELECT COUNT(1) FROM pendientes_detalle d WHERE d.pendiente_id = pe.id) AS Partidas
            FROM pendientes pe LEFT JOIN usuarios u ON u.id = pe.usuario_id ";

        /// <summary>
        /// Newest first, without lines; Partidas is the number of lines.
        /// </summary>
        public List<Pendiente> Listar()
        {
            using var cn = Open();
            return cn.Query<Pendiente>(Select + "ORDER BY pe.id DESC").AsList();
        }

        /// <summary>
        /// The header with its lines in the order they were saved, or null for an unknown id.
        /// </summary>
        public Pendiente ObtenerPorId(int id)
        {
            using var cn = Open();
            var p = cn.QueryFirstOrDefault<Pendiente>(Select + "WHERE pe.id = @id", new { id });
            if (p == null) return null;
            p.Lineas = cn.Query<VentaLinea>(
                @"SELECT producto_id, nombre, codigo_barras, unidad, cantidad, precio_unitario, precio_normal,
                         precio_mayoreo, descuento, es_promocion, producto_fecha_modificacion
                  FROM pendientes_detalle WHERE pendiente_id = @id ORDER BY id", new { id }).AsList();
            return p;
        }

        /// <summary>
        /// Inserts the header and its lines in one transaction and returns the new id. Numero is
        /// the highest existing number plus one, computed in the insert itself; Fecha is now.
        /// Total and DescuentoGeneral are stored as given.
        /// </summary>
        public int Guardar(Pendiente p)
        {
            using var cn = Open();
            using var tx = cn.BeginTransaction();
            var id = cn.ExecuteScalar<int>(
                @"INSERT INTO pendientes (numero, usuario_id, fecha, descuento_general, total)
                  SELECT COALESCE(MAX(numero), 0) + 1, @UsuarioId, @ahora, @DescuentoGeneral, @Total FROM pendientes;
                  SELECT last_insert_rowid();",
                new { p.UsuarioId, ahora = DateTime.Now, p.DescuentoGeneral, p.Total }, tx);
            foreach (var l in p.Lineas ?? new List<VentaLinea>())
                cn.Execute(
                    @"INSERT INTO pendientes_detalle (pendiente_id, producto_id, nombre, codigo_barras, unidad,
                          cantidad, precio_unitario, precio_normal, precio_mayoreo, descuento, es_promocion,
                          producto_fecha_modificacion)
                      VALUES (@id, @ProductoId, @Nombre, @CodigoBarras, @Unidad, @Cantidad, @PrecioUnitario,
                          @PrecioNormal, @PrecioMayoreo, @Descuento, @EsPromocion, @ProductoFechaModificacion)",
                    new
                    {
                        id, l.ProductoId, l.Nombre, l.CodigoBarras, l.Unidad, l.Cantidad, l.PrecioUnitario,
                        l.PrecioNormal, l.PrecioMayoreo, l.Descuento, EsPromocion = l.EsPromocion ? 1 : 0,
                        l.ProductoFechaModificacion
                    }, tx);
            tx.Commit();
            return id;
        }

        /// <summary>
        /// Deletes the lines and the header together; an unknown id does nothing.
        /// </summary>
        public void Eliminar(int id)
        {
            using var cn = Open();
            using var tx = cn.BeginTransaction();
            cn.Execute("DELETE FROM pendientes_detalle WHERE pendiente_id = @id", new { id }, tx);
            cn.Execute("DELETE FROM pendientes WHERE id = @id", new { id }, tx);
            tx.Commit();
        }
    }
}
