/*
 * Signs a user in. Entrar asks the Auth service to check the typed credentials; when they are
 * refused, it shows either the lockout end time or a general message. Iniciar is the single place
 * that starts a session and closes the form with OK. Recuperar reaches the same path after a reset
 * by emailed code. The services do the checking and storage, and this form only moves text in and
 * results out.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Sign-in. On success the session starts as after the first-run wizard: the user's
    /// permissions, the register they left open and the "login" audit entry. OK means signed in;
    /// Salir closes with Cancel.
    /// </summary>
    public class LoginForm : Form
    {
        private readonly AppServices _s;
        private readonly TextBox _txtUsuario;
        private readonly TextBox _txtPassword;
        private readonly Label _lblError;

        public LoginForm(AppServices s)
        {
            _s = s;
            Text = "Mi Veterinaria · Iniciar sesión";
            Name = "IniciarSesion";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(430, 330);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = _s.Config.NegocioNombre, Left = 24, Top = 18, Width = 380, Height = 32, Font = UiTheme.FuenteTitulo, ForeColor = UiTheme.Texto });
            Controls.Add(new Label { Text = "Usuario", Left = 24, Top = 66, Width = 380 });
            _txtUsuario = new TextBox { Name = "UsuarioLogin", Left = 24, Top = 90, Width = 380 };
            Controls.Add(new Label { Text = "Contraseña", Left = 24, Top = 126, Width = 380 });
            _txtPassword = new TextBox { Name = "PasswordLogin", Left = 24, Top = 150, Width = 380, UseSystemPasswordChar = true };
            _lblError = new Label { Left = 24, Top = 184, Width = 380, Height = 40, ForeColor = UiTheme.Peligro };
            // The recovery link appears only when the access mail service reports that recovery is
            // enabled.
            var olvide = new LinkLabel { Text = "Olvidé mi contraseña", Left = 24, Top = 226, Width = 200, Visible = _s.CorreoAcceso.RecoveryEnabled };
            olvide.LinkClicked += (_, __) => Recuperar();
            var entrar = new Button { Name = "EntrarLogin", Text = "Entrar", Left = 106, Top = 262, Width = 140, Height = 44 };
            var salir = new Button { Text = "Salir", Left = 264, Top = 262, Width = 140, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(entrar);
            UiTheme.EstiloBoton(salir, UiTheme.TextoSuave);
            entrar.Click += (_, __) => Entrar();
            Controls.AddRange(new Control[] { _txtUsuario, _txtPassword, _lblError, olvide, entrar, salir });
            // AcceptButton makes Enter run Entrar, and CancelButton makes Esc close with Cancel.
            AcceptButton = entrar;
            CancelButton = salir;
        }

        /// <summary>Signs in with the typed user and password; false with the reason shown when refused.</summary>
        public bool Entrar()
        {
            var user = _s.Auth.Login(_txtUsuario.Text, _txtPassword.Text);
            if (user == null)
            {
                // The lockout is looked up by user name only after a failed login. With no lockout
                // time, one message covers a wrong user, a wrong password and a disabled account
                // alike.
                var hasta = _s.Auth.BloqueadaHasta(_txtUsuario.Text);
                _lblError.Text = hasta.HasValue
                    ? "La cuenta está bloqueada por varios intentos fallidos. Intenta de nuevo después de las " + hasta.Value.ToString("HH:mm") + "."
                    : "Usuario o contraseña incorrectos, o la cuenta está desactivada.";
                // Each failure clears the password but keeps the user name, and puts the cursor
                // back in the password box.
                _txtPassword.Clear();
                _txtPassword.Focus();
                return false;
            }
            Iniciar(user);
            return true;
        }

        private void Iniciar(Usuario user)
        {
            // The permissions are read once here and kept in the session for its whole length.
            _s.Session.Iniciar(user, _s.Auth.ObtenerPermisos(user.Id));
            // This is null when the user has no open register; the cash cut and returns forms read
            // this value.
            _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(user.Id);
            _s.Auditoria.Registrar(user.Id, "login", null, null, "Inició sesión " + user.NombreUsuario);
            DialogResult = DialogResult.OK;
            Close();
        }

        // A code mailed to the owner's verified address allows a new password for this user.
        private void Recuperar()
        {
            try
            {
                // The user name is asked for only when the field is blank; an empty answer ends
                // recovery quietly.
                var usuario = string.IsNullOrWhiteSpace(_txtUsuario.Text) ? PromptForm.Texto(this, "Recuperar acceso", "Usuario:") : _txtUsuario.Text;
                if (string.IsNullOrWhiteSpace(usuario)) return;
                // RequestRecovery returns the masked destination, which is shown in the code
                // prompt.
                var mascara = _s.CorreoAcceso.RequestRecovery();
                var codigo = PromptForm.Texto(this, "Recuperar acceso", "Escribe el código que enviamos a " + mascara + ":");
                if (string.IsNullOrWhiteSpace(codigo)) return;
                // The code is checked before Autorizar; an exception from any step lands in the
                // catch as a warning.
                _s.CorreoAcceso.VerifyRecovery(usuario, codigo);
                _s.Recuperacion.Autorizar(usuario);
                using (var f = new CambioPasswordInicialForm())
                {
                    // Closing the password dialog without OK leaves no session started and the
                    // login open.
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    var user = _s.Recuperacion.Restablecer(usuario, f.NuevaPassword);
                    // When Restablecer returns null, the form stays open for a normal sign-in.
                    if (user != null) Iniciar(user);
                }
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
