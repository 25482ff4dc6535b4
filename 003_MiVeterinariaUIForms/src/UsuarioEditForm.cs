/*
 * A dialog that either creates a new Usuario or edits an existing one, chosen by whether the
 * constructor receives null. ConstruirUi lays the controls out from top to bottom, adding password
 * and PIN boxes only when creating. Cargar then fills the role list and the text boxes from the
 * object. Guardar writes the fields back into that same Usuario instance, calls Crear or
 * Actualizar, records an audit entry and closes with OK. If anything throws, a warning is shown
 * and the dialog stays open for another try.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    public class UsuarioEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Usuario _usuario;
        /// <summary>
        /// Not readonly because Guardar sets it to false once Crear succeeds.
        /// </summary>
        private bool _esNuevo;

        private TextBox _txtNombre = null!;
        private TextBox _txtUsuario = null!;
        /// <summary>
        /// The password and PIN boxes are only assigned in create mode, and only the create branch
        /// of Guardar reads them.
        /// </summary>
        private TextBox _txtPassword = null!;
        private TextBox _txtPin = null!;
        private ComboBox _cboRol = null!;

        public UsuarioEditForm(AppServices s, Usuario? usuario)
        {
            _s = s;
            _esNuevo = usuario is null;
            // A passed-in user is edited in place, so the caller's object already holds the typed
            // values before the service call runs.
            _usuario = usuario ?? new Usuario { Activo = true, RolId = 3 };
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = _esNuevo ? "Nuevo usuario" : "Editar usuario";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // Worked layout: the fields end with y = 198, or y = 318 after password and PIN. The
            // buttons sit 56 px above the bottom, at 344 in the 400 px form or 264 in the 320 px
            // form.
            ClientSize = new Size(400, _esNuevo ? 400 : 320);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            // y is the running top coordinate, and each helper call advances it.
            int y = 16;
            _txtNombre = Campo("Nombre completo *", ref y);
            _txtUsuario = Campo("Nombre de usuario *", ref y);

            var lblRol = new Label { Text = "Rol *", Left = 24, Top = y, Width = 352 };
            y += 22;
            _cboRol = new ComboBox { Left = 24, Top = y, Width = 352, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
            Controls.Add(lblRol);
            Controls.Add(_cboRol);
            y += 40;

            if (_esNuevo)
            {
                _txtPassword = Campo("Contraseña *", ref y);
                _txtPassword.UseSystemPasswordChar = true;
                _txtPin = Campo("PIN (opcional, para autorizaciones)", ref y);
                _txtPin.UseSystemPasswordChar = true;
            }

            // Both button tops are derived from ClientSize, so they must come after ClientSize is
            // set.
            var btnGuardar = new Button { Text = "Guardar", Left = 24, Top = ClientSize.Height - 56, Width = 180, Height = 44 };
            // A button with a DialogResult closes the modal dialog by itself, with no click
            // handler needed.
            var btnCancelar = new Button { Text = "Cancelar", Left = 216, Top = ClientSize.Height - 56, Width = 160, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnGuardar);
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            btnGuardar.Click += (_, _) => Guardar();
            Controls.Add(btnGuardar);
            Controls.Add(btnCancelar);
            // Enter runs Guardar and Esc cancels.
            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;
        }

        /// <summary>
        /// Adds a label at y and a text box 22 px below it, moving y down 60 px in total.
        /// </summary>
        private TextBox Campo(string etiqueta, ref int y)
        {
            var lbl = new Label { Text = etiqueta, Left = 24, Top = y, Width = 352 };
            y += 22;
            var tb = new TextBox { Left = 24, Top = y, Width = 352, Height = 28 };
            y += 38;
            Controls.Add(lbl);
            Controls.Add(tb);
            return tb;
        }

        private void Cargar()
        {
            _cboRol.Items.Clear();
            foreach (var r in _s.Usuarios.ListarRoles())
                _cboRol.Items.Add(new ItemRol(r.Id, r.Nombre));

            // Picks the role whose Id matches the user's RolId. If none matches, the check below
            // falls back to the first role.
            for (int i = 0; i < _cboRol.Items.Count; i++)
            {
                if (((ItemRol)_cboRol.Items[i]).Id == _usuario.RolId)
                {
                    _cboRol.SelectedIndex = i;
                    break;
                }
            }
            if (_cboRol.SelectedIndex < 0 && _cboRol.Items.Count > 0)
                _cboRol.SelectedIndex = 0;

            _txtNombre.Text = _usuario.Nombre;
            _txtUsuario.Text = _usuario.NombreUsuario;
        }

        private void Guardar()
        {
            try
            {
                _usuario.Nombre = _txtNombre.Text;
                _usuario.NombreUsuario = _txtUsuario.Text;
                // The combo only ever holds ItemRol items, so this cast gets the chosen role's Id.
                _usuario.RolId = ((ItemRol)_cboRol.SelectedItem!).Id;

                if (_esNuevo)
                {
                    var id = _s.Usuarios.Crear(_usuario, _txtPassword.Text, _txtPin.Text);
                    // Created: a second Guardar after a failure below edits this user.
                    _usuario.Id = id; _esNuevo = false;
                    // The audit entry records the session user as the actor and the new id as the
                    // affected row.
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual!.Id, "usuario.crear", "usuarios", id.ToString(), _usuario.NombreUsuario);
                }
                else
                {
                    _s.Usuarios.Actualizar(_usuario);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual!.Id, "usuario.editar", "usuarios", _usuario.Id.ToString(), _usuario.NombreUsuario);
                }

                // An OK result is the signal UsuariosForm uses to reload its grid.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Pairs a role Id with its name. ToString supplies the text shown in the combo.
        /// </summary>
        private class ItemRol
        {
            public int Id { get; }
            public string Nombre { get; }
            public ItemRol(int id, string nombre) { Id = id; Nombre = nombre; }
            public override string ToString() => Nombre;
        }
    }
}
