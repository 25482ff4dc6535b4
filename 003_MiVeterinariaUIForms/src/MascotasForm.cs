/*
 * Lists pets and their owners in a grid filtered by a search box. The user can create, edit, view
 * the clinical history of, or deactivate the selected pet through modal forms. `_datos` holds the
 * list last returned by `_s.Mascotas.Listar`, and grid rows are added in the same order, so a row
 * index picks the matching pet. `Cargar` rebuilds both together, on every keystroke in the search
 * box and after any change confirmed in a dialog.
 */
using MiVeterinaria.Core.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MiVeterinaria.UI.Forms
{
    public class MascotasForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        private TextBox _buscar;
        /// <summary>
        /// Parallel to the grid rows: row i shows `_datos[i]`. `Sel` depends on this alignment.
        /// </summary>
        private List<Mascota> _datos = new List<Mascota>();

        public MascotasForm(AppServices s)
        {
            _s = s;
            Text = "Mascotas";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(940, 560);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var encabezado = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = UiTheme.Header };
            encabezado.Controls.Add(new Label { Text = "  Mascotas y dueños", Left = 0, Top = 0, Width = 940, Height = 50, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });
            _buscar = new TextBox { Left = 20, Top = 54, Width = 420 };
            // Every text change queries the service again, not a local filter.
            _buscar.TextChanged += (a, b) => Cargar();
            encabezado.Controls.Add(_buscar);
            encabezado.Controls.Add(new Label { Text = "Buscar por nombre, especie, raza, microchip o dueño", Left = 450, Top = 58, Width = 470, ForeColor = Color.White });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Nombre", 180));
            _grid.Columns.Add(Col("Especie", "Especie", 120));
            _grid.Columns.Add(Col("Raza", "Raza", 170, true));
            _grid.Columns.Add(Col("Sexo", "Sexo", 90));
            _grid.Columns.Add(Col("Edad", "Edad", 130));
            _grid.Columns.Add(Col("Tamano", "Tamaño", 100));
            _grid.Columns.Add(Col("Cliente", "Dueño", 200));
            // `RowIndex` is -1 for the header row, so double-clicking a header does not open the
            // editor.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Editar(); };

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            pie.Controls.Add(Boton("Nueva mascota", UiTheme.Primario, Nuevo));
            pie.Controls.Add(Boton("Editar", UiTheme.Acento, Editar));
            pie.Controls.Add(Boton("🩺 Historial clínico", UiTheme.Exito, Historial));
            pie.Controls.Add(Boton("Desactivar", UiTheme.Peligro, Eliminar));

            Controls.Add(_grid);
            Controls.Add(pie);
            Controls.Add(encabezado);
            Cargar();
        }

        private void Cargar()
        {
            // The search text is passed as-is, and an empty box passes "".
            _datos = _s.Mascotas.Listar(_buscar == null ? "" : _buscar.Text, true);
            // Clearing before adding keeps row indexes in step with the freshly loaded `_datos`.
            _grid.Rows.Clear();
            foreach (var m in _datos)
                _grid.Rows.Add(m.Nombre, Especies.Nombre(m.Especie), m.Raza, NombreSexo(m.Sexo), m.EdadTexto, TamanosMascota.Nombre(m.Tamano), m.ClienteNombre);
        }

        private Mascota Sel()
        {
            // Returns null when there is no current row or its index falls outside `_datos`, for
            // example when a filter has emptied the list.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return i >= 0 && i < _datos.Count ? _datos[i] : null;
        }

        private void Nuevo()
        {
            // Null as the pet means a new record. The grid reloads only if the dialog returns OK.
            using (var f = new MascotaEditForm(_s, null))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            var m = Sel();
            // `Editar` and `Eliminar` do nothing when nothing is selected, while `Historial` shows
            // a message instead.
            if (m == null) return;
            using (var f = new MascotaEditForm(_s, m))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Historial()
        {
            var m = Sel();
            if (m == null) { MessageBox.Show("Seleccione una mascota.", "Mi Veterinaria"); return; }
            using (var f = new HistorialMascotaForm(_s, m))
                f.ShowDialog(this);
        }

        private void Eliminar()
        {
            var m = Sel();
            if (m == null) return;
            if (MessageBox.Show("¿Desactivar a " + m.Nombre + "?", "Mi Veterinaria", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The list is reloaded after the service call so the grid shows the result.
                _s.Mascotas.Eliminar(m.Id);
                Cargar();
            }
        }

        /// <summary>
        /// The comparison ignores case, so "MACHO" gives "Macho". Null or any other value gives an
        /// empty string.
        /// </summary>
        internal static string NombreSexo(string s)
        {
            if (string.Equals(s, "macho", StringComparison.OrdinalIgnoreCase)) return "Macho";
            if (string.Equals(s, "hembra", StringComparison.OrdinalIgnoreCase)) return "Hembra";
            return "";
        }

        /// <summary>
        /// Columns are not sortable, so the user cannot reorder rows away from `_datos`. A fill
        /// column takes the leftover width, while the others keep the fixed width given, since
        /// `AutoSizeColumnsMode` is None.
        /// </summary>
        private static DataGridViewTextBoxColumn Col(string n, string h, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        /// <summary>
        /// Wraps a parameterless `Action` in the click handler, so plain methods like `Nuevo` can
        /// serve as button actions.
        /// </summary>
        private static Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 165, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (s, e) => a();
            return b;
        }
    }
}
