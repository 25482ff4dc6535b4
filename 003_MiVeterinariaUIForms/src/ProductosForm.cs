/*
 * Lists and edits catalogue articles for one of two views chosen at construction: sales products
 * or internal supplies. It also hosts private dialogs for the product editor, quantity movements
 * and movement history. Cargar is the single refresh path. It picks a service query from the
 * search text and the low-stock box, then rebuilds the grid and keeps _datos in row order, so Sel
 * can map the current row back to a Producto. Actions that ask for a permission do so through
 * PermisoHelper before re-reading the article with SelFresco. They write an audit entry only after
 * the service call returns, then reload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Catálogo de productos de venta (insumos = false) o de insumos internos (insumos = true): un
    /// artículo marcado con ambas clasificaciones aparece en las dos vistas. Búsqueda, existencia
    /// baja, alta y edición, baja, ajuste de existencia, consumo interno (sólo insumos), historial
    /// de movimientos, importación CSV (sólo productos de venta) y categorías.
    /// </summary>
    public class ProductosForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// Fixed for the form's lifetime. It chooses the title, the name column header, which
        /// buttons are added and which service queries Cargar uses.
        /// </summary>
        private readonly bool _insumos;
        private TextBox _txtBuscar;
        private CheckBox _chkBajo;
        private DataGridView _grid;
        private Label _lblResumen;
        /// <summary>Row i of the grid is _datos[i]; Cargar adds the rows in list order.</summary>
        private List<Producto> _datos = new List<Producto>();

        public ProductosForm(AppServices s, bool insumos = false)
        {
            _s = s;
            _insumos = insumos;
            ConstruirUi();
            Cargar();
        }

        private string Titulo => _insumos ? "Insumos internos" : "Productos de venta";

        private void ConstruirUi()
        {
            Text = Titulo;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1120, 640);
            MinimumSize = new Size(900, 500);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label
            {
                Text = "  " + Titulo, ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft
            });

            var top = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(8) };
            top.Controls.Add(new Label { Text = "Buscar:", Left = 10, Top = 16, Width = 60 });
            _txtBuscar = new TextBox { Left = 72, Top = 11, Width = 380, Font = new Font("Segoe UI", 12f) };
            // Every text change reloads from the service, so each keystroke runs one query.
            _txtBuscar.TextChanged += (_, __) => Cargar();
            // The Down arrow moves focus from the search box into the grid when it has rows, so
            // the list can be browsed from the keyboard.
            _txtBuscar.KeyDown += (_, e) => { if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0) { _grid.Focus(); e.Handled = true; } };
            _chkBajo = new CheckBox { Text = "Sólo existencia baja", Left = 470, Top = 14, Width = 200 };
            _chkBajo.CheckedChanged += (_, __) => Cargar();
            // Anchored to the right so it stays at the panel's right edge when the form widens.
            _lblResumen = new Label { Left = 680, Top = 16, Width = 420, TextAlign = ContentAlignment.TopRight, ForeColor = UiTheme.TextoSuave, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            top.Controls.AddRange(new Control[] { _txtBuscar, _chkBajo, _lblResumen });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Codigo", "Código", 140));
            _grid.Columns.Add(Col("Clave", "Clave", 90));
            _grid.Columns.Add(Col("Nombre", _insumos ? "Insumo" : "Producto", 280, fill: true));
            _grid.Columns.Add(Col("Categoria", "Categoría", 140));
            _grid.Columns.Add(Col("Precio", "Precio", 100, right: true));
            _grid.Columns.Add(Col("Costo", "Costo", 100, right: true));
            // Cargar looks this column up by its Name, "Existencia", to colour low stock.
            _grid.Columns.Add(Col("Existencia", "Existencia", 95, right: true));
            _grid.Columns.Add(Col("Minimo", "Mínimo", 80, right: true));
            _grid.Columns.Add(Col("Unidad", "Unidad", 80));
            // Double-clicking the header row (index -1) does nothing.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(); };

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(6) };
            bar.Controls.Add(Boton("Nuevo", UiTheme.Primario, Nuevo));
            bar.Controls.Add(Boton("Editar", UiTheme.Acento, Editar));
            bar.Controls.Add(Boton("Eliminar", UiTheme.Peligro, Eliminar));
            bar.Controls.Add(Boton("Ajustar exist.", UiTheme.Acento, Ajustar));
            // Consumo is added only in the supplies view and Importar CSV only in the sales view.
            // The other buttons appear in both.
            if (_insumos) bar.Controls.Add(Boton("Consumo", UiTheme.Advertencia, Consumo));
            bar.Controls.Add(Boton("Historial", UiTheme.TextoSuave, Historial));
            if (!_insumos) bar.Controls.Add(Boton("Importar CSV", UiTheme.TextoSuave, Importar));
            bar.Controls.Add(Boton("Categorías", UiTheme.TextoSuave, Categorias));

            // Docked controls added later are laid out first. The header goes at the very top, the
            // search panel below it, the button bar at the bottom, and the grid fills what
            // remains.
            Controls.Add(_grid);
            Controls.Add(bar);
            Controls.Add(top);
            Controls.Add(header);
            // Focus is set on Shown, once the form is visible, so typing goes straight into the
            // search box.
            Shown += (_, __) => _txtBuscar.Focus();
        }

        private static Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 128, Height = 42, Margin = new Padding(3) };
            UiTheme.EstiloBoton(b, c);
            // Assigned after EstiloBoton, so the button ends up with this bold 10 pt font whatever
            // the style call sets.
            b.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            b.Click += (_, __) => a();
            return b;
        }

        private static DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            // Sorting is off on every column, because sorted rows would no longer line up with
            // _datos, which Sel indexes by row.
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        /// <summary>
        /// A minimum of zero turns the low-stock mark off, and stock equal to the minimum already
        /// counts as low. Example: with minimum 5, stock 5 is low and stock 5.5 is not.
        /// </summary>
        private static bool EsBajo(Producto p) => p.StockMinimo > 0m && p.Existencia <= p.StockMinimo;

        /// <summary>
        /// An article marked both as sold and as a supply passes in either view.
        /// </summary>
        private bool EsDeEstaVista(Producto p) => _insumos ? p.EsInsumo : p.EsVendible;

        private void Cargar()
        {
            try
            {
                var t = _txtBuscar.Text.Trim();
                // The low-stock box takes priority over the search text. Otherwise an empty search
                // lists the view's articles, and a non-empty search asks the service for at most
                // 500 matches.
                if (_chkBajo.Checked)
                {
                    // The low-stock list covers both classifications, so it is filtered to this
                    // view, and the search text is applied here.
                    _datos = _s.Productos.ListarBajoStock().Where(EsDeEstaVista).Where(p => Coincide(p, t)).ToList();
                }
                else if (t.Length == 0)
                    _datos = _insumos ? _s.Productos.ListarInsumos(true) : _s.Productos.ListarVendibles(true);
                else
                    _datos = _insumos ? _s.Productos.BuscarInsumos(t, 500) : _s.Productos.BuscarVendibles(t, 500);

                // Rows are rebuilt from scratch, so row i matches _datos[i] again after every
                // load.
                _grid.Rows.Clear();
                foreach (var p in _datos)
                {
                    // Cells hold formatted text, not Producto objects. Quantities show up to three
                    // decimals without trailing zeros, so 2.500 shows as 2.5.
                    int i = _grid.Rows.Add(p.CodigoBarras, p.Clave, p.Nombre, p.CategoriaNombre, UiTheme.Money(p.PrecioVenta),
                        UiTheme.Money(p.Costo), p.Existencia.ToString("0.###"), p.StockMinimo.ToString("0.###"), p.Unidad);
                    if (EsBajo(p)) _grid.Rows[i].Cells["Existencia"].Style.ForeColor = UiTheme.Peligro;
                }
                // Example: 12 articles with 3 at or below their minimum give "12 artículos    3
                // con existencia baja". With none low, only the count shows.
                int bajos = _datos.Count(EsBajo);
                _lblResumen.Text = _datos.Count + " artículos" + (bajos > 0 ? "    " + bajos + " con existencia baja" : "");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private static bool Coincide(Producto p, string t)
        {
            if (t.Length == 0) return true;
            // Matches a case-insensitive substring of the name, barcode or key, skipping null
            // fields. Example: "vac" matches the name "Vacuna triple".
            return new[] { p.Nombre, p.CodigoBarras, p.Clave }.Any(x => x != null && x.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private Producto Sel()
        {
            // CurrentRow is null when there is no current row. The bounds check also covers a row
            // index past the end of _datos.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return (i < 0 || i >= _datos.Count) ? null : _datos[i];
        }

        /// <summary>The selected item read again from the database, or null with a message.</summary>
        private Producto SelFresco()
        {
            var sel = Sel(); if (sel == null) return null;
            var p = _s.Productos.ObtenerPorId(sel.Id);
            // An article deleted or deactivated since the list was loaded is reported, and the
            // list is refreshed so it disappears.
            if (p == null || !p.Activo) { MessageBox.Show("El artículo ya no existe.", "Mi Veterinaria"); Cargar(); return null; }
            return p;
        }

        /// <summary>
        /// Requires a signed-in user, since it reads UsuarioActual.Id directly.
        /// </summary>
        private int UsuarioId => _s.Session.UsuarioActual.Id;

        private void Nuevo()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Crear producto")) return;
            using (var f = new EditorProducto(_s, null, _insumos))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            // The selection is checked before the permission, so an empty grid never opens the
            // authorisation prompt. The article is re-read only after permission is granted.
            if (Sel() == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Editar producto")) return;
            var p = SelFresco(); if (p == null) return;
            using (var f = new EditorProducto(_s, p, _insumos))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Eliminar()
        {
            // Uses the listed copy, not a fresh read, for the Id and for the name shown in the
            // question and the audit.
            var sel = Sel(); if (sel == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "producto.eliminar", "Eliminar producto")) return;
            if (MessageBox.Show($"¿Eliminar '{sel.Nombre}'?\nDeja de aparecer en ventas, compras y listados.", "Mi Veterinaria",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                // The audit entry and the reload happen only after Eliminar returns. If it throws,
                // only the message is shown.
                _s.Productos.Eliminar(sel.Id);
                _s.Auditoria.Registrar(UsuarioId, "producto.eliminar", "productos", sel.Id.ToString(), sel.Nombre);
                Cargar();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Asks for the counted stock and records the difference as an 'ajuste' movement; the
        /// service refuses a result below zero.
        /// </summary>
        private void Ajustar()
        {
            if (Sel() == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "inventario.ajustar", "Ajustar existencia")) return;
            var p = SelFresco(); if (p == null) return;
            using (var f = new MovimientoDialog("Ajustar existencia", p,
                $"Existencia actual: {p.Existencia:0.###} {p.Unidad}\nEscriba la existencia real (conteo físico).", "Nueva existencia:", p.Existencia, "Conteo físico", false))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // The dialog returns the counted total, and the movement is the difference.
                // Example: stock 10 and a count of 7 give delta -3, while a count of 10 gives 0
                // and records nothing.
                var delta = f.Cantidad - p.Existencia;
                if (delta == 0m) { MessageBox.Show("La existencia no cambia.", "Mi Veterinaria"); return; }
                try
                {
                    // The service returns the resulting stock. The audit text records it together
                    // with the delta, signed as +3 or -3.
                    var nueva = _s.Productos.AjustarInventario(p.Id, delta, "ajuste", f.Motivo, UsuarioId);
                    _s.Auditoria.Registrar(UsuarioId, "inventario.ajuste", "productos", p.Id.ToString(),
                        $"{p.Nombre}: {delta.ToString("+0.###;-0.###")} ({f.Motivo.Trim()}), existencia {nueva:0.###}");
                    Cargar();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        private void Consumo()
        {
            // No separate Sel check is needed, because SelFresco returns null when nothing is
            // selected.
            var p = SelFresco(); if (p == null) return;
            using (var f = new MovimientoDialog("Registrar consumo interno", p,
                $"Disponible: {p.Existencia:0.###} {p.Unidad}", "Cantidad consumida:", 1m, "Consumo interno", true))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The quantity is passed exactly as entered, zero included, because the dialog
                    // allows zero. The audit text writes it with a leading minus next to the new
                    // stock the service returns.
                    var nueva = _s.Productos.RegistrarConsumoInsumo(p.Id, f.Cantidad, f.Referencia, f.Motivo, UsuarioId);
                    _s.Auditoria.Registrar(UsuarioId, "insumo.consumo", "productos", p.Id.ToString(),
                        $"{p.Nombre}: -{f.Cantidad:0.###} ({f.Motivo.Trim()}), existencia {nueva:0.###}");
                    Cargar();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        private void Historial()
        {
            // Works from the listed copy, so the stock shown in the history header is the value
            // loaded with the list.
            var p = Sel(); if (p == null) return;
            using (var f = new HistorialDialog(_s, p)) f.ShowDialog(this);
        }

        private void Importar()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Importar productos")) return;
            using (var d = new OpenFileDialog { Title = "Importar productos desde CSV", Filter = "Archivos CSV (*.csv;*.txt)|*.csv;*.txt|Todos los archivos (*.*)|*.*" })
            {
                // The column explanation comes first and can be cancelled before the file picker
                // opens.
                if (MessageBox.Show("Columnas del archivo, en este orden (separadas por coma o punto y coma):\n\n" +
                    "código de barras, nombre, precio, costo, existencia, categoría, clave, precio mayoreo, stock mínimo\n\n" +
                    "Sólo nombre y precio son obligatorios. Si el código ya existe se actualiza ese producto; si no, se crea como producto de venta.",
                    "Mi Veterinaria", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var r = _s.Productos.ImportarProductos(d.FileName, UsuarioId);
                    _s.Auditoria.Registrar(UsuarioId, "producto.importar", "productos", null,
                        $"{System.IO.Path.GetFileName(d.FileName)}: {r.Creados} creados, {r.Actualizados} actualizados, {r.Errores} errores");
                    var msg = $"Importación terminada.\n\nCreados: {r.Creados}\nActualizados: {r.Actualizados}\nCon error: {r.Errores}";
                    // When the service reports fewer messages than errors, an ellipsis shows that
                    // more rows failed than are listed. Example: 12 errors with 10 messages adds
                    // "…".
                    if (r.Mensajes.Count > 0) msg += "\n\n" + string.Join("\n", r.Mensajes) + (r.Errores > r.Mensajes.Count ? "\n…" : "");
                    MessageBox.Show(msg, "Mi Veterinaria", MessageBoxButtons.OK, r.Errores > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show("No se pudo leer el archivo: " + ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                // The list is reloaded whether the import returned or threw.
                Cargar();
            }
        }

        private void Categorias()
        {
            using (var f = new CategoriasForm(_s)) f.ShowDialog(this);
            // The list is reloaded whatever the categories dialog returns, so the Categoría column
            // shows current names.
            Cargar();
        }

        /// <summary>Current culture first, then a dot as the decimal mark; "$" and spaces are ignored.</summary>
        private static bool LeerDecimal(string texto, out decimal valor)
        {
            // "$" is removed and the outer spaces are trimmed. The current culture is tried first,
            // so text valid under both cultures is read by the current culture's marks.
            texto = (texto ?? "").Replace("$", "").Trim();
            return decimal.TryParse(texto, NumberStyles.Number, CultureInfo.CurrentCulture, out valor)
                || decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out valor);
        }

        /// <summary>
        /// Alta (p == null) o edición de un artículo. La existencia sólo se captura en el alta;
        /// después cambia con ajustes, compras, ventas y consumos.
        /// </summary>
        private sealed class EditorProducto : Form
        {
            private readonly AppServices _s;
            private readonly Producto _p;
            private readonly bool _esNuevo;
            private readonly TextBox _nombre, _codigo, _clave, _precio, _mayoreo, _costo, _existencia, _minimo;
            private readonly ComboBox _categoria, _unidad;
            private readonly CheckBox _vendible, _insumo;
            private readonly List<Categoria> _cats;

            public EditorProducto(AppServices s, Producto p, bool insumos)
            {
                _s = s;
                _esNuevo = p == null;
                // A new article starts flagged only for the view that opened the editor. The two
                // checkboxes can change either flag before saving.
                _p = p ?? new Producto { EsVendible = !insumos, EsInsumo = insumos };
                Text = _esNuevo ? (insumos ? "Nuevo insumo" : "Nuevo producto") : "Editar " + _p.Nombre;
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false; MinimizeBox = false;
                ClientSize = new Size(560, 500);
                BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase; Icon = UiTheme.AppIcon;

                // y steps 58 pixels per label-and-box row, and each Caja places its box 22 pixels
                // below its label.
                int y = 16;
                _nombre = Caja("Nombre *", 20, y, 520);
                y += 58;
                _codigo = Caja("Código de barras", 20, y, 250);
                _clave = Caja("Clave rápida", 290, y, 250);
                y += 58;
                Controls.Add(new Label { Text = "Categoría", Left = 20, Top = y, Width = 250 });
                _categoria = new ComboBox { Left = 20, Top = y + 22, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
                Controls.Add(new Label { Text = "Unidad", Left = 290, Top = y, Width = 250 });
                // A free-text combo: the list offers common units, but any text can be typed, and
                // it is saved trimmed.
                _unidad = new ComboBox { Left = 290, Top = y + 22, Width = 250, DropDownStyle = ComboBoxStyle.DropDown };
                _unidad.Items.AddRange(new object[] { "pieza", "caja", "frasco", "sobre", "dosis", "ml", "l", "g", "kg" });
                Controls.Add(_categoria); Controls.Add(_unidad);
                y += 58;
                _precio = Caja("Precio de venta", 20, y, 160);
                _mayoreo = Caja("Precio mayoreo (opcional)", 200, y, 160);
                _costo = Caja("Costo", 380, y, 160);
                y += 58;
                _existencia = Caja(_esNuevo ? "Existencia inicial" : "Existencia (use Ajustar)", 20, y, 160);
                // Stock can be typed only for a new article. When editing, the box shows the
                // current value disabled.
                _existencia.Enabled = _esNuevo;
                _minimo = Caja("Stock mínimo", 200, y, 160);
                y += 66;
                _vendible = new CheckBox { Text = "Producto de venta", Left = 20, Top = y, Width = 250, Checked = _p.EsVendible };
                _insumo = new CheckBox { Text = "Insumo interno", Left = 290, Top = y, Width = 250, Checked = _p.EsInsumo };
                Controls.Add(_vendible); Controls.Add(_insumo);

                var guardar = new Button { Text = "Guardar", Left = 20, Top = 436, Width = 250, Height = 44 };
                var cancelar = new Button { Text = "Cancelar", Left = 290, Top = 436, Width = 250, Height = 44, DialogResult = DialogResult.Cancel };
                UiTheme.EstiloBoton(guardar);
                UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
                guardar.Click += (_, __) => Guardar();
                Controls.Add(guardar); Controls.Add(cancelar);
                // Enter runs Guardar and Escape closes through the Cancel button.
                AcceptButton = guardar; CancelButton = cancelar;

                // Index 0 is "(Sin categoría)", so combo index k is _cats[k - 1].
                _cats = _s.Productos.ListarCategorias(true);
                _categoria.Items.Add("(Sin categoría)");
                foreach (var c in _cats) _categoria.Items.Add(c.Nombre);
                // Example: a category at _cats index 2 selects combo index 3. No category, or one
                // not in the loaded list, gives -1 and selects index 0.
                int ci = _p.CategoriaId.HasValue ? _cats.FindIndex(c => c.Id == _p.CategoriaId.Value) : -1;
                _categoria.SelectedIndex = ci + 1;

                _nombre.Text = _p.Nombre;
                _codigo.Text = _p.CodigoBarras;
                _clave.Text = _p.Clave;
                _unidad.Text = string.IsNullOrEmpty(_p.Unidad) ? "pieza" : _p.Unidad;
                // Prices show up to two decimals and quantities up to three, without trailing
                // zeros.
                _precio.Text = _p.PrecioVenta.ToString("0.##");
                _mayoreo.Text = _p.PrecioMayoreo.HasValue ? _p.PrecioMayoreo.Value.ToString("0.##") : "";
                _costo.Text = _p.Costo.ToString("0.##");
                _existencia.Text = _p.Existencia.ToString("0.###");
                _minimo.Text = _p.StockMinimo.ToString("0.###");
            }

            private TextBox Caja(string etiqueta, int x, int y, int w)
            {
                Controls.Add(new Label { Text = etiqueta, Left = x, Top = y, Width = w });
                var t = new TextBox { Left = x, Top = y + 22, Width = w };
                Controls.Add(t);
                return t;
            }

            /// <summary>An empty box reads as zero; anything else must be a number.</summary>
            private static decimal Numero(TextBox t, string campo)
            {
                // A whitespace-only box counts as empty, so a cleared price or cost saves as 0.
                if (string.IsNullOrWhiteSpace(t.Text)) return 0m;
                decimal v;
                // The exception names the field. Guardar's catch shows it and leaves the dialog
                // open.
                if (!LeerDecimal(t.Text, out v)) throw new ArgumentException("Escriba un número válido en " + campo + ".");
                return v;
            }

            private void Guardar()
            {
                try
                {
                    // The wholesale price stays null when its box is blank, unlike the other
                    // numbers, which default to 0.
                    var mayoreo = string.IsNullOrWhiteSpace(_mayoreo.Text) ? (decimal?)null : Numero(_mayoreo, "precio mayoreo");
                    // _p is a fresh copy read for this dialog (or a new object), so filling it in
                    // place keeps the fields this screen does not show, such as Activo.
                    _p.Nombre = _nombre.Text ?? "";
                    _p.CodigoBarras = _codigo.Text;
                    _p.Clave = _clave.Text;
                    _p.CategoriaId = _categoria.SelectedIndex > 0 ? _cats[_categoria.SelectedIndex - 1].Id : (int?)null;
                    _p.Unidad = _unidad.Text.Trim();
                    _p.PrecioVenta = Numero(_precio, "precio de venta");
                    _p.PrecioMayoreo = mayoreo;
                    _p.Costo = Numero(_costo, "costo");
                    // Stock is taken from the box only for a new article. When editing, the value
                    // read with the article is sent back unchanged.
                    if (_esNuevo) _p.Existencia = Numero(_existencia, "existencia");
                    _p.StockMinimo = Numero(_minimo, "stock mínimo");
                    _p.EsVendible = _vendible.Checked;
                    _p.EsInsumo = _insumo.Checked;
                    // Any parse error throws before this point, so nothing is stored. A retry
                    // fills every field of _p again.
                    int uid = _s.Session.UsuarioActual.Id;
                    if (_esNuevo)
                    {
                        var id = _s.Productos.Crear(_p, uid);
                        _s.Auditoria.Registrar(uid, "producto.crear", "productos", id.ToString(), _p.Nombre);
                    }
                    else
                    {
                        _s.Productos.Actualizar(_p);
                        _s.Auditoria.Registrar(uid, "producto.editar", "productos", _p.Id.ToString(), _p.Nombre);
                    }
                    // OK is set only after the service and audit calls return, and that result is
                    // what tells the list to reload.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        /// <summary>
        /// Una cantidad, un motivo y, para el consumo, una referencia opcional. La cantidad debe
        /// ser un número de cero o más; el motivo es obligatorio.
        /// </summary>
        private sealed class MovimientoDialog : Form
        {
            private readonly TextBox _cantidad, _motivo, _referencia;
            /// <summary>
            /// Set only when Aceptar validates, so it stays 0 if the dialog is cancelled.
            /// </summary>
            public decimal Cantidad { get; private set; }
            public string Motivo => _motivo.Text;
            /// <summary>
            /// Null when the dialog was built without the reference box.
            /// </summary>
            public string Referencia => _referencia?.Text;

            public MovimientoDialog(string titulo, Producto p, string info, string etiquetaCantidad, decimal valor, string motivo, bool conReferencia)
            {
                Text = titulo;
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false; MinimizeBox = false;
                ClientSize = new Size(440, conReferencia ? 360 : 300);
                BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase; Icon = UiTheme.AppIcon;

                Controls.Add(new Label { Text = p.Nombre, Left = 20, Top = 14, Width = 400, Font = new Font("Segoe UI", 11f, FontStyle.Bold) });
                Controls.Add(new Label { Text = info, Left = 20, Top = 40, Width = 400, Height = 40, ForeColor = UiTheme.TextoSuave });
                Controls.Add(new Label { Text = etiquetaCantidad, Left = 20, Top = 90, Width = 400 });
                // Prefilled with the given value: the current stock for an adjustment, 1 for
                // consumption.
                _cantidad = new TextBox { Left = 20, Top = 112, Width = 180, Font = UiTheme.FuenteGrande, Text = valor.ToString("0.###") };
                Controls.Add(new Label { Text = "Motivo:", Left = 20, Top = 156, Width = 400 });
                _motivo = new TextBox { Left = 20, Top = 178, Width = 400, Text = motivo };
                Controls.Add(_cantidad); Controls.Add(_motivo);
                // y places the buttons below the last box: at 224 without the reference field and
                // 284 with it. The form is 60 pixels taller in the second case for the same
                // reason.
                int y = 224;
                if (conReferencia)
                {
                    Controls.Add(new Label { Text = "Referencia (opcional, p. ej. folio de consulta):", Left = 20, Top = y, Width = 400 });
                    _referencia = new TextBox { Left = 20, Top = y + 22, Width = 400 };
                    Controls.Add(_referencia);
                    y += 60;
                }
                var aceptar = new Button { Text = "Aceptar", Left = 160, Top = y, Width = 120, Height = 44 };
                var cancelar = new Button { Text = "Cancelar", Left = 300, Top = y, Width = 120, Height = 44, DialogResult = DialogResult.Cancel };
                UiTheme.EstiloBoton(aceptar);
                UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
                aceptar.Click += (_, __) => Aceptar();
                Controls.Add(aceptar); Controls.Add(cancelar);
                AcceptButton = aceptar; CancelButton = cancelar;
                // The quantity is focused and selected on Shown, so typing replaces the prefilled
                // value.
                Shown += (_, __) => { _cantidad.Focus(); _cantidad.SelectAll(); };
            }

            private void Aceptar()
            {
                decimal v;
                // Zero passes; only text that does not parse and negative numbers are refused.
                // After that, the motive must contain non-blank text.
                if (!LeerDecimal(_cantidad.Text, out v) || v < 0m)
                { MessageBox.Show("Escriba una cantidad válida.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); _cantidad.Focus(); return; }
                if (string.IsNullOrWhiteSpace(_motivo.Text))
                { MessageBox.Show("El motivo es obligatorio.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); _motivo.Focus(); return; }
                Cantidad = v;
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>Los últimos 200 movimientos de inventario del artículo, del más reciente al más antiguo.</summary>
        private sealed class HistorialDialog : Form
        {
            public HistorialDialog(AppServices s, Producto p)
            {
                Text = "Movimientos de " + p.Nombre;
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(900, 520);
                BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase; Icon = UiTheme.AppIcon;

                var grid = new DataGridView { Dock = DockStyle.Fill };
                UiTheme.EstiloGrid(grid);
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                grid.Columns.Add(Col("Fecha", "Fecha", 140));
                grid.Columns.Add(Col("Tipo", "Tipo", 130));
                grid.Columns.Add(Col("Cantidad", "Cantidad", 100, right: true));
                grid.Columns.Add(Col("Resultante", "Existencia", 100, right: true));
                grid.Columns.Add(Col("Motivo", "Motivo", 250, fill: true));
                grid.Columns.Add(Col("Referencia", "Referencia", 160));
                var info = new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(12, 6, 12, 6), BackColor = UiTheme.Fondo };
                Controls.Add(grid);
                Controls.Add(info);
                try
                {
                    // The service is asked for at most 200 movements, and the count shown is how
                    // many came back.
                    var movs = s.Productos.HistorialInventario(p.Id, 200);
                    foreach (var m in movs)
                    {
                        // Quantities show their sign (+3, -2), and zero shows as 0. Negatives are
                        // red, and every other value, zero included, uses the success colour.
                        int i = grid.Rows.Add(m.Fecha.ToString("dd/MM/yyyy HH:mm"), TipoTexto(m.Tipo), m.Cantidad.ToString("+0.###;-0.###;0"),
                            m.ExistenciaResultante.ToString("0.###"), m.Motivo, m.Referencia);
                        grid.Rows[i].Cells["Cantidad"].Style.ForeColor = m.Cantidad < 0m ? UiTheme.Peligro : UiTheme.ExitoOscuro;
                    }
                    info.Text = $"Existencia actual: {p.Existencia:0.###} {p.Unidad}    Movimientos mostrados: {movs.Count}";
                }
                catch (Exception ex) { info.Text = ex.Message; }
            }

            private static string TipoTexto(string tipo)
            {
                switch (tipo)
                {
                    case "ajuste": return "Ajuste";
                    case "compra": return "Compra";
                    case "venta": return "Venta";
                    case "consumo_interno": return "Consumo interno";
                    case "cancelacion": return "Cancelación";
                    // Unknown types get an upper-case first letter and spaces for underscores.
                    // Example: "devolucion_proveedor" becomes "Devolucion proveedor". A null or
                    // empty type gives an empty cell.
                    default: return string.IsNullOrEmpty(tipo) ? "" : char.ToUpper(tipo[0]) + tipo.Substring(1).Replace('_', ' ');
                }
            }
        }
    }
}
