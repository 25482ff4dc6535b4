/*
 * Renders clinic documents and a sales report as A4 PDFs through one flowing layout. PdfLayout
 * keeps a single vertical cursor on the current page. Text, Field, Section, Gap and Table all
 * advance that cursor and call Ensure, which starts a new page when the next block would cross the
 * bottom margin. Tables wrap each cell, repeat their header on every page they span, and split
 * rows taller than a page. Each public PdfReporter method creates a layout, may set Context for
 * the small page banner, writes its content in order, and finishes with Save, which stamps
 * page-number footers and writes the file.
 */
namespace MiVeterinaria.Reports
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO.Compression;
    using System.Linq;
    using MiVeterinaria.Core.Dtos;
    using MiVeterinaria.Core.Models;
    using PdfSharpCore.Drawing;
    using PdfSharpCore.Pdf;

    /// <summary>Shared paginated layout; page dimensions come from the document.</summary>
    internal sealed class PdfLayout : IDisposable
    {
        /// <summary>
        /// Margin applies on all four sides, so the usable height is the page height minus 80
        /// points: 762 on an 842-point A4 page.
        /// </summary>
        private const double Margin = 40;
        private const double Padding = 5;
        private readonly PdfDocument document = new PdfDocument();
        private readonly string business;
        private readonly string title;
        private PdfPage page;
        private XGraphics graphics;
        /// <summary>
        /// y is the top of the next thing to draw, in points from the page's top edge; it restarts
        /// at Margin on each new page.
        /// </summary>
        private double y;
        /// <summary>
        /// Context is read only when a page is created, so setting it affects pages added
        /// afterwards; the first page, made in the constructor, never shows it.
        /// </summary>
        internal string Context { get; set; }
        /// <summary>
        /// Width and Bottom read the current page, so they are valid only after the constructor's
        /// first NewPage.
        /// </summary>
        private double Width { get { return page.Width - Margin * 2; } }
        private double Bottom { get { return page.Height - Margin; } }
        internal readonly XFont Normal = new XFont("Arial", 10);
        internal readonly XFont Bold = new XFont("Arial", 10, XFontStyle.Bold);
        internal readonly XFont Heading = new XFont("Arial", 12, XFontStyle.Bold);
        private readonly XFont tableFont = new XFont("Arial", 9);
        private readonly XFont tableBold = new XFont("Arial", 9, XFontStyle.Bold);
        internal PdfLayout(string business, string title)
        {
            // A null business name falls back to a default; the business name in 16-point bold and
            // then the document title open the first page.
            this.business = business ?? "Mi Veterinaria";
            this.title = title;
            document.Info.Author = this.business;
            document.Info.Title = title;
            NewPage();
            Text(this.business, new XFont("Arial", 16, XFontStyle.Bold));
            Text(title, Heading);
            Gap(6);
        }
        private void NewPage()
        {
            // Releases the previous page's graphics, because every drawing call goes through this
            // single field.
            graphics?.Dispose();
            page = document.AddPage();
            // Fixing A4 here gives every page the same Width and Bottom.
            page.Size = PdfSharpCore.PageSize.A4;
            graphics = XGraphics.FromPdfPage(page);
            y = Margin;
            // The banner is at most two gray 8-point lines, drawn 12 and 23 points from the top
            // inside the margin, so it does not move y.
            if (Context != null && Context.Length > 0)
            {
                XFont small = new XFont("Arial", 8);
                string[] lines = Wrap(Context, small, Width).Take(2).ToArray();
                for (int i = 0; i < lines.Length; i++)
                    graphics.DrawString(lines[i], small, XBrushes.Gray,
                        new XRect(Margin, 12 + i * 11, Width, 11), XStringFormats.TopLeft);
            }
        }
        /// <summary>
        /// Gap never pushes y past Bottom; the next Ensure then moves to a new page instead of
        /// drawing below the margin.
        /// </summary>
        internal void Gap(double amount = 8) { y = Math.Min(Bottom, y + amount); }
        /// <summary>
        /// Ensure breaks before a block only if the block would pass Bottom; it does not split the
        /// block itself.
        /// </summary>
        internal void Ensure(double height) { if (y + height > Bottom) NewPage(); }
        /// <summary>
        /// Requiring 74 points (about 28 for the gaps and heading, 46 for a table header with its
        /// first row) keeps a heading from being left alone at the bottom of a page without the
        /// content that follows it.
        /// </summary>
        internal void Section(string text) { Ensure(74); Gap(8); Text(text, Heading); Gap(3); }
        /// <summary>
        /// Ensure(32) keeps the bold label with the first line of its value: two 10-point lines
        /// take 28 points, plus the 3-point gap. A blank value skips the whole field, label
        /// included.
        /// </summary>
        internal void Field(string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            Ensure(32);
            Text(label, Bold);
            Text(value, Normal);
            Gap(3);
        }
        internal void Text(string value, XFont font = null)
        {
            font = font ?? Normal;
            // Line height is 1.4 times the font size, which is 14 points for Normal and 16.8 for
            // Heading. Ensure runs per wrapped line, so long text breaks across pages between
            // lines.
            double h = font.Size * 1.4;
            foreach (string line in Wrap(value ?? "", font, Width))
            {
                Ensure(h);
                graphics.DrawString(line, font, XBrushes.Black,
                    new XRect(Margin, y, Width, h), XStringFormats.TopLeft);
                y += h;
            }
        }
        internal void Table(string[] headers, double[] proportions, IEnumerable<string[]> rows)
        {
            // Validation happens before anything is drawn. Headers and proportions must have the
            // same nonzero length, and every proportion must be a finite positive number.
            if (headers == null || proportions == null || headers.Length == 0 ||
                headers.Length != proportions.Length || proportions.Any(p => p <= 0 || double.IsNaN(p) || double.IsInfinity(p)))
                throw new ArgumentException("La estructura de la tabla no es válida.");
            double sum = proportions.Sum();
            // Proportions are relative and are scaled to the usable width. For example, .27, .27,
            // .14 and .32 on the 515-point A4 width give about 139, 139, 72 and 165 points.
            double[] widths = proportions.Select(p => Width * p / sum).ToArray();
            // Each column must be wider than its left and right padding, 10 points in total, or no
            // text could fit.
            if (widths.Any(w => w <= Padding * 2)) throw new ArgumentException("Una columna es demasiado estrecha.");
            var headerLines = headers.Select((h, i) => Wrap(h ?? "", tableBold, widths[i] - Padding * 2).ToArray()).ToArray();
            // Table lines are 1.45 times 9 points, which is 13.05 points.
            double lineHeight = tableFont.Size * 1.45;
            double headerHeight = headerLines.Max(c => c.Length) * lineHeight + Padding * 2;
            // If a header plus one row line cannot fit on an empty page, no page break could make
            // room for them, so the table is rejected up front.
            if (headerHeight + lineHeight + Padding * 2 > Bottom - Margin)
                throw new ArgumentException("El encabezado de la tabla es demasiado alto.");
            // Each header draw first reserves room for itself plus one row line, so a page break
            // happens before the header rather than right after it.
            Action drawHeader = () =>
            {
                Ensure(headerHeight + lineHeight + Padding * 2);
                DrawCells(headerLines, widths, 0, headerLines.Max(c => c.Length), tableBold, headerHeight, true);
            };
            drawHeader();
            bool any = false;
            // Rows are enumerated lazily, so a malformed row throws after earlier rows were
            // already drawn; a null sequence draws no rows and prints the empty note.
            foreach (string[] row in rows ?? Enumerable.Empty<string[]>())
            {
                any = true;
                if (row == null || row.Length != widths.Length) throw new ArgumentException("Una fila no coincide con sus columnas.");
                // Each cell wraps to its own column width, and the row's height is set by the cell
                // with the most lines.
                string[][] cells = row.Select((text, i) => Wrap(text ?? "", tableFont, widths[i] - Padding * 2).ToArray()).ToArray();
                int total = cells.Max(c => c.Length);
                int consumed = 0;
                double fragmentHeight = total * lineHeight + Padding * 2;
                // A row that would fit on a fresh page below the header is moved whole to the next
                // page when it does not fit here. Only rows taller than that are split.
                if (fragmentHeight <= Bottom - Margin - headerHeight && y + fragmentHeight > Bottom) { NewPage(); drawHeader(); }
                while (consumed < total)
                {
                    // fits counts the whole table lines that fit between y and Bottom after
                    // padding. For example, with y at 700 and Bottom at 802, (802 - 700 - 10) /
                    // 13.05 gives 7.
                    int fits = (int)Math.Floor((Bottom - y - Padding * 2) / lineHeight);
                    // When not even one line fits, a new page and a repeated header come first,
                    // and the loop retries with the new y.
                    if (fits < 1) { NewPage(); drawHeader(); continue; }
                    int count = Math.Min(total - consumed, fits);
                    DrawCells(cells, widths, consumed, count, tableFont, count * lineHeight + Padding * 2, false);
                    consumed += count;
                    // A split row continues on a new page under a repeated header; consumed marks
                    // the first undrawn line of every cell.
                    if (consumed < total) { NewPage(); drawHeader(); }
                }
            }
            // any records whether the sequence yielded anything, since an IEnumerable has no
            // count. An empty table keeps its header, followed by a note.
            if (!any) { Gap(3); Text("Sin registros."); }
            Gap(8);
        }
        private void DrawCells(string[][] lines, double[] widths, int offset, int count, XFont font, double height, bool header)
        {
            // The gray background is painted first so the header text sits on top of it.
            if (header) graphics.DrawRectangle(XBrushes.LightGray, Margin, y, Width, height);
            double x = Margin;
            double line = font.Size * 1.45;
            for (int c = 0; c < widths.Length; c++)
            {
                // Each column is clipped to its own cell rectangle, so a line wider than the
                // column cannot spill into its neighbour. Restore removes the clip before the next
                // column.
                XGraphicsState state = graphics.Save();
                graphics.IntersectClip(new XRect(x, y, widths[c], height));
                // offset and count select the slice of lines drawn in this fragment; cells with
                // fewer lines stop early and leave blank space.
                for (int i = 0; i < count && offset + i < lines[c].Length; i++)
                    graphics.DrawString(lines[c][offset + i], font, XBrushes.Black,
                        new XRect(x + Padding, y + Padding + i * line, widths[c] - Padding * 2, line),
                        XStringFormats.TopLeft);
                graphics.Restore(state);
                x += widths[c];
            }
            // A light rule under each row or header marks the cell boundary, and y then moves past
            // the full fragment height.
            graphics.DrawLine(XPens.LightGray, Margin, y + height, Margin + Width, y + height);
            y += height;
        }
        /// <summary>
        /// Measuring goes through graphics, so wrapping works only while a page is open, that is,
        /// before Save.
        /// </summary>
        private IEnumerable<string> Wrap(string text, XFont font, double width)
        {
            // CRLF and lone CR become LF, and tabs become spaces, so "a\r\nb" yields two
            // paragraphs and at least two lines.
            foreach (string paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ').Split('\n'))
            {
                // An empty paragraph yields a blank line, so consecutive line breaks keep their
                // spacing.
                if (paragraph.Length == 0) { yield return ""; continue; }
                string line = "";
                string[] words = paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string word in words)
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    // Words are added greedily while the joined line still measures within the
                    // width; runs of spaces collapse to one.
                    if (graphics.MeasureString(candidate, font).Width <= width) { line = candidate; continue; }
                    if (line.Length > 0) { yield return line; line = ""; }
                    if (graphics.MeasureString(word, font).Width <= width) { line = word; continue; }
                    // A word too long for a line of its own is broken by text elements, so
                    // combining marks and surrogate pairs stay together.
                    TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(word);
                    while (elements.MoveNext())
                    {
                        string element = elements.GetTextElement();
                        // The first element of a line is always kept, even when it is wider than
                        // the width, so each pass makes progress; the cell clip hides any excess.
                        if (line.Length > 0 && graphics.MeasureString(line + element, font).Width > width) { yield return line; line = ""; }
                        line += element;
                    }
                }
                if (line.Length > 0) yield return line;
                else if (string.IsNullOrWhiteSpace(paragraph)) yield return "";
            }
        }
        internal void Save(string path)
        {
            // Releases the flowing graphics before each page is reopened in Append mode;
            // afterwards graphics is null, so Save has to be the last drawing call.
            graphics.Dispose();
            graphics = null;
            // Footers are drawn only now because the total page count is known once all content is
            // laid out. Each footer reads "title · n / total", right-aligned 28 points above the
            // page's bottom edge.
            for (int i = 0; i < document.PageCount; i++)
            {
                using (XGraphics footer = XGraphics.FromPdfPage(document.Pages[i], XGraphicsPdfPageOptions.Append))
                {
                    XFont small = new XFont("Arial", 8);
                    footer.DrawString(title + "  ·  " + (i + 1) + " / " + document.PageCount, small,
                        XBrushes.Gray, new XRect(Margin, document.Pages[i].Height - 28,
                        document.Pages[i].Width - Margin * 2, 12), XStringFormats.TopRight);
                }
            }
            document.Save(path);
        }
        /// <summary>
        /// Dispose also works after Save, because graphics is checked for null.
        /// </summary>
        public void Dispose() { graphics?.Dispose(); document.Dispose(); }
    }

    /// <summary>
    /// Each entry point builds one PdfLayout inside a using block, so the document is disposed even
    /// when a table check throws midway.
    /// </summary>
    public static class PdfReporter
    {
        // ============================================================
        // Carnet de vacunación
        // ============================================================
        public static void GenerarCarnet(string negocioNombre, string tituloMascota, string[] fichaLineas,
            string[] headers, double[] cols, List<string[]> filas, string rutaArchivo)
        {
            using (var pdf = new PdfLayout(negocioNombre, "Carnet de vacunación y desparasitación"))
            {
                // Ficha sets Context to the pet title, so every page after the first carries it in
                // the banner.
                Ficha(pdf, tituloMascota, fichaLineas);
                pdf.Table(headers, cols, filas);
                pdf.Save(rutaArchivo);
            }
        }

        // ============================================================
        // Historial clínico: una sección por tipo de evento (visita,
        // vacunación, desparasitación...).
        // ============================================================
        public class SeccionPdf
        {
            /// <summary>
            /// Headers and Cols must pass Table's checks, and a null Filas prints the empty-table
            /// note.
            /// </summary>
            public string Titulo;
            public string[] Headers;
            public double[] Cols;
            public List<string[]> Filas;
        }

        public static void GenerarHistorial(string negocioNombre, string tituloMascota, string[] fichaLineas,
            SeccionPdf[] secciones, string rutaArchivo)
        {
            using (var pdf = new PdfLayout(negocioNombre, "Historial clínico"))
            {
                Ficha(pdf, tituloMascota, fichaLineas);
                Secciones(pdf, secciones);
                pdf.Save(rutaArchivo);
            }
        }

        // ============================================================
        // Informe de laboratorio
        // ============================================================
        public static void GenerarLaboratorio(string negocioNombre, EstudioLaboratorio estudio, string rutaArchivo)
        {
            // A null study is rejected before any layout or file is created.
            if (estudio == null) throw new ArgumentNullException("estudio");
            using (var pdf = new PdfLayout(negocioNombre, "Informe de laboratorio"))
            {
                // Folio and patient name go in the banner of later pages; the first page already
                // exists and lacks it.
                pdf.Context = estudio.Folio + " · " + estudio.MascotaNombre;
                pdf.Field("Paciente", estudio.MascotaNombre);
                pdf.Field("Propietario", estudio.ClienteNombre);
                Laboratorio(pdf, estudio);
                pdf.Save(rutaArchivo);
            }
        }

        /// <summary>
        /// Shared by the single lab report and the full record. It does not set Context, so in the
        /// full record the pet title stays in the banner.
        /// </summary>
        private static void Laboratorio(PdfLayout pdf, EstudioLaboratorio e)
        {
            pdf.Section(e.Folio + " · " + e.Nombre);
            // Unlike Field, Text prints even when one of the joined parts is empty.
            pdf.Text("Estado: " + e.EstadoNombre + " · Revisión: " + e.Revision);
            pdf.Text("Solicitud: " + e.FechaSolicitud.ToString("dd/MM/yyyy HH:mm"));
            if (e.FechaMuestra.HasValue) pdf.Text("Muestra: " + e.FechaMuestra.Value.ToString("dd/MM/yyyy HH:mm"));
            if (e.FechaResultado.HasValue) pdf.Text("Resultado: " + e.FechaResultado.Value.ToString("dd/MM/yyyy HH:mm"));
            pdf.Field("Consulta", e.ConsultaFolio);
            pdf.Field("Laboratorio / proveedor", e.Laboratorio);
            pdf.Field("Tipo de muestra", e.Muestra);
            pdf.Field("Veterinario responsable", e.Veterinario);
            pdf.Field("Motivo", e.Motivo);
            // The parameter table appears only when there are parameters, so a study without any
            // shows no "Sin registros." note.
            if (e.Parametros.Count > 0)
                pdf.Table(new[] { "Parámetro", "Resultado", "Unidad", "Referencia capturada" }, new[] { .27, .27, .14, .32 },
                    e.Parametros.Select(p => new[] { p.Parametro, p.Valor, p.Unidad, p.Referencia }));
            pdf.Field("Resultado / informe", e.Resultado);
            pdf.Field("Interpretación del veterinario", e.Interpretacion);
            pdf.Field("Observaciones", e.Observaciones);
            if (e.Adjuntos.Count > 0)
                pdf.Field("Archivos del estudio", string.Join("\n", e.Adjuntos.Select(a => a.Nombre)));
            pdf.Gap(8);
            pdf.Text("Los valores y referencias son capturados por la clínica. La interpretación corresponde al veterinario responsable.");
        }

        // ============================================================
        // Expediente completo: ficha + consultas, secciones adicionales
        // y estudios de laboratorio.
        // ============================================================
        public static void GenerarExpediente(string negocioNombre, string tituloMascota, string[] fichaLineas,
            IEnumerable<Consulta> consultas, SeccionPdf[] secciones, IEnumerable<EstudioLaboratorio> estudios, string rutaArchivo)
        {
            using (var pdf = new PdfLayout(negocioNombre, "Historial clínico completo"))
            {
                Ficha(pdf, tituloMascota, fichaLineas);
                // Consultations are materialized once so they can be counted and then iterated.
                var consultList = consultas == null ? new List<Consulta>() : consultas.ToList();
                if (consultList.Count == 0)
                {
                    pdf.Section("Consultas");
                    pdf.Text("Sin consultas registradas.");
                }
                foreach (Consulta c in consultList)
                {
                    pdf.Section(c.FechaIngreso.ToString("dd/MM/yyyy HH:mm") + " · " + c.Folio);
                    pdf.Field("Veterinario", c.Veterinario);
                    pdf.Field("Motivo", c.Motivo);
                    // The combined value is never blank, so this field always prints: a weight of
                    // 12.456 with no temperature shows 12.46 kg followed by "Sin temperatura".
                    pdf.Field("Peso / temperatura",
                        (c.Peso.HasValue ? c.Peso.Value.ToString("0.##") + " kg" : "Sin peso") + " · " +
                        (c.Temperatura.HasValue ? c.Temperatura.Value.ToString("0.##") + " °C" : "Sin temperatura"));
                    pdf.Field("Síntomas", c.Sintomas);
                    pdf.Field("Diagnóstico", c.Diagnostico);
                    pdf.Field("Tratamiento", c.Tratamiento);
                    pdf.Field("Observaciones", c.Observaciones);
                }
                Secciones(pdf, secciones);
                // Lab studies follow the extra sections, each one opening with its own section
                // heading.
                foreach (EstudioLaboratorio estudio in estudios ?? Enumerable.Empty<EstudioLaboratorio>()) Laboratorio(pdf, estudio);
                pdf.Save(rutaArchivo);
            }
        }
        /// <summary>
        /// Sets Context before anything else is written, so pages created from here on repeat the
        /// title in their banner.
        /// </summary>
        private static void Ficha(PdfLayout pdf, string title, IEnumerable<string> lines)
        {
            pdf.Context = title;
            pdf.Text(title ?? "", pdf.Heading);
            foreach (string line in lines ?? Enumerable.Empty<string>()) pdf.Text(line);
            pdf.Gap(8);
        }

        private static void Secciones(PdfLayout pdf, IEnumerable<SeccionPdf> sections)
        {
            // A null section list draws nothing, and a null title becomes an empty heading.
            foreach (SeccionPdf s in sections ?? Enumerable.Empty<SeccionPdf>())
            {
                pdf.Section(s.Titulo ?? "");
                pdf.Table(s.Headers, s.Cols, s.Filas);
            }
        }

        // ============================================================
        // Receta veterinaria
        // ============================================================
        public static void GenerarReceta(Receta receta, string rutaArchivo)
        {
            if (receta == null) throw new ArgumentNullException("receta");
            // A prescription without an issue date is refused, because the folio heading below
            // formats that date.
            if (receta.FechaEmision == null) throw new InvalidOperationException("La receta debe estar emitida antes de generar su PDF.");
            using (var pdf = new PdfLayout(receta.NegocioNombre, "Receta veterinaria"))
            {
                // An annulled prescription is marked in the banner and opens with an annulment
                // section; the check is an exact string match on the lowercase state.
                pdf.Context = (receta.Estado == "anulada" ? "ANULADA · " : "") + receta.Folio + " · " + receta.PacienteNombre;
                if (receta.Estado == "anulada")
                {
                    pdf.Section("RECETA ANULADA");
                    pdf.Field("Motivo", receta.MotivoAnulacion);
                    // With no annulment date the line still prints, showing only the label.
                    pdf.Text("Anulada: " + (receta.FechaAnulacion.HasValue ? receta.FechaAnulacion.Value.ToString("dd/MM/yyyy HH:mm") : null));
                }
                pdf.Text(receta.NegocioDireccion);
                if (!string.IsNullOrWhiteSpace(receta.NegocioTelefono)) pdf.Text("Teléfono: " + receta.NegocioTelefono);
                pdf.Section(receta.Folio + " · " + receta.FechaEmision.Value.ToString("dd/MM/yyyy HH:mm"));
                pdf.Field("Paciente", receta.PacienteNombre);
                pdf.Text(receta.PacienteDatos);
                pdf.Field("Propietario", receta.PropietarioNombre);
                pdf.Field("Dirección del propietario", receta.PropietarioDireccion);
                pdf.Field("Teléfono del propietario", receta.PropietarioTelefono);
                pdf.Field("Consulta vinculada", receta.ConsultaFolio);

                pdf.Section("Medicamentos e indicaciones");
                // Unlike the lab table, this table is always drawn and shows the note when there
                // are no medicines.
                pdf.Table(
                    new[] { "Medicamento / presentación", "Dosis", "Vía", "Frecuencia", "Duración" },
                    new[] { 0.32, 0.22, 0.12, 0.18, 0.16 },
                    receta.Medicamentos.Select(m => new[] { m.Medicamento, m.Dosis, m.Via, m.Frecuencia, m.Duracion }));

                pdf.Field("Indicaciones generales", receta.Indicaciones);

                pdf.Section("Veterinario responsable");
                pdf.Text(receta.Veterinario);
                pdf.Field("Cédula profesional", receta.Cedula);
                // The extra gap leaves space for a handwritten signature above the line.
                pdf.Gap(18);
                pdf.Text("Firma: ______________________________________");
                pdf.Save(rutaArchivo);
            }
        }

        // ============================================================
        // Reporte de ventas: resumen, métodos de pago, top de
        // productos y detalle de cada venta.
        // ============================================================
        public static void GenerarReporteVentas(ReporteVentas rep, string negocioNombre, string monedaSimbolo, string rutaArchivo)
        {
            if (rep == null) throw new ArgumentNullException("rep");
            // A null or empty symbol falls back to "$"; amounts use N2, which gives two decimals
            // with group separators.
            string s = string.IsNullOrEmpty(monedaSimbolo) ? "$" : monedaSimbolo;
            using (var pdf = new PdfLayout(negocioNombre, "Reporte de ventas"))
            {
                pdf.Text("Del " + rep.Desde.ToString("dd/MM/yyyy HH:mm") + " al " + rep.Hasta.ToString("dd/MM/yyyy HH:mm"));
                pdf.Text("Número de ventas: " + rep.NumeroVentas);
                pdf.Text("Total vendido: " + s + rep.TotalVendido.ToString("N2"));
                pdf.Text("Descuentos: " + s + rep.TotalDescuentos.ToString("N2"));
                pdf.Text("Efectivo: " + s + rep.TotalEfectivo.ToString("N2"));
                pdf.Text("Tarjeta: " + s + rep.TotalTarjeta.ToString("N2"));
                pdf.Text("Transferencia: " + s + rep.TotalTransferencia.ToString("N2"));
                pdf.Text("Utilidad estimada: " + s + rep.UtilidadEstimada.ToString("N2"));

                pdf.Section("Detalle de ventas");
                // The detail table is always drawn, even with no sales, while the top-sellers
                // table appears only when it has entries.
                pdf.Table(new[] { "Folio", "Fecha", "Cajero", "Qué se vendió", "Descuento", "Total" },
                    new[] { 0.12, 0.16, 0.13, 0.37, 0.11, 0.11 },
                    rep.Ventas.Select(v => new[] { v.Folio, v.Fecha.ToString("dd/MM/yyyy HH:mm"), v.UsuarioNombre, v.Conceptos, s + v.Descuento.ToString("N2"), s + v.Total.ToString("N2") }));

                if (rep.MasVendidos.Count > 0)
                {
                    pdf.Section("Servicios y conceptos más vendidos");
                    pdf.Table(new[] { "Servicio", "Cantidad", "Importe", "Utilidad" }, new[] { 0.5, 0.16, 0.17, 0.17 },
                        rep.MasVendidos.Select(p => new[] { p.Nombre, p.CantidadVendida.ToString("0.###"), s + p.ImporteTotal.ToString("N2"), s + p.UtilidadEstimada.ToString("N2") }));
                }
                pdf.Save(rutaArchivo);
            }
        }
    }
}
