/*
 * Records a purchase of stock: the user picks an optional supplier, adds product lines through a
 * search dialog and two number prompts, and saves them. `_lineas` holds the lines. `Refrescar`
 * rebuilds the grid and the total label from that list after every change, so grid row i always
 * shows `_lineas[i]`. `Guardar` passes the list, the note, the cost-update checkbox and the
 * current user to `Compras.RegistrarCompra`, then writes an audit entry and closes with
 * `DialogResult.OK`. The `(Sin proveedor)` entry carries a null Id, which means the purchase has
 * no supplier.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Dtos;

namespace MiVeterinaria.UI.Forms
{
    public class NuevaCompraForm : Form
    {
        private readonly AppServices _s;
        private ComboBox _cboProveedor;
        private TextBox _txtNota;
        private CheckBox _chkActualizarCosto;
        private DataGridView _grid;
        private Label _lblTotal;
        /// <summary>
        /// Holds the lines of the purchase; the grid is only a view of this list. `Quitar` removes
        /// by grid row index, which works only because the grid is refilled in list order and its
        /// columns cannot be sorted.
        /// </summary>
        private readonly System.Collections.Generic.List<CompraLinea> _lineas = new System.Collections.Generic.List<CompraLinea>();

        public NuevaCompraForm(AppServices s)
        {
            // `ConstruirUi` must run first because `Refrescar` writes into `_grid` and
            // `_lblTotal`; on an empty list it shows a zero total.
            _s = s; ConstruirUi(); Refrescar();
        }

        private void ConstruirUi()
        {
            Text = "Nueva compra / entrada de mercancía"; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(760, 560);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var top = new Panel { Dock = DockStyle.Top, Height = 100, Padding = new Padding(12) };
            top.Controls.Add(new Label { Text = "Proveedor:", Left = 12, Top = 14, Width = 80 });
            _cboProveedor = new ComboBox { Left = 96, Top = 10, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
            top.Controls.Add(_cboProveedor);
            var btnProv = new Button { Text = "+ Proveedor", Left = 404, Top = 8, Width = 130, Height = 28 }; UiTheme.EstiloBoton(btnProv, UiTheme.Acento); btnProv.Height = 28; btnProv.Click += (_, __) => NuevoProveedor(); top.Controls.Add(btnProv);
            top.Controls.Add(new Label { Text = "Nota:", Left = 12, Top = 56, Width = 80 });
            _txtNota = new TextBox { Left = 96, Top = 52, Width = 438, Height = 28 }; top.Controls.Add(_txtNota);
            _chkActualizarCosto = new CheckBox { Text = "Actualizar el costo de los productos con esta compra", Left = 552, Top = 12, Width = 200, Height = 60, Checked = true }; top.Controls.Add(_chkActualizarCosto);

            _grid = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(_grid); _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Producto", "Producto", 360, true));
            _grid.Columns.Add(Col("Cantidad", "Cantidad", 110, true));
            _grid.Columns.Add(Col("Costo", "Costo unit.", 120, true));
            _grid.Columns.Add(Col("Subtotal", "Subtotal", 140, true));

            var foot = new Panel { Dock = DockStyle.Bottom, Height = 110, Padding = new Padding(12) };
            var btnAdd = new Button { Text = "Agregar producto (Ins)", Left = 12, Top = 8, Width = 220, Height = 40 }; UiTheme.EstiloBoton(btnAdd, UiTheme.Primario); btnAdd.Click += (_, __) => AgregarProducto();
            var btnQuitar = new Button { Text = "Quitar", Left = 244, Top = 8, Width = 120, Height = 40 }; UiTheme.EstiloBoton(btnQuitar, UiTheme.TextoSuave); btnQuitar.Click += (_, __) => Quitar();
            _lblTotal = new Label { Left = 400, Top = 8, Width = 340, Height = 40, Font = UiTheme.FuenteGrande, TextAlign = ContentAlignment.MiddleRight };
            var btnGuardar = new Button { Text = "Guardar compra", Left = 12, Top = 56, Width = 220, Height = 44 }; UiTheme.EstiloBoton(btnGuardar); btnGuardar.Click += (_, __) => Guardar();
            var btnCancelar = new Button { Text = "Cancelar", Left = 244, Top = 56, Width = 120, Height = 44, DialogResult = DialogResult.Cancel }; UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            foot.Controls.Add(btnAdd); foot.Controls.Add(btnQuitar); foot.Controls.Add(_lblTotal); foot.Controls.Add(btnGuardar); foot.Controls.Add(btnCancelar);

            // The grid is added first and the panels after it; docked controls are laid out from
            // the last added, so `top` and `foot` take their edges and the Fill grid gets what is
            // left.
            Controls.Add(_grid); Controls.Add(foot); Controls.Add(top);
            // `KeyPreview` lets the form's `KeyDown` see Insert even while the grid or a text box
            // has focus.
            CancelButton = btnCancelar; KeyPreview = true;
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Insert) AgregarProducto(); };
            CargarProveedores();
        }

        /// <summary>
        /// Every column is made unsortable, which keeps grid rows in list order. `Producto`
        /// stretches to fill spare width; the other columns are right-aligned when `right` is true.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (name == "Producto") c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right && name != "Producto") c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void CargarProveedores()
        {
            // Index 0 is always the no-supplier entry with a null Id, and it is selected after
            // each load, so `SelectedItem` is never null afterwards.
            _cboProveedor.Items.Clear(); _cboProveedor.Items.Add(new ItemProv(null, "(Sin proveedor)"));
            foreach (var p in _s.Proveedores.Listar(true)) _cboProveedor.Items.Add(new ItemProv(p.Id, p.Nombre));
            _cboProveedor.SelectedIndex = 0;
        }

        private void NuevoProveedor()
        {
            using var f = new ProveedorEditForm(_s, null);
            // The list is reloaded after a new supplier is saved, but the selection goes back to
            // `(Sin proveedor)`; the new supplier is not picked automatically.
            if (f.ShowDialog(this) == DialogResult.OK) CargarProveedores();
        }

        private void AgregarProducto()
        {
            using var bus = new BuscarProductoForm(_s, "");
            if (bus.ShowDialog(this) != DialogResult.OK || bus.Seleccionado == null) return;
            var prod = bus.Seleccionado;
            // The quantity prompt defaults to 1 and the cost prompt to the product's stored cost.
            // A cancelled prompt, a quantity of zero or less, or a negative cost drops the whole
            // addition.
            var cant = PromptForm.Numero(this, "Cantidad", $"Cantidad comprada de {prod.Nombre}:", 1);
            if (cant is null || cant <= 0) return;
            var costo = PromptForm.Numero(this, "Costo", $"Costo unitario de {prod.Nombre}:", prod.Costo);
            if (costo is null || costo < 0) return;
            // A product already in the list is merged instead of duplicated. The quantities add up
            // and the latest cost replaces the old one. For example, 2 at 10.00 followed by 3 at
            // 12.00 gives one line of 5 at 12.00.
            var existente = _lineas.Find(x => x.ProductoId == prod.Id);
            if (existente != null) { existente.Cantidad += cant.Value; existente.CostoUnitario = costo.Value; }
            else _lineas.Add(new CompraLinea { ProductoId = prod.Id, Nombre = prod.Nombre, Cantidad = cant.Value, CostoUnitario = costo.Value });
            Refrescar();
        }

        private void Quitar()
        {
            // Does nothing when no row is current. The index is also bounds-checked against
            // `_lineas` before removing.
            if (_grid.CurrentRow == null) return;
            var i = _grid.CurrentRow.Index;
            if (i >= 0 && i < _lineas.Count) { _lineas.RemoveAt(i); Refrescar(); }
        }

        private void Refrescar()
        {
            // Clears the grid and refills it from `_lineas`, summing each line's `Subtotal` into
            // the total. Quantities show up to three decimals, so 2.5 appears as "2.5" and 3 as
            // "3".
            _grid.Rows.Clear(); decimal t = 0;
            foreach (var l in _lineas) { _grid.Rows.Add(l.Nombre, l.Cantidad.ToString("0.###"), UiTheme.Money(l.CostoUnitario), UiTheme.Money(l.Subtotal)); t += l.Subtotal; }
            _lblTotal.Text = "TOTAL: " + UiTheme.Money(t);
        }

        private void Guardar()
        {
            // An empty purchase is refused before any service call is made.
            if (_lineas.Count == 0) { MessageBox.Show("Agregue al menos un producto.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Any exception from registering or auditing is shown as a warning. The form then
            // stays open with its lines intact, so the user can retry.
            try
            {
                var prov = (ItemProv)_cboProveedor.SelectedItem;
                // The null Id from `(Sin proveedor)` is passed through as the supplier. The note
                // is trimmed, and the checkbox decides whether product costs are updated.
                var cmp = _s.Compras.RegistrarCompra(prov.Id, _lineas, _txtNota.Text.Trim(), _chkActualizarCosto.Checked, _s.Session.UsuarioActual.Id);
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "compra", "compras", cmp.Id.ToString(), $"Compra #{cmp.Id} total {UiTheme.Money(cmp.Total)}");
                MessageBox.Show($"Compra registrada. Inventario actualizado.\nTotal: {UiTheme.Money(cmp.Total)}", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Combo item pairing a supplier Id with its name. `ToString` supplies the text the
        /// ComboBox displays.
        /// </summary>
        private class ItemProv { public int? Id { get; } public string Nombre { get; } public ItemProv(int? id, string n) { Id = id; Nombre = n; } public override string ToString() => Nombre; }
    }
}
