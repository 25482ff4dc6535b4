using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    /// <summary>
    /// Products and internal supplies. Rows are never deleted, and every change stamps
    /// fecha_modificacion with the local time, which the sync sends as the product's update time.
    /// </summary>
    public class ProductoRepository : RepositoryBase, IProductoRepository
    {
        public ProductoRepository(IDbConnectionFactory factory) : base(factory) { }

        private const string Select = @"
            SELECT p.id, p.codigo_barras, p.clave, p.nombre, p.categoria_id, c.nombre AS CategoriaNombre,
                   p.precio_venta, p.precio_mayoreo, p.costo, p.existencia, p.stock_minimo, p.unidad,
                   p.activo, p.es_vendible, p.es_insumo, p.fecha_modificacion
            FROM productos p LEFT JOIN categorias c ON c.id = p.categoria_id ";

        /// <summary>
        /// A code matches a product's barcode or its clave, trimmed and case-insensitive like the
        /// identifier triggers in DbInitializer. Transfers send the clave when a product has no
        /// barcode. NOCASE folds only ASCII letters.
        /// </summary>
        private const string PorCodigo =
            "(TRIM(p.codigo_barras) COLLATE NOCASE = @codigo OR TRIM(p.clave) COLLATE NOCASE = @codigo) ";

        private const string InsertMovimiento = @"
            INSERT INTO inventario_movimientos
                (producto_id, tipo, cantidad, existencia_resultante, motivo, referencia, usuario_id, fecha)
            VALUES (@id, 'ajuste', @cantidad, @nueva, @motivo, @referencia, @usuarioId, @ahora)";

        public List<Producto> Listar(bool soloActivos)
        {
            var where = soloActivos ? "WHERE p.activo = 1 " : "";
            using var cn = Open();
            return cn.Query<Producto>(Select + where + "ORDER BY p.nombre").AsList();
        }

        /// <summary>
        /// Active products whose name, barcode or clave contains the term. Exact barcode or clave
        /// hits come first, so a scanned code is never pushed out by limite. A blank term lists
        /// active products by name.
        /// </summary>
        public List<Producto> Buscar(string termino, int limite)
        {
            var t = (termino ?? "").Trim();
            // The LIKE wildcards are escaped, so "_" and "%" in a code match themselves.
            var like = "%" + t.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            using var cn = Open();
            return cn.Query<Producto>(
                Select + @"WHERE p.activo = 1
                    AND (@t = '' OR p.nombre LIKE @like ESCAPE '\' OR p.codigo_barras LIKE @like ESCAPE '\'
                         OR p.clave LIKE @like ESCAPE '\')
                  ORDER BY CASE WHEN TRIM(p.codigo_barras) COLLATE NOCASE = @t
                                  OR TRIM(p.clave) COLLATE NOCASE = @t THEN 0 ELSE 1 END,
                           p.nombre
                  LIMIT @limite",
                new { t, like, limite }).AsList();
        }

        /// <summary>
        /// Amounts are TEXT, so they are compared as numbers through CAST; a TEXT comparison would
        /// put "10" below "9". Products with no minimum (0) are left out.
        /// </summary>
        public List<Producto> ListarBajoStock()
        {
            using var cn = Open();
            return cn.Query<Producto>(
                Select + @"WHERE p.activo = 1 AND CAST(p.stock_minimo AS REAL) > 0
                    AND CAST(p.existencia AS REAL) <= CAST(p.stock_minimo AS REAL)
                  ORDER BY p.nombre").AsList();
        }

        public Producto ObtenerPorId(int id)
        {
            using var cn = Open();
            return cn.QueryFirstOrDefault<Producto>(Select + "WHERE p.id = @id", new { id });
        }

        public Producto ObtenerPorCodigo(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo)) return null;
            using var cn = Open();
            return BuscarPorCodigo(cn, null, codigo.Trim(), true);
        }

        public Producto ObtenerPorClave(string clave)
        {
            if (string.IsNullOrWhiteSpace(clave)) return null;
            using var cn = Open();
            return cn.QueryFirstOrDefault<Producto>(
                Select + "WHERE p.activo = 1 AND TRIM(p.clave) COLLATE NOCASE = @clave ORDER BY p.id LIMIT 1",
                new { clave = clave.Trim() });
        }

        public Producto ObtenerPorCodigoIncluyendoInactivos(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo)) return null;
            using var cn = Open();
            return BuscarPorCodigo(cn, null, codigo.Trim(), false);
        }

        /// <summary>
        /// True when a product other than excluirId, active or not, has this barcode (trimmed,
        /// case-insensitive). An inactive holder counts because Crear would reactivate it.
        /// </summary>
        public bool ExisteCodigo(string codigo, int excluirId)
        {
            if (string.IsNullOrWhiteSpace(codigo)) return false;
            using var cn = Open();
            return cn.ExecuteScalar<int>(
                @"SELECT COUNT(1) FROM productos
                  WHERE id <> @excluirId AND TRIM(codigo_barras) COLLATE NOCASE = @codigo",
                new { codigo = codigo.Trim(), excluirId }) > 0;
        }

        public int Crear(Producto p)
        {
            using var cn = Open();
            return cn.ExecuteScalar<int>(
                @"INSERT INTO productos (codigo_barras, clave, nombre, categoria_id, precio_venta, precio_mayoreo,
                      costo, existencia, stock_minimo, unidad, activo, es_vendible, es_insumo, fecha_modificacion)
                  VALUES (@CodigoBarras, @Clave, @Nombre, @CategoriaId, @PrecioVenta, @PrecioMayoreo,
                      @Costo, @Existencia, @StockMinimo, @Unidad, @Activo, @EsVendible, @EsInsumo, @ahora);
                  SELECT last_insert_rowid();",
                new
                {
                    p.CodigoBarras, p.Clave, p.Nombre, p.CategoriaId, p.PrecioVenta, p.PrecioMayoreo,
                    p.Costo, p.Existencia, p.StockMinimo, Unidad = p.Unidad ?? "pieza",
                    Activo = p.Activo ? 1 : 0, EsVendible = p.EsVendible ? 1 : 0, EsInsumo = p.EsInsumo ? 1 : 0,
                    ahora = DateTime.Now
                });
        }

        /// <summary>
        /// Existencia is not written: stock only changes through movements, purchases, sales or
        /// ActualizarIncluyendoExistencia.
        /// </summary>
        public void Actualizar(Producto p)
        {
            using var cn = Open();
            cn.Execute(
                @"UPDATE productos SET codigo_barras = @CodigoBarras, clave = @Clave, nombre = @Nombre,
                      categoria_id = @CategoriaId, precio_venta = @PrecioVenta, precio_mayoreo = @PrecioMayoreo,
                      costo = @Costo, stock_minimo = @StockMinimo, unidad = @Unidad, activo = @Activo,
                      es_vendible = @EsVendible, es_insumo = @EsInsumo, fecha_modificacion = @ahora
                  WHERE id = @Id",
                new
                {
                    p.CodigoBarras, p.Clave, p.Nombre, p.CategoriaId, p.PrecioVenta, p.PrecioMayoreo,
                    p.Costo, p.StockMinimo, Unidad = p.Unidad ?? "pieza",
                    Activo = p.Activo ? 1 : 0, EsVendible = p.EsVendible ? 1 : 0, EsInsumo = p.EsInsumo ? 1 : 0,
                    ahora = DateTime.Now, p.Id
                });
        }

        /// <summary>
        /// Like Actualizar but also writes Existencia. A change of stock is logged as an 'ajuste'
        /// movement of (new - old) in the same transaction; for example 5 -> 12 logs +7 with
        /// existencia_resultante 12. An unknown Id changes nothing.
        /// </summary>
        public void ActualizarIncluyendoExistencia(Producto p, int? usuarioId, string motivo, string referencia)
        {
            using var cn = Open();
            using var tx = cn.BeginTransaction();
            var anterior = cn.QueryFirstOrDefault<decimal?>(
                "SELECT existencia FROM productos WHERE id = @Id", new { p.Id }, tx);
            if (anterior == null) return;
            var ahora = DateTime.Now;
            cn.Execute(
                @"UPDATE productos SET codigo_barras = @CodigoBarras, clave = @Clave, nombre = @Nombre,
                      categoria_id = @CategoriaId, precio_venta = @PrecioVenta, precio_mayoreo = @PrecioMayoreo,
                      costo = @Costo, existencia = @Existencia, stock_minimo = @StockMinimo, unidad = @Unidad,
                      activo = @Activo, es_vendible = @EsVendible, es_insumo = @EsInsumo, fecha_modificacion = @ahora
                  WHERE id = @Id",
                new
                {
                    p.CodigoBarras, p.Clave, p.Nombre, p.CategoriaId, p.PrecioVenta, p.PrecioMayoreo,
                    p.Costo, p.Existencia, p.StockMinimo, Unidad = p.Unidad ?? "pieza",
                    Activo = p.Activo ? 1 : 0, EsVendible = p.EsVendible ? 1 : 0, EsInsumo = p.EsInsumo ? 1 : 0,
                    ahora, p.Id
                }, tx);
            if (p.Existencia != anterior.Value)
                cn.Execute(InsertMovimiento, new
                {
                    id = p.Id, cantidad = p.Existencia - anterior.Value, nueva = p.Existencia,
                    motivo, referencia, usuarioId, ahora
                }, tx);
            tx.Commit();
        }

        /// <summary>
        /// Soft delete: the row stays with activo = 0 so sales, purchases and movements keep
        /// their product, and the code can be reactivated.
        /// </summary>
        public void Eliminar(int id)
        {
            using var cn = Open();
            cn.Execute("UPDATE productos SET activo = 0, fecha_modificacion = @ahora WHERE id = @id",
                new { ahora = DateTime.Now, id });
        }

        /// <summary>
        /// Adds delta (negative for a withdrawal) to the product found as in
        /// ObtenerPorCodigoIncluyendoInactivos and logs an 'ajuste' movement, in one transaction.
        /// Returns false, changing nothing, when no product has the code. The result is stored
        /// even when it is below zero; callers check stock first.
        /// </summary>
        public bool AjustarExistenciaPorCodigo(string codigo, decimal delta, int? usuarioId, string motivo, string referencia)
        {
            if (string.IsNullOrWhiteSpace(codigo)) return false;
            using var cn = Open();
            using var tx = cn.BeginTransaction();
            var p = BuscarPorCodigo(cn, tx, codigo.Trim(), false);
            if (p == null) return false;
            var nueva = p.Existencia + delta;
            var ahora = DateTime.Now;
            cn.Execute("UPDATE productos SET existencia = @nueva, fecha_modificacion = @ahora WHERE id = @id",
                new { nueva, ahora, id = p.Id }, tx);
            cn.Execute(InsertMovimiento, new
            {
                id = p.Id, cantidad = delta, nueva, motivo, referencia, usuarioId, ahora
            }, tx);
            tx.Commit();
            return true;
        }

        /// <summary>
        /// A barcode hit wins over a clave hit, then an active product over an inactive one, then
        /// the oldest row.
        /// </summary>
        private static Producto BuscarPorCodigo(IDbConnection cn, IDbTransaction tx, string codigo, bool soloActivos)
        {
            var activo = soloActivos ? "p.activo = 1 AND " : "";
            return cn.QueryFirstOrDefault<Producto>(
                Select + "WHERE " + activo + PorCodigo +
                @"ORDER BY CASE WHEN TRIM(p.codigo_barras) COLLATE NOCASE = @codigo THEN 0 ELSE 1 END,
                           p.activo DESC, p.id
                  LIMIT 1",
                new { codigo }, tx);
        }
    }
}
