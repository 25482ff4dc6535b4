/*
 * Closes the session's open cash register. Cargar reads Session.CajaActual, asks the Caja service
 * for a ResumenCorte and writes it into a two-column table. Every edit of the counted-cash box
 * recomputes the difference against the summary's expected cash. RealizarCorte then checks the
 * amount, asks for confirmation, closes the register through the service, writes an audit entry
 * and shows the totals that were stored. _resumen is the state these steps share: while it is
 * null, the difference stays blank and the cut does nothing.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using MiVeterinaria.Core.Dtos;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Corte de la caja abierta del usuario: muestra el resumen del turno, pide el efectivo contado
    /// con su diferencia en vivo y cierra la caja. Termina con OK sólo tras un corte; el que la abre
    /// vuelve a leer la caja abierta en cualquier caso.
    /// </summary>
    public class CorteCajaForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// Set only by Cargar when the summary loads; MostrarDiferencia and RealizarCorte both stop
        /// early while it is null.
        /// </summary>
        private ResumenCorte _resumen;
        private TextBox _txtEfectivo;
        private Label _lblDiferencia;
        private Button _btnCorte;
        private TableLayoutPanel _tabla;

        public CorteCajaForm(AppServices s)
        {
            _s = s;
            Text = "Corte de caja";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(520, 640);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label
            {
                Text = "  Corte de caja", ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft
            });

            // Fixed size; Fila appends 32-pixel rows, so the eleven summary rows take 352 of the
            // 364 pixels.
            _tabla = new TableLayoutPanel { Left = 24, Top = 66, Width = 472, Height = 364, ColumnCount = 2 };
            _tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            _tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));

            Controls.Add(new Label { Text = "Efectivo contado en caja:", Left = 24, Top = 446, Width = 240, Font = UiTheme.FuenteGrande });
            _txtEfectivo = new TextBox { Left = 276, Top = 442, Width = 220, Font = UiTheme.FuenteGrande, TextAlign = HorizontalAlignment.Right };
            // TextChanged fires on every keystroke, so the difference label follows the typing.
            _txtEfectivo.TextChanged += (_, __) => MostrarDiferencia();
            _lblDiferencia = new Label { Left = 24, Top = 488, Width = 472, Height = 32, Font = UiTheme.FuenteGrande, TextAlign = ContentAlignment.MiddleRight };

            _btnCorte = new Button { Text = "Realizar corte", Left = 24, Top = 572, Width = 200, Height = 44 };
            UiTheme.EstiloBoton(_btnCorte, UiTheme.Peligro);
            _btnCorte.Click += (_, __) => RealizarCorte();
            var btnTurnos = new Button { Text = "Turnos", Left = 236, Top = 572, Width = 120, Height = 44 };
            UiTheme.EstiloBoton(btnTurnos, UiTheme.Acento);
            btnTurnos.Click += (_, __) => { using (var f = new TurnosForm(_s)) f.ShowDialog(this); };
            // A button with DialogResult Cancel closes the dialog with that result without any
            // handler, and setting CancelButton makes Esc do the same.
            var btnCerrar = new Button { Text = "Cerrar", Left = 368, Top = 572, Width = 128, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            CancelButton = btnCerrar;

            Controls.AddRange(new Control[] { header, _tabla, _txtEfectivo, _lblDiferencia, _btnCorte, btnTurnos, btnCerrar });
            // The summary is loaded in the constructor, so a failure message appears before the
            // dialog itself is shown.
            Cargar();
            // Focus only works on a visible control, so it waits for the Shown event.
            Shown += (_, __) => _txtEfectivo.Focus();
        }

        private void Cargar()
        {
            // Fila uses RowCount as the index of the next row, so it has to return to zero along
            // with the cleared rows and controls.
            _tabla.Controls.Clear(); _tabla.RowStyles.Clear(); _tabla.RowCount = 0;
            var caja = _s.Session.CajaActual;
            if (caja == null)
            {
                Fila("No hay caja abierta.", "", false);
                // With no open register, both the input and the cut are disabled, and _resumen
                // stays null.
                _btnCorte.Enabled = false; _txtEfectivo.Enabled = false;
                return;
            }
            try { _resumen = _s.Caja.CalcularResumen(caja.Id); }
            catch (Exception ex)
            {
                Fila("No se pudo calcular el resumen.", "", false);
                // Only the button is disabled here; the box stays editable, but with no summary
                // the difference keeps showing a dash.
                _btnCorte.Enabled = false;
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var r = _resumen;
            Fila("Cajero", r.CajeroNombre, false);
            Fila("Apertura", r.FechaApertura.ToString("dd/MM/yyyy HH:mm"), false);
            Fila("Fondo inicial", UiTheme.Money(r.MontoInicial), false);
            Fila("Número de ventas", r.NumeroVentas.ToString(), false);
            Fila("Total vendido", UiTheme.Money(r.TotalVentas), true);
            Fila("   Efectivo", UiTheme.Money(r.TotalEfectivo), false);
            Fila("   Tarjeta", UiTheme.Money(r.TotalTarjeta), false);
            Fila("   Transferencia", UiTheme.Money(r.TotalTransferencia), false);
            Fila("Entradas de dinero", UiTheme.Money(r.TotalEntradas), false);
            // The minus sign is added here, so the outflow total appears as a deduction from the
            // expected cash.
            Fila("Salidas de dinero", "-" + UiTheme.Money(r.TotalSalidas), false);
            Fila("Efectivo esperado en caja", UiTheme.Money(r.EfectivoEsperado), true);
            // Puts the difference label in its starting state now that the summary exists; the box
            // is still empty at this point, so it shows a dash.
            MostrarDiferencia();
        }

        /// <summary>
        /// Adds one 32-pixel row with the label in column 0 and the value in column 1 at index
        /// RowCount, then advances RowCount; highlighted rows use bold 11-point Segoe UI.
        /// </summary>
        private void Fila(string etiqueta, string valor, bool destacado)
        {
            var fuente = destacado ? new Font("Segoe UI", 11f, FontStyle.Bold) : UiTheme.FuenteBase;
            _tabla.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            _tabla.Controls.Add(new Label { Text = etiqueta, Dock = DockStyle.Fill, Font = fuente, TextAlign = ContentAlignment.MiddleLeft }, 0, _tabla.RowCount);
            _tabla.Controls.Add(new Label { Text = valor, Dock = DockStyle.Fill, Font = fuente, TextAlign = ContentAlignment.MiddleRight }, 1, _tabla.RowCount);
            _tabla.RowCount++;
        }

        /// <summary>Accepts the current culture's format or a dot as the decimal mark.</summary>
        private static bool LeerMonto(string texto, out decimal monto)
        {
            // A "$" sign and surrounding spaces are removed first, and null counts as empty text.
            // The invariant culture is tried only when the current culture fails to read the text.
            texto = (texto ?? "").Replace("$", "").Trim();
            return decimal.TryParse(texto, NumberStyles.Number, CultureInfo.CurrentCulture, out monto)
                || decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out monto);
        }

        /// <summary>
        /// Diferencia = contado - esperado, the same sign the cut stores: negative is a shortage.
        /// </summary>
        private void MostrarDiferencia()
        {
            decimal contado;
            if (_resumen == null || !LeerMonto(_txtEfectivo.Text, out contado))
            {
                _lblDiferencia.Text = "Diferencia: —";
                _lblDiferencia.ForeColor = UiTheme.TextoSuave;
                return;
            }
            // Example: expected 1500 and counted 1480 give -20, shown as a shortage in the danger
            // colour; counted 1520 gives +20, shown as a surplus.
            var dif = contado - _resumen.EfectivoEsperado;
            _lblDiferencia.Text = dif == 0m ? "Diferencia: " + UiTheme.Money(0m) + " (cuadra)"
                : "Diferencia: " + UiTheme.Money(dif) + (dif < 0m ? " (faltante)" : " (sobrante)");
            _lblDiferencia.ForeColor = dif == 0m ? UiTheme.Texto : dif < 0m ? UiTheme.Peligro : UiTheme.ExitoOscuro;
        }

        private void RealizarCorte()
        {
            var caja = _s.Session.CajaActual;
            // No message here: in both of these cases Cargar has already disabled the cut button.
            if (caja == null || _resumen == null) return;
            decimal contado;
            // Text that cannot be read and negative amounts are refused; zero is accepted as a
            // real count.
            if (!LeerMonto(_txtEfectivo.Text, out contado) || contado < 0m)
            {
                MessageBox.Show("Escriba el efectivo contado en caja.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtEfectivo.Focus();
                return;
            }
            // The confirmation repeats the amount as it was parsed, so the user sees how the text
            // was understood.
            if (MessageBox.Show("¿Realizar el corte y cerrar la caja?\nEfectivo contado: " + UiTheme.Money(contado), "Mi Veterinaria",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                int uid = _s.Session.UsuarioActual.Id;
                var corte = _s.Caja.CerrarCaja(caja.Id, contado, uid);
                // The audit entry is written only after CerrarCaja returns. An exception from
                // either call goes to the catch, which leaves the form open and without an OK
                // result.
                _s.Auditoria.Registrar(uid, "caja.corte", "cortes_caja", corte.Id.ToString(),
                    $"Caja {caja.Id}: esperado {UiTheme.Money(corte.EfectivoEsperado)}, contado {UiTheme.Money(corte.EfectivoReal)}, diferencia {UiTheme.Money(corte.Diferencia)}");
                // The message shows the values the cut stored, which the repository computes again
                // inside its own transaction.
                MessageBox.Show("Corte realizado. La caja quedó cerrada.\n\n" +
                    "Ventas: " + UiTheme.Money(corte.TotalVentas) + "\n" +
                    "Efectivo esperado: " + UiTheme.Money(corte.EfectivoEsperado) + "\n" +
                    "Efectivo contado: " + UiTheme.Money(corte.EfectivoReal) + "\n" +
                    "Diferencia: " + UiTheme.Money(corte.Diferencia),
                    "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // This is the only place the dialog ends with OK, after a cut has been recorded.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
