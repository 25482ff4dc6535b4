/*
 * Shows one pet's full clinical history: a side card with photo and details, plus tabs listing its
 * consultations, vaccines and appointments, with buttons that open related dialogs and export a
 * PDF. The constructor builds the layout and then calls Cargar, which needs the three grids to
 * exist already. Cargar fetches each list from the services and stores it in a field; those same
 * lists feed row selection in Sel and the PDF built in Imprimir. Dialogs that can change data (the
 * consultation record and the vaccine manager) trigger another Cargar on return, so the grids and
 * the cached lists stay in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Reports;
using MiVeterinaria.Services;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Historial completo de un paciente: ficha + consultas, vacunas y citas.
    /// Desde aquí se abre cada consulta (para ver / editar) y se gestionan las vacunas.
    /// </summary>
    public class HistorialMascotaForm : Form
    {
        /// <summary>
        /// Service hub passed in by the caller; every query, permission check and configuration
        /// value goes through it.
        /// </summary>
        private readonly AppServices _s;
        private readonly Mascota _mascota;
        /// <summary>
        /// Created in ConstruirCentro, which runs before Cargar writes rows into them.
        /// </summary>
        private DataGridView _gConsultas, _gVacunas, _gCitas;
        /// <summary>
        /// Kept in the same order as the consultation grid's rows, so a row index is also a list
        /// index for Sel. These lists start empty so Imprimir and Sel never see null.
        /// </summary>
        private List<Consulta> _consultas = new List<Consulta>();
        private List<Vacuna> _vacunas = new List<Vacuna>();
        private List<Cita> _citas = new List<Cita>();

        public HistorialMascotaForm(AppServices s, Mascota mascota)
        {
            _s = s;
            _mascota = mascota;
            Text = "Historial clínico · " + mascota.Nombre;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1000, 620);
            MinimumSize = new Size(860, 540);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;

            Panel cabecera = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Header };
            cabecera.Controls.Add(new Label
            {
                Text = "  🐾  Historial clínico de " + mascota.Nombre,
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                Font = UiTheme.FuenteTitulo,
                TextAlign = ContentAlignment.MiddleLeft
            });

            // Added in this order because WinForms docks from the last-added control first: the
            // header takes the full top width, the card takes the left strip below it, and the
            // tabbed area fills what is left.
            Controls.Add(ConstruirCentro());
            Controls.Add(ConstruirFicha());
            Controls.Add(cabecera);
            // Must run after ConstruirCentro, since it fills grids created there.
            Cargar();
        }

        // ---------------- Ficha lateral con foto ----------------

        private Control ConstruirFicha()
        {
            Panel ficha = new Panel
            {
                Dock = DockStyle.Left,
                Width = 290,
                BackColor = UiTheme.Panel,
                Padding = new Padding(16)
            };

            PictureBox foto = new PictureBox
            {
                Left = 20, Top = 16, Width = 240, Height = 210,
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White
            };
            CargarFoto(foto);
            ficha.Controls.Add(foto);

            // Starts just under the photo, which ends at 16 + 210 = 226, leaving a 12-pixel gap.
            // Dato and Linea each move y down by the height they use.
            int y = 238;
            Dato(ficha, _mascota.Nombre, new Font("Segoe UI", 15F, FontStyle.Bold), UiTheme.Texto, ref y, 30);
            Dato(ficha, _mascota.Folio, UiTheme.FuenteBase, UiTheme.TextoSuave, ref y, 24);
            // Worked layout: the name sits at 238 and the folio at 268, so y reaches 292; adding 4
            // puts the first Linea at 296 and the next at 321.
            y += 4;
            Linea(ficha, "Especie", Especies.Nombre(_mascota.Especie), ref y);
            Linea(ficha, "Raza", string.IsNullOrWhiteSpace(_mascota.Raza) ? "—" : _mascota.Raza, ref y);
            Linea(ficha, "Sexo", MascotasForm.NombreSexo(_mascota.Sexo), ref y);
            Linea(ficha, "Edad", string.IsNullOrEmpty(_mascota.EdadTexto) ? "—" : _mascota.EdadTexto, ref y);
            Linea(ficha, "Peso", _mascota.Peso.HasValue ? _mascota.Peso.Value.ToString("0.##") + " kg" : "—", ref y);
            Linea(ficha, "Tamaño", TamanosMascota.Nombre(_mascota.Tamano), ref y);
            Linea(ficha, "Esterilizado", _mascota.Esterilizado ? "Sí" : "No", ref y);
            Linea(ficha, "Microchip", string.IsNullOrWhiteSpace(_mascota.Microchip) ? "—" : _mascota.Microchip, ref y);
            Linea(ficha, "Dueño", string.IsNullOrWhiteSpace(_mascota.ClienteNombre) ? "—" : _mascota.ClienteNombre, ref y);
            return ficha;
        }

        // ---------------- Pestañas ----------------

        private Control ConstruirCentro()
        {
            Panel contenedor = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = UiTheme.Fondo };

            TabControl tabs = new TabControl { Dock = DockStyle.Fill };

            _gConsultas = Grid();
            _gConsultas.Columns.Add(Col("Fecha", "Fecha", 130));
            _gConsultas.Columns.Add(Col("Motivo", "Motivo", 150));
            _gConsultas.Columns.Add(Col("Peso", "Peso", 60));
            _gConsultas.Columns.Add(Col("Diagnostico", "Diagnóstico", 180, fill: true));
            _gConsultas.Columns.Add(Col("Tratamiento", "Tratamiento", 180, fill: true));
            _gConsultas.Columns.Add(Col("Veterinario", "Veterinario", 120));
            _gConsultas.Columns.Add(Col("Estado", "Estado", 100));
            // A double-click on the column header gives RowIndex -1, so only data rows open the
            // record.
            _gConsultas.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) AbrirExpediente(); };
            tabs.TabPages.Add(Tab("Consultas", _gConsultas));

            _gVacunas = Grid();
            _gVacunas.Columns.Add(Col("Tipo", "Tipo", 120));
            _gVacunas.Columns.Add(Col("Nombre", "Nombre", 200, fill: true));
            _gVacunas.Columns.Add(Col("Aplicacion", "Aplicación", 110));
            _gVacunas.Columns.Add(Col("Proxima", "Próxima dosis", 120));
            _gVacunas.Columns.Add(Col("Veterinario", "Veterinario", 130));
            tabs.TabPages.Add(Tab("Vacunas y desparasitación", _gVacunas));

            _gCitas = Grid();
            _gCitas.Columns.Add(Col("Folio", "Folio", 92));
            _gCitas.Columns.Add(Col("Fecha", "Fecha", 130));
            _gCitas.Columns.Add(Col("Motivo", "Motivo", 190, fill: true));
            _gCitas.Columns.Add(Col("Veterinario", "Veterinario", 130));
            _gCitas.Columns.Add(Col("Estado", "Estado", 110));
            tabs.TabPages.Add(Tab("Citas", _gCitas));

            // Wrapping lets the buttons flow onto more rows when the window is narrow, and
            // AutoSize makes the bar grow to fit them.
            FlowLayoutPanel barra = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                WrapContents = true,
                Padding = new Padding(4)
            };
            barra.Controls.Add(Boton("Ver expediente", UiTheme.Acento, AbrirExpediente, 150));
            barra.Controls.Add(Boton("💉 Gestionar vacunas", UiTheme.Primario, AbrirVacunas, 190));
            barra.Controls.Add(Boton("🖨 Imprimir historial", UiTheme.Exito, Imprimir, 180));
            barra.Controls.Add(Boton("Laboratorio", UiTheme.Acento, AbrirLaboratorio, 120));
            // The third argument is passed as null, as in AbrirLaboratorio. Any exception from
            // building or showing the dialog becomes a warning instead of closing this form.
            barra.Controls.Add(Boton("Recetas", UiTheme.Acento, () =>
            {
                try
                {
                    using (RecetasForm f = new RecetasForm(_s, _mascota, null))
                    {
                        f.ShowDialog(this);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Recetas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }, 120));
            barra.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, Close, 100));

            // The tabs are added before the bar so the bar docks first at the bottom and the tabs
            // fill the remaining height.
            contenedor.Controls.Add(tabs);
            contenedor.Controls.Add(barra);
            return contenedor;
        }

        // ---------------- Carga ----------------

        private void Cargar()
        {
            // Rebuilding all three lists and grids on every call keeps row positions matching list
            // positions after any edit.
            _consultas = _s.Consultas.ListarPorMascota(_mascota.Id);
            _gConsultas.Rows.Clear();
            foreach (var c in _consultas)
            {
                _gConsultas.Rows.Add(
                    c.FechaIngreso.ToString("dd/MM/yyyy HH:mm"),
                    string.IsNullOrWhiteSpace(c.Motivo) ? "—" : c.Motivo,
                    c.Peso.HasValue ? c.Peso.Value.ToString("0.##") : "",
                    c.Diagnostico,
                    c.Tratamiento,
                    c.Veterinario,
                    EstadosConsulta.Nombre(c.Estado));
            }
            // The placeholder row is not backed by any list item. Sel rejects it because its index
            // 0 is not below a Count of 0.
            if (_consultas.Count == 0) _gConsultas.Rows.Add("", "Sin consultas todavía.", "", "", "", "", "");

            _vacunas = _s.Vacunas.ListarPorMascota(_mascota.Id);
            _gVacunas.Rows.Clear();
            foreach (var v in _vacunas)
            {
                _gVacunas.Rows.Add(
                    TiposAplicacion.Nombre(v.Tipo),
                    v.Nombre,
                    v.FechaAplicacion.ToString("dd/MM/yyyy"),
                    v.ProximaDosis.HasValue ? v.ProximaDosis.Value.ToString("dd/MM/yyyy") : "—",
                    v.Veterinario);
            }
            if (_vacunas.Count == 0) _gVacunas.Rows.Add("", "Sin registros todavía.", "", "", "");

            _citas = _s.Citas.ListarPorMascota(_mascota.Id);
            _gCitas.Rows.Clear();
            foreach (var c in _citas)
            {
                _gCitas.Rows.Add(c.Folio, c.Fecha.ToString("dd/MM/yyyy HH:mm"), c.Motivo,
                    c.Veterinario, EstadosCita.Nombre(c.Estado));
            }
            if (_citas.Count == 0) _gCitas.Rows.Add("", "", "Sin citas todavía.", "", "");
        }

        /// <summary>
        /// Turns the current grid row into a consultation by position, which only works because the
        /// columns cannot be sorted and rows are added in list order. It returns null when there is
        /// no current row or when the row is the placeholder.
        /// </summary>
        private Consulta Sel()
        {
            int fila = _gConsultas.CurrentRow == null ? -1 : _gConsultas.CurrentRow.Index;
            if (fila < 0 || fila >= _consultas.Count) return null;
            return _consultas[fila];
        }

        private void AbrirExpediente()
        {
            Consulta sel = Sel();
            if (sel == null)
            {
                MessageBox.Show("Selecciona una consulta en la pestaña Consultas.",
                    "Mi Veterinaria");
                return;
            }
            // Re-reads the consultation by Id so the record dialog gets the stored data, not the
            // list entry shown in the grid. If the record is gone, nothing happens.
            Consulta c = _s.Consultas.ObtenerPorId(sel.Id);
            if (c == null) return;
            using (ExpedienteConsultaForm ventana = new ExpedienteConsultaForm(_s, c))
            {
                // The grid is reloaded only when the record dialog reports OK.
                if (ventana.ShowDialog(this) == DialogResult.OK) Cargar();
            }
        }

        private void AbrirVacunas()
        {
            using (VacunasMascotaForm ventana = new VacunasMascotaForm(_s, _mascota))
            {
                ventana.ShowDialog(this);
            }
            // Reloads however the vaccine dialog was closed, so the vaccine tab reflects any
            // change made there.
            Cargar();
        }

        private void AbrirLaboratorio()
        {
            try
            {
                using (LaboratorioForm f = new LaboratorioForm(_s, _mascota, null))
                {
                    f.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Laboratorio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Imprimir()
        {
            try
            {
                // Four header lines with the same fallbacks as the side card: a dash stands in for
                // blank race, age, weight, microchip and owner.
                string[] encabezado =
                {
                    "Mascota: " + _mascota.Nombre + "   (" + _mascota.Folio + ")",
                    "Especie: " + Especies.Nombre(_mascota.Especie) + "    Raza: "
                        + (string.IsNullOrWhiteSpace(_mascota.Raza) ? "—" : _mascota.Raza)
                        + "    Sexo: " + MascotasForm.NombreSexo(_mascota.Sexo),
                    "Edad: " + (string.IsNullOrEmpty(_mascota.EdadTexto) ? "—" : _mascota.EdadTexto)
                        + "    Peso: " + (_mascota.Peso.HasValue ? _mascota.Peso.Value.ToString("0.##") + " kg" : "—")
                        + "    Microchip: " + (string.IsNullOrWhiteSpace(_mascota.Microchip) ? "—" : _mascota.Microchip),
                    "Dueño: " + (string.IsNullOrWhiteSpace(_mascota.ClienteNombre) ? "—" : _mascota.ClienteNombre)
                };

                // Con el dueño registrado se añade su dirección al encabezado del expediente.
                Cliente dueno = _mascota.ClienteId.HasValue
                    ? _s.Clientes.ObtenerPorId(_mascota.ClienteId.Value)
                    : null;
                // dueno is null when there is no ClienteId or the client is not found. In that case,
                // or with a blank address, the header keeps its four lines.
                if (!string.IsNullOrWhiteSpace(dueno?.Direccion))
                    encabezado = encabezado.Concat(new[] { "Dirección del propietario: " + dueno.Direccion }).ToArray();

                // Each Cols set adds up to 1.0, for example 0.16 + 0.18 + 0.30 + 0.24 + 0.12. Null
                // text fields become empty strings so every cell holds a string.
                PdfReporter.SeccionPdf[] secciones =
                {
                    new PdfReporter.SeccionPdf
                    {
                        // Only the vaccine and appointment sections reach the report through
                        // Skip(1). Consultations go to GenerarExpediente as the _consultas list
                        // itself.
                        Titulo = "Consultas",
                        Cols = new[] { 0.16, 0.18, 0.30, 0.24, 0.12 },
                        Headers = new[] { "Fecha", "Motivo", "Diagnóstico", "Tratamiento", "Peso" },
                        Filas = _consultas.Select(c => new[]
                        {
                            c.FechaIngreso.ToString("dd/MM/yyyy"), c.Motivo ?? "", c.Diagnostico ?? "",
                            c.Tratamiento ?? "", c.Peso.HasValue ? c.Peso.Value.ToString("0.##") : ""
                        }).ToList()
                    },
                    new PdfReporter.SeccionPdf
                    {
                        Titulo = "Vacunas y desparasitaciones",
                        Cols = new[] { 0.16, 0.30, 0.16, 0.16, 0.22 },
                        Headers = new[] { "Tipo", "Nombre", "Aplicación", "Próxima", "Veterinario" },
                        Filas = _vacunas.Select(v => new[]
                        {
                            TiposAplicacion.Nombre(v.Tipo), v.Nombre ?? "", v.FechaAplicacion.ToString("dd/MM/yyyy"),
                            v.ProximaDosis.HasValue ? v.ProximaDosis.Value.ToString("dd/MM/yyyy") : "—", v.Veterinario ?? ""
                        }).ToList()
                    },
                    new PdfReporter.SeccionPdf
                    {
                        Titulo = "Citas",
                        Cols = new[] { 0.16, 0.20, 0.32, 0.20, 0.12 },
                        Headers = new[] { "Folio", "Fecha", "Motivo", "Veterinario", "Estado" },
                        Filas = _citas.Select(c => new[]
                        {
                            c.Folio ?? "", c.Fecha.ToString("dd/MM/yyyy HH:mm"), c.Motivo ?? "",
                            c.Veterinario ?? "", EstadosCita.Nombre(c.Estado)
                        }).ToList()
                    }
                };

                // The file goes in the temp folder. The first 6 hex digits of a new GUID keep
                // repeated exports from clashing on a name; for example "Max & Co." becomes
                // "Historial_Max___Co__a1b2c3.pdf" with a random suffix.
                string ruta = Path.Combine(Path.GetTempPath(),
                    "Historial_" + Limpia(_mascota.Nombre) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".pdf");

                // Estudios de laboratorio con su detalle (solo si el usuario puede verlos).
                var labEstudios = new List<EstudioLaboratorio>();
                // Without the "laboratorio.ver" permission the report gets an empty list. With it,
                // every study listed for the pet is fetched again with ObtenerParaInforme so its
                // detail is included.
                if (_s.Session.TienePermiso("laboratorio.ver"))
                    labEstudios = _s.Laboratorio.Listar(_mascota.Id, "", "").Select(e => _s.Laboratorio.ObtenerParaInforme(e.Id)).ToList();

                PdfReporter.GenerarExpediente(_s.Config.NegocioNombre, "Expediente de " + _mascota.Nombre,
                    encabezado, _consultas, secciones.Skip(1).ToArray(), labEstudios, ruta);
                // UseShellExecute = true makes the operating system open the PDF with its
                // associated viewer instead of trying to run it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any failure while building, writing or opening the PDF ends up here as a warning
                // message.
                MessageBox.Show("No se pudo generar el historial:\n" + ex.Message, "Mi Veterinaria",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shows the stored photo when its path exists. Otherwise it draws a paw placeholder the
        /// same 240 × 210 size as the PictureBox. Any exception leaves the box empty.
        /// </summary>
        private void CargarFoto(PictureBox foto)
        {
            try
            {
                if (!string.IsNullOrEmpty(_mascota.Foto) && File.Exists(_mascota.Foto))
                {
                    // Image.FromFile keeps the file locked while the image is alive, so a copy is
                    // made and the original is disposed at the end of the using block.
                    using (Image original = Image.FromFile(_mascota.Foto))
                    {
                        // Returning inside the using still disposes the original, but the copy
                        // assigned to the PictureBox stays alive.
                        foto.Image = new Bitmap(original);
                        return;
                    }
                }
                // Marcador genérico: huella sobre un fondo suave.
                Bitmap marcador = new Bitmap(240, 210);
                using (Graphics g = Graphics.FromImage(marcador))
                {
                    g.Clear(Color.FromArgb(236, 242, 248));
                    using (Font f = new Font("Segoe UI Emoji", 66F))
                    using (var b = new SolidBrush(Color.FromArgb(150, 170, 190)))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    {
                        g.DrawString("🐾", f, b, new RectangleF(0, 0, 240, 210), sf);
                    }
                }
                foto.Image = marcador;
            }
            catch
            {
                // Sin foto disponible no es un error: se deja el marco vacío.
            }
        }

        // ---------------- Utilidades ----------------

        private static string Limpia(string s)
        {
            // Replaces every character that is not a letter or digit with '_', and treats null as
            // empty, so the result can be used as part of a file name. For example, "Luna Mía"
            // becomes "Luna_Mía" because accented letters count as letters.
            var sb = new System.Text.StringBuilder();
            string v = s ?? "";
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            }
            return sb.ToString();
        }

        private static DataGridView Grid()
        {
            DataGridView g = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(g);
            // Set after EstiloGrid so the fixed widths given in Col take precedence over any
            // auto-size mode the style applies.
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            return g;
        }

        private static TabPage Tab(string texto, Control c)
        {
            TabPage p = new TabPage(texto) { BackColor = UiTheme.Fondo };
            // Forces Fill so the grid always covers the whole tab page.
            c.Dock = DockStyle.Fill;
            p.Controls.Add(c);
            return p;
        }

        /// <summary>
        /// Places one full-width label at the current y and advances y by its height, so the calls
        /// stack without overlap.
        /// </summary>
        private static void Dato(Panel p, string texto, Font f, Color color, ref int y, int alto)
        {
            p.Controls.Add(new Label
            {
                Text = texto,
                Left = 20, Top = y, Width = 250, Height = alto,
                Font = f, ForeColor = color,
                AutoEllipsis = true
            });
            y += alto;
        }

        /// <summary>
        /// Places a grey caption and a bold value side by side on one 25-pixel row. AutoEllipsis
        /// trims long values to fit the 148-pixel column.
        /// </summary>
        private static void Linea(Panel p, string etiqueta, string valor, ref int y)
        {
            p.Controls.Add(new Label
            {
                Text = etiqueta, Left = 20, Top = y, Width = 100,
                ForeColor = UiTheme.TextoSuave
            });
            p.Controls.Add(new Label
            {
                Text = valor, Left = 122, Top = y, Width = 148,
                Font = new Font("Segoe UI", 9.75F, FontStyle.Bold),
                AutoEllipsis = true
            });
            y += 25;
        }

        private static DataGridViewTextBoxColumn Col(string n, string h, int w, bool fill = false)
        {
            // Sorting is turned off because Sel relies on the rows keeping the same order as
            // _consultas.
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            // Fill columns share the leftover width, and Width acts only as their starting size.
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private static Button Boton(string t, Color c, Action a, int w)
        {
            Button b = new Button { Text = t, Width = w, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            // The Action is wrapped in a Click handler, so method groups such as Close or
            // AbrirVacunas can be passed directly.
            b.Click += (s, e) => a();
            return b;
        }
    }
}
