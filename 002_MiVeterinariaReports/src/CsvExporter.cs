/*
 * Turns sales-report data, or any table of strings, into comma-separated text. The text is built
 * whole in a StringBuilder and then written in a single call by Escribir. Every text cell goes
 * through Campo for quoting, while numeric amounts are formatted directly and appended unquoted.
 * The sales export writes its blocks one after another, separated by blank lines: the date range,
 * the summary totals, one row per sale, and the best-selling concepts.
 */
namespace MiVeterinaria.Reports
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using MiVeterinaria.Core.Dtos;

    public static class CsvExporter
    {
        /// <summary>
        /// Exporta el reporte de ventas a CSV (UTF-8 con BOM, para Excel).
        /// </summary>
        public static void ExportarReporteVentas(ReporteVentas rep, string rutaArchivo)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Reporte de ventas");
            // Dates use a day/month/year, 24-hour pattern; Campo quotes them only if the formatted
            // text contains a comma, quote or line break.
            sb.AppendLine("Desde," + Campo(rep.Desde.ToString("dd/MM/yyyy HH:mm")));
            sb.AppendLine("Hasta," + Campo(rep.Hasta.ToString("dd/MM/yyyy HH:mm")));
            sb.AppendLine();
            sb.AppendLine("Número de ventas," + rep.NumeroVentas);
            sb.AppendLine("Total vendido," + rep.TotalVendido.ToString("0.00"));
            sb.AppendLine("Total descuentos," + rep.TotalDescuentos.ToString("0.00"));
            sb.AppendLine("Efectivo," + rep.TotalEfectivo.ToString("0.00"));
            sb.AppendLine("Tarjeta," + rep.TotalTarjeta.ToString("0.00"));
            sb.AppendLine("Transferencia," + rep.TotalTransferencia.ToString("0.00"));
            sb.AppendLine("Utilidad estimada," + rep.UtilidadEstimada.ToString("0.00"));
            sb.AppendLine();
            // The header has seven columns and no comma inside the parenthesised text, so it
            // matches the seven fields joined for each sale below.
            sb.AppendLine("Folio,Fecha,Cajero,Conceptos (cantidad x descripción; precio unitario = importe de línea),Descuento,Total,Estado");
            foreach (VentaResumen v in rep.Ventas)
            {
                sb.AppendLine(string.Join(",",
                    Campo(v.Folio),
                    Campo(v.Fecha.ToString("dd/MM/yyyy HH:mm")),
                    Campo(v.UsuarioNombre),
                    Campo(v.Conceptos),
                    v.Descuento.ToString("0.00"),
                    v.Total.ToString("0.00"),
                    Campo(v.Estado)));
            }
            sb.AppendLine();
            sb.AppendLine("Servicios y conceptos más vendidos");
            sb.AppendLine("Servicio / concepto,Cantidad,Importe,Utilidad estimada");
            // "0.###" drops trailing zeros and keeps at most three decimals: a quantity of 2.5 is
            // written as 2.5, and 3 as 3.
            foreach (ProductoVendido p in rep.MasVendidos)
                sb.AppendLine(string.Join(",",
                    Campo(p.Nombre),
                    p.CantidadVendida.ToString("0.###"),
                    p.ImporteTotal.ToString("0.00"),
                    p.UtilidadEstimada.ToString("0.00")));

            Escribir(rutaArchivo, sb.ToString());
        }

        /// <summary>
        /// Exporta una tabla genérica (encabezados + filas de texto) a CSV.
        /// </summary>
        public static void ExportarTabla(string titulo, IList<string> encabezados,
            IEnumerable<IList<string>> filas, string rutaArchivo)
        {
            var sb = new StringBuilder();
            // A non-empty title is escaped and takes the first line, followed by a blank line; a
            // null or empty title puts the header row first.
            if (!string.IsNullOrEmpty(titulo)) { sb.AppendLine(Campo(titulo)); sb.AppendLine(); }
            var cab = new List<string>();
            foreach (string h in encabezados) cab.Add(Campo(h));
            sb.AppendLine(string.Join(",", cab));
            // Each cell of each row is escaped on its own, and a null cell becomes an empty field.
            foreach (var fila in filas)
            {
                var celdas = new List<string>();
                foreach (string c in fila) celdas.Add(Campo(c));
                sb.AppendLine(string.Join(",", celdas));
            }
            Escribir(rutaArchivo, sb.ToString());
        }

        // ---- auxiliares ----

        private static void Escribir(string ruta, string contenido)
        {
            // WriteAllText replaces any existing file at the path; passing true to UTF8Encoding
            // writes the byte-order mark, so spreadsheet programs read accented text as UTF-8.
            System.IO.File.WriteAllText(ruta, contenido, new UTF8Encoding(true));
        }

        /// <summary>
        /// Escapa un valor para CSV (comilla, coma, salto de línea → comillas).
        /// </summary>
        private static string Campo(string valor)
        {
            if (valor == null) return "";
            // A value with a comma, quote, CR or LF is wrapped in quotes, with inner quotes
            // doubled: Dijo "hola", ok becomes "Dijo ""hola"", ok". Other values, including ones
            // with leading spaces, pass through unchanged.
            if (valor.Contains(",") || valor.Contains("\"") || valor.Contains("\n") || valor.Contains("\r"))
                return "\"" + valor.Replace("\"", "\"\"") + "\"";
            return valor;
        }
    }
}
