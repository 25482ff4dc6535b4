/*
 * Lists cash register shifts: sessions still open, then closed cuts between two chosen dates,
 * followed by a summary line of count, sales and summed difference. The constructor builds the
 * controls and fills the grid once. The Hoy and Generar buttons refill it through Generar, which
 * clears the grid each time.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    public class TurnosForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private DataGridView _grid;
        private Label _lblResumen;

        public TurnosForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            Generar();
        }

        private void ConstruirUi()
        {
            Text = "Turnos (cortes de caja)";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 600);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var top = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8) };
            top.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 18, Width = 36 });
            // The default range covers the last 30 days through today.
            _dtDesde = new DateTimePicker { Left = 48, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            top.Controls.Add(new Label { Text = "Al:", Left = 178, Top = 18, Width = 28 });
            _dtHasta = new DateTimePicker { Left = 210, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            top.Controls.Add(_dtDesde);
            top.Controls.Add(_dtHasta);
            var btnHoy = new Button { Text = "Hoy", Left = 344, Top = 12, Width = 80, Height = 34 };
            UiTheme.EstiloBoton(btnHoy, UiTheme.TextoSuave);
            // Height is set again after styling, so each button ends at 34 whatever EstiloBoton
            // applied.
            btnHoy.Height = 34;
            // Hoy narrows both dates to today and regenerates immediately.
            btnHoy.Click += (s, e) => { _dtDesde.Value = DateTime.Today; _dtHasta.Value = DateTime.Today; Generar(); };
            var btnGen = new Button { Text = "Generar", Left = 432, Top = 12, Width = 100, Height = 34 };
            UiTheme.EstiloBoton(btnGen, UiTheme.Acento);
            btnGen.Height = 34;
            btnGen.Click += (s, e) => Generar();
            top.Controls.Add(btnHoy);
            top.Controls.Add(btnGen);

            _lblResumen = new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(12, 6, 12, 6), BackColor = UiTheme.Fondo };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Cajero", "Cajero", 150, fill: true));
            _grid.Columns.Add(Col("Apertura", "Apertura", 130));
            _grid.Columns.Add(Col("Cierre", "Cierre", 130));
            _grid.Columns.Add(Col("Fondo", "Fondo", 70, right: true));
            _grid.Columns.Add(Col("Ventas", "Ventas", 80, right: true));
            _grid.Columns.Add(Col("Efectivo", "Efectivo", 80, right: true));
            _grid.Columns.Add(Col("Esperado", "Esperado", 80, right: true));
            _grid.Columns.Add(Col("Contado", "Contado", 80, right: true));
            _grid.Columns.Add(Col("Diferencia", "Diferencia", 85, right: true));
            _grid.Columns.Add(Col("Estado", "Estado", 75));

            // Added in this order so the top bar docks outermost, the summary label sits below it
            // and the grid fills the rest.
            Controls.Add(_grid);
            Controls.Add(_lblResumen);
            Controls.Add(top);
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Right alignment is used for the money columns.
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void Generar()
        {
            try
            {
                _grid.Rows.Clear();
                int count = 0;
                decimal totalVentas = 0m, totalDif = 0m;

                // Open sessions are listed whatever the date range and are left out of the count
                // and totals; their unknown figures show a dash.
                foreach (var cs in _s.Caja.ListarAbiertas())
                {
                    var row = _grid.Rows.Add(cs.UsuarioNombre, cs.FechaApertura.ToString("dd/MM/yyyy HH:mm"), "—",
                        UiTheme.Money(cs.MontoInicial), "—", "—", "—", "—", "—", "ABIERTO");
                    _grid.Rows[row].DefaultCellStyle.ForeColor = UiTheme.Primario;
                }

                // Closed cuts in the chosen range follow, and only these feed the summary.
                foreach (var c in _s.Caja.ListarCortes(_dtDesde.Value, _dtHasta.Value))
                {
                    var row = _grid.Rows.Add(
                        c.UsuarioNombre,
                        c.FechaApertura != default ? c.FechaApertura.ToString("dd/MM/yyyy HH:mm") : "—",
                        c.Fecha.ToString("dd/MM/yyyy HH:mm"),
                        UiTheme.Money(c.MontoInicial),
                        UiTheme.Money(c.TotalVentas),
                        UiTheme.Money(c.TotalEfectivo),
                        UiTheme.Money(c.EfectivoEsperado),
                        UiTheme.Money(c.EfectivoReal),
                        UiTheme.Money(c.Diferencia),
                        "Cerrado");
                    // Only nonzero differences are colored: negative in the danger color, positive
                    // in dark green.
                    if (c.Diferencia != 0m)
                        _grid.Rows[row].Cells["Diferencia"].Style.ForeColor = c.Diferencia < 0m ? UiTheme.Peligro : UiTheme.ExitoOscuro;
                    count++;
                    totalVentas += c.TotalVentas;
                    // Totals sum closed cuts only: differences of -10 and +5 give an accumulated
                    // difference of -5.
                    totalDif += c.Diferencia;
                }
                _lblResumen.Text = "Turnos cerrados: " + count + "    Ventas: " + UiTheme.Money(totalVentas) + "    Diferencia acumulada: " + UiTheme.Money(totalDif);
            }
            catch (Exception ex)
            {
                // On failure the message is shown; rows added before the error stay in the grid,
                // and the summary keeps its previous text.
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
