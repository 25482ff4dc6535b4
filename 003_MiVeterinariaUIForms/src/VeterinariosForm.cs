/*
 * Lists every doctor the service returns, greying the inactive ones, in a grid whose rows match
 * _datos index for index. New, edit and deactivate act on the selected entry and reload the whole
 * list after a successful change. VeterinarioEditForm serves both creation (null item) and
 * editing: it builds a fresh Veterinario from its boxes, calls Crear or Actualizar, writes an
 * audit entry and closes with OK so the list reloads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// The doctors offered in the appointment and prescription screens. Inactive ones are listed
    /// too, so they can be edited back to active.
    /// </summary>
    public class VeterinariosForm : Form
    {
        private readonly AppServices _s;
        private readonly DataGridView _grid;
        /// <summary>
        /// Replaced on every Cargar; Sel relies on it having the same order as the grid rows.
        /// </summary>
        private List<Veterinario> _datos = new List<Veterinario>();

        public VeterinariosForm(AppServices s)
        {
            _s = s;
            Text = "Doctores";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(860, 520);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var barra = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Header };
            barra.Controls.Add(new Label
            {
                Text = "  Doctores y especialistas", Dock = DockStyle.Fill,
                ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft
            });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Nombre", 240, fill: true));
            _grid.Columns.Add(Col("Cedula", "Cédula profesional", 160));
            _grid.Columns.Add(Col("Especialidad", "Especialidad", 170));
            _grid.Columns.Add(Col("Telefono", "Teléfono", 130));
            _grid.Columns.Add(Col("Activo", "Activo", 70));
            // Row i is _datos[i]; sorting would break that, so headers do not sort.
            foreach (DataGridViewColumn c in _grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            _grid.CellDoubleClick += (o, e) => { if (e.RowIndex >= 0) Editar(); };

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            pie.Controls.Add(Boton("Nuevo doctor", UiTheme.Primario, Nuevo));
            pie.Controls.Add(Boton("Editar", UiTheme.Acento, Editar));
            pie.Controls.Add(Boton("Desactivar", UiTheme.Peligro, Desactivar));

            Controls.Add(_grid);
            Controls.Add(pie);
            Controls.Add(barra);
            Cargar();
        }

        private void Cargar()
        {
            // The grid is rebuilt in the list's order, which keeps row i matched with _datos[i].
            _datos = _s.Veterinarios.Listar(false);
            _grid.Rows.Clear();
            foreach (var v in _datos)
            {
                var row = _grid.Rows.Add(v.Nombre, v.Cedula, v.Especialidad, v.Telefono, v.Activo ? "Sí" : "No");
                // Inactive doctors stay listed but in the muted colour.
                if (!v.Activo) _grid.Rows[row].DefaultCellStyle.ForeColor = UiTheme.TextoSuave;
            }
        }

        private Veterinario Sel()
        {
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            // No current row, or an index beyond the list, gives null and the action does nothing.
            return (i < 0 || i >= _datos.Count) ? null : _datos[i];
        }

        private void Nuevo()
        {
            // A null item opens the dialog in creation mode; the list reloads only when it closes
            // with OK.
            using (var f = new VeterinarioEditForm(_s, null))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            var v = Sel(); if (v == null) return;
            using (var f = new VeterinarioEditForm(_s, v))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Desactivar()
        {
            var v = Sel(); if (v == null) return;
            // Deactivating twice is refused before asking.
            if (!v.Activo) { MessageBox.Show("El doctor ya está inactivo.", "Mi Veterinaria"); return; }
            if (MessageBox.Show("¿Desactivar a '" + v.Nombre + "'? Ya no aparecerá en citas ni recetas; su historial se conserva.", "Mi Veterinaria",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // Eliminar is the call used here to deactivate; the record remains and reappears
                // in the reload as inactive.
                _s.Veterinarios.Eliminar(v.Id);
                // The user id may be null when no session user exists.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual?.Id, "veterinario.desactivar", "veterinarios", v.Id.ToString(), v.Nombre);
                Cargar();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Sorting is switched off by the caller after the columns are added.
        /// </summary>
        private static DataGridViewTextBoxColumn Col(string n, string h, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private static Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 165, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (o, e) => a();
            return b;
        }
    }

    /// <summary>
    /// Creates a doctor when given null and edits the given one otherwise, saving through the
    /// doctors service, auditing the change and closing with OK on success.
    /// </summary>
    public class VeterinarioEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Veterinario _item;
        private readonly TextBox _nombre, _cedula, _especialidad, _telefono;
        private readonly CheckBox _activo;

        public VeterinarioEditForm(AppServices s, Veterinario item)
        {
            _s = s; _item = item;
            Text = item == null ? "Nuevo doctor" : "Editar doctor";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(520, 420);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            // Each Campo call moves y down by 76 px: label, box and spacing.
            int y = 18;
            _nombre = Campo("Nombre completo", ref y);
            _cedula = Campo("Cédula profesional (se copia en las recetas)", ref y);
            _especialidad = Campo("Especialidad", ref y);
            _telefono = Campo("Teléfono", ref y);
            // A new doctor is always active; the box only shows when editing.
            _activo = new CheckBox { Text = "Activo", Left = 20, Top = y - 6, Width = 200, Visible = item != null, Checked = item == null || item.Activo };
            Controls.Add(_activo);

            var guardar = new Button { Text = "Guardar", Left = 220, Top = 356, Width = 135, Height = 44 };
            // Cancel closes the dialog through its DialogResult without saving.
            var cancelar = new Button { Text = "Cancelar", Left = 365, Top = 356, Width = 130, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(guardar, null);
            UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            guardar.Click += (o, e) => Guardar();
            Controls.Add(guardar); Controls.Add(cancelar);
            // Enter saves and Escape cancels.
            AcceptButton = guardar; CancelButton = cancelar;

            if (item != null)
            {
                _nombre.Text = item.Nombre;
                _cedula.Text = item.Cedula;
                _especialidad.Text = item.Especialidad;
                _telefono.Text = item.Telefono;
            }
        }

        private TextBox Campo(string etiqueta, ref int y)
        {
            Controls.Add(new Label { Text = etiqueta, Left = 20, Top = y, Width = 475 });
            y += 24;
            var t = new TextBox { Left = 20, Top = y, Width = 475 };
            Controls.Add(t);
            y += 52;
            return t;
        }

        private void Guardar()
        {
            try
            {
                // A copy is saved, so a failed update leaves the listed object unchanged.
                var v = new Veterinario
                {
                    Id = _item?.Id ?? 0, Nombre = _nombre.Text, Cedula = _cedula.Text,
                    Especialidad = _especialidad.Text, Telefono = _telefono.Text, Activo = _activo.Checked
                };
                // May be null; the audit call receives it as is.
                var usuario = _s.Session.UsuarioActual?.Id;
                if (_item == null)
                {
                    // The new id returned by Crear is what the audit entry records.
                    var id = _s.Veterinarios.Crear(v);
                    _s.Auditoria.Registrar(usuario, "veterinario.crear", "veterinarios", id.ToString(), v.Nombre);
                }
                else
                {
                    _s.Veterinarios.Actualizar(v);
                    _s.Auditoria.Registrar(usuario, "veterinario.editar", "veterinarios", v.Id.ToString(), v.Nombre);
                }
                // Setting OK is what makes the list form reload; a thrown exception keeps the
                // dialog open with the message.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
