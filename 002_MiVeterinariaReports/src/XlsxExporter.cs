namespace MiVeterinaria.Reports
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Text;
    using MiVeterinaria.Core.Dtos;

    /// <summary>
    /// Escribe reportes como libro de Excel (.xlsx) mínimo: una hoja con texto en línea
    /// (t="inlineStr"), números como celdas numéricas y los importes con el símbolo de moneda en
    /// el formato de número. Todo texto pasa por Escapar antes de entrar al XML.
    /// </summary>
    public static class XlsxExporter
    {
        // Índices de estilo en cellXfs de styles.xml: 0 normal, 1 moneda, 2 negrita.
        private const int Normal = 0;
        private const int Moneda = 1;
        private const int Negrita = 2;

        /// <summary>
        /// Exporta el reporte de ventas a .xlsx, con las mismas secciones, encabezados y filas que
        /// CsvExporter.ExportarReporteVentas.
        /// </summary>
        public static void ExportarReporteVentas(ReporteVentas rep, string monedaSimbolo, string rutaArchivo)
        {
            if (rep == null) throw new ArgumentNullException("rep");
            var filas = new StringBuilder();
            int n = 0;
            Fila(filas, ref n, Texto("Reporte de ventas", Negrita));
            Fila(filas, ref n, Texto("Desde"), Texto(rep.Desde.ToString("dd/MM/yyyy HH:mm")));
            Fila(filas, ref n, Texto("Hasta"), Texto(rep.Hasta.ToString("dd/MM/yyyy HH:mm")));
            n++;
            Fila(filas, ref n, Texto("Número de ventas"), Numero(rep.NumeroVentas));
            Fila(filas, ref n, Texto("Total vendido"), Numero(rep.TotalVendido, Moneda));
            Fila(filas, ref n, Texto("Total descuentos"), Numero(rep.TotalDescuentos, Moneda));
            Fila(filas, ref n, Texto("Efectivo"), Numero(rep.TotalEfectivo, Moneda));
            Fila(filas, ref n, Texto("Tarjeta"), Numero(rep.TotalTarjeta, Moneda));
            Fila(filas, ref n, Texto("Transferencia"), Numero(rep.TotalTransferencia, Moneda));
            Fila(filas, ref n, Texto("Utilidad estimada"), Numero(rep.UtilidadEstimada, Moneda));
            n++;
            Fila(filas, ref n,
                Texto("Folio", Negrita),
                Texto("Fecha", Negrita),
                Texto("Cajero", Negrita),
                Texto("Conceptos (cantidad x descripción; precio unitario = importe de línea)", Negrita),
                Texto("Descuento", Negrita),
                Texto("Total", Negrita),
                Texto("Estado", Negrita));
            foreach (VentaResumen v in rep.Ventas)
            {
                Fila(filas, ref n,
                    Texto(v.Folio),
                    Texto(v.Fecha.ToString("dd/MM/yyyy HH:mm")),
                    Texto(v.UsuarioNombre),
                    Texto(v.Conceptos),
                    Numero(v.Descuento, Moneda),
                    Numero(v.Total, Moneda),
                    Texto(v.Estado));
            }
            n++;
            Fila(filas, ref n, Texto("Servicios y conceptos más vendidos", Negrita));
            Fila(filas, ref n,
                Texto("Servicio / concepto", Negrita),
                Texto("Cantidad", Negrita),
                Texto("Importe", Negrita),
                Texto("Utilidad estimada", Negrita));
            // La cantidad queda con formato General, que muestra 2.5 como 2.5 y 3 como 3.
            foreach (ProductoVendido p in rep.MasVendidos)
                Fila(filas, ref n,
                    Texto(p.Nombre),
                    Numero(p.CantidadVendida),
                    Numero(p.ImporteTotal, Moneda),
                    Numero(p.UtilidadEstimada, Moneda));

            // Igual que en PdfReporter, un símbolo nulo o vacío se toma como "$". Va entre
            // comillas en el formato, así que una comilla dentro del símbolo se quita.
            string simbolo = string.IsNullOrEmpty(monedaSimbolo) ? "$" : monedaSimbolo.Replace("\"", "");
            string formatoMoneda = "\"" + simbolo + "\"#,##0.00";

            using (var zip = new ZipArchive(File.Create(rutaArchivo), ZipArchiveMode.Create))
            {
                Parte(zip, "[Content_Types].xml",
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                    "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                    "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                    "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>" +
                    "</Types>");
                Parte(zip, "_rels/.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                    "</Relationships>");
                Parte(zip, "xl/workbook.xml",
                    "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                    "<sheets><sheet name=\"Reporte de ventas\" sheetId=\"1\" r:id=\"rId1\"/></sheets>" +
                    "</workbook>");
                Parte(zip, "xl/_rels/workbook.xml.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                    "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>" +
                    "</Relationships>");
                // Anchos de columna: la D (conceptos) es la más ancha.
                Parte(zip, "xl/worksheets/sheet1.xml",
                    "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
                    "<cols><col min=\"1\" max=\"3\" width=\"20\" customWidth=\"1\"/>" +
                    "<col min=\"4\" max=\"4\" width=\"60\" customWidth=\"1\"/>" +
                    "<col min=\"5\" max=\"7\" width=\"14\" customWidth=\"1\"/></cols>" +
                    "<sheetData>" + filas + "</sheetData>" +
                    "</worksheet>");
                // Excel exige los dos rellenos (none y gray125) y un borde aunque no se usen.
                Parte(zip, "xl/styles.xml",
                    "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
                    "<numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"" + Escapar(formatoMoneda) + "\"/></numFmts>" +
                    "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font>" +
                    "<font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
                    "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
                    "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
                    "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
                    "<cellXfs count=\"3\">" +
                    "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
                    "<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>" +
                    "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
                    "</cellXfs>" +
                    "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>" +
                    "</styleSheet>");
            }
        }

        // ---- auxiliares ----

        /// <summary>
        /// Agrega una fila con sus celdas en las columnas A, B, C... Cada celda llega sin su
        /// referencia (ver Texto y Numero), que se pone aquí.
        /// </summary>
        private static void Fila(StringBuilder sb, ref int n, params string[] celdas)
        {
            n++;
            sb.Append("<row r=\"").Append(n).Append("\">");
            for (int i = 0; i < celdas.Length; i++)
                sb.Append("<c r=\"").Append((char)('A' + i)).Append(n).Append('"').Append(celdas[i]);
            sb.Append("</row>");
        }

        /// <summary>
        /// Celda de texto en línea. Un valor nulo queda como celda vacía.
        /// </summary>
        private static string Texto(string valor, int estilo = Normal)
        {
            return Estilo(estilo) + " t=\"inlineStr\"><is><t xml:space=\"preserve\">" + Escapar(valor) + "</t></is></c>";
        }

        /// <summary>
        /// Celda numérica, siempre con punto decimal sin importar la cultura del equipo.
        /// </summary>
        private static string Numero(decimal valor, int estilo = Normal)
        {
            return Estilo(estilo) + "><v>" + valor.ToString(CultureInfo.InvariantCulture) + "</v></c>";
        }

        private static string Estilo(int estilo)
        {
            return estilo == Normal ? "" : " s=\"" + estilo + "\"";
        }

        private static void Parte(ZipArchive zip, string nombre, string xml)
        {
            // UTF-8 sin BOM, con la declaración XML al inicio de cada parte.
            using (var w = new StreamWriter(zip.CreateEntry(nombre).Open(), new UTF8Encoding(false)))
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml);
        }

        /// <summary>
        /// Escapa un valor para XML (&amp;, &lt;, &gt;, comillas). Los caracteres de control que
        /// XML 1.0 no admite se omiten; el retorno de carro se conserva como &amp;#13;.
        /// </summary>
        private static string Escapar(string valor)
        {
            if (valor == null) return "";
            var sb = new StringBuilder(valor.Length);
            foreach (char c in valor)
            {
                if (c == '&') sb.Append("&amp;");
                else if (c == '<') sb.Append("&lt;");
                else if (c == '>') sb.Append("&gt;");
                else if (c == '"') sb.Append("&quot;");
                else if (c == '\r') sb.Append("&#13;");
                else if ((c < ' ' && c != '\t' && c != '\n') || c == '\uFFFE' || c == '\uFFFF') continue;
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
