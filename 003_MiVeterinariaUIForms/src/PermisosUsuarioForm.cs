/*
 * Edits one user's per-permission exceptions in a grid. Cargar reads the permission list, the
 * role's permission keys, the user's stored overrides and the count of effective permissions. It
 * then adds one row per permission in _permisos order, so a row index is also an index into that
 * list. Each combo change recomputes that row's Resultado through Estado and Efectivo. Guardar
 * compares every row's choice with the overrides read at load and writes only the differences. It
 * audits them in a single entry and reloads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Each permission as the user's role gives it, and this user's exception: as the role,
    /// allowed or denied. Only the rows that changed are written when saving.
    /// </summary>
    public class PermisosUsuarioForm : Form
    {
        /// <summary>
        /// Estado compares cell values against these same constants. A cell holding any other text
        /// reads as following the role.
        /// </summary>
        private const string ComoRol = "Como el rol", Permitir = "Permitir", Negar = "Negar";
        /// <summary>
        /// One shared bold font. MostrarEfectivo assigns it or null, and null returns the row to
        /// the grid's default font.
        /// </summary>
        private static readonly Font Negrita = new Font("Segoe UI", 10f, FontStyle.Bold);
        private readonly AppServices _s;
        private readonly Usuario _usuario;
        private readonly DataGridView _grid;
        private readonly Label _lblVigor;
        /// <summary>
        /// _permisos sets the row order, and _delRol holds the keys the role grants. _overrides
        /// maps permission Id to true (allowed) or false (denied); a missing Id means the row
        /// follows the role.
        /// </summary>
        private List<Permiso> _permisos = new List<Permiso>();
        private HashSet<string> _delRol = new HashSet<string>();
        private Dictionary<int, bool> _overrides = new Dictionary<int, bool>();

        public PermisosUsuarioForm(AppServices s, Usuario u)
        {
            _s = s; _usuario = u;
            Text = "Permisos de " + u.Nombre;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(860, 600);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var barra = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Header };
            barra.Controls.Add(new Label
            {
                Text = "  " + u.Nombre + " (" + u.NombreUsuario + ") — rol " + u.RolNombre, Dock = DockStyle.Fill,
                ForeColor = Color.White, Font = UiTheme.FuenteGrande, TextAlign = ContentAlignment.MiddleLeft
            });
            _lblVigor = new Label { Dock = DockStyle.Top, Height = 50, Padding = new Padding(12, 6, 12, 6), BackColor = UiTheme.Fondo, ForeColor = UiTheme.TextoSuave };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Only the exception column is editable.
            _grid.ReadOnly = false;
            // EditOnEnter opens the combo as soon as its cell is entered, so one click is enough
            // to change a choice.
            _grid.EditMode = DataGridViewEditMode.EditOnEnter;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Clave", "Permiso", 190));
            _grid.Columns.Add(Col("Descripcion", "Descripción", 260, fill: true));
            _grid.Columns.Add(Col("Rol", "Según el rol", 110));
            var estado = new DataGridViewComboBoxColumn { Name = "Usuario", HeaderText = "Para este usuario", Width = 150, FlatStyle = FlatStyle.Flat };
            estado.Items.AddRange(ComoRol, Permitir, Negar);
            _grid.Columns.Add(estado);
            _grid.Columns.Add(Col("Efectivo", "Resultado", 100));
            // Every column except the combo is read-only. Sorting is off, so grid row i keeps
            // matching _permisos[i].
            foreach (DataGridViewColumn c in _grid.Columns) { c.SortMode = DataGridViewColumnSortMode.NotSortable; c.ReadOnly = c != estado; }
            // The combo's choice is committed at once, so the result column follows it.
            _grid.CurrentCellDirtyStateChanged += (o, e) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // RowIndex >= 0 excludes header events, and only changes in the combo column trigger a
            // recompute.
            _grid.CellValueChanged += (o, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == estado.Index) MostrarEfectivo(e.RowIndex); };
            _grid.DataError += (o, e) => e.ThrowException = false;

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft };
            var cerrar = new Button { Text = "Cerrar", Width = 130, Margin = new Padding(4), DialogResult = DialogResult.Cancel };
            var guardar = new Button { Text = "Guardar", Width = 150, Margin = new Padding(4) };
            UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
            UiTheme.EstiloBoton(guardar, null);
            guardar.Click += (o, e) => Guardar();
            pie.Controls.Add(cerrar);
            pie.Controls.Add(guardar);
            CancelButton = cerrar;

            Controls.Add(_grid);
            Controls.Add(pie);
            // Docked controls added later are laid out first. The title bar ends up at the very
            // top with the notice below it, the footer at the bottom, and the grid added first
            // fills the rest.
            Controls.Add(_lblVigor);
            Controls.Add(barra);
            Cargar();
        }

        private void Cargar()
        {
            _permisos = _s.Usuarios.ListarPermisos();
            _delRol = _s.Usuarios.PermisosDeRol(_usuario.RolId);
            _overrides = _s.Usuarios.ObtenerOverrides(_usuario.Id);
            var enVigor = _s.Usuarios.PermisosEfectivos(_usuario.Id);
            // The count shown comes from PermisosEfectivos, not from the grid, so unsaved combo
            // changes do not alter it until Guardar reloads.
            _lblVigor.Text = "\"Como el rol\" sigue al rol; \"Permitir\" o \"Negar\" valen sólo para este usuario.\n" +
                (_usuario.Activo ? "Permisos en vigor hoy: " + enVigor.Count + " de " + _permisos.Count + "." : "Usuario inactivo: no tiene permisos mientras siga así.");
            _grid.Rows.Clear();
            foreach (var p in _permisos)
            {
                bool permitido;
                // A missing override gives "Como el rol", a stored true gives Permitir, and a
                // stored false gives Negar.
                var estado = !_overrides.TryGetValue(p.Id, out permitido) ? ComoRol : permitido ? Permitir : Negar;
                // Rows.Add returns the new row's index. MostrarEfectivo uses that index to fill
                // the Resultado cell, which was added empty.
                var row = _grid.Rows.Add(p.Clave, p.Descripcion, _delRol.Contains(p.Clave) ? "Sí" : "No", estado, "");
                MostrarEfectivo(row);
            }
        }

        /// <summary>The row's state: null follows the role, true allows, false denies.</summary>
        private bool? Estado(int fila)
        {
            var v = _grid.Rows[fila].Cells["Usuario"].Value as string;
            return v == Permitir ? true : v == Negar ? (bool?)false : null;
        }

        /// <summary>
        /// The user's choice wins, and with no choice the role decides. Example: if the role lacks
        /// the key and the combo says Permitir, the result is true; with "Como el rol" it is false.
        /// Activo is not considered here.
        /// </summary>
        private bool Efectivo(int fila) => Estado(fila) ?? _delRol.Contains(_permisos[fila].Clave);

        private void MostrarEfectivo(int fila)
        {
            // Indexes outside _permisos are ignored, so no Resultado cell is looked up for a row
            // with no permission behind it.
            if (fila < 0 || fila >= _permisos.Count) return;
            var efectivo = Efectivo(fila);
            var celda = _grid.Rows[fila].Cells["Efectivo"];
            celda.Value = efectivo ? "Permitido" : "Negado";
            celda.Style.ForeColor = efectivo ? UiTheme.ExitoOscuro : UiTheme.Peligro;
            // Rows that differ from the role stand out.
            _grid.Rows[fila].DefaultCellStyle.Font = Estado(fila).HasValue ? Negrita : null;
        }

        private void Guardar()
        {
            // EndEdit pushes any combo value still in edit into its cell before the rows are read.
            _grid.EndEdit();
            // Nobody may take user administration away from themselves here.
            if (_usuario.Id == _s.Session.UsuarioActual?.Id)
            {
                // The check uses the pending grid choice combined with the role. Negar, or "Como
                // el rol" when the role lacks the key, stops the save before anything is written.
                var fila = _permisos.FindIndex(p => p.Clave == Permisos.UsuariosAdministrar);
                if (fila >= 0 && !Efectivo(fila))
                {
                    MessageBox.Show("No puedes quitarte a ti mismo el permiso de administrar usuarios.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            try
            {
                var cambios = new List<string>();
                for (int i = 0; i < _permisos.Count; i++)
                {
                    var p = _permisos[i];
                    bool anterior;
                    var antes = _overrides.TryGetValue(p.Id, out anterior) ? anterior : (bool?)null;
                    var ahora = Estado(i);
                    // This compares nullable values. Rows that followed the role and still do
                    // (null == null) are skipped. A row changed from Permitir back to "Como el
                    // rol" writes a null override.
                    if (antes == ahora) continue;
                    _s.Usuarios.EstablecerOverride(_usuario.Id, p.Id, ahora);
                    cambios.Add(p.Clave + "=" + (ahora == null ? "rol" : ahora.Value ? "permitir" : "negar"));
                }
                if (cambios.Count > 0)
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual?.Id, "usuario.permisos", "usuarios", _usuario.Id.ToString(), _usuario.NombreUsuario + ": " + string.Join(", ", cambios));
                // Reloading refreshes _overrides, so the next save compares against what was just
                // written.
                Cargar();
                MessageBox.Show(cambios.Count == 0 ? "No hubo cambios." : "Permisos guardados.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The grid is reloaded from storage after a failure. Overrides written before the
                // exception show as saved, and unsaved choices are dropped.
                Cargar();
            }
        }

        private static DataGridViewTextBoxColumn Col(string n, string h, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }
    }
}
