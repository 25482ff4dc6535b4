/*
 * Plain data carriers for the point of sale: captured sale lines and payments, totals, sale and
 * product summaries, refund results, sales and business reports, printable ticket data,
 * cash-session close summaries, purchase lines and scan results. A few members compute values.
 * VentaLinea derives its amounts from quantity, unit price and discount. ResumenNegocio derives an
 * average ticket, ResumenCorte derives the cash expected in the drawer, and CompraLinea derives a
 * line subtotal. The report and ticket lists start empty rather than null, so callers can add to
 * them at once.
 */
using System;
using System.Collections.Generic;
using MiVeterinaria.Core.Enums;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Core.Dtos
{
    // Línea capturada en la venta (o en un ticket pausado).
    public class VentaLinea
    {
        public int ProductoId { get; set; }
        public string Nombre { get; set; }
        public string CodigoBarras { get; set; }
        public string Unidad { get; set; }
        /// <summary>
        /// Cantidad is a decimal, so a line can hold a fractional quantity.
        /// </summary>
        public decimal Cantidad { get; set; }
        /// <summary>
        /// PrecioUnitario is the only price used in the amounts below; PrecioNormal and the
        /// nullable PrecioMayoreo are kept beside it but take part in no calculation in this class.
        /// </summary>
        public decimal PrecioUnitario { get; set; }
        public decimal PrecioNormal { get; set; }
        public decimal? PrecioMayoreo { get; set; }
        /// <summary>
        /// An amount, not a percentage: Importe subtracts it directly from the gross amount.
        /// </summary>
        public decimal Descuento { get; set; }
        public decimal ExistenciaDisponible { get; set; }
        public bool EsPromocion { get; set; }
        public DateTime? ProductoFechaModificacion { get; set; }
        /// <summary>
        /// Example: 2.5 units at 40.00 give an ImporteBruto of 100.00; with a Descuento of 15.00,
        /// Importe is 85.00.
        /// </summary>
        public decimal ImporteBruto => Cantidad * PrecioUnitario;
        public decimal Importe => ImporteBruto - Descuento;
    }

    /// <summary>
    /// Pairs one payment method with the amount paid through it.
    /// </summary>
    public class PagoInput
    {
        public MetodoPago Metodo { get; set; }
        public decimal Monto { get; set; }
    }

    public class TotalesVenta
    {
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
    }

    public class VentaResumen
    {
        public int Id { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public string UsuarioNombre { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
        public string Estado { get; set; }
        public string Conceptos { get; set; }
    }

    public class ProductoVendido
    {
        public string Nombre { get; set; }
        public decimal CantidadVendida { get; set; }
        public decimal ImporteTotal { get; set; }
        public decimal UtilidadEstimada { get; set; }
    }

    public class DevolucionResultado
    {
        public int VentaId { get; set; }
        public string Folio { get; set; }
        public decimal TotalCancelado { get; set; }
        public decimal EfectivoDevuelto { get; set; }
        public bool StockReintegrado { get; set; }
    }

    public class ReporteVentas
    {
        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }
        public int NumeroVentas { get; set; }
        public decimal TotalVendido { get; set; }
        public decimal TotalDescuentos { get; set; }
        public decimal TotalEfectivo { get; set; }
        public decimal TotalTarjeta { get; set; }
        public decimal TotalTransferencia { get; set; }
        public decimal UtilidadEstimada { get; set; }
        /// <summary>
        /// Both lists start empty, so a report with no sales in its range has empty lists rather
        /// than null.
        /// </summary>
        public List<VentaResumen> Ventas { get; set; } = new List<VentaResumen>();
        public List<ProductoVendido> MasVendidos { get; set; } = new List<ProductoVendido>();
    }

    // Resumen del negocio en un periodo, con el día de corte aparte.
    public class ResumenNegocio
    {
        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }
        public int NumeroVentas { get; set; }
        public decimal TotalVendido { get; set; }
        public decimal UtilidadEstimada { get; set; }
        /// <summary>
        /// Guards the division: with no sales the average is 0 rather than an exception. For
        /// example, 1,500.00 over 6 sales gives 250.00.
        /// </summary>
        public decimal TicketPromedio => NumeroVentas == 0 ? 0m : TotalVendido / NumeroVentas;
        public int VentasDelCorte { get; set; }
        public decimal TotalDelCorte { get; set; }
    }

    public class TicketData
    {
        public string NegocioNombre { get; set; }
        public string LogoPng { get; set; }
        public string LogoRaster { get; set; }
        public string Sucursal { get; set; }
        public string Direccion { get; set; }
        public string Telefono { get; set; }
        public string Rfc { get; set; }
        public string Mensaje { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public string Cajero { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
        public decimal Recibido { get; set; }
        public decimal Cambio { get; set; }
        public string MonedaSimbolo { get; set; }
        public int AnchoMm { get; set; }
        public bool AbrirCajon { get; set; }
        /// <summary>
        /// Lines and payments start as empty lists, so a ticket can be built and printed before
        /// anything is added.
        /// </summary>
        public List<TicketLinea> Lineas { get; set; } = new List<TicketLinea>();
        public List<TicketPago> Pagos { get; set; } = new List<TicketPago>();
    }

    public class TicketLinea
    {
        public string Nombre { get; set; }
        public decimal Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal Importe { get; set; }
    }

    public class TicketPago
    {
        public string Metodo { get; set; }
        public decimal Monto { get; set; }
    }

    public class ResumenCorte
    {
        public int CajaSesionId { get; set; }
        public string CajeroNombre { get; set; }
        public DateTime FechaApertura { get; set; }
        public decimal MontoInicial { get; set; }
        public int NumeroVentas { get; set; }
        public decimal TotalVentas { get; set; }
        public decimal TotalEfectivo { get; set; }
        public decimal TotalTarjeta { get; set; }
        public decimal TotalTransferencia { get; set; }
        public decimal TotalEntradas { get; set; }
        public decimal TotalSalidas { get; set; }
        /// <summary>
        /// Opening amount plus cash sales plus TotalEntradas minus TotalSalidas; card and transfer
        /// totals are left out. Example: 500 + 1,200 + 100 − 300 = 1,500.
        /// </summary>
        public decimal EfectivoEsperado => MontoInicial + TotalEfectivo + TotalEntradas - TotalSalidas;
    }

    public class CompraLinea
    {
        public int ProductoId { get; set; }
        public string Nombre { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
        /// <summary>
        /// Example: 12 units at a cost of 8.50 give a subtotal of 102.00.
        /// </summary>
        public decimal Subtotal => Cantidad * CostoUnitario;
    }

    public class EscaneoResultado
    {
        public Producto Producto { get; set; }
    }
}
