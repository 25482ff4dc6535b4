/*
 * Shows a small modal dialog with a label, one text box and Aceptar/Cancelar buttons, built fresh
 * by Pedir on every call. Texto and Password are thin wrappers that differ only in the starting
 * text and whether the box masks its characters. Numero calls Pedir in a loop, feeding back the
 * last entry, until the text parses as a decimal or the user cancels.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Small dialogs that ask for one value. Each returns null on Cancel; an empty box gives "".
    /// </summary>
    public static class PromptForm
    {
        /// <summary>
        /// A null starting value becomes "" so the box is never given null text.
        /// </summary>
        public static string Texto(IWin32Window owner, string titulo, string mensaje, string valor = "") => Pedir(owner, titulo, mensaje, valor ?? "", false);

        public static string Password(IWin32Window owner, string titulo, string mensaje) => Pedir(owner, titulo, mensaje, "", true);

        /// <summary>Asks again until the text is a number (current culture or with a dot).</summary>
        public static decimal? Numero(IWin32Window owner, string titulo, string mensaje, decimal valor)
        {
            string texto = valor.ToString(CultureInfo.CurrentCulture);
            while (true)
            {
                // The previous entry is passed back in, so after a bad number the user edits what
                // they typed: "abc" reappears rather than the original value.
                texto = Pedir(owner, titulo, mensaje, texto, false);
                if (texto == null) return null;
                decimal n;
                // The current culture is tried first, and the invariant culture only if that
                // fails, so a dot as decimal separator is also accepted.
                if (decimal.TryParse(texto, NumberStyles.Number, CultureInfo.CurrentCulture, out n) ||
                    decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out n)) return n;
                MessageBox.Show(owner, "Escribe un número válido.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static string Pedir(IWin32Window owner, string titulo, string mensaje, string valor, bool oculto)
        {
            using (var f = new Form { Text = titulo, Icon = UiTheme.AppIcon, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ClientSize = new Size(420, 170), BackColor = UiTheme.Panel, Font = UiTheme.FuenteBase })
            {
                var caja = new TextBox { Left = 20, Top = 56, Width = 380, Text = valor, UseSystemPasswordChar = oculto };
                var aceptar = new Button { Text = "Aceptar", Left = 140, Top = 104, Width = 120, Height = 40, DialogResult = DialogResult.OK };
                var cancelar = new Button { Text = "Cancelar", Left = 280, Top = 104, Width = 120, Height = 40, DialogResult = DialogResult.Cancel };
                UiTheme.EstiloBoton(aceptar);
                UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
                f.Controls.Add(new Label { Text = mensaje, Left = 20, Top = 16, Width = 380, Height = 36 });
                f.Controls.AddRange(new Control[] { caja, aceptar, cancelar });
                f.AcceptButton = aceptar;
                f.CancelButton = cancelar;
                // Enter presses Aceptar and Esc presses Cancelar through AcceptButton and
                // CancelButton; any result other than OK, including closing the window, gives
                // null. The text is read before the using block disposes the form.
                return f.ShowDialog(owner) == DialogResult.OK ? caja.Text : null;
            }
        }
    }
}
