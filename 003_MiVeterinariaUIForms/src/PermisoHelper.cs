/*
 * Guards protected actions. Asegurar first checks the signed-in user against freshly read user and
 * permission records. If that fails, it loops a small modal prompt until someone authorises or the
 * prompt is cancelled. Pedir builds the prompt, and Autorizador resolves the typed name and secret
 * to an active user who holds the permission. A successful authorisation is recorded in the audit
 * log under the authorising user's Id. The text names the signed-in user when there is one.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Services.Security;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Lets an action go ahead when the signed-in user holds the permission (read again from the
    /// database), or when an active user who holds it authorises it on the spot with a PIN or a
    /// password. The authorisation is audited under the authorising user.
    /// </summary>
    public static class PermisoHelper
    {
        public static bool Asegurar(AppServices s, IWin32Window owner, string permiso, string accion)
        {
            var actual = s.Session.UsuarioActual;
            // The user is read again by Id instead of trusting the session object. A user
            // deactivated or stripped of the permission since sign-in therefore falls through to
            // the prompt.
            if (actual != null && s.Usuarios.ObtenerPorId(actual.Id)?.Activo == true && s.Auth.ObtenerPermisos(actual.Id).Contains(permiso)) return true;
            while (true)
            {
                string usuario, secreto;
                // Cancelling returns false. A non-matching entry shows a warning and loops back to
                // the prompt, until there is a match or a cancel.
                if (!Pedir(owner, accion, out usuario, out secreto)) return false;
                var autoriza = Autorizador(s, usuario, secreto, permiso);
                if (autoriza != null)
                {
                    s.Auditoria.Registrar(autoriza.Id, "autorizacion", null, null, accion + (actual == null ? "" : " (para " + actual.NombreUsuario + ")"));
                    return true;
                }
                MessageBox.Show(owner, "Los datos no corresponden a un usuario activo con permiso para: " + accion + ".", "Autorización", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // With a user name, that user's password or PIN; without one, the PIN of any user.
        private static Usuario Autorizador(AppServices s, string usuario, string secreto, string permiso)
        {
            // An empty secret never authorises, whatever name was typed.
            if (string.IsNullOrEmpty(secreto)) return null;
            Usuario u = null;
            if (!string.IsNullOrWhiteSpace(usuario))
            {
                // With a name, Login is tried first. If it returns null, the trimmed name is
                // matched case-insensitively among the listed users, and the secret is checked
                // against that user's PIN hash.
                u = s.Auth.Login(usuario, secreto);
                if (u == null)
                {
                    var porNombre = s.Usuarios.Listar(false).FirstOrDefault(x => string.Equals(x.NombreUsuario, usuario.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (porNombre != null && PasswordHasher.VerificarAutocontenido(secreto, porNombre.PinHash)) u = porNombre;
                }
            }
            else u = s.Usuarios.Listar(false).FirstOrDefault(x => x.TienePin && PasswordHasher.VerificarAutocontenido(secreto, x.PinHash) && s.Auth.ObtenerPermisos(x.Id).Contains(permiso));
            // All branches end here, so activity and the permission are checked even for a user
            // returned by Login.
            return u != null && u.Activo && s.Auth.ObtenerPermisos(u.Id).Contains(permiso) ? u : null;
        }

        private static bool Pedir(IWin32Window owner, string accion, out string usuario, out string secreto)
        {
            using (var f = new Form { Text = "Autorización requerida", Icon = UiTheme.AppIcon, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ClientSize = new Size(420, 250), BackColor = UiTheme.Panel, Font = UiTheme.FuenteBase })
            {
                var txtUsuario = new TextBox { Left = 20, Top = 94, Width = 380 };
                var txtSecreto = new TextBox { Left = 20, Top = 150, Width = 380, UseSystemPasswordChar = true };
                var aceptar = new Button { Text = "Autorizar", Left = 140, Top = 190, Width = 120, Height = 40, DialogResult = DialogResult.OK };
                var cancelar = new Button { Text = "Cancelar", Left = 280, Top = 190, Width = 120, Height = 40, DialogResult = DialogResult.Cancel };
                UiTheme.EstiloBoton(aceptar);
                UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
                f.Controls.Add(new Label { Text = "Tu usuario no tiene permiso para: " + accion + ".\nPide a un usuario autorizado su PIN o su contraseña.", Left = 20, Top = 14, Width = 380, Height = 50, ForeColor = UiTheme.Texto });
                f.Controls.Add(new Label { Text = "Usuario (puede quedar vacío con PIN)", Left = 20, Top = 72, Width = 380 });
                f.Controls.Add(new Label { Text = "PIN o contraseña", Left = 20, Top = 128, Width = 380 });
                f.Controls.AddRange(new Control[] { txtUsuario, txtSecreto, aceptar, cancelar });
                f.AcceptButton = aceptar;
                f.CancelButton = cancelar;
                // Both texts are read after ShowDialog and before the using block disposes the
                // form. The out values are therefore set even when the prompt is cancelled.
                bool ok = f.ShowDialog(owner) == DialogResult.OK;
                usuario = txtUsuario.Text;
                secreto = txtSecreto.Text;
                return ok;
            }
        }
    }
}
