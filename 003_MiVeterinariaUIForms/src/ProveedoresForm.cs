/*
 * Lists suppliers in a grid and offers buttons to add, edit and deactivate them. Cargar fetches
 * the list from _s.Proveedores into _datos and rebuilds the grid rows in the same order, and Sel
 * maps the current grid row back to its _datos entry by index. Each action opens ProveedorEditForm
 * or asks for confirmation. Cargar runs again after a successful change, when the inactive box is
 * toggled, and when an edited supplier is no longer found.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Catálogo de proveedores: alta, edición y baja. La baja es lógica, así que un proveedor dado
    /// de baja sigue en sus compras y se ve con "Mostrar inactivos".
    /// </summary>
    public class ProveedoresForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        private CheckBox _chkInactivos;
        /// <summary>
        /// Holds the suppliers on screen, one per grid row at the same index; Sel depends on this
        /// pairing.
        /// </summary>
        private List<Proveedor> _datos = new List<Proveedor>();

        public ProveedoresForm(AppServices s)
        {
            _s = s;
            Text = "Proveedores";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 540);
            MinimumSize = new Size(700, 420);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label
            {
                Text = "  Proveedores", ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft
            });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Set after EstiloGrid so that each column keeps the fixed width given to it; only the
            // Nombre column fills the remaining width.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Nombre", 240, true));
            _grid.Columns.Add(Col("Contacto", "Contacto", 180));
            _grid.Columns.Add(Col("Telefono", "Teléfono", 140));
            _grid.Columns.Add(Col("Correo", "Correo", 200));
            _grid.Columns.Add(Col("Estado", "Estado", 90));
            // RowIndex is -1 for the header row, so double-clicking a header does nothing.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(); };

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            bar.Controls.Add(Boton("Nuevo", UiTheme.Primario, Nuevo));
            bar.Controls.Add(Boton("Editar", UiTheme.Acento, Editar));
            bar.Controls.Add(Boton("Eliminar", UiTheme.Peligro, Eliminar));
            _chkInactivos = new CheckBox { Text = "Mostrar inactivos", Width = 170, Height = 42, Margin = new Padding(16, 4, 4, 4) };
            _chkInactivos.CheckedChanged += (_, __) => Cargar();
            bar.Controls.Add(_chkInactivos);

            // Docked controls added later are laid out first, so the header and bar take the top
            // and bottom edges before the grid fills what is left.
            Controls.Add(_grid);
            Controls.Add(bar);
            Controls.Add(header);
            Cargar();
        }

        private static Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 150, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (_, __) => a();
            return b;
        }

        private static DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            // Sorting is turned off so the grid's row order keeps matching _datos.
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private void Cargar()
        {
            // The argument is true while "Mostrar inactivos" is unchecked. Each reload replaces
            // _datos and clears every row before adding the new ones.
            _datos = _s.Proveedores.Listar(!_chkInactivos.Checked);
            _grid.Rows.Clear();
            foreach (var p in _datos)
            {
                int i = _grid.Rows.Add(p.Nombre, p.Contacto, p.Telefono, p.Correo, p.Activo ? "Activo" : "Inactivo");
                // Inactive suppliers get the muted text colour: a supplier with Activo false shows
                // "Inactivo" in grey.
                if (!p.Activo) _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextoSuave;
            }
        }

        private Proveedor Sel()
        {
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            // Returns null when no row is current or when the index falls outside _datos.
            return (i < 0 || i >= _datos.Count) ? null : _datos[i];
        }

        private void Nuevo()
        {
            // The grid reloads only when the dialog reports a successful save.
            using (var f = new ProveedorEditForm(_s, null))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            var sel = Sel(); if (sel == null) return;
            // The row is read again so the editor starts from what is stored now.
            var p = _s.Proveedores.ObtenerPorId(sel.Id);
            // If the supplier is gone, the grid is reloaded so the outdated row disappears.
            if (p == null) { MessageBox.Show("El proveedor ya no existe.", "Mi Veterinaria"); Cargar(); return; }
            using (var f = new ProveedorEditForm(_s, p))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Eliminar()
        {
            // An already inactive supplier is ignored, with no message shown.
            var sel = Sel(); if (sel == null || !sel.Activo) return;
            if (MessageBox.Show($"¿Dar de baja al proveedor '{sel.Nombre}'?\nSus compras registradas se conservan.", "Mi Veterinaria",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The list is reloaded only after Eliminar succeeds. If it throws, the message is
            // shown and the grid keeps its current rows.
            try { _s.Proveedores.Eliminar(sel.Id); Cargar(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
