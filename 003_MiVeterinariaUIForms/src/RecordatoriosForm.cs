/*
 * Two dialogs are built entirely in code and share one AppServices instance. RecordatoriosForm
 * asks the vaccine service for overdue doses and doses due within a chosen day window, fills a
 * colour-coded grid, and opens a pet's vaccine dialog for the selected row, reloading once it
 * closes. ReportesRedForm queries consolidated daily sales from the sync service on a background
 * thread once it is shown. It then marshals the result back to the UI thread to fill a grid and a
 * per-branch summary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>Recordatorios de vacunas/desparasitaciones a un rango de días.</summary>
    public class RecordatoriosForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// Day windows matched to the combo items by position; index 1 (30 days) is both the
        /// default and the fallback.
        /// </summary>
        private static readonly int[] Dias = { 15, 30, 60, 90 };

        private DataGridView _grid;
        private ComboBox _rango;
        private Label _resumen;
        /// <summary>
        /// Kept in the same order as the grid rows, so a grid row index reads its reminder directly
        /// from this list.
        /// </summary>
        private List<Vacuna> _datos = new List<Vacuna>();

        public RecordatoriosForm(AppServices s)
        {
            _s = s;
            Text = "Recordatorios de vacunación";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 560); MinimumSize = new Size(780, 480);
            BackColor = UiTheme.Fondo; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  🔔  Recordatorios de vacunas y desparasitaciones", Dock = DockStyle.Fill,
                ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });

            var barra = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Panel, Padding = new Padding(12) };
            barra.Controls.Add(new Label { Text = "Mostrar dosis vencidas y de los próximos:", Left = 12, Top = 16, Width = 280 });
            _rango = new ComboBox { Left = 296, Top = 12, Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            _rango.Items.AddRange(new object[] { "15 días", "30 días", "60 días", "90 días" });
            // The selection is set before the handler is attached on the next line, so no reload
            // runs while _grid is still null.
            _rango.SelectedIndex = 1;
            _rango.SelectedIndexChanged += (_, __) => Cargar();
            barra.Controls.Add(_rango);
            _resumen = new Label { Left = 440, Top = 16, Width = 430, ForeColor = UiTheme.Texto, Font = new Font("Segoe UI", 9.75f, FontStyle.Bold) };
            barra.Controls.Add(_resumen);

            _grid = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Mascota", "Mascota", 150, false));
            _grid.Columns.Add(Col("Cliente", "Dueño", 160, false));
            _grid.Columns.Add(Col("Tipo", "Tipo", 120, false));
            _grid.Columns.Add(Col("Nombre", "Vacuna / producto", 190, true));
            _grid.Columns.Add(Col("Proxima", "Próxima dosis", 110, false));
            _grid.Columns.Add(Col("Estado", "Estado", 130, false));
            // Header double-clicks report RowIndex -1 and are ignored.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) AbrirMascota(); };

            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(6) };
            botones.Controls.Add(Boton("Ver mascota", UiTheme.Acento, AbrirMascota));
            botones.Controls.Add(Boton("Actualizar", UiTheme.Primario, Cargar));
            botones.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, Close));

            var centro = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = UiTheme.Fondo };
            centro.Controls.Add(_grid); centro.Controls.Add(botones);
            // Controls added last are docked first, so header takes the top edge, barra sits below
            // it, and centro fills the rest; the same rule lets botones claim the bottom of centro
            // before _grid fills it.
            Controls.Add(centro); Controls.Add(barra); Controls.Add(header);

            // Every control Cargar touches exists by this point.
            Cargar();
        }

        private int DiasSel()
        {
            // The null check covers a call before the combo exists; an out-of-range index such as
            // -1 falls back to 30 days, while index 3 gives 90.
            int i = _rango == null ? 1 : _rango.SelectedIndex;
            return Dias[i < 0 || i >= Dias.Length ? 1 : i];
        }

        /// <summary>
        /// Rebuilds the grid and _datos from scratch on every call, so Actualizar, a range change
        /// and a return from the pet dialog all show fresh data. Example: a day count of -3 reads
        /// "VENCIDA hace 3 d", 0 reads "¡Toca hoy!", and 7 reads "En 7 día(s)".
        /// </summary>
        private void Cargar()
        {
            _datos = _s.Vacunas.Recordatorios(DiasSel());
            _grid.Rows.Clear();
            int vencidas = 0;
            foreach (var v in _datos)
            {
                // A missing day count is treated as 0, so it shows as due today.
                int d = v.DiasParaProxima ?? 0;
                string estado = d < 0 ? "VENCIDA hace " + (-d) + " d" : d == 0 ? "¡Toca hoy!" : "En " + d + " día(s)";
                int i = _grid.Rows.Add(v.MascotaNombre, v.ClienteNombre, TiposAplicacion.Nombre(v.Tipo), v.Nombre,
                    v.ProximaDosis.HasValue ? v.ProximaDosis.Value.ToString("dd/MM/yyyy") : "", estado);
                // Red and the overdue count come from the Vencida flag, not from d. Any other row
                // with d of 15 or less, including a missing count, turns amber.
                if (v.Vencida) { _grid.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(255, 220, 220); vencidas++; }
                else if (d <= 15) _grid.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(255, 245, 214);
            }
            _resumen.Text = _datos.Count == 0 ? "Todo al día 🎉"
                : _datos.Count + " pendientes · " + vencidas + " vencidas";
        }

        private void AbrirMascota()
        {
            // The grid row index doubles as the _datos index, which holds only because rows are
            // added in list order and sorting is disabled.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            if (i < 0 || i >= _datos.Count) return;
            var m = _s.Mascotas.ObtenerPorId(_datos[i].MascotaId);
            // A pet that can no longer be found is skipped without opening anything.
            if (m == null) return;
            // The using block disposes the modal dialog after it closes; the reload that follows
            // picks up any changes made inside it.
            using (var f = new VacunasMascotaForm(_s, m)) f.ShowDialog(this);
            Cargar();
        }

        private static DataGridViewTextBoxColumn Col(string n, string h, int w, bool fill = false)
        {
            // Turning sorting off keeps grid order equal to _datos order, which AbrirMascota
            // relies on.
            var c = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private static Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 150, Height = 42, Margin = new Padding(4) };
            // The given Action runs on every click, so methods such as Close or Cargar can be
            // passed directly.
            UiTheme.EstiloBoton(b, c); b.Click += (s, e) => a(); return b;
        }
    }

    /// <summary>Ventas consolidadas de todas las sucursales (vía la nube).</summary>
    public class ReportesRedForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _desde, _hasta;
        private DataGridView _grid;
        private Label _resumen;
        private Button _btn;

        public ReportesRedForm(AppServices s)
        {
            _s = s;
            Text = "Reportes de sucursales (consolidado)";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(920, 620); MinimumSize = new Size(820, 520);
            BackColor = UiTheme.Fondo; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  📈  Ventas consolidadas de la cadena", Dock = DockStyle.Fill,
                ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });

            var barra = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Panel, Padding = new Padding(12) };
            barra.Controls.Add(new Label { Text = "Del:", Left = 12, Top = 16, Width = 34 });
            // The default range covers the last 30 days up to today.
            _desde = new DateTimePicker { Left = 48, Top = 12, Width = 130, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            barra.Controls.Add(_desde);
            barra.Controls.Add(new Label { Text = "al:", Left = 190, Top = 16, Width = 24 });
            _hasta = new DateTimePicker { Left = 216, Top = 12, Width = 130, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            barra.Controls.Add(_hasta);
            _btn = new Button { Text = "Consultar", Left = 360, Top = 9, Width = 130, Height = 34 };
            UiTheme.EstiloBoton(_btn, UiTheme.Primario);
            _btn.Click += (_, __) => Consultar();
            barra.Controls.Add(_btn);

            _grid = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Suc", "Sucursal", 220));
            _grid.Columns.Add(Col("Fecha", "Fecha", 140));
            _grid.Columns.Add(Col("Total", "Total", 160));
            _grid.Columns.Add(Col("Tickets", "Tickets", 100));
            _grid.Columns["Total"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns["Tickets"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            // The summary label is tall enough for a few per-branch lines plus the grand total.
            _resumen = new Label { Dock = DockStyle.Bottom, Height = 120, BackColor = UiTheme.Panel,
                Padding = new Padding(14, 10, 10, 10), ForeColor = UiTheme.Texto, Font = new Font("Segoe UI", 10f) };

            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(6) };
            botones.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, Close));

            var centro = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = UiTheme.Fondo };
            centro.Controls.Add(_grid); centro.Controls.Add(_resumen); centro.Controls.Add(botones);
            Controls.Add(centro); Controls.Add(barra); Controls.Add(header);

            // Querying on Shown rather than in the constructor ensures the window handle exists,
            // which the worker's BeginInvoke needs.
            Shown += (_, __) => Consultar();
        }

        private void Consultar()
        {
            // Without sync configured, only a warning is shown and the button stays enabled.
            if (!_s.Sync.EstaConfigurado)
            {
                _resumen.ForeColor = UiTheme.Advertencia;
                _resumen.Text = "Conecta la sincronización (nube) para ver el consolidado de sucursales.";
                return;
            }
            // The button stays disabled while a query is in flight so queries cannot overlap; only
            // Pintar enables it again.
            _btn.Enabled = false; _resumen.ForeColor = UiTheme.TextoSuave; _resumen.Text = "Consultando…";
            // Picker values are read here on the UI thread and cut to midnight before the worker
            // starts, so the worker never touches controls.
            var d1 = _desde.Value.Date; var d2 = _hasta.Value.Date;
            // The blocking server call runs off the UI thread; IsBackground keeps the thread from
            // holding the process open on exit.
            new System.Threading.Thread(delegate ()
            {
                var datos = _s.Sync.ObtenerReporteConsolidado(d1, d2);
                // The result is marshalled back to the UI thread. If the form has lost its handle
                // or BeginInvoke throws, the result is dropped silently.
                try { if (IsHandleCreated) BeginInvoke(new Action(delegate { Pintar(datos); })); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Three outcomes: null shows an error, an empty list shows a no-data note, and anything
        /// else fills the grid and builds the summary.
        /// </summary>
        private void Pintar(List<VentaDiaResumen> datos)
        {
            _btn.Enabled = true;
            _grid.Rows.Clear();
            // null: the server could not be reached or answered with an error.
            if (datos == null) { _resumen.ForeColor = UiTheme.Peligro; _resumen.Text = "No se pudo consultar el servidor de sincronización."; return; }
            string sim = _s.Config.MonedaSimbolo;
            // Per-branch totals and ticket counts are keyed by display name, so rows with a blank
            // branch name are grouped under "(sucursal)".
            var porSuc = new Dictionary<string, decimal>();
            var tickSuc = new Dictionary<string, int>();
            decimal total = 0m; int tickets = 0;

            foreach (var r in datos)
            {
                string suc = string.IsNullOrEmpty(r.SucursalNombre) ? "(sucursal)" : r.SucursalNombre;
                // The amount uses current-culture N2 grouping with the configured symbol in front;
                // with "$" in an en-US culture, 1234.5 becomes "$1,234.50".
                _grid.Rows.Add(suc, FechaCorta(r.Fecha), sim + r.Total.ToString("N2", System.Globalization.CultureInfo.CurrentCulture), r.Tickets);
                if (!porSuc.ContainsKey(suc)) { porSuc[suc] = 0m; tickSuc[suc] = 0; }
                porSuc[suc] += r.Total; tickSuc[suc] += r.Tickets;
                total += r.Total; tickets += r.Tickets;
            }

            // Checked after the loop, so an empty result still leaves the grid cleared.
            if (datos.Count == 0)
            {
                _resumen.ForeColor = UiTheme.TextoSuave;
                _resumen.Text = "Sin datos en el rango. (Las sucursales suben su resumen al sincronizar.)";
                return;
            }

            var sb = new System.Text.StringBuilder();
            sb.Append("Total por sucursal:\r\n");
            foreach (var k in porSuc)
                sb.Append("   • " + k.Key + ":  " + sim + k.Value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)
                    + "   (" + tickSuc[k.Key] + " tickets)\r\n");
            // The grand total sums every row across all branches, e.g. two branches at 100 and 50
            // give 150.
            sb.Append("\r\nGRAN TOTAL:  " + sim + total.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)
                + "   ·   " + tickets + " tickets");
            _resumen.ForeColor = UiTheme.Texto;
            _resumen.Text = sb.ToString();
        }

        /// <summary>
        /// The server's date text is parsed with the current culture and rewritten as dd/MM/yyyy;
        /// blank input gives "" and unparseable text is shown unchanged.
        /// </summary>
        private static string FechaCorta(string f)
        {
            if (string.IsNullOrWhiteSpace(f)) return "";
            DateTime d;
            if (DateTime.TryParse(f, out d)) return d.ToString("dd/MM/yyyy");
            return f;
        }

        /// <summary>
        /// Unlike the reminder form's helper, this one has no fill option, so every column keeps
        /// its fixed width.
        /// </summary>
        private static DataGridViewTextBoxColumn Col(string n, string h, int w)
        {
            return new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
        }

        private static Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 130, Height = 38, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c); b.Click += (s, e) => a(); return b;
        }
    }
}
