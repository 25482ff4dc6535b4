/*
 * Dialog that opens a cash-register session with a starting float. It validates the typed amount,
 * opens the session for the logged-in user, stores it as the session's current register and writes
 * an audit entry. It then closes with OK. Invalid input or any exception shows a message and keeps
 * the dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>Apertura de caja: fondo inicial con el que empieza el día.</summary>
    public class AperturaCajaForm : Form
    {
        private readonly AppServices _s;
        private TextBox _txtMonto = null!;

        public AperturaCajaForm(AppServices s)
        {
            _s = s;
            Text = "Apertura de caja";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(380, 220);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = "Monto inicial en caja (fondo):", Left = 24, Top = 30, Width = 320 });
            _txtMonto = new TextBox { Left = 24, Top = 60, Width = 320, Height = 40, Font = UiTheme.FuenteGrande, Text = "0" };
            // DialogResult None keeps a click or Enter from closing the form by itself, so Abrir
            // decides whether the dialog ends.
            var btnOk = new Button { Text = "Abrir caja", DialogResult = DialogResult.None, Left = 24, Top = 140, Width = 150, Height = 46 };
            var btnNo = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Left = 194, Top = 140, Width = 150, Height = 46 };
            UiTheme.EstiloBoton(btnOk);
            UiTheme.EstiloBoton(btnNo, UiTheme.TextoSuave);
            btnOk.Click += (_, __) => Abrir();
            Controls.Add(_txtMonto); Controls.Add(btnOk); Controls.Add(btnNo);
            AcceptButton = btnOk; CancelButton = btnNo;
            // Selecting the preset "0" on show means the first keystroke replaces it.
            Shown += (_, __) => { _txtMonto.Focus(); _txtMonto.SelectAll(); };
        }

        private void Abrir()
        {
            // Parses with the current culture and NumberStyles.Number, which allows group
            // separators and a decimal point but no currency symbol. Zero is accepted and
            // negatives are rejected, so "-5" shows the message.
            if (!decimal.TryParse(_txtMonto.Text.Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out var monto) || monto < 0)
            { MessageBox.Show("Ingrese un monto válido.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            try
            {
                // The null-forgiving operator assumes a user is logged in before this dialog
                // opens.
                var caja = _s.Caja.AbrirCaja(_s.Session.UsuarioActual!.Id, monto);
                // The session is set before auditing, so if Registrar throws, the register stays
                // recorded as open while the dialog shows the error.
                _s.Session.CajaActual = caja;
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "caja.apertura", "caja_sesiones", caja.Id.ToString(),
                    "Apertura con " + UiTheme.Money(monto));
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
