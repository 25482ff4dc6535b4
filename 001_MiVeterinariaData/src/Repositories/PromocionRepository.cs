/*
 * Stores price promotions for single products and finds the one in force for a product today.
 * Every query joins products only to read the product name; the LEFT JOIN keeps a promotion whose
 * product row is missing, with a null ProductoNombre. Writes map Activo to 1 or 0, and Eliminar
 * only clears activo, so ObtenerVigentePorProducto and Listar(true) stop returning the row while
 * Listar(false) still shows it.
 */
using System;
using System.Collections.Generic;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    public class PromocionRepository : RepositoryBase, IPromocionRepository
    {
        public PromocionRepository(IDbConnectionFactory factory) : base(factory) { }

        private const string Select = @"
            SELECT pr.id, pr.nombre, pr.producto_id, p.nombre AS ProductoNombre, pr.precio_promo,
                   pr.desde, pr.hasta, pr.activo
            FROM promociones pr LEFT JOIN productos p ON p.id = pr.producto_id ";

        public List<Promocion> Listar(bool soloActivas)
        {
            var where = soloActivas ? "WHERE pr.activo = 1 " : "";
            using var cn = Open();
            // With soloActivas false, inactive promotions are listed too; id breaks ties between
            // equal names, so the order is stable.
            return cn.Query<Promocion>(Select + where + "ORDER BY pr.nombre, pr.id").AsList();
        }

        /// <summary>
        /// The newest active promotion of the product whose dates contain today. Only the date
        /// parts are compared, as PromocionService validates them, so a promotion ending today
        /// at 00:00 still applies all day. A null bound is open.
        /// </summary>
        public Promocion ObtenerVigentePorProducto(int productoId)
        {
            using var cn = Open();
            // hoy is the local date at midnight. When no row matches, the result is null.
            return cn.QueryFirstOrDefault<Promocion>(
                Select + @"WHERE pr.producto_id = @productoId AND pr.activo = 1
                    AND (pr.desde IS NULL OR date(pr.desde) <= date(@hoy))
                    AND (pr.hasta IS NULL OR date(pr.hasta) >= date(@hoy))
                  ORDER BY pr.id DESC LIMIT 1",
                new { productoId, hoy = DateTime.Today });
        }

        public int Crear(Promocion p)
        {
            using var cn = Open();
            // The insert and last_insert_rowid run in one command on the same connection, so the
            // returned id is the new row's.
            return cn.ExecuteScalar<int>(
                @"INSERT INTO promociones (nombre, producto_id, precio_promo, desde, hasta, activo)
                  VALUES (@Nombre, @ProductoId, @PrecioPromo, @Desde, @Hasta, @Activo); SELECT last_insert_rowid();",
                new { p.Nombre, p.ProductoId, p.PrecioPromo, p.Desde, p.Hasta, Activo = p.Activo ? 1 : 0 });
        }

        public void Actualizar(Promocion p)
        {
            using var cn = Open();
            // Every column is overwritten, activo included, so an update can reactivate a deleted
            // promotion; an unknown Id matches no row and raises no error.
            cn.Execute(
                @"UPDATE promociones SET nombre = @Nombre, producto_id = @ProductoId, precio_promo = @PrecioPromo,
                      desde = @Desde, hasta = @Hasta, activo = @Activo
                  WHERE id = @Id",
                new { p.Nombre, p.ProductoId, p.PrecioPromo, p.Desde, p.Hasta, Activo = p.Activo ? 1 : 0, p.Id });
        }

        /// <summary>
        /// Soft delete: the promotion stops applying but still appears with Listar(false).
        /// </summary>
        public void Eliminar(int id)
        {
            using var cn = Open();
            cn.Execute("UPDATE promociones SET activo = 0 WHERE id = @id", new { id });
        }
    }
}
