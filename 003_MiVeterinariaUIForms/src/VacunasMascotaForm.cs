/*
 * Two forms for a pet's health record. VacunasMascotaForm lists the pet's vaccinations and
 * dewormings, colours each row by how close the next dose is, deletes records, and prints the
 * history as a PDF that is opened with the shell. Its two register buttons open VacunaEditForm
 * with the type string "vacuna" or "desparasitacion". An OK result from that dialog triggers
 * Cargar. As in the users list, _datos runs parallel to the grid rows, and Sel maps the current
 * row back to a record by index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>Lista de vacunas y desparasitaciones de una mascota (carnet de salud).</summary>
    public class VacunasMascotaForm : Form
    {
        private readonly AppServices _s;
        private readonly Mascota _mascota;
        private DataGridView _grid = null!;
        /// <summary>
        /// Holds only real records. The "Sin registros" placeholder row is never added here.
        /// </summary>
        private List<Vacuna> _datos = new();

        public VacunasMascotaForm(AppServices s, Mascota mascota)
        {
            _s = s;
            _mascota = mascota;
            Text = "Vacunas · " + mascota.Nombre;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(880, 540);
            MinimumSize = new Size(760, 480);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var enc = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Header };
            // The title label fills the coloured header panel and is vertically centred.
            enc.Controls.Add(new Label { Text = "  💉  Vacunas y desparasitaciones de " + mascota.Nombre, Dock = DockStyle.Fill, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Tipo", "Tipo", 120));
            _grid.Columns.Add(Col("Nombre", "Nombre", 180, fill: true));
            _grid.Columns.Add(Col("Aplicacion", "Aplicación", 100));
            _grid.Columns.Add(Col("Proxima", "Próxima dosis", 110));
            _grid.Columns.Add(Col("Estado", "Estado", 120));
            _grid.Columns.Add(Col("Veterinario", "Veterinario", 130));

            var barra = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(6) };
            // Boton takes a plain Action, so methods such as ImprimirCarnet and Close are passed
            // directly.
            barra.Controls.Add(Boton("💉 Registrar vacuna", UiTheme.Primario, () => Registrar("vacuna"), 185));
            barra.Controls.Add(Boton("Desparasitación", UiTheme.Acento, () => Registrar("desparasitacion"), 155));
            barra.Controls.Add(Boton("🖨 Imprimir carnet", UiTheme.Exito, ImprimirCarnet, 175));
            barra.Controls.Add(Boton("Eliminar", UiTheme.Peligro, Eliminar, 120));
            barra.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, Close, 100));

            Controls.Add(_grid);
            Controls.Add(barra);
            // Controls are added as grid, bar, header so the header and bottom bar are docked
            // first and the Fill grid takes what is left.
            Controls.Add(enc);
            Cargar();
        }

        private void Cargar()
        {
            _datos = _s.Vacunas.ListarPorMascota(_mascota.Id);
            _grid.Rows.Clear();
            foreach (var v in _datos)
            {
                // Rows.Add returns the new row's index, which is used for the colouring below.
                var idx = _grid.Rows.Add(
                    TiposAplicacion.Nombre(v.Tipo), v.Nombre, v.FechaAplicacion.ToString("dd/MM/yyyy"),
                    v.ProximaDosis.HasValue ? v.ProximaDosis.Value.ToString("dd/MM/yyyy") : "—",
                    EstadoTexto(v), v.Veterinario);
                // Overdue records (Vencida) are red. Otherwise the pattern matches any non-null
                // day count of 15 or less: 10 days gives amber, while a null count gets no colour.
                if (v.Vencida) _grid.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(255, 225, 225);
                else if (v.DiasParaProxima is <= 15) _grid.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(255, 245, 214);
            }
            // The placeholder row sits at index 0 while _datos is empty, so Sel returns null for
            // it and Eliminar does nothing.
            if (_datos.Count == 0)
                _grid.Rows.Add("", "Sin registros todavía.", "", "", "", "");
        }

        /// <summary>Texto del estado de la próxima dosis: días que faltan, o que ya venció.</summary>
        private static string EstadoTexto(Vacuna v)
        {
            // A null day count with a date present counts as 0 and shows "¡Toca hoy!". For
            // example, -3 gives "VENCIDA hace 3 d" and 7 gives "En 7 día(s)".
            if (!v.ProximaDosis.HasValue) return "—";
            var d = v.DiasParaProxima ?? 0;
            if (d < 0) return "VENCIDA hace " + (-d) + " d";
            if (d == 0) return "¡Toca hoy!";
            return "En " + d + " día(s)";
        }

        /// <summary>
        /// Returns null for the placeholder row or when there is no current row.
        /// </summary>
        private Vacuna? Sel() => _grid.CurrentRow is { } r && r.Index >= 0 && r.Index < _datos.Count ? _datos[r.Index] : null;

        private void Registrar(string tipo)
        {
            using var f = new VacunaEditForm(_s, _mascota, tipo);
            if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Eliminar()
        {
            if (Sel() is not { } v) return;
            // Anything other than Yes leaves the record untouched.
            if (MessageBox.Show("¿Eliminar el registro de " + v.Nombre + "?", "Mi Veterinaria", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _s.Vacunas.Eliminar(v.Id);
            Cargar();
        }

        /// <summary>Imprime el carnet de vacunación de la mascota (historial completo) como PDF.</summary>
        private void ImprimirCarnet()
        {
            try
            {
                // Header lines for the PDF. Blank breed, age or owner prints as "—".
                var info = new List<string>
                {
                    "Mascota: " + _mascota.Nombre + "   (" + _mascota.Folio + ")",
                    "Especie: " + Especies.Nombre(_mascota.Especie) + "    Raza: " + (string.IsNullOrWhiteSpace(_mascota.Raza) ? "—" : _mascota.Raza),
                    "Sexo: " + MascotasForm.NombreSexo(_mascota.Sexo) + "    Edad: " + (string.IsNullOrEmpty(_mascota.EdadTexto) ? "—" : _mascota.EdadTexto),
                    "Dueño: " + (string.IsNullOrWhiteSpace(_mascota.ClienteNombre) ? "—" : _mascota.ClienteNombre),
                };
                // The printed columns differ from the grid: Lote is added and Estado is dropped.
                var columnas = new[] { "Tipo", "Nombre", "Aplicación", "Próxima dosis", "Veterinario", "Lote" };
                // Six widths, one per column, that add up to 1.00 (0.13+0.28+0.15+0.15+0.17+0.12).
                double[] anchos = { 0.13, 0.28, 0.15, 0.15, 0.17, 0.12 };
                var filas = new List<string[]>();
                // Built from _datos, so the PDF matches the last Cargar and never includes the
                // placeholder row.
                foreach (var v in _datos)
                    filas.Add(new[]
                    {
                        TiposAplicacion.Nombre(v.Tipo), v.Nombre,
                        v.FechaAplicacion.ToString("dd/MM/yyyy"),
                        v.ProximaDosis.HasValue ? v.ProximaDosis.Value.ToString("dd/MM/yyyy") : "—",
                        v.Veterinario ?? "", v.Lote ?? "",
                    });

                // For example, a pet named "Don Gato" gives Carnet_Don_Gato_ followed by the first
                // 6 hex digits of a new GUID and .pdf in the temp folder, so repeated prints get
                // separate files.
                var ruta = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Carnet_" + Limpia(_mascota.Nombre) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".pdf");
                MiVeterinaria.Reports.PdfReporter.GenerarCarnet(_s.Config.NegocioNombre, "Carnet de " + _mascota.Nombre, info.ToArray(), columnas, anchos, filas, ruta);
                // UseShellExecute = true makes Process.Start open the PDF with the app associated
                // with it, instead of trying to run the file as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any failure in building the PDF or starting the viewer ends up in this warning.
                MessageBox.Show("No se pudo generar el carnet:\n" + ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Replaces every character that is not a letter or digit with '_', so "Don Gato" becomes
        /// "Don_Gato". Accented letters are kept, and null gives "".
        /// </summary>
        private static string Limpia(string s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in s ?? "") sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            return sb.ToString();
        }

        private static DataGridViewTextBoxColumn Col(string n, string h, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        /// <summary>
        /// Wraps the Action in a Click handler that ignores the event arguments.
        /// </summary>
        private static Button Boton(string t, Color c, Action a, int w)
        {
            var b = new Button { Text = t, Width = w, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (_, _) => a();
            return b;
        }
    }

    /// <summary>Modal sencillo para registrar una vacuna o desparasitación.</summary>
    public class VacunaEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Mascota _mascota;
        /// <summary>
        /// Stored exactly as given and saved as Vacuna.Tipo.
        /// </summary>
        private readonly string _tipo;
        private ComboBox _nombre = null!;
        private DateTimePicker _aplicacion = null!, _proxima = null!;
        private TextBox _veterinario = null!, _lote = null!, _nota = null!;

        public VacunaEditForm(AppServices s, Mascota mascota, string tipo)
        {
            _s = s;
            _mascota = mascota;
            _tipo = tipo;
            // Any type other than "vacuna" gets the deworming title, label and suggestions.
            bool esVacuna = tipo == "vacuna";

            Text = esVacuna ? "Registrar vacuna" : "Registrar desparasitación";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(460, 470);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            // Fields are placed at absolute positions. The bar takes 58 of the 470 px, so this
            // panel is 412 px tall, while the Nota box starts at y = 420; AutoScroll is what makes
            // it reachable.
            var root = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0, 0, 0, 8) };
            int y = 16;
            Etiqueta(root, esVacuna ? "Vacuna" : "Producto / tipo", ref y);
            // DropDown style allows free text, so the list entries are only suggestions.
            _nombre = new ComboBox { Left = 20, Top = y, Width = 415, DropDownStyle = ComboBoxStyle.DropDown };
            _nombre.Items.AddRange(esVacuna
                ? new object[] { "Rabia", "Múltiple / Séxtuple", "Parvovirus", "Moquillo", "Traqueobronquitis (tos de perrera)", "Triple felina", "Leucemia felina" }
                : new object[] { "Desparasitante interno", "Desparasitante externo", "Antipulgas y garrapatas", "Desparasitante amplio espectro" });
            root.Controls.Add(_nombre);
            y += 52;

            Etiqueta(root, "Fecha de aplicación", ref y);
            // MaxDate stops a future application date. Today is also the starting value.
            _aplicacion = new DateTimePicker { Left = 20, Top = y, Width = 415, Format = DateTimePickerFormat.Short, MaxDate = DateTime.Today, Value = DateTime.Today };
            root.Controls.Add(_aplicacion);
            y += 52;

            // La próxima dosis puede no aplicar (p. ej. dosis única de desparasitación).
            Etiqueta(root, "Próxima dosis (destíldala si no aplica)", ref y);
            // ShowCheckBox lets the user untick this picker, and Guardar then saves ProximaDosis
            // as null. The default is one year ahead.
            _proxima = new DateTimePicker { Left = 20, Top = y, Width = 415, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = true, Value = DateTime.Today.AddYears(1) };
            root.Controls.Add(_proxima);
            y += 52;

            _veterinario = Campo(root, "Veterinario", ref y);
            _lote = Campo(root, "Lote (opcional)", ref y);
            _nota = Campo(root, "Nota", ref y);

            // The bar is added after the Fill panel, so it is docked first and keeps its 58 px
            // strip.
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = UiTheme.Panel };
            var btnGuardar = new Button { Text = "Guardar", Left = 160, Top = 10, Width = 135, Height = 40 };
            var btnCancelar = new Button { Text = "Cancelar", Left = 305, Top = 10, Width = 130, Height = 40, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnGuardar);
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            btnGuardar.Click += (_, _) => Guardar();
            bar.Controls.Add(btnGuardar);
            bar.Controls.Add(btnCancelar);

            Controls.Add(root);
            Controls.Add(bar);
            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;
        }

        private void Guardar()
        {
            try
            {
                // A new Vacuna is built on each attempt. Value.Date removes the time part from
                // both picked dates.
                var v = new Vacuna
                {
                    MascotaId = _mascota.Id,
                    Tipo = _tipo,
                    Nombre = _nombre.Text,
                    FechaAplicacion = _aplicacion.Value.Date,
                    // Si se destildó la próxima dosis, queda null.
                    ProximaDosis = _proxima.Checked ? _proxima.Value.Date : (DateTime?)null,
                    Veterinario = _veterinario.Text,
                    Lote = _lote.Text,
                    Nota = _nota.Text,
                };
                _s.Vacunas.Registrar(v);
                // The audit entry records the pet's Id as the affected key, together with the
                // product name.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual!.Id, "vacuna.registrar", "vacunas", _mascota.Id.ToString(), v.Nombre);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Adds a label at y and moves y down 24 px. Each field therefore takes 76 px in total: 16
        /// → 92 → 168 → 244 → 320 → 396 → 472.
        /// </summary>
        private static void Etiqueta(Panel p, string t, ref int y)
        {
            p.Controls.Add(new Label { Text = t, Left = 20, Top = y, Width = 415 });
            y += 24;
        }

        /// <summary>
        /// Places a label, then a text box 24 px lower, and leaves y 76 px below where it started.
        /// </summary>
        private static TextBox Campo(Panel p, string t, ref int y)
        {
            Etiqueta(p, t, ref y);
            var tb = new TextBox { Left = 20, Top = y, Width = 415 };
            p.Controls.Add(tb);
            y += 52;
            return tb;
        }
    }
}
