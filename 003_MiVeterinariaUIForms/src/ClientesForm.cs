/*
 * Lists clients in a grid and opens ClienteEditForm to add or edit one, reloading the grid from
 * the client service after each successful dialog or deletion. Grid rows are filled in the same
 * order as the _datos list, so a row index picks the matching Cliente. ClienteEditForm copies one
 * client's fields into text boxes and builds a new Cliente from them on save. It then asks the
 * service to create or update that client, depending on whether the form was opened without one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Services;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>Listado y mantenimiento de clientes.</summary>
    public class ClientesForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid = null!;
        /// <summary>
        /// Parallel to the grid rows: row i shows _datos[i], and Sel relies on that match.
        /// </summary>
        private List<Cliente> _datos = new List<Cliente>();

        public ClientesForm(AppServices s)
        {
            _s = s;
            Text = "Clientes";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1060, 560);
            MinimumSize = new Size(800, 500);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label
            {
                Text = "  Clientes", ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft
            });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Columns keep their given widths except the one created with fill, which takes the
            // spare width.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col(nameof(Cliente.Nombre), "Nombre", 240, true));
            _grid.Columns.Add(Col(nameof(Cliente.Telefono), "Teléfono", 160));
            _grid.Columns.Add(Col(nameof(Cliente.Correo), "Correo", 220));
            _grid.Columns.Add(Col(nameof(Cliente.Direccion), "Dirección", 280));
            // RowIndex is -1 for the header row, so double-clicking a header does not open the
            // editor.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(); };

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            bar.Controls.Add(Boton("Nuevo", UiTheme.Primario, () => Nuevo()));
            bar.Controls.Add(Boton("Editar", UiTheme.Acento, () => Editar()));
            bar.Controls.Add(Boton("Eliminar", UiTheme.Peligro, () => Eliminar()));

            // The Fill grid is added first so the bottom bar and header, added later, claim their
            // edges before the grid fills what is left.
            Controls.Add(_grid);
            Controls.Add(bar);
            Controls.Add(header);
            Cargar();
        }

        private Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 150, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (_, __) => a();
            return b;
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            // Sorting is turned off because reordering rows would break the index match between
            // rows and _datos that Sel depends on.
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private void Cargar()
        {
            _datos = _s.Clientes.Listar(true);
            // Rows are rebuilt from scratch after each reload so they stay in step with the new
            // _datos.
            _grid.Rows.Clear();
            foreach (var c in _datos)
                _grid.Rows.Add(c.Nombre, c.Telefono, c.Correo, c.Direccion);
        }

        private Cliente? Sel()
        {
            if (_grid.CurrentRow == null) return null;
            int i = _grid.CurrentRow.Index;
            // Returns null when there is no current row or when its index falls outside _datos.
            return (i >= 0 && i < _datos.Count) ? _datos[i] : null;
        }

        private void Nuevo()
        {
            using var dlg = new ClienteEditForm(_s, null);
            // The grid is reloaded only when the dialog closes with OK; Cancel leaves it
            // unchanged.
            if (dlg.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            var c = Sel();
            if (c == null) return;
            using var dlg = new ClienteEditForm(_s, c);
            if (dlg.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Eliminar()
        {
            var c = Sel();
            if (c == null) return;
            if (MessageBox.Show($"¿Eliminar al cliente '{c.Nombre}'?", "Mi Veterinaria",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                _s.Clientes.Eliminar(c.Id);
                Cargar();
            }
        }
    }

    /// <summary>
    /// Fixed-size dialog that edits one client, or a new active client when it is given null.
    /// </summary>
    public class ClienteEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Cliente _c;
        private readonly bool _esNuevo;
        private TextBox _txtNombre = null!, _txtTel = null!, _txtCorreo = null!, _txtDireccion = null!, _txtNotas = null!;

        public ClienteEditForm(AppServices s, Cliente? cliente)
        {
            _s = s;
            _esNuevo = cliente == null;
            // New clients start active; Guardar copies Activo from here, so an edit keeps the
            // stored value.
            _c = cliente ?? new Cliente { Activo = true };
            Text = _esNuevo ? "Nuevo cliente" : "Editar cliente";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(480, 510);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            int y = 16;
            _txtNombre = Campo("Nombre *", ref y);
            _txtTel = Campo("Teléfono", ref y);
            _txtCorreo = Campo("Correo", ref y);

            _txtDireccion = Campo("Dirección del propietario (opcional)", ref y);
            // Campo sized this box for one line and advanced y only for that. Here it is made
            // multiline and 70 pixels high, and the extra y added below makes room for the taller
            // box.
            _txtDireccion.Multiline = true;
            _txtDireccion.AcceptsReturn = true;
            _txtDireccion.ScrollBars = ScrollBars.Vertical;
            _txtDireccion.Height = 70;
            _txtDireccion.MaxLength = 1500;

            y += 44;
            _txtNotas = Campo("Notas", ref y);

            var guardar = new Button { Text = "Guardar", Left = 24, Top = 446, Width = 210, Height = 44 };
            var cancelar = new Button { Text = "Cancelar", Left = 246, Top = 446, Width = 210, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(guardar);
            UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            guardar.Click += (_, __) => Guardar();
            Controls.Add(guardar);
            Controls.Add(cancelar);
            CancelButton = cancelar;

            _txtNombre.Text = _c.Nombre;
            _txtTel.Text = _c.Telefono;
            _txtCorreo.Text = _c.Correo;
            _txtNotas.Text = _c.Notas;
            // Line endings are normalised to \n before splitting, so Windows, old Mac and Unix
            // breaks each produce one entry in Lines; a null address gives a single empty line.
            _txtDireccion.Lines = (_c.Direccion ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }

        /// <summary>
        /// Each field takes 62 pixels: 22 for the label and 40 for the box below it.
        /// </summary>
        private TextBox Campo(string etq, ref int y)
        {
            var l = new Label { Text = etq, Left = 24, Top = y, Width = 432 };
            y += 22;
            var t = new TextBox { Left = 24, Top = y, Width = 432, Height = 28 };
            y += 40;
            Controls.Add(l);
            Controls.Add(t);
            return t;
        }

        private void Guardar()
        {
            try
            {
                // A fresh Cliente is built from the form instead of changing the one passed in, so
                // the caller's object stays as it was if saving fails; only Id and Activo come
                // from it. Phone, email and notes are trimmed, while name and address are saved as
                // typed.
                var c = new Cliente
                {
                    Id = _c.Id, Activo = _c.Activo, Nombre = _txtNombre.Text,
                    Telefono = _txtTel.Text.Trim(), Correo = _txtCorreo.Text.Trim(),
                    Direccion = _txtDireccion.Text,
                    Notas = _txtNotas.Text.Trim()
                };
                if (_esNuevo) _s.Clientes.Crear(c);
                else _s.Clientes.Actualizar(c);
                // Set only after the service call succeeds; on an exception the message box shows
                // and the dialog stays open.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria");
            }
        }
    }
}
