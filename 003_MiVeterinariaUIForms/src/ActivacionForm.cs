/*
 * Activation dialog that shows this machine's code from the license service, lets the user copy
 * it, and submits a pasted key for activation. The constructor builds every control before reading
 * the license state once, because that read writes into the status label, the machine-code box and
 * the trial button. The dialog ends with OK after a successful activation or when the user chooses
 * to keep using the trial, and with Cancel when the user picks Salir or presses Escape.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>Pantalla de activación/licencia: muestra el Machine ID y acepta la llave.</summary>
    public class ActivacionForm : Form
    {
        private readonly Services.LicenseService _lic;
        /// <summary>
        /// The control fields start as null! and are assigned in ConstruirUi, which the constructor
        /// runs before anything reads them.
        /// </summary>
        private TextBox _txtMachine = null!;
        private TextBox _txtLlave = null!;
        private Label _lblEstado = null!;
        private Button _btnProbar = null!;

        public ActivacionForm(Services.LicenseService lic)
        {
            _lic = lic;
            ConstruirUi();
            // This call must come after ConstruirUi because it writes into controls that are still
            // null until then.
            Refrescar();
        }

        private void ConstruirUi()
        {
            Text = "Activación de Mi Veterinaria POS";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 470);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var encabezado = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Primario };
            encabezado.Controls.Add(new Label
            {
                Text = "  🔒  Activación del producto", Dock = DockStyle.Fill, ForeColor = Color.White,
                Font = new Font("Segoe UI", 15, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
            });
            Controls.Add(encabezado);

            _lblEstado = new Label
            {
                Left = 20, Top = 78, Width = 520, Height = 44,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = UiTheme.Texto
            };
            Controls.Add(_lblEstado);

            Controls.Add(new Label { Text = "Machine ID de este equipo (envíalo a tu proveedor):", Left = 20, Top = 130, Width = 520, ForeColor = UiTheme.TextoSuave });
            _txtMachine = new TextBox
            {
                Left = 20, Top = 154, Width = 410, Height = 30, ReadOnly = true,
                Font = new Font("Consolas", 12, FontStyle.Bold)
            };
            var btnCopiar = new Button { Left = 438, Top = 153, Width = 102, Height = 32, Text = "Copiar" };
            UiTheme.EstiloBoton(btnCopiar, UiTheme.Acento);
            // Sets the 32-pixel height again after EstiloBoton, so it holds whatever that styling
            // call applied.
            btnCopiar.Height = 32;
            // The button text changes to "¡Copiado!" after a copy and stays that way while the
            // dialog is open.
            btnCopiar.Click += (a, b) => { Clipboard.SetText(_txtMachine.Text); btnCopiar.Text = "¡Copiado!"; };

            Controls.Add(_txtMachine); Controls.Add(btnCopiar);

            Controls.Add(new Label { Text = "Pega aquí tu llave de activación:", Left = 20, Top = 200, Width = 520, ForeColor = UiTheme.TextoSuave });
            _txtLlave = new TextBox
            {
                Left = 20, Top = 224, Width = 520, Height = 96, Multiline = true,
                Font = new Font("Consolas", 11), ScrollBars = ScrollBars.Vertical
            };
            Controls.Add(_txtLlave);

            var btnActivar = new Button { Left = 20, Top = 332, Width = 520, Height = 48, Text = "✔  ACTIVAR" };
            UiTheme.EstiloBoton(btnActivar, UiTheme.Exito);
            btnActivar.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            btnActivar.Click += (a, b) => Activar();
            Controls.Add(btnActivar);

            _btnProbar = new Button { Left = 20, Top = 396, Width = 360, Height = 44, Text = "Seguir en prueba" };
            UiTheme.EstiloBoton(_btnProbar, UiTheme.Primario);
            _btnProbar.Click += (a, b) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(_btnProbar);

            var btnSalir = new Button { Left = 392, Top = 396, Width = 148, Height = 44, Text = "Salir" };
            UiTheme.EstiloBoton(btnSalir, UiTheme.TextoSuave);
            btnSalir.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnSalir);

            // Escape runs the Salir handler, so the dialog closes with Cancel. No AcceptButton is
            // set, so Enter does not submit the key.
            CancelButton = btnSalir;
        }

        private void Refrescar()
        {
            var e = _lic.Estado();
            _txtMachine.Text = e.MachineCodigo;
            _lblEstado.Text = e.Mensaje;
            // The trial button shows only while trial days remain. With EnPrueba true and 3 days
            // left, the label turns Primario and the button reads "Seguir en prueba (3 día(s))".
            // With 0 days left, the label turns Peligro and only Activar and Salir remain.
            if (e.EnPrueba && e.DiasPruebaRestantes > 0)
            {
                _lblEstado.ForeColor = UiTheme.Primario;
                _btnProbar.Text = $"Seguir en prueba ({e.DiasPruebaRestantes} día(s))";
                _btnProbar.Visible = true;
            }
            else
            {
                _lblEstado.ForeColor = UiTheme.Peligro;
                _btnProbar.Visible = false;
            }
        }

        private void Activar()
        {
            // The key text goes to the license service exactly as typed, without trimming. On
            // failure the service's message is shown and the dialog stays open for another try,
            // and the status label is not refreshed.
            if (_lic.Activar(_txtLlave.Text, out var err))
            {
                MessageBox.Show("¡Producto activado correctamente! Gracias.", "Mi Veterinaria",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            else MessageBox.Show(err, "Activación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
