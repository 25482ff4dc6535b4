/*
 * Turns a ticket into plain text lines sized to the paper, wraps them in ESC/POS bytes and sends
 * the bytes raw to a printer. VistaPreviaTexto and Imprimir both build their text with Lineas,
 * which lays out header, items, totals, payments and message, using Partir to wrap text. Imprimir
 * prefixes printer setup and an optional logo, encodes the text with Codificar, appends the drawer
 * pulse and cut, then chooses EnviarCups or EnviarWindows by platform. Failures to reach or feed
 * the printer surface as InvalidOperationException with a message for the user.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Interfaces;

namespace MiVeterinaria.Printing
{
    /// <summary>
    /// Prints tickets as raw ESC/POS: through the Windows spooler, or through CUPS (`lp -o raw`)
    /// under Mono. 58 mm paper holds 32 columns, any other width 48.
    /// </summary>
    public class ThermalTicketPrinter : ITicketPrinter
    {
        /// <summary>
        /// Imprimir sends this same text, so the preview shows exactly the lines that are printed.
        /// </summary>
        public string VistaPreviaTexto(TicketData ticket) => string.Join("\n", Lineas(ticket)) + "\n";

        public void Imprimir(TicketData ticket, string nombreImpresora)
        {
            // Init comes first because it resets the printer; the code page is set before any text
            // so the bytes Codificar produces print as the intended characters.
            var b = new List<byte> { 0x1B, 0x40, 0x1B, 0x74, 2 };   // ESC @ (init), ESC t 2 (PC850)
            // A logo that is not valid base64 is skipped and the ticket prints without it; the
            // trailing ESC a 0 returns to left alignment for the text.
            if (!string.IsNullOrEmpty(ticket.LogoRaster))
            {
                // The stored logo is already a complete GS v 0 command; it is centred with ESC a 1.
                try { var logo = Convert.FromBase64String(ticket.LogoRaster); b.AddRange(new byte[] { 0x1B, 0x61, 1 }); b.AddRange(logo); b.AddRange(new byte[] { 0x0A, 0x1B, 0x61, 0 }); }
                catch (FormatException) { }
            }
            // The three extra newlines feed blank paper after the last line, ahead of the drawer
            // pulse and the cut.
            b.AddRange(Codificar(VistaPreviaTexto(ticket) + "\n\n\n"));
            if (ticket.AbrirCajon) b.AddRange(new byte[] { 0x1B, 0x70, 0, 25, 250 });   // ESC p: drawer pulse
            b.AddRange(new byte[] { 0x1D, 0x56, 66, 0 });                                // GS V 66 0: feed and cut
            // Under Mono on Linux the platform reports Unix; any other value goes to the Windows
            // spooler.
            if (Environment.OSVersion.Platform == PlatformID.Unix) EnviarCups(b.ToArray(), nombreImpresora);
            else EnviarWindows(b.ToArray(), nombreImpresora);
        }

        private static List<string> Lineas(TicketData t)
        {
            // Only a width of exactly 58 gives 32 columns; 80, 0 or any other value gives 48.
            int w = t.AnchoMm == 58 ? 32 : 48;
            string sep = new string('-', w), m = t.MonedaSimbolo ?? "$";
            var l = new List<string>();
            // Each wrapped piece is padded to (w + length) / 2; for w = 32 and "Centro" (6 chars)
            // that is 19, so 13 spaces precede it.
            void Centro(string s) { foreach (var x in Partir(s, w)) l.Add(x.PadLeft((w + x.Length) / 2)); }
            // The left text is cut so at least one space remains before the right value, which is
            // padded to fill the row; with w = 32 and "$1,250.00" the left text keeps at most 22
            // characters. A right value of w characters or more empties the left text.
            void Fila(string izq, string der) { izq = izq.Length > w - der.Length - 1 ? izq.Substring(0, Math.Max(0, w - der.Length - 1)) : izq; l.Add(izq + der.PadLeft(w - izq.Length)); }
            // Grouping and decimal separator follow the current culture, prefixed with the
            // ticket's symbol or "$" when none is set.
            string D(decimal v) => m + v.ToString("N2", CultureInfo.CurrentCulture);

            Centro(t.NegocioNombre);
            Centro(t.Sucursal);
            Centro(t.Direccion);
            if (!string.IsNullOrWhiteSpace(t.Telefono)) Centro("Tel. " + t.Telefono);
            if (!string.IsNullOrWhiteSpace(t.Rfc)) Centro("RFC: " + t.Rfc);
            l.Add(sep);
            l.AddRange(Partir("Folio: " + t.Folio, w));
            l.Add("Fecha: " + t.Fecha.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(t.Cajero)) l.AddRange(Partir("Cajero: " + t.Cajero, w));
            l.Add(sep);
            foreach (var x in t.Lineas)
            {
                l.AddRange(Partir(x.Nombre, w));
                // "0.###" drops trailing zeros, so 2 prints as "2" and 1.5 as "1.5" in the current
                // culture.
                Fila("  " + x.Cantidad.ToString("0.###", CultureInfo.CurrentCulture) + " x " + D(x.PrecioUnitario), D(x.Importe));
            }
            l.Add(sep);
            Fila("Subtotal", D(t.Subtotal));
            if (t.Descuento != 0) Fila("Descuento", "-" + D(t.Descuento));
            if (t.Impuesto != 0) Fila("Impuesto", D(t.Impuesto));
            Fila("TOTAL", D(t.Total));
            foreach (var p in t.Pagos)
                Fila(string.IsNullOrEmpty(p.Metodo) ? "Pago" : char.ToUpper(p.Metodo[0]) + p.Metodo.Substring(1), D(p.Monto));
            if (t.Recibido > 0) { Fila("Recibido", D(t.Recibido)); Fila("Cambio", D(t.Cambio)); }
            // Each message line is wrapped and centred separately; blank lines in the message
            // produce no rows because Partir yields nothing for them.
            if (!string.IsNullOrWhiteSpace(t.Mensaje)) { l.Add(sep); foreach (var r in t.Mensaje.Replace("\r\n", "\n").Split('\n')) Centro(r); }
            return l;
        }

        /// <summary>Word-wraps to the column count; blank text gives no lines.</summary>
        private static IEnumerable<string> Partir(string s, int w)
        {
            if (string.IsNullOrWhiteSpace(s)) yield break;
            string linea = "";
            // Words join with single spaces while they fit; a word longer than w is cut into
            // w-wide pieces, so with w = 32 a 70-character word gives 32, 32 and 6, and the last 6
            // stay open for the next words.
            foreach (var palabra in s.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                for (var p = palabra; p.Length > 0;)
                {
                    if (linea.Length > 0 && linea.Length + 1 + p.Length <= w) { linea += " " + p; p = ""; }
                    else if (linea.Length > 0) { yield return linea; linea = ""; }
                    else { linea = p.Substring(0, Math.Min(w, p.Length)); p = p.Substring(linea.Length); }
                }
            if (linea.Length > 0) yield return linea;
        }

        private static byte[] Codificar(string texto)
        {
            // The replacement fallback turns characters outside code page 850 into '?' instead of
            // throwing.
            try { return Encoding.GetEncoding(850, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback).GetBytes(texto); }
            catch (Exception x) when (x is ArgumentException || x is NotSupportedException)
            {
                // Without code page 850, accents are dropped ("Atención" -> "Atencion").
                var sb = new StringBuilder();
                // FormD splits an accented letter into its base letter plus a combining mark;
                // marks are dropped and any other non-ASCII character becomes '?', so "ñ" prints
                // as "n" and "€" as "?".
                foreach (var c in texto.Normalize(NormalizationForm.FormD))
                    if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c < 128 ? c : '?');
                return Encoding.ASCII.GetBytes(sb.ToString());
            }
        }

        private static void EnviarCups(byte[] datos, string impresora)
        {
            // "-o raw" passes the bytes through without filtering; with no name given, lp prints
            // to its default destination.
            var psi = new ProcessStartInfo("lp", "-o raw" + (string.IsNullOrWhiteSpace(impresora) ? "" : " -d \"" + impresora.Trim() + "\""))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            Process p;
            // Process.Start raises Win32Exception when the lp command cannot be run.
            try { p = Process.Start(psi); }
            catch (Win32Exception) { throw new InvalidOperationException("No se encontró el comando de impresión 'lp' (CUPS). Instala cups-bsd o configura una impresora."); }
            using (p)
            {
                // Output and error are read asynchronously before writing, so a full pipe from lp
                // cannot block the write below.
                var salida = p.StandardOutput.ReadToEndAsync(); var error = p.StandardError.ReadToEndAsync();
                p.StandardInput.BaseStream.Write(datos, 0, datos.Length);
                // Closing standard input marks the end of the data, letting lp finish and exit.
                p.StandardInput.Close();
                // After 30 seconds the process is killed; a process that has already exited makes
                // Kill throw, which is ignored.
                if (!p.WaitForExit(30000)) { try { p.Kill(); } catch (InvalidOperationException) { } throw new InvalidOperationException("La impresora no respondió a tiempo."); }
                // The trailing period is trimmed because the message below adds its own.
                string detalle = error.Result.Trim().TrimEnd('.');
                if (p.ExitCode != 0)
                    throw new InvalidOperationException("La impresora rechazó el ticket: " + (detalle.Length > 0 ? detalle : "código " + p.ExitCode) + ".");
            }
        }

        /// <summary>
        /// Fields are in the order of the spooler's level-1 document info: document name, output
        /// file (null prints to the printer) and data type, where "RAW" sends the bytes unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DocInfo { public string Nombre = "Ticket Mi Veterinaria"; public string Archivo; public string Tipo = "RAW"; }
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool OpenPrinter(string nombre, out IntPtr h, IntPtr def);
        [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(IntPtr h);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern int StartDocPrinter(IntPtr h, int nivel, [In] DocInfo di);
        [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndDocPrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)] private static extern bool StartPagePrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndPagePrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)] private static extern bool WritePrinter(IntPtr h, byte[] datos, int n, out int escritos);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool GetDefaultPrinter(StringBuilder nombre, ref int n);

        private static void EnviarWindows(byte[] datos, string impresora)
        {
            if (string.IsNullOrWhiteSpace(impresora))
            {
                // The buffer holds 256 characters; a longer default printer name makes the call
                // fail and is reported as no default printer.
                var sb = new StringBuilder(256); int n = sb.Capacity;
                if (!GetDefaultPrinter(sb, ref n)) throw new InvalidOperationException("No hay una impresora predeterminada en Windows.");
                impresora = sb.ToString();
            }
            if (!OpenPrinter(impresora.Trim(), out IntPtr h, IntPtr.Zero))
                throw new InvalidOperationException("No se encontró la impresora \"" + impresora + "\".");
            // The nested finally blocks end the document even when writing fails, then always
            // close the handle opened above.
            try
            {
                // Level 1 matches the DocInfo layout; a zero result means failure, and
                // Win32Exception reads the last system error for the message.
                if (StartDocPrinter(h, 1, new DocInfo()) == 0) throw new InvalidOperationException("La impresora no aceptó el trabajo (" + new Win32Exception().Message + ").");
                try
                {
                    StartPagePrinter(h);
                    // A short write counts as a failure as well, so a partially sent ticket is not
                    // reported as printed.
                    if (!WritePrinter(h, datos, datos.Length, out int escritos) || escritos != datos.Length)
                        throw new InvalidOperationException("No se pudo enviar el ticket a la impresora (" + new Win32Exception().Message + ").");
                    EndPagePrinter(h);
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }
    }
}
