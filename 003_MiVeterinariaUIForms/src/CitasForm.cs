/*
 * Shows the appointment agenda. A calendar on the left selects the day, and a grid on the right
 * lists that day's appointments or, when the search box has text, the search results. CargarDia is
 * the single reload point: it fills _datos and then the grid rows in the same order, and Sel maps
 * the current grid row back to _datos by index. Editing, status changes and deletion act on that
 * selected appointment through the appointment service and then reload. A WhatsApp chat with a
 * prepared reminder can also be opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms;

public class CitasForm : Form
{
    private readonly AppServices _s;
    private MonthCalendar _cal = null!;
    private DataGridView _grid = null!;
    private Label _titulo = null!;
    private TextBox _buscar = null!;
    /// <summary>
    /// Parallel to the grid rows by index; only CargarDia fills either of them.
    /// </summary>
    private List<Cita> _datos = new();

    public CitasForm(AppServices s)
    {
        _s = s;
        Text = "Citas / agenda";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(960, 600);
        MinimumSize = new Size(820, 520);
        BackColor = UiTheme.Fondo;
        Font = UiTheme.FuenteBase;

        var hdr = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Header };
        hdr.Controls.Add(new Label { Text = "  📅  Agenda de citas", Dock = DockStyle.Fill, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });

        // panel izquierdo: calendario + acciones
        var left = new Panel { Dock = DockStyle.Left, Width = 280, BackColor = UiTheme.Panel, Padding = new Padding(16) };
        _cal = new MonthCalendar { Left = 18, Top = 18, MaxSelectionCount = 1 };
        // Clearing the search makes the list follow the new day, and the null check covers events
        // raised before the search box exists. Clearing non-empty text also fires TextChanged,
        // which reloads as well.
        _cal.DateChanged += (_, _) => { if (_buscar != null) _buscar.Text = ""; CargarDia(); };
        left.Controls.Add(_cal);
        var btnNueva = new Button { Text = "＋ Nueva cita", Left = 18, Top = 210, Width = 244, Height = 44 };
        UiTheme.EstiloBoton(btnNueva, UiTheme.Primario);
        btnNueva.Click += (_, _) => Nueva();
        var btnHoy = new Button { Text = "Ir a hoy", Left = 18, Top = 262, Width = 244, Height = 34 };
        UiTheme.EstiloBoton(btnHoy, UiTheme.Acento);
        // CargarDia is called directly as well, so the list refreshes even when the calendar
        // raises no change event.
        btnHoy.Click += (_, _) => { _cal.SetDate(DateTime.Today); CargarDia(); };

        left.Controls.Add(btnNueva);
        left.Controls.Add(btnHoy);
        // buscador de citas — por folio, mascota, dueño o motivo
        left.Controls.Add(new Label { Text = "Buscar cita (folio, mascota, dueño, motivo):", Left = 18, Top = 312, Width = 244, ForeColor = UiTheme.TextoSuave });
        _buscar = new TextBox { Left = 18, Top = 336, Width = 244 };
        // Every keystroke reloads the list, running a new search each time.
        _buscar.TextChanged += (_, _) => CargarDia();
        left.Controls.Add(_buscar);

        // panel derecho: lista del día
        var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = UiTheme.Fondo };
        _titulo = new Label { Dock = DockStyle.Top, Height = 34, Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = UiTheme.Texto };
        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstiloGrid(_grid);
        // Set after the shared grid style so the fixed widths given by Col hold, while the Motivo
        // column fills the remaining width.
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.Columns.Add(Col("Folio", "Folio", 92));
        _grid.Columns.Add(Col("Fecha", "Fecha", 130));
        _grid.Columns.Add(Col("Mascota", "Mascota", 120));
        _grid.Columns.Add(Col("Cliente", "Dueño", 130));
        _grid.Columns.Add(Col("Telefono", "Teléfono", 100));
        _grid.Columns.Add(Col("Motivo", "Motivo", 150, true));
        _grid.Columns.Add(Col("Veterinario", "Veterinario", 110));
        _grid.Columns.Add(Col("Estado", "Estado", 100));
        // Header double-clicks have RowIndex -1 and are ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(); };

        var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(4) };
        pie.Controls.Add(Boton("Editar", UiTheme.Acento, Editar, 100));
        pie.Controls.Add(Boton("📲 Recordar (WhatsApp)", Color.FromArgb(37, 160, 90), RecordarWhatsApp, 195));
        pie.Controls.Add(Boton("✓ Atendida", UiTheme.Exito, () => Estado("atendida"), 120));
        pie.Controls.Add(Boton("No asistió", UiTheme.TextoSuave, () => Estado("no_asistio"), 120));
        pie.Controls.Add(Boton("Cancelar cita", UiTheme.Peligro, () => Estado("cancelada"), 140));
        pie.Controls.Add(Boton("Eliminar", UiTheme.Peligro, Eliminar, 110));
        pie.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, Close, 100));

        right.Controls.Add(_grid);
        right.Controls.Add(pie);
        right.Controls.Add(_titulo);

        Controls.Add(right);
        Controls.Add(left);
        Controls.Add(hdr);

        CargarDia();
    }

    private DateTime DiaSel() => _cal.SelectionStart.Date;

    private void CargarDia()
    {
        // Si hay texto en el buscador, la lista muestra coincidencias de folio/mascota/dueño/motivo
        // en lugar de las citas del día.
        string busca = _buscar == null ? "" : _buscar.Text.Trim();
        // Search takes priority over the selected day, and the calendar bolding is refreshed only
        // in day mode.
        if (busca.Length > 0)
        {
            _titulo.Text = "Resultados de búsqueda: \"" + busca + "\"";
            _datos = _s.Citas.Buscar(busca);
        }
        else
        {
            var dia = DiaSel();
            // Day and month names follow the current culture.
            _titulo.Text = $"Citas del {dia:dddd d 'de' MMMM 'de' yyyy}";
            _datos = _s.Citas.ListarDia(dia);
            ResaltarMes(dia);
        }
        _grid.Rows.Clear();
        foreach (var c in _datos)
        {
            int r = _grid.Rows.Add(c.Folio, c.Fecha.ToString("dd/MM/yyyy HH:mm"), c.MascotaNombre, c.ClienteNombre,
                c.ClienteTelefono, c.Motivo, c.Veterinario, EstadosCita.Nombre(c.Estado));
            // Cancelled and no-show rows get grey text, and attended rows get a light green
            // background. These state strings match the ones passed to Estado.
            if (c.Estado == "cancelada" || c.Estado == "no_asistio") _grid.Rows[r].DefaultCellStyle.ForeColor = UiTheme.TextoSuave;
            else if (c.Estado == "atendida") _grid.Rows[r].DefaultCellStyle.BackColor = Color.FromArgb(224, 245, 230);
        }
        // A placeholder row is added when there are no results. Because _datos is empty, Sel
        // returns null for that row and the actions do nothing.
        if (_datos.Count == 0)
            _grid.Rows.Add("", "", busca.Length > 0 ? "Sin resultados." : "Sin citas para este día.", "", "", "", "", "");
    }

    /// <summary>Resalta en negrita en el calendario los días que tienen citas (mes visible ± los vecinos).</summary>
    private void ResaltarMes(DateTime dia)
    {
        // Any failure while loading or bolding dates is ignored, so CargarDia still goes on to
        // fill the grid.
        try
        {
            // The range runs from 7 days before the 1st of the month to 7 days after the 1st of
            // the next month. This bolds days of the neighbouring months that the calendar also
            // displays.
            var ini = new DateTime(dia.Year, dia.Month, 1);
            var conCitas = _s.Citas.DiasConCitas(ini.AddDays(-7), ini.AddMonths(1).AddDays(7));
            // Old bolding is cleared first so days from a previously shown month do not remain;
            // UpdateBoldedDates then repaints the calendar.
            _cal.RemoveAllBoldedDates();
            foreach (var d in conCitas) _cal.AddBoldedDate(d);
            _cal.UpdateBoldedDates();
        }
        catch { }
    }

    private Cita? Sel()
    {
        // Uses the grid's current row, whose index stays aligned with _datos because no column is
        // sortable.
        int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
        return i >= 0 && i < _datos.Count ? _datos[i] : null;
    }

    private void Nueva()
    {
        // A new appointment starts on the selected day, and the list reloads only when the dialog
        // returns OK.
        using var f = new CitaEditForm(_s, null, DiaSel());
        if (f.ShowDialog(this) == DialogResult.OK) CargarDia();
    }

    private void Editar()
    {
        var c = Sel(); if (c == null) return;
        // Passes the appointment's own date, which may differ from the calendar day when the row
        // came from a search.
        using var f = new CitaEditForm(_s, c, c.Fecha);
        if (f.ShowDialog(this) == DialogResult.OK) CargarDia();
    }

    private void Estado(string estado)
    {
        var c = Sel(); if (c == null) return;
        // Changes only the state; the row's colouring updates through the reload.
        _s.Citas.CambiarEstado(c.Id, estado);
        CargarDia();
    }

    // Recordatorio de la cita por WhatsApp (abre el chat con el mensaje listo para enviar).
    private void RecordarWhatsApp()
    {
        var c = Sel();
        if (c == null) { MessageBox.Show("Selecciona una cita.", "Mi Veterinaria"); return; }
        string tel = SoloDigitos(c.ClienteTelefono);
        // Numbers with fewer than 10 digits are rejected, exactly 10 digits get the country
        // prefix, and longer numbers are used as they are. For example, (55) 1234-5678 becomes
        // 5512345678 and then 525512345678.
        if (tel.Length < 10) { MessageBox.Show("La cita no tiene un teléfono válido del dueño para enviar el recordatorio.", "Mi Veterinaria"); return; }
        if (tel.Length == 10) tel = "52" + tel; // México
        // A missing pet name becomes "su mascota", and a blank reason is left out; the date text
        // follows the current culture.
        string msg = "Hola " + c.ClienteNombre + ", le recordamos la cita de " + (c.MascotaNombre ?? "su mascota") +
                     " el " + c.Fecha.ToString("dddd d 'de' MMMM 'a las' HH:mm") +
                     (string.IsNullOrWhiteSpace(c.Motivo) ? "" : " (" + c.Motivo + ")") +
                     " en " + _s.Config.NegocioNombre + ". ¡Le esperamos!";
        try
        {
            // The message is URL-escaped into the text parameter of WhatsApp's click-to-chat web
            // address, and the shell opens that address.
            Process.Start(new ProcessStartInfo("https://wa.me/" + tel + "?text=" + Uri.EscapeDataString(msg)) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show("No se pudo abrir WhatsApp:\n" + ex.Message, "Mi Veterinaria"); }
    }

    private static string SoloDigitos(string? s)
    {
        var sb = new StringBuilder();
        // Keeps only digits, so spaces, dashes and parentheses are dropped; null gives an empty
        // string.
        foreach (char ch in (s ?? "")) if (char.IsDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    private void Eliminar()
    {
        var c = Sel(); if (c == null) return;
        if (MessageBox.Show("¿Eliminar la cita?", "Mi Veterinaria", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Deletion happens only after a Yes answer, and the list is then reloaded.
        _s.Citas.Eliminar(c.Id);
        CargarDia();
    }

    private static DataGridViewTextBoxColumn Col(string n, string h, int w, bool fill = false)
    {
        // Sorting is turned off because reordering rows would break the index match between grid
        // rows and _datos that Sel relies on.
        var c = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
        if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        return c;
    }

    /// <summary>
    /// Wraps a parameterless Action in a Click handler, so callers can pass methods such as Close
    /// or Editar directly.
    /// </summary>
    private static Button Boton(string t, Color c, Action a, int w) { var b = new Button { Text = t, Width = w, Height = 42, Margin = new Padding(4) }; UiTheme.EstiloBoton(b, c); b.Click += (_, _) => a(); return b; }
}
