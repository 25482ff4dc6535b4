using System;
using System.Collections.Generic;

namespace MiVeterinaria.Core.Models
{
    public class Producto
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string CodigoBarras { get; set; }
        public string Clave { get; set; }
        public int? CategoriaId { get; set; }
        public string CategoriaNombre { get; set; }
        public decimal PrecioVenta { get; set; }
        /// <summary>
        /// Null means no wholesale price is set, which is different from a price of 0.
        /// </summary>
        public decimal? PrecioMayoreo { get; set; }
        public decimal Costo { get; set; }
        /// <summary>
        /// Stock and minimum stock are decimals, so fractional quantities are possible.
        /// </summary>
        public decimal Existencia { get; set; }
        public decimal StockMinimo { get; set; }
        /// <summary>
        /// New products default to the "pieza" unit.
        /// </summary>
        public string Unidad { get; set; } = "pieza";
        public bool Activo { get; set; } = true;
        // Un producto nuevo se vende salvo que se marque sólo como insumo.
        public bool EsVendible { get; set; } = true;
        /// <summary>
        /// This flag is separate from EsVendible, so a product can be both sellable and a supply,
        /// or neither.
        /// </summary>
        public bool EsInsumo { get; set; }
        public DateTime FechaModificacion { get; set; }
    }

    public class Categoria
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public bool Activo { get; set; } = true;
    }

    public class InventarioMovimiento
    {
        public int Id { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        public string Tipo { get; set; }
        public decimal Cantidad { get; set; }
        public decimal ExistenciaResultante { get; set; }
        public string Motivo { get; set; }
        public string Referencia { get; set; }
        public int? UsuarioId { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class Venta
    {
        public int Id { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        /// <summary>
        /// Not nullable here, unlike Consulta.CajaSesionId, so a sale always carries a session id.
        /// It is 0 when not assigned.
        /// </summary>
        public int CajaSesionId { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
        public string Estado { get; set; }
        public int? PendienteId { get; set; }
        public int? ConsultaId { get; set; }
        public string MotivoCancelacion { get; set; }
        public DateTime? FechaCancelacion { get; set; }
        public List<DetalleVenta> Detalles { get; set; } = new List<DetalleVenta>();
        /// <summary>
        /// A sale can hold several payments, one per method used.
        /// </summary>
        public List<PagoVenta> Pagos { get; set; } = new List<PagoVenta>();
    }

    public class DetalleVenta
    {
        public int Id { get; set; }
        public int VentaId { get; set; }
        public int ProductoId { get; set; }
        public string Descripcion { get; set; }
        public decimal Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal CostoUnitario { get; set; }
        public decimal Descuento { get; set; }
        // Importe neto de la línea (ya con descuento).
        public decimal Subtotal { get; set; }
    }

    public class PagoVenta
    {
        public int Id { get; set; }
        public int VentaId { get; set; }
        public string Metodo { get; set; }
        public decimal Monto { get; set; }
    }

    public class VentaDiaResumen
    {
        public string SucursalNombre { get; set; }
        public string Fecha { get; set; }
        public decimal Total { get; set; }
        public int Tickets { get; set; }
    }

    public class Pendiente
    {
        public int Id { get; set; }
        public int Numero { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public DateTime Fecha { get; set; }
        public decimal DescuentoGeneral { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// A count kept apart from Lineas; nothing here keeps the two in step.
        /// </summary>
        public int Partidas { get; set; }
        /// <summary>
        /// Starts empty so lines can be added without a null check.
        /// </summary>
        public List<Dtos.VentaLinea> Lineas { get; set; } = new List<Dtos.VentaLinea>();
    }

    public class CajaSesion
    {
        public int Id { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public DateTime FechaApertura { get; set; }
        public decimal MontoInicial { get; set; }
        public DateTime? FechaCierre { get; set; }
        public string Estado { get; set; }
    }

    public class MovimientoCaja
    {
        public int Id { get; set; }
        public int CajaSesionId { get; set; }
        public string Tipo { get; set; }
        public decimal Monto { get; set; }
        public string Motivo { get; set; }
        public int UsuarioId { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class CorteCaja
    {
        public int Id { get; set; }
        public int CajaSesionId { get; set; }
        public DateTime Fecha { get; set; }
        public decimal TotalVentas { get; set; }
        public decimal TotalEfectivo { get; set; }
        public decimal TotalTarjeta { get; set; }
        public decimal TotalTransferencia { get; set; }
        public decimal EfectivoEsperado { get; set; }
        public decimal EfectivoReal { get; set; }
        public decimal Diferencia { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public decimal MontoInicial { get; set; }
        public DateTime FechaApertura { get; set; }
    }

    public class Compra
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable, so a purchase can be recorded without a supplier.
        /// </summary>
        public int? ProveedorId { get; set; }
        public string ProveedorNombre { get; set; }
        public DateTime Fecha { get; set; }
        public decimal Total { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public string Nota { get; set; }
        /// <summary>
        /// Starts empty, like the other detail lists, so lines can be added directly.
        /// </summary>
        public List<DetalleCompra> Detalles { get; set; } = new List<DetalleCompra>();
    }

    public class DetalleCompra
    {
        public int Id { get; set; }
        public int CompraId { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
        public decimal Subtotal { get; set; }
    }

    public class Proveedor
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Contacto { get; set; }
        public string Telefono { get; set; }
        public string Correo { get; set; }
        public bool Activo { get; set; } = true;
    }

    public class Promocion
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        public decimal PrecioPromo { get; set; }
        public DateTime? Desde { get; set; }
        public DateTime? Hasta { get; set; }
        public bool Activo { get; set; } = true;
    }
}
