/*
 * A sales report window turns a date range from two pickers into a report and a business summary
 * from the Reportes service, then fills two labels and two grids. The last report fetched is kept
 * in _reporte, and the PDF, CSV and Excel buttons export that object rather than rereading the
 * pickers. Generar runs when the form opens and again from the Hoy, Mes and Generar buttons.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Core.Dtos;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Sales report for a date range: totals by payment method, the business summary, each
    /// completed sale with its concepts, the best sellers, and export to PDF, CSV and Excel.
    /// </summary>
    public class ReporteVentasForm : Form
    {
        /// <summary>
        /// The service bundle that supplies the currency symbol and all report queries and exports.
        /// </summary>
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private Label _lblTotales, _lblNegocio;
        private DataGridView _gridVentas, _gridTop;
        /// <summary>
        /// Null until Generar first fetches a report; Exportar does nothing while it is null.
        /// </summary>
        private ReporteVentas _reporte;

        public ReporteVentasForm(AppServices s)
        {
            _s = s;
            // ConstruirUi must run first because Generar reads the pickers and writes to the
            // labels and grids.
            ConstruirUi();
            // Opens on today's sales.
            Generar();
        }

        private void ConstruirUi()
        {
            Text = "Reporte de ventas";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1080, 660);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var top = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8) };
            top.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 18, Width = 36 });
            _dtDesde = new DateTimePicker { Left = 48, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            top.Controls.Add(new Label { Text = "Al:", Left = 178, Top = 18, Width = 28 });
            _dtHasta = new DateTimePicker { Left = 210, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            top.Controls.Add(_dtDesde);
            top.Controls.Add(_dtHasta);
            // Hoy resets both pickers to today and regenerates.
            top.Controls.Add(Boton("Hoy", 344, 70, UiTheme.TextoSuave, () => { _dtDesde.Value = DateTime.Today; _dtHasta.Value = DateTime.Today; Generar(); }));
            // Mes runs from the first of the current month to today; on the 17th, for example,
            // that is the 1st through the 17th.
            top.Controls.Add(Boton("Mes", 420, 70, UiTheme.TextoSuave, () => { _dtDesde.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); _dtHasta.Value = DateTime.Today; Generar(); }));
            top.Controls.Add(Boton("Generar", 496, 100, UiTheme.Acento, Generar));
            // The filter and extension go to Exportar, and the extension also chooses the
            // exporter.
            top.Controls.Add(Boton("PDF", 640, 90, UiTheme.Primario, () => Exportar("Documento PDF (*.pdf)|*.pdf", "pdf")));
            top.Controls.Add(Boton("CSV", 736, 90, UiTheme.Primario, () => Exportar("Archivo CSV (*.csv)|*.csv", "csv")));
            top.Controls.Add(Boton("Excel", 832, 90, UiTheme.Exito, () => Exportar("Libro de Excel (*.xlsx)|*.xlsx", "xlsx")));

            // The height leaves room for the two lines Generar writes, which are split by "\n".
            _lblTotales = new Label { Dock = DockStyle.Top, Height = 54, Padding = new Padding(12, 6, 12, 6), BackColor = UiTheme.Fondo, ForeColor = UiTheme.Texto };
            _lblNegocio = new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(12, 6, 12, 6), BackColor = UiTheme.Fondo, ForeColor = UiTheme.TextoSuave };

            _gridVentas = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_gridVentas);
            // Columns keep their fixed widths, and only Conceptos, which is set to fill, takes the
            // leftover space.
            _gridVentas.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // Rows grow to fit the wrapped concept text of the visible cells.
            _gridVentas.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells;
            _gridVentas.Columns.Add(Col("Folio", "Folio", 110));
            _gridVentas.Columns.Add(Col("Fecha", "Fecha", 130));
            _gridVentas.Columns.Add(Col("Cajero", "Cajero", 130));
            var conceptos = Col("Conceptos", "Conceptos", 300, fill: true);
            conceptos.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _gridVentas.Columns.Add(conceptos);
            _gridVentas.Columns.Add(Col("Descuento", "Descuento", 95, right: true));
            _gridVentas.Columns.Add(Col("Total", "Total", 105, right: true));

            _gridTop = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_gridTop);
            _gridTop.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gridTop.Columns.Add(Col("Concepto", "Producto o servicio", 300, fill: true));
            _gridTop.Columns.Add(Col("Cantidad", "Cantidad", 110, right: true));
            _gridTop.Columns.Add(Col("Importe", "Importe", 130, right: true));
            _gridTop.Columns.Add(Col("Utilidad", "Utilidad estimada", 150, right: true));

            var tabs = new TabControl { Dock = DockStyle.Fill };
            var tabVentas = new TabPage("Ventas");
            tabVentas.Controls.Add(_gridVentas);
            var tabTop = new TabPage("Más vendidos");
            tabTop.Controls.Add(_gridTop);
            tabs.TabPages.Add(tabVentas);
            tabs.TabPages.Add(tabTop);

            // The Fill tabs go first so the top-docked panels take their space before them.
            Controls.Add(tabs);
            // Among the top-docked controls, the last one added sits highest: the button panel,
            // then _lblTotales, then _lblNegocio.
            Controls.Add(_lblNegocio);
            Controls.Add(_lblTotales);
            Controls.Add(top);
        }

        /// <summary>
        /// The symbol is followed by the amount with two decimals in the current culture. With "$"
        /// and an en-US culture, 1234.5 becomes $1,234.50.
        /// </summary>
        private string Dinero(decimal v) => _s.Config.MonedaSimbolo + v.ToString("N2");

        private void Generar()
        {
            // .Date drops the time part, so two picks on the same day compare equal.
            var desde = _dtDesde.Value.Date; var hasta = _dtHasta.Value.Date;
            // A reversed range is rejected before any query runs, and the previous results stay on
            // screen.
            if (hasta < desde)
            {
                MessageBox.Show("La fecha final no puede ser anterior a la inicial.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // A single day uses VentasDelDia; a longer range uses VentasRango.
                _reporte = desde == hasta ? _s.Reportes.VentasDelDia(desde) : _s.Reportes.VentasRango(desde, hasta);
                var negocio = _s.Reportes.ResumenNegocio(desde, hasta);

                _lblTotales.Text = "Ventas: " + _reporte.NumeroVentas + "    Total vendido: " + Dinero(_reporte.TotalVendido) +
                    "    Descuentos: " + Dinero(_reporte.TotalDescuentos) + "    Utilidad estimada: " + Dinero(_reporte.UtilidadEstimada) +
                    "\nEfectivo: " + Dinero(_reporte.TotalEfectivo) + "    Tarjeta: " + Dinero(_reporte.TotalTarjeta) +
                    "    Transferencia: " + Dinero(_reporte.TotalTransferencia);
                // The "Día" figures are labeled with hasta, the last day of the range.
                _lblNegocio.Text = "Ticket promedio: " + Dinero(negocio.TicketPromedio) +
                    "    Día " + hasta.ToString("dd/MM/yyyy") + ": " + negocio.VentasDelCorte + " ventas por " + Dinero(negocio.TotalDelCorte);

                // The grids are unbound, so their rows are cleared and added by hand each time.
                _gridVentas.Rows.Clear();
                foreach (var v in _reporte.Ventas)
                    _gridVentas.Rows.Add(v.Folio, v.Fecha.ToString("dd/MM/yyyy HH:mm"), v.UsuarioNombre, v.Conceptos,
                        Dinero(v.Descuento), Dinero(v.Total));
                _gridTop.Rows.Clear();
                // Quantities drop trailing zeros: 2.500 shows as 2.5 and 3 shows as 3.
                foreach (var p in _reporte.MasVendidos)
                    _gridTop.Rows.Add(p.Nombre, p.CantidadVendida.ToString("0.###"), Dinero(p.ImporteTotal), Dinero(p.UtilidadEstimada));
            }
            catch (Exception ex)
            {
                // Any failure from the queries is shown as a warning with the exception's message.
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Exportar(string filtro, string extension)
        {
            if (_reporte == null) return;
            // One day gives ventas-yyyyMMdd.ext, and a range gives ventas-yyyyMMdd-yyyyMMdd.ext,
            // both using the report's own dates.
            var nombre = "ventas-" + _reporte.Desde.ToString("yyyyMMdd") + (_reporte.Desde.Date == _reporte.Hasta.Date ? "" : "-" + _reporte.Hasta.ToString("yyyyMMdd")) + "." + extension;
            // AddExtension appends DefaultExt when the user leaves it off, and OverwritePrompt
            // asks before replacing an existing file.
            using (var d = new SaveFileDialog { Filter = filtro, FileName = nombre, DefaultExt = extension, AddExtension = true, OverwritePrompt = true })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Anything other than pdf or csv goes to the Excel exporter.
                    if (extension == "pdf") _s.Reportes.ExportarPdf(_reporte, d.FileName);
                    else if (extension == "csv") _s.Reportes.ExportarCsv(_reporte, d.FileName);
                    else _s.Reportes.ExportarExcel(_reporte, d.FileName);
                    MessageBox.Show("Reporte guardado en:\n" + d.FileName, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("No se pudo guardar el reporte. " + ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private static Button Boton(string texto, int left, int width, Color color, Action accion)
        {
            var b = new Button { Text = texto, Left = left, Top = 12, Width = width };
            UiTheme.EstiloBoton(b, color);
            // Height is set after EstiloBoton, so it is 34 whatever that call leaves.
            b.Height = 34;
            b.Click += (o, e) => accion();
            return b;
        }

        /// <summary>
        /// fill lets the column take the grid's leftover width; right aligns money and quantities
        /// to the right.
        /// </summary>
        private static DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }
    }
}
