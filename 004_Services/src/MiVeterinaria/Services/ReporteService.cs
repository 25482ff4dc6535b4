/*
 * Thin layer over the sales repository and the exporters. Each report method turns calendar dates
 * into an inclusive range that runs from midnight of the first day to the last tick of the last
 * day. The export methods add the business name and currency symbol read from
 * ConfiguracionService.
 */
using System;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Data;
using MiVeterinaria.Reports;

namespace MiVeterinaria.Services
{
    public class ReporteService
    {
        private readonly IVentaRepository _ventas;
        private readonly ConfiguracionService _config;
        public ReporteService(IVentaRepository ventas, ConfiguracionService config) { _ventas = ventas; _config = config; }

        public ReporteVentas VentasDelDia(DateTime dia, int topProductos = 20)
        {
            // Any time on a given day yields 00:00:00 of that day through 23:59:59.9999999 of the
            // same day, so sales at the very end of the day are included.
            var desde = dia.Date; var hasta = dia.Date.AddDays(1).AddTicks(-1);
            return _ventas.GenerarReporte(desde, hasta, topProductos);
        }

        public ReporteVentas VentasRango(DateTime desde, DateTime hasta, int topProductos = 20)
        {
            // Both ends are truncated to their date first. A range from day A at 15:00 to day B at
            // 09:00 therefore still covers all of A and all of B.
            return _ventas.GenerarReporte(desde.Date, hasta.Date.AddDays(1).AddTicks(-1), topProductos);
        }

        /// <summary>
        /// The third argument is the last day at midnight, separate from the inclusive end tick
        /// passed as the second argument.
        /// </summary>
        public ResumenNegocio ResumenNegocio(DateTime desde, DateTime hasta)
            => _ventas.GenerarResumenNegocio(desde.Date, hasta.Date.AddDays(1).AddTicks(-1), hasta.Date);

        public void ExportarPdf(ReporteVentas rep, string rutaArchivo)
        {
            PdfReporter.GenerarReporteVentas(rep, _config.NegocioNombre, _config.MonedaSimbolo, rutaArchivo);
        }

        public void ExportarCsv(ReporteVentas rep, string rutaArchivo) => CsvExporter.ExportarReporteVentas(rep, rutaArchivo);
        public void ExportarExcel(ReporteVentas rep, string rutaArchivo) => XlsxExporter.ExportarReporteVentas(rep, _config.MonedaSimbolo, rutaArchivo);
    }
}
