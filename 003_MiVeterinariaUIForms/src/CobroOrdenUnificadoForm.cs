/*
 * A modal dialog for charging one consultation. The grid shows the order's services, followed by
 * the counter products in _productos, which the user can add by scanning or searching, edit by
 * quantity or remove. Each change calls Refrescar, which rebuilds the grid and asks
 * _s.Consultas.CalcularTotalesConProductos for subtotal, tax and total, then passes the total to
 * the PagosPanel. Charging needs both readable totals and payments that pass PagosPanel.Validar.
 * Aceptar copies the payments and the cash received into public properties and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Cobro de una consulta lista: sus servicios más productos de mostrador opcionales, totales en
    /// vivo y pagos. Registers nothing: on OK the caller charges with Productos, Pagos and
    /// EfectivoRecibido (ConsultaService.Cobrar). Grid rows are the order's services first, then
    /// _productos in order.
    /// </summary>
    public class CobroOrdenUnificadoForm : Form
    {
        private readonly AppServices _s;
        private readonly Consulta _orden;
        /// <summary>
        /// The position of a line here plus _orden.Detalles.Count gives its grid row. SelProducto,
        /// Agregar and CambiarCantidad all depend on that offset.
        /// </summary>
        private readonly List<VentaLinea> _productos = new List<VentaLinea>();
        private TextBox _txtCodigo;
        private DataGridView _grid;
        private Label _lblSubtotal, _lblImpuesto, _lblTotal;
        private PagosPanel _pagos;
        private Button _btnCobrar;
        // False while the order's totals could not be read; charging stays disabled.
        private bool _totalOk;

        public IList<VentaLinea> Productos => _productos;
        /// <summary>
        /// Stays an empty list until Aceptar copies the panel's payments into it.
        /// </summary>
        public IList<PagoInput> Pagos { get; private set; } = new List<PagoInput>();
        public decimal EfectivoRecibido { get; private set; }

        public CobroOrdenUnificadoForm(AppServices s, Consulta orden)
        {
            _s = s; _orden = orden;
            Text = "Cobrar consulta " + orden.Folio; Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 640); MinimumSize = new Size(860, 580);
            // KeyPreview lets the form's KeyDown handler see F3, F4, F12 and Delete before the
            // focused control does.
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase; KeyPreview = true;

            var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Cobro de la consulta " + orden.Folio, Dock = DockStyle.Fill, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });
            header.Controls.Add(new Label
            {
                Text = "Mascota: " + orden.MascotaNombre + (string.IsNullOrWhiteSpace(orden.ClienteNombre) ? "" : "   Cliente: " + orden.ClienteNombre),
                Dock = DockStyle.Right, Width = 420, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 12, 0)
            });

            var scan = new Panel { Dock = DockStyle.Top, Height = 58 };
            scan.Controls.Add(new Label { Text = "Agregar producto:", Left = 12, Top = 18, Width = 130 });
            _txtCodigo = new TextBox { Left = 146, Top = 10, Width = 300, Font = new Font("Segoe UI", 14) };
            _txtCodigo.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Escanear(); } };
            var btnBuscar = new Button { Text = "Buscar (F3)", Left = 458, Top = 8, Width = 150 }; UiTheme.EstiloBoton(btnBuscar, UiTheme.Acento); btnBuscar.Height = 40;
            btnBuscar.Click += (_, __) => BuscarManual();
            scan.Controls.Add(_txtCodigo); scan.Controls.Add(btnBuscar);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Concepto", "Concepto", 240, fill: true));
            _grid.Columns.Add(Col("Tipo", "Tipo", 90));
            _grid.Columns.Add(Col("Cant", "Cant.", 70, right: true));
            _grid.Columns.Add(Col("Precio", "Precio", 110, right: true));
            _grid.Columns.Add(Col("Importe", "Importe", 120, right: true));
            // A header double-click has RowIndex -1 and is ignored. On a service row,
            // CambiarCantidad finds no product line and does nothing.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) CambiarCantidad(); };

            var acciones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(6) };
            acciones.Controls.Add(Boton("Cantidad (F4)", UiTheme.Primario, CambiarCantidad));
            acciones.Controls.Add(Boton("Quitar producto (Supr)", UiTheme.Peligro, Quitar));

            var derecha = new Panel { Dock = DockStyle.Right, Width = 340, BackColor = UiTheme.Fondo };
            _lblSubtotal = Resumen(derecha, 8); _lblImpuesto = Resumen(derecha, 32);
            derecha.Controls.Add(new Label { Text = "TOTAL", Left = 12, Top = 62, Width = 316, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.TextoSuave });
            _lblTotal = new Label { Left = 12, Top = 84, Width = 316, Height = 62, Font = UiTheme.FuenteTotal, ForeColor = UiTheme.Primario, TextAlign = ContentAlignment.MiddleRight };
            derecha.Controls.Add(_lblTotal);
            _pagos = new PagosPanel { Left = 12, Top = 156, Width = 316 };
            // Cobrar is enabled only while the totals were read and the payments validate. The
            // null check covers events raised before _btnCobrar is created below.
            _pagos.PagosCambiados += (_, __) => { if (_btnCobrar != null) _btnCobrar.Enabled = _totalOk && _pagos.Validar() == null; };
            derecha.Controls.Add(_pagos);
            _btnCobrar = new Button { Text = "Cobrar (F12)", Left = 12, Top = 376, Width = 316 };
            UiTheme.EstiloBoton(_btnCobrar, UiTheme.Exito); _btnCobrar.Height = 56;
            _btnCobrar.Click += (_, __) => Aceptar();
            var btnCancelar = new Button { Text = "Cancelar", Left = 12, Top = 442, Width = 316, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            derecha.Controls.Add(_btnCobrar); derecha.Controls.Add(btnCancelar);
            CancelButton = btnCancelar;

            // A docked control added later takes its edge first. So header takes the top, scan
            // sits below it, derecha takes the right, acciones takes the bottom, and _grid, added
            // first, fills what remains.
            Controls.Add(_grid); Controls.Add(acciones); Controls.Add(derecha); Controls.Add(scan); Controls.Add(header);
            KeyDown += (_, e) =>
            {
                Action a = null;
                if (e.KeyCode == Keys.F3) a = BuscarManual;
                else if (e.KeyCode == Keys.F4) a = CambiarCantidad;
                else if (e.KeyCode == Keys.F12) a = Aceptar;
                else if (e.KeyCode == Keys.Delete && !(ActiveControl is TextBox)) a = Quitar;
                if (a == null) return;
                e.Handled = true; e.SuppressKeyPress = true; a();
            };
            // Focus goes to the cash field once the dialog is visible.
            Shown += (_, __) => _pagos.EnfocarEfectivo();
            UiTheme.AjustarAlMonitor(this);
            // The first Refrescar fills the service rows and totals before the dialog is shown. If
            // the totals fail, the warning appears during construction and Cobrar stays disabled.
            Refrescar();
        }

        private void Escanear()
        {
            var texto = _txtCodigo.Text.Trim();
            if (texto.Length == 0) return;
            // Tries a direct lookup for the typed code first. When that returns null, it opens the
            // search dialog prefilled with the same text.
            var prod = _s.Productos.BuscarParaVenta(texto) ?? Buscar(texto);
            if (prod != null) Agregar(prod);
            // The box is cleared and refocused even when nothing was added, ready for the next
            // scan.
            _txtCodigo.Clear(); _txtCodigo.Focus();
        }

        private void BuscarManual()
        {
            // Unlike Escanear, this always opens the search dialog, even when the text is empty.
            var prod = Buscar(_txtCodigo.Text.Trim());
            if (prod != null) Agregar(prod);
            _txtCodigo.Clear(); _txtCodigo.Focus();
        }

        private Producto Buscar(string texto)
        {
            using (var f = new BuscarProductoForm(_s, texto))
                return f.ShowDialog(this) == DialogResult.OK ? f.Seleccionado : null;
        }

        private void Agregar(Producto p)
        {
            // VentaForm.AgregarProducto decides whether the product goes into _productos. When it
            // returns false, the grid is not refreshed.
            if (!VentaForm.AgregarProducto(this, _s, _productos, p, 1m)) return;
            // Selects the first line for this product. For example, with 2 services and the
            // product at index 1 in _productos, row 3 becomes current.
            Refrescar(_orden.Detalles.Count + _productos.FindIndex(l => l.ProductoId == p.Id));
        }

        // Only product rows can be edited; service rows come from the order.
        private VentaLinea SelProducto()
        {
            // With 3 services and current row 4, i is 1, the second product. Rows 0 to 2 give
            // negative values and return null.
            int i = (_grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index) - _orden.Detalles.Count;
            return (i < 0 || i >= _productos.Count) ? null : _productos[i];
        }

        private void CambiarCantidad()
        {
            var l = SelProducto(); if (l == null) return;
            // A null result means nothing was entered, and the quantity stays as it was.
            var cant = PromptForm.Numero(this, "Cantidad", $"Cantidad de {l.Nombre} (disponible {l.ExistenciaDisponible:0.###}):", l.Cantidad);
            if (cant == null) return;
            if (cant <= 0) { MessageBox.Show("La cantidad debe ser mayor a cero. Use Quitar para retirar el producto.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The quantity must be above zero and at most the stock available. With 2.5 available,
            // 3 is rejected and 2.5 is accepted.
            if (cant > l.ExistenciaDisponible) { MessageBox.Show($"Existencia insuficiente de '{l.Nombre}'. Disponible: {l.ExistenciaDisponible:0.###}.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            l.Cantidad = cant.Value;
            // The edited line stays selected after the grid is rebuilt.
            Refrescar(_orden.Detalles.Count + _productos.IndexOf(l));
        }

        private void Quitar()
        {
            var l = SelProducto(); if (l == null) return;
            // After removing a line nothing is selected, because the old row index may now point
            // at another line.
            _productos.Remove(l);
            Refrescar();
        }

        private void Refrescar(int seleccion = -1)
        {
            _grid.Rows.Clear();
            // ConsultaService charges each service once at its price.
            foreach (var d in _orden.Detalles)
                _grid.Rows.Add(d.ServicioNombre, "Servicio", "1", UiTheme.Money(d.Precio), UiTheme.Money(d.Precio));
            foreach (var l in _productos)
                _grid.Rows.Add(l.Nombre + (l.EsPromocion ? "  [promoción]" : ""), "Producto", l.Cantidad.ToString("0.###"), UiTheme.Money(l.PrecioUnitario), UiTheme.Money(l.Importe));
            // Out-of-range selections, including the default -1, leave the grid's own current
            // cell.
            if (seleccion >= 0 && seleccion < _grid.Rows.Count) _grid.CurrentCell = _grid.Rows[seleccion].Cells[0];

            try
            {
                // Totals, including tax, come from the consultation service for the order id
                // together with the current product lines. This form does not add them up itself.
                var t = _s.Consultas.CalcularTotalesConProductos(_orden.Id, _productos);
                _lblSubtotal.Text = "Subtotal: " + UiTheme.Money(t.Subtotal);
                _lblImpuesto.Text = "Impuesto: " + UiTheme.Money(t.Impuesto);
                _lblTotal.Text = UiTheme.Money(t.Total);
                _totalOk = true;
                _pagos.Total = t.Total;
            }
            catch (Exception ex)
            {
                // On failure the labels keep their previous values, but the flag and the button
                // are both switched off so charging stays blocked.
                _totalOk = false; _btnCobrar.Enabled = false;
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Aceptar()
        {
            // F12 also calls Aceptar, so this check stops the shortcut from charging while the
            // button is disabled.
            if (!_btnCobrar.Enabled) return;
            var error = _pagos.Validar();
            if (error != null) { MessageBox.Show(error, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The payments and the cash amount are copied only here, just before closing with OK.
            Pagos = _pagos.Pagos();
            EfectivoRecibido = _pagos.Efectivo;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Adds a right-aligned summary label to padre at the given vertical position and returns
        /// it so its text can be updated.
        /// </summary>
        private static Label Resumen(Control padre, int top)
        {
            var l = new Label { Left = 12, Top = top, Width = 316, Height = 22, TextAlign = ContentAlignment.MiddleRight, ForeColor = UiTheme.Texto };
            padre.Controls.Add(l);
            return l;
        }

        private static DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            // Not sortable: row positions map to the services and then _productos.
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        /// <summary>
        /// A button for the bottom action strip that runs the given action on click.
        /// </summary>
        private static Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 220, Height = 44, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (_, __) => a();
            return b;
        }
    }
}
