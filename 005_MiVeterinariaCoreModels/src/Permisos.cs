/*
 * Holds permission codes as string constants, each a lowercase dot-separated key, so the same text
 * need not be typed by hand in several places.
 */
namespace MiVeterinaria.Core.Models
{
    public static class Permisos
    {
        /// <summary>
        /// Transfer permissions all share the "traspasos." prefix and split viewing, returning,
        /// sending, receiving and configuring into separate codes.
        /// </summary>
        public const string TraspasosVer = "traspasos.ver";
        public const string TraspasosDevolver = "traspasos.devolver";
        public const string TraspasosEnviar = "traspasos.enviar";
        public const string TraspasosRecibir = "traspasos.recibir";
        public const string TraspasosConfigurar = "traspasos.configurar";
        public const string VentaCancelar = "venta.cancelar";
        public const string VentaDescuento = "venta.descuento";
        public const string ProductosAdministrar = "productos.administrar";
        /// <summary>
        /// The value begins with singular "producto." while ProductosAdministrar uses "productos.",
        /// so the two keys differ in their first segment.
        /// </summary>
        public const string ProductoEliminar = "producto.eliminar";
        public const string InventarioAjustar = "inventario.ajustar";
        public const string CajaSalida = "caja.salida";
        public const string CajaCorte = "caja.corte";
        public const string UsuariosAdministrar = "usuarios.administrar";
        public const string ConfiguracionEditar = "configuracion.editar";
        public const string ReportesVer = "reportes.ver";
        public const string RespaldoAdministrar = "respaldo.administrar";
        /// <summary>
        /// The stored value orders its segments as "sucursales.stock", the reverse of the constant
        /// name.
        /// </summary>
        public const string StockSucursalesVer = "sucursales.stock.ver";
        /// <summary>
        /// The value sits under the "compras." prefix although the name starts with Productos.
        /// </summary>
        public const string ProductosCapturar = "compras.productos.capturar";
        public const string ComprasAdministrar = "compras.administrar";
        public const string ProveedoresAdministrar = "proveedores.administrar";
        public const string ConsultasGestionar = "consultas.gestionar";
        public const string ServiciosGestionar = "servicios.gestionar";
        public const string MascotasGestionar = "mascotas.gestionar";
        /// <summary>
        /// Laboratory and prescriptions each pair a "ver" code with a separate "gestionar" code.
        /// </summary>
        public const string LaboratorioVer = "laboratorio.ver";
        public const string LaboratorioGestionar = "laboratorio.gestionar";
        public const string RecetasVer = "recetas.ver";
        public const string RecetasGestionar = "recetas.gestionar";
    }
}
