/*
 * Lists registered purchases for a date range and a supplier. The top grid shows one row per
 * purchase, a summary label shows their count and total, and the bottom grid shows the detail of
 * the selected purchase, fetched again by id. The constructor builds the controls, then fills the
 * supplier combo, then searches, and that order matters because Buscar reads the combo's selected
 * item. The default range runs from 30 days ago to today, and "Hoy" narrows it to today. After a
 * new purchase is saved, the combo is reloaded with its selection kept and the end date is moved
 * up to today if needed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Compras registradas por rango de fechas y proveedor, con el detalle de la compra
    /// seleccionada. "Nueva compra" abre NuevaCompraForm y recarga al volver con OK.
    /// </summary>
    public class ComprasForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private ComboBox _cboProveedor;
        private DataGridView _grid, _gridDetalle;
        private Label _lblResumen, _lblDetalle;
        /// <summary>
        /// Row i of _grid shows _datos[i]. MostrarDetalle relies on that, so columns are not
        /// sortable.
        /// </summary>
        private List<Compra> _datos = new List<Compra>();

        public ComprasForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            CargarProveedores();
            Buscar();
        }

        private void ConstruirUi()
        {
            Text = "Compras";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1000, 640);
            MinimumSize = new Size(800, 520);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var top = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8) };
            top.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 18, Width = 36 });
            _dtDesde = new DateTimePicker { Left = 48, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            top.Controls.Add(new Label { Text = "Al:", Left = 178, Top = 18, Width = 28 });
            _dtHasta = new DateTimePicker { Left = 210, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            top.Controls.Add(new Label { Text = "Proveedor:", Left = 342, Top = 18, Width = 80 });
            _cboProveedor = new ComboBox { Left = 424, Top = 14, Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };
            var btnHoy = new Button { Text = "Hoy", Left = 666, Top = 12, Width = 80, Height = 34 };
            UiTheme.EstiloBoton(btnHoy, UiTheme.TextoSuave); btnHoy.Height = 34;
            // Sets both dates to today and searches immediately, without waiting for "Buscar".
            btnHoy.Click += (_, __) => { _dtDesde.Value = DateTime.Today; _dtHasta.Value = DateTime.Today; Buscar(); };
            var btnBuscar = new Button { Text = "Buscar", Left = 754, Top = 12, Width = 100, Height = 34 };
            UiTheme.EstiloBoton(btnBuscar, UiTheme.Acento); btnBuscar.Height = 34;
            btnBuscar.Click += (_, __) => Buscar();
            top.Controls.AddRange(new Control[] { _dtDesde, _dtHasta, _cboProveedor, btnHoy, btnBuscar });

            _lblResumen = new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(12, 6, 12, 6), BackColor = UiTheme.Fondo };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Folio", "Compra", 80));
            _grid.Columns.Add(Col("Fecha", "Fecha", 140));
            _grid.Columns.Add(Col("Proveedor", "Proveedor", 200));
            _grid.Columns.Add(Col("Usuario", "Registró", 140));
            _grid.Columns.Add(Col("Nota", "Nota", 200, fill: true));
            _grid.Columns.Add(Col("Total", "Total", 120, right: true));
            // Each change of selection queries the service again for the full purchase and its
            // lines.
            _grid.SelectionChanged += (_, __) => MostrarDetalle();

            var detalle = new Panel { Dock = DockStyle.Bottom, Height = 230 };
            _lblDetalle = new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(12, 6, 12, 6), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
            _gridDetalle = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_gridDetalle);
            _gridDetalle.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gridDetalle.Columns.Add(Col("Producto", "Producto", 360, fill: true));
            _gridDetalle.Columns.Add(Col("Cantidad", "Cantidad", 110, right: true));
            _gridDetalle.Columns.Add(Col("Costo", "Costo unit.", 120, right: true));
            _gridDetalle.Columns.Add(Col("Subtotal", "Subtotal", 130, right: true));
            detalle.Controls.Add(_gridDetalle);
            detalle.Controls.Add(_lblDetalle);

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            var btnNueva = new Button { Text = "Nueva compra", Width = 180, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(btnNueva, UiTheme.Primario);
            btnNueva.Click += (_, __) => NuevaCompra();
            pie.Controls.Add(btnNueva);

            // A docked control added later takes its edge first. So top, then _lblResumen, take
            // the top; pie takes the bottom with detalle above it; _grid fills the middle.
            Controls.Add(_grid);
            Controls.Add(detalle);
            Controls.Add(pie);
            Controls.Add(_lblResumen);
            Controls.Add(top);
        }

        private static DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        /// <summary>
        /// Inactive suppliers are listed too, because their old purchases must still be findable.
        /// </summary>
        private void CargarProveedores()
        {
            _cboProveedor.Items.Clear();
            _cboProveedor.Items.Add(new ItemProv(null, "(Todos)"));
            foreach (var p in _s.Proveedores.Listar(false))
                _cboProveedor.Items.Add(new ItemProv(p.Id, p.Activo ? p.Nombre : p.Nombre + " (inactivo)"));
            // Selecting index 0 gives the combo a selected item before Buscar casts it.
            _cboProveedor.SelectedIndex = 0;
        }

        private void Buscar()
        {
            try
            {
                var prov = (ItemProv)_cboProveedor.SelectedItem;
                // CompraService.Listar runs the range to the end of the "Al" day, so today's
                // purchases are included.
                _datos = _s.Compras.Listar(_dtDesde.Value, _dtHasta.Value, prov?.Id);
                _grid.Rows.Clear();
                // The summary total is the sum of the rows just listed, so it follows both the
                // date filter and the supplier filter.
                decimal total = 0m;
                foreach (var c in _datos)
                {
                    // The first column shows the purchase id prefixed with "#". Purchases without
                    // a supplier show "(Sin proveedor)".
                    _grid.Rows.Add("#" + c.Id, c.Fecha.ToString("dd/MM/yyyy HH:mm"),
                        c.ProveedorId.HasValue ? c.ProveedorNombre : "(Sin proveedor)", c.UsuarioNombre, c.Nota, UiTheme.Money(c.Total));
                    total += c.Total;
                }
                _lblResumen.Text = "Compras: " + _datos.Count + "    Total: " + UiTheme.Money(total);
                // Refreshes the detail for whatever row is current after the grid is refilled. If
                // the grid ends up empty, only the "Detalle" placeholder shows.
                MostrarDetalle();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void MostrarDetalle()
        {
            _gridDetalle.Rows.Clear();
            // No current row, or an index outside _datos, leaves the detail empty with the
            // "Detalle" title.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            if (i < 0 || i >= _datos.Count) { _lblDetalle.Text = "Detalle"; return; }
            // The list rows carry no lines, so the full purchase with Detalles is loaded by id. A
            // null result is treated like no selection.
            var compra = _s.Compras.ObtenerPorId(_datos[i].Id);
            if (compra == null) { _lblDetalle.Text = "Detalle"; return; }
            _lblDetalle.Text = $"Detalle de la compra #{compra.Id}" + (string.IsNullOrWhiteSpace(compra.Nota) ? "" : " — " + compra.Nota);
            foreach (var d in compra.Detalles)
                _gridDetalle.Rows.Add(d.ProductoNombre, d.Cantidad.ToString("0.###"), UiTheme.Money(d.CostoUnitario), UiTheme.Money(d.Subtotal));
        }

        private void NuevaCompra()
        {
            using (var f = new NuevaCompraForm(_s))
            {
                // When the dialog closes with anything other than OK, the list is left as it was.
                // The dialog is disposed before the reload below.
                if (f.ShowDialog(this) != DialogResult.OK) return;
            }
            // A supplier may have been added from the purchase screen, and the new purchase is
            // dated today, so the range is stretched to reach it.
            var sel = (ItemProv)_cboProveedor.SelectedItem;
            CargarProveedores();
            for (int k = 0; k < _cboProveedor.Items.Count; k++)
                if (((ItemProv)_cboProveedor.Items[k]).Id == sel?.Id) { _cboProveedor.SelectedIndex = k; break; }
            // Only the end date moves. For example, a range ending yesterday now ends today, and
            // the start date is kept.
            if (_dtHasta.Value.Date < DateTime.Today) _dtHasta.Value = DateTime.Today;
            Buscar();
        }

        /// <summary>
        /// The combo shows ToString, so Nombre is the visible text, with " (inactivo)" added for
        /// inactive suppliers. Id is the filter value.
        /// </summary>
        private class ItemProv { public int? Id { get; } public string Nombre { get; } public ItemProv(int? id, string n) { Id = id; Nombre = n; } public override string ToString() => Nombre; }
    }
}
