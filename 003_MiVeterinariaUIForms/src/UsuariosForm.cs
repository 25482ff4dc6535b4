/*
 * A grid of users with actions to create, edit, activate, change the password or PIN, and edit
 * permissions. Cargar reloads _datos from the service and rebuilds the rows in the same order. Sel
 * maps the current row back to _datos by index, which works because the columns are not sortable.
 * Each action either opens a modal dialog and reloads on OK, or calls the user service directly.
 * The password and PIN changes also try to log an audit entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    public class UsuariosForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid = null!;
        /// <summary>
        /// Kept parallel to the grid rows: row i shows _datos[i].
        /// </summary>
        private List<Usuario> _datos = new();

        public UsuariosForm(AppServices s)
        {
            _s = s;
            Text = "Usuarios";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 520);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Turns off the theme's auto-sizing so that only the Nombre column, created with fill,
            // stretches.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Nombre", 220, fill: true));
            _grid.Columns.Add(Col("Usuario", "Usuario", 150));
            _grid.Columns.Add(Col("Rol", "Rol", 150));
            _grid.Columns.Add(Col("Activo", "Activo", 90));
            _grid.Columns.Add(Col("Pin", "PIN", 80));
            // The header row reports a RowIndex of -1, so double-clicking a header does not open
            // the editor.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(); };

            var barra = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            barra.Controls.Add(Boton("Nuevo", UiTheme.Primario, (_, _) => Nuevo(), 110));
            barra.Controls.Add(Boton("Editar", UiTheme.Acento, (_, _) => Editar(), 110));
            barra.Controls.Add(Boton("Activar/Desactivar", UiTheme.TextoSuave, (_, _) => ToggleActivo(), 155));
            barra.Controls.Add(Boton("Contraseña", UiTheme.Acento, (_, _) => CambiarPassword(), 110));
            barra.Controls.Add(Boton("PIN", UiTheme.Acento, (_, _) => CambiarPin(), 110));
            barra.Controls.Add(Boton("Permisos", UiTheme.Acento, (_, _) => EditarPermisos(), 110));

            // The Fill grid is added before the bottom bar, so WinForms docks the bar first and
            // the grid takes the remaining space.
            Controls.Add(_grid);
            Controls.Add(barra);
            Cargar();
        }

        private Button Boton(string t, Color c, EventHandler h, int ancho)
        {
            var b = new Button { Text = t, Width = ancho, Height = 42, Margin = new Padding(3) };
            UiTheme.EstiloBoton(b, c);
            b.Click += h;
            return b;
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            // NotSortable keeps the row order equal to _datos, which Sel depends on.
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private void Cargar()
        {
            // _datos is replaced before the rows are rebuilt, so row indexes and list indexes stay
            // aligned.
            _datos = _s.Usuarios.Listar(true);
            _grid.Rows.Clear();
            foreach (var u in _datos)
                _grid.Rows.Add(u.Nombre, u.NombreUsuario, u.RolNombre, u.Activo ? "Sí" : "No", u.TienePin ? "Sí" : "No");
        }

        /// <summary>
        /// Returns null when there is no current row or its index falls outside _datos.
        /// </summary>
        private Usuario? Sel() =>
            _grid.CurrentRow is { } r && r.Index >= 0 && r.Index < _datos.Count ? _datos[r.Index] : null;

        private void Nuevo()
        {
            using var f = new UsuarioEditForm(_s, null);
            if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            if (Sel() is not { } u) return;
            using var f = new UsuarioEditForm(_s, u);
            if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void ToggleActivo()
        {
            if (Sel() is not { } u) return;
            // Switching off the logged-in user's own account is stopped here, before the service
            // is called.
            if (u.Id == _s.Session.UsuarioActual!.Id)
            {
                MessageBox.Show("No puede desactivar su propio usuario.", "Mi Veterinaria");
                return;
            }
            try
            {
                // The new state is the opposite of the Activo value read at the last Cargar.
                _s.Usuarios.CambiarActivo(u.Id, !u.Activo);
                Cargar();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void CambiarPassword()
        {
            if (Sel() is not { } u) return;
            var pwd = PromptForm.Password(this, "Cambiar contraseña", $"Nueva contraseña para {u.NombreUsuario}:");
            // Both a cancelled prompt and a blank entry stop here, so a whitespace-only password
            // is never sent.
            if (string.IsNullOrWhiteSpace(pwd)) return;
            try
            {
                _s.Usuarios.CambiarPassword(u.Id, pwd);
                // If the audit write fails, the error is ignored, so a saved password is still
                // reported as updated.
                try { _s.Auditoria.Registrar(_s.Session.UsuarioActual!.Id, "usuario.password", "usuarios", u.Id.ToString(), u.NombreUsuario); } catch { }
                MessageBox.Show("Contraseña actualizada.", "Mi Veterinaria");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void EditarPermisos()
        {
            if (Sel() is not { } u) return;
            using var f = new PermisosUsuarioForm(_s, u);
            // The dialog's result is ignored, and the grid is not reloaded because it shows no
            // permissions.
            f.ShowDialog(this);
        }

        private void CambiarPin()
        {
            if (Sel() is not { } u) return;
            var pin = PromptForm.Password(this, "Cambiar PIN", $"Nuevo PIN para {u.NombreUsuario} (vacío = quitar):");
            // Only a cancelled prompt (null) stops here. An empty entry passes through, which the
            // prompt text describes as removing the PIN.
            if (pin is null) return;
            try
            {
                // Trimming turns an input of only spaces into an empty PIN.
                _s.Usuarios.EstablecerPin(u.Id, pin.Trim());
                try { _s.Auditoria.Registrar(_s.Session.UsuarioActual!.Id, "usuario.pin", "usuarios", u.Id.ToString(), u.NombreUsuario); } catch { }
                // Reloading refreshes the PIN column.
                Cargar();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
