/*
 * Wraps the product, category and inventory repositories with the catalog's business rules: input
 * is trimmed and validated, inactive records that share a name or barcode are reactivated instead
 * of duplicated, and insumos are kept out of sales lookups. Stock changes go through the inventory
 * repository as movements, and both change paths check that stock stays at zero or above.
 * ImportarProductos reads a delimited text file line by line and sends each row through the same
 * CrearCategoria, Validar and Crear paths used by manual entry, so import and manual entry share
 * one set of rules. Read-only views mostly pass straight through to the repositories, and the
 * vendible/insumo views filter their results in memory.
 */
using System.Collections.Generic;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Services
{
    public class ProductoService
    {
        private readonly IProductoRepository _productos;
        private readonly ICategoriaRepository _categorias;
        private readonly IInventarioRepository _inventario;

        public ProductoService(IProductoRepository productos, ICategoriaRepository categorias, IInventarioRepository inventario)
        {
            _productos = productos;
            _categorias = categorias;
            _inventario = inventario;
        }

        // ---- Categorías ----
        public List<Categoria> ListarCategorias(bool soloActivas = true) => _categorias.Listar(soloActivas);
        /// <summary>
        /// Trims the name and looks it up among all categories, inactive ones included. An active
        /// match is a duplicate and throws. An inactive match is reactivated under the trimmed name
        /// and its existing id is returned. A new row is created only when nothing matches.
        /// ImportarProductos uses this to turn unknown category names into ids.
        /// </summary>
        public int CrearCategoria(string nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre)) throw new System.ArgumentException("El nombre de la categoría es obligatorio.");
            nombre = nombre.Trim();
            var existente = _categorias.ObtenerPorNombreIncluyendoInactivas(nombre);
            if (existente != null)
            {
                if (existente.Activo) throw new System.ArgumentException("Ya existe una categoría con ese nombre.");
                existente.Activo = true; existente.Nombre = nombre; _categorias.Actualizar(existente); return existente.Id;
            }
            return _categorias.Crear(new Categoria { Nombre = nombre, Activo = true });
        }
        public void ActualizarCategoria(Categoria c) => _categorias.Actualizar(c);
        public void EliminarCategoria(int id) => _categorias.Eliminar(id);

        // ---- Productos ----
        public List<Producto> Listar(bool soloActivos = true) => _productos.Listar(soloActivos);
        public List<Producto> Buscar(string termino, int limite = 50) => _productos.Buscar(termino, limite);

        // Vistas filtradas por clasificación operativa
        public List<Producto> ListarVendibles(bool soloActivos = true) =>
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_productos.Listar(soloActivos), p => p.EsVendible));
        public List<Producto> ListarInsumos(bool soloActivos = true) =>
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_productos.Listar(soloActivos), p => p.EsInsumo));
        /// <summary>
        /// The repository limit is applied before the in-memory filter, so if the first 50 hits
        /// include 10 pure insumos, a search with limite 50 returns only 40 vendibles.
        /// </summary>
        public List<Producto> BuscarVendibles(string termino, int limite = 50) =>
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_productos.Buscar(termino, limite), p => p.EsVendible));
        public List<Producto> BuscarInsumos(string termino, int limite = 50) =>
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(_productos.Buscar(termino, limite), p => p.EsInsumo));

        public List<Producto> ListarBajoStock() => _productos.ListarBajoStock();
        public Producto ObtenerPorId(int id) => _productos.ObtenerPorId(id);

        // Producto de mostrador buscable por código o clave rápida. Los insumos internos (clasificación
        // insumo) NO pueden aparecer en ventas: se rechazan aquí.
        public Producto BuscarParaVenta(string codigoOClave)
        {
            // Blank input returns null rather than throwing, so an empty scan simply finds
            // nothing.
            if (string.IsNullOrWhiteSpace(codigoOClave)) return null;
            codigoOClave = codigoOClave.Trim();
            var p = _productos.ObtenerPorCodigo(codigoOClave);
            // The barcode is tried first, and the clave lookup runs only when no product has that
            // barcode. A clave equal to another product's barcode therefore resolves to the
            // barcode owner.
            if (p == null) p = _productos.ObtenerPorClave(codigoOClave);
            // El producto debe ser realmente vendible (producto o ambos)
            return p != null && p.EsVendible ? p : null;
        }

        /// <summary>
        /// Blank input and unknown or non-vendible codes both leave Producto null on a fresh
        /// result, so callers test that property instead of catching exceptions.
        /// </summary>
        public EscaneoResultado InterpretarEscaneo(string codigo)
        {
            var r = new EscaneoResultado();
            if (string.IsNullOrWhiteSpace(codigo)) return r;
            r.Producto = BuscarParaVenta(codigo.Trim());
            return r;
        }

        /// <summary>
        /// Throws ArgumentException on the first broken rule, in the order shown, so only one
        /// message reaches the user. Zero prices and zero stock are accepted; only negatives are
        /// rejected. The barcode is trimmed here, so the duplicate check gives the same answer
        /// whether or not Normalizar has already run.
        /// </summary>
        public void Validar(Producto p)
        {
            if (p == null) throw new System.ArgumentNullException("p");
            if (string.IsNullOrWhiteSpace(p.Nombre)) throw new System.ArgumentException("El nombre del producto es obligatorio.");
            if (p.PrecioVenta < 0 || p.Costo < 0) throw new System.ArgumentException("Los precios no pueden ser negativos.");
            if (p.PrecioMayoreo.HasValue && p.PrecioMayoreo.Value < 0) throw new System.ArgumentException("El precio de mayoreo no puede ser negativo.");
            if (p.Existencia < 0) throw new System.ArgumentException("La existencia no puede ser negativa.");
            if (p.StockMinimo < 0) throw new System.ArgumentException("El stock mínimo no puede ser negativo.");
            if (!p.EsVendible && !p.EsInsumo) throw new System.ArgumentException(
                "Selecciona si el artículo es producto de venta, insumo interno o ambos.");
            if (!string.IsNullOrWhiteSpace(p.CodigoBarras) && _productos.ExisteCodigo(p.CodigoBarras.Trim(), p.Id))
                throw new System.ArgumentException("Ya existe un producto con ese código de barras.");
        }

        /// <summary>
        /// Normalizes first so the barcode lookup uses the trimmed code. When that code belongs to
        /// an inactive product, p takes over that product's id and is saved through
        /// ActualizarIncluyendoExistencia, with a reactivation reason and the code as reference, so
        /// the old row is overwritten rather than duplicated. Otherwise Validar runs, the product
        /// is inserted as active, and the repository's id is returned.
        /// </summary>
        public int Crear(Producto p, int? usuarioId = null)
        {
            if (p == null) throw new System.ArgumentNullException("p");
            Normalizar(p);
            // Si el código pertenece a un producto inactivo, se reactiva ese producto
            // en lugar de crear otro.
            var existente = string.IsNullOrWhiteSpace(p.CodigoBarras) ? null : _productos.ObtenerPorCodigoIncluyendoInactivos(p.CodigoBarras);
            if (existente != null && !existente.Activo)
            {
                // The id is copied before Validar, so ExisteCodigo receives the reactivated
                // product's id rather than the incoming one.
                p.Id = existente.Id; p.Activo = true; Validar(p);
                _productos.ActualizarIncluyendoExistencia(p, usuarioId, "Reactivación de producto", p.CodigoBarras);
                return p.Id;
            }
            Validar(p);
            p.Activo = true;
            return _productos.Crear(p);
        }
        /// <summary>
        /// Unlike Crear, this neither reactivates nor forces Activo; the flag is saved as the
        /// caller set it.
        /// </summary>
        public void Actualizar(Producto p)
        {
            if (p == null) throw new System.ArgumentNullException("p");
            Normalizar(p);
            Validar(p);
            _productos.Actualizar(p);
        }
        public void Eliminar(int id) => _productos.Eliminar(id);

        /// <summary>
        /// Mutates p in place. A blank barcode or clave becomes null rather than an empty string.
        /// Unidad defaults to "pieza" only when it is null or empty, so a whitespace-only unit is
        /// kept.
        /// </summary>
        private static void Normalizar(Producto p)
        {
            p.Nombre = p.Nombre.Trim();
            p.CodigoBarras = string.IsNullOrWhiteSpace(p.CodigoBarras) ? null : p.CodigoBarras.Trim();
            p.Clave = string.IsNullOrWhiteSpace(p.Clave) ? null : p.Clave.Trim();
            if (string.IsNullOrEmpty(p.Unidad)) p.Unidad = "pieza";
        }

        /// <summary>
        /// Ajuste manual de inventario positivo o negativo.
        /// </summary>
        public decimal AjustarInventario(int productoId, decimal delta, string tipo, string motivo, int usuarioId)
        {
            // The reason is required before any lookup. A blank tipo falls back to "ajuste" when
            // the movement is built.
            if (string.IsNullOrWhiteSpace(motivo)) throw new System.ArgumentException("El motivo del ajuste es obligatorio.");
            var prod = _productos.ObtenerPorId(productoId);
            if (prod == null) throw new System.ArgumentException("El producto no existe.");
            // delta is signed. With Existencia 3, a delta of -5 gives -2 and is rejected, while -3
            // leaves zero and is accepted. The decimal from AplicarMovimiento is returned
            // unchanged.
            if (prod.Existencia + delta < 0) throw new System.ArgumentException("La existencia resultante no puede ser negativa.");
            return _inventario.AplicarMovimiento(new InventarioMovimiento
            {
                ProductoId = productoId, Tipo = string.IsNullOrEmpty(tipo) ? "ajuste" : tipo,
                Cantidad = delta, Motivo = motivo.Trim(), UsuarioId = usuarioId,
                Fecha = System.DateTime.Now
            });
        }

        /// <summary>
        /// Descuenta un insumo interno (shampoo, detergente, etc.) por su uso operativo, registrando
        /// un movimiento 'consumo_interno' de salida.
        /// </summary>
        public decimal RegistrarConsumoInsumo(int productoId, decimal cantidad, string referencia, string motivo, int usuarioId)
        {
            // The caller passes a positive amount and the movement stores it negated, so consuming
            // 2 units records Cantidad -2.
            if (cantidad <= 0) throw new System.ArgumentException("La cantidad consumida debe ser mayor a cero.");
            var p = _productos.ObtenerPorId(productoId);
            // Unlike AjustarInventario, the product must be active and classified as insumo; an
            // article marked as both vendible and insumo passes.
            if (p == null || !p.Activo) throw new System.ArgumentException("El insumo no existe o está inactivo.");
            if (!p.EsInsumo) throw new System.ArgumentException("El artículo seleccionado no está clasificado como insumo interno.");
            // Stock equal to the amount is allowed and leaves zero. The message shows stock with
            // up to three decimals, so 2.5 prints as 2.5 and 4 as 4.
            if (p.Existencia < cantidad) throw new System.ArgumentException("Existencia insuficiente de '" + p.Nombre + "'. Disponible: " + p.Existencia.ToString("0.###") + ".");
            var motivoFinal = string.IsNullOrWhiteSpace(motivo) ? "Consumo operativo del lavado" : motivo.Trim();
            return _inventario.AplicarMovimiento(new InventarioMovimiento
            {
                ProductoId = productoId, Tipo = "consumo_interno", Cantidad = -cantidad,
                Motivo = motivoFinal, Referencia = string.IsNullOrWhiteSpace(referencia) ? null : referencia.Trim(),
                UsuarioId = usuarioId, Fecha = System.DateTime.Now
            });
        }

        public List<InventarioMovimiento> HistorialInventario(int productoId, int limite = 100) =>
            _inventario.ListarPorProducto(productoId, limite);

        /// <summary>
        /// Importa productos desde CSV. Busca por código de barras: si existe, actualiza;
        /// si no existe, lo crea. Las categorías se resuelven por nombre y se crean si no existen.
        /// </summary>
        public ResultadoImport ImportarProductos(string ruta, int? usuarioId = null)
        {
            var r = new ResultadoImport();
            // The file is read outside the per-row try, so a missing or unreadable file throws to
            // the caller instead of counting as a row error.
            var lineas = System.IO.File.ReadAllLines(ruta);
            if (lineas.Length == 0) return r;

            // Only the first line decides the separator: any semicolon in it selects ';',
            // otherwise ','.
            char sep = lineas[0].Contains(";") ? ';' : ',';

            // A case-insensitive cache from active category name to id, seeded once. If two names
            // differ only in case, the first one wins. Categories created during the import are
            // added so later rows reuse them.
            var cats = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var c in _categorias.Listar(true)) if (!cats.ContainsKey(c.Nombre)) cats[c.Nombre] = c.Id;

            var enc = PartirCsv(lineas[0], sep);
            int inicio = 0;
            decimal dd;
            if (enc.Length >= 2 && !decimal.TryParse(Limpia(Columna(enc, 2)), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out dd)) inicio = 1;

            for (int i = inicio; i < lineas.Length; i++)
            {
                var fila = (lineas[i] ?? "").Trim();
                if (fila.Length == 0) continue;
                var cols = PartirCsv(fila, sep);
                // Any exception in a row is caught below, whether it comes from parsing, category
                // creation, Validar or the repository. The row is counted in Errores and the loop
                // moves on, so one bad row never stops the import, and rows saved earlier stay
                // saved.
                try
                {
                    var codigo = Columna(cols, 0);
                    var nombre = Columna(cols, 1);
                    // Row numbers in messages are 1-based file lines, counting the header.
                    if (string.IsNullOrWhiteSpace(nombre)) { r.Errores++; Mensaje(r, "Fila " + (i + 1) + ": sin nombre."); continue; }
                    // Columns are fixed by position: code, name, price, cost, stock, category,
                    // clave, wholesale price, minimum stock. Only name and price are required, and
                    // missing trailing columns read as blank.
                    var precio = ParseDecRequerido(Columna(cols, 2), "precio");
                    var costo = ParseDecOpcional(Columna(cols, 3), "costo");
                    var existencia = ParseDecOpcional(Columna(cols, 4), "existencia");
                    var categoria = Columna(cols, 5);
                    var clave = Columna(cols, 6);
                    var mayoreo = ParseDecOpcional(Columna(cols, 7), "precio mayoreo");
                    var minimo = ParseDecOpcional(Columna(cols, 8), "stock mínimo");

                    int? catId = null;
                    if (!string.IsNullOrWhiteSpace(categoria))
                    {
                        categoria = categoria.Trim();
                        int cid;
                        if (!cats.TryGetValue(categoria, out cid)) { cid = CrearCategoria(categoria); cats[categoria] = cid; }
                        catId = cid;
                    }

                    // Un código inactivo también debe poder reactivarse desde la importación.
                    Producto existente = string.IsNullOrWhiteSpace(codigo) ? null : _productos.ObtenerPorCodigoIncluyendoInactivos(codigo.Trim());
                    // An existing product, active or not, is updated field by field. Name and
                    // price are always overwritten, while blank optional columns keep the current
                    // values. A wholesale price of 0 clears it to null, and the saved row is
                    // forced active.
                    if (existente != null)
                    {
                        existente.Nombre = nombre.Trim();
                        existente.PrecioVenta = precio;
                        if (costo.HasValue) existente.Costo = costo.Value;
                        if (existencia.HasValue) existente.Existencia = existencia.Value;
                        if (catId.HasValue) existente.CategoriaId = catId;
                        if (!string.IsNullOrWhiteSpace(clave)) existente.Clave = clave.Trim();
                        if (mayoreo.HasValue) existente.PrecioMayoreo = mayoreo.Value > 0 ? (decimal?)mayoreo.Value : null;
                        if (minimo.HasValue) existente.StockMinimo = minimo.Value;
                        existente.Activo = true;
                        Validar(existente);
                        Normalizar(existente);
                        // Only the file name, not the full path, is recorded with the import
                        // reason.
                        _productos.ActualizarIncluyendoExistencia(existente, usuarioId, "Importación CSV", System.IO.Path.GetFileName(ruta));
                        r.Actualizados++;
                    }
                    else
                    {
                        // New rows go through Crear, so they get the same normalization,
                        // validation and active flag as manual entry. Omitted numbers default to
                        // zero and the unit to pieza.
                        var nuevo = new Producto
                        {
                            CodigoBarras = string.IsNullOrWhiteSpace(codigo) ? null : codigo.Trim(),
                            Clave = string.IsNullOrWhiteSpace(clave) ? null : clave.Trim(),
                            Nombre = nombre.Trim(), CategoriaId = catId,
                            PrecioVenta = precio, Costo = costo ?? 0m,
                            Existencia = existencia ?? 0m, StockMinimo = minimo ?? 0m,
                            PrecioMayoreo = mayoreo.HasValue && mayoreo.Value > 0 ? (decimal?)mayoreo.Value : null,
                            Unidad = "pieza"
                        };
                        Crear(nuevo, usuarioId);
                        r.Creados++;
                    }
                }
                catch (System.Exception ex) { r.Errores++; Mensaje(r, "Fila " + (i + 1) + ": " + ex.Message); }
            }
            return r;
        }

        /// <summary>
        /// Only the first 15 messages are kept, while Errores still counts every failed row.
        /// </summary>
        private static void Mensaje(ResultadoImport r, string m) { if (r.Mensajes.Count < 15) r.Mensajes.Add(m); }
        /// <summary>
        /// An index past the end returns an empty string, which is how short rows turn into blank
        /// optional fields.
        /// </summary>
        private static string Columna(string[] cols, int i) { return (i < 0 || i >= cols.Length) ? "" : cols[i].Trim(); }
        /// <summary>
        /// Strips dollar signs and every space, so "$ 1 200" becomes "1200".
        /// </summary>
        private static string Limpia(string s) { return (s ?? "").Replace("$", "").Replace(" ", "").Trim(); }

        /// <summary>
        /// After cleaning, commas become dots before invariant parsing: "$1 234,50" turns into
        /// "1234.50" and parses to 1234.50. A failure throws FormatException naming the field, and
        /// ImportarProductos reports it for that row.
        /// </summary>
        private static decimal ParseDecRequerido(string s, string campo)
        {
            s = Limpia(s);
            if (string.IsNullOrEmpty(s)) throw new System.FormatException("El " + campo + " es obligatorio.");
            s = s.Replace(",", ".");
            decimal v;
            if (!decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out v))
                throw new System.FormatException("El " + campo + " no es un número válido.");
            return v;
        }
        /// <summary>
        /// Blank means absent (null). Anything else must parse, so a non-numeric optional value
        /// still fails the row.
        /// </summary>
        private static decimal? ParseDecOpcional(string s, string campo)
        {
            s = Limpia(s);
            if (string.IsNullOrEmpty(s)) return null;
            return ParseDecRequerido(s, campo);
        }

        /// <summary>
        /// Quote characters toggle a quoted state and are dropped, so separators inside quotes stay
        /// in the field: "a;b";c with ';' gives [a;b, c]. An empty line yields one empty field, and
        /// a trailing separator adds a final empty field.
        /// </summary>
        private static string[] PartirCsv(string linea, char sep)
        {
            var lista = new System.Collections.Generic.List<string>();
            var actual = new System.Text.StringBuilder();
            bool enComillas = false;
            foreach (char ch in linea)
            {
                if (ch == '"') { enComillas = !enComillas; continue; }
                if (ch == sep && !enComillas) { lista.Add(actual.ToString()); actual.Clear(); continue; }
                actual.Append(ch);
            }
            lista.Add(actual.ToString());
            return lista.ToArray();
        }
    }

    /// <summary>
    /// Totals for one ImportarProductos run. Mensajes stops growing at 15 entries because Mensaje
    /// checks the count, while Errores keeps counting.
    /// </summary>
    public class ResultadoImport
    {
        public int Creados { get; set; }
        public int Actualizados { get; set; }
        public int Errores { get; set; }
        public List<string> Mensajes { get; } = new List<string>();
    }
}
