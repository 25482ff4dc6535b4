using System;
using System.Collections.Generic;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Enums;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// Reglas de negocio de la venta. La validación de stock y decremento atómico
    /// vive en el repositorio (dentro de una transacción), aquí se hace la validación previa
    /// y se calculan totales/cambio.
    /// </summary>
    public class VentaService
    {
        private readonly IVentaRepository _ventas;
        private readonly IProductoRepository _productos;
        private readonly ConfiguracionService _config;
        private readonly ITicketPrinter _printer;

        public VentaService(IVentaRepository ventas, IProductoRepository productos, ConfiguracionService config, ITicketPrinter printer)
        {
            _ventas = ventas;
            _productos = productos;
            _config = config;
            _printer = printer;
        }

        /// <summary>
        /// Subtotal is the sum of gross line amounts. Line discounts plus the general discount form
        /// one discount that is floored at zero. Tax applies to what remains after the discount.
        /// </summary>
        public TotalesVenta CalcularTotales(IList<VentaLinea> lineas, decimal descuentoGeneral)
        {
            decimal subtotalBruto = 0m, descLineas = 0m;
            foreach (var l in lineas)
            {
                subtotalBruto += l.ImporteBruto;
                descLineas += l.Descuento;
            }
            decimal descuento = descLineas + descuentoGeneral;
            if (descuento < 0m) descuento = 0m;

            decimal baseImponible = subtotalBruto - descuento;
            // A discount larger than the subtotal yields a zero base instead of a negative total
            // here; RegistrarVentaInterna rejects that case separately.
            if (baseImponible < 0m) baseImponible = 0m;

            decimal impuesto = 0m, total;
            if (_config.ImpuestoActivo)
            {
                decimal tasa = _config.ImpuestoTasa; // ej 0.16
                // With tax included the total stays as the base and the tax is extracted from it.
                // For example, base 116.00 at rate 0.16 gives 116 - 116/1.16 = 16.00 tax and a
                // total of 116.00.
                if (_config.ImpuestoIncluido)
                {
                    total = baseImponible;
                    impuesto = Math.Round(baseImponible - (baseImponible / (1m + tasa)), 2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    // With tax excluded it is added on top. For example, base 100.00 at 0.16 gives
                    // 16.00 tax and a total of 116.00. Both branches round half away from zero to
                    // two decimals.
                    impuesto = Math.Round(baseImponible * tasa, 2, MidpointRounding.AwayFromZero);
                    total = baseImponible + impuesto;
                }
            }
            else
            {
                total = baseImponible;
            }

            return new TotalesVenta
            {
                Subtotal = subtotalBruto,
                Descuento = descuento,
                Impuesto = impuesto,
                Total = Math.Round(total, 2, MidpointRounding.AwayFromZero)
            };
        }

        /// <summary>
        /// Registra la venta de una ORDEN (origen peluquería). Difiere de la venta normal en
        /// dos puntos críticos y por eso usa un overload dedicado:
        ///  1. Los totales NO se recalculan desde el carrito: el operador editó renglones de
        ///     servicio, así que aplicar el impuesto capturado (IVA incluido) sobre un carrito
        ///     cuyo precio ya trae impuesto lo descontaría dos veces. Se usan los totales que
        ///     devolvió el cálculo de la orden.
        ///  2. La orden se cobra en la MISMA transacción que la venta: al confirmarse la
        ///     venta, la orden queda "cobrada" con su folio. Si cualquier paso falla, no queda
        ///     ni venta ni orden cobrada.
        /// El descuento de promoción ya viene incluido en los totales (se capturó sobre el
        /// precio del servicio antes de generarlos), de modo que NO se vuelve a sumar.
        /// </summary>
        public Venta RegistrarVentaConTotales(IList<VentaLinea> lineas, IList<PagoInput> pagos,
            decimal descuentoGeneral, Core.Dtos.TotalesVenta totalesGuardados,
            int usuarioId, int cajaSesionId, int consultaId, out decimal cambio)
        {
            // Order sales must bring their own totals and a positive order id; there is no pending
            // ticket on this path.
            if (totalesGuardados == null) throw new ArgumentNullException("totalesGuardados");
            if (consultaId <= 0) throw new ArgumentOutOfRangeException("consultaId");
            return RegistrarVentaInterna(lineas, pagos, descuentoGeneral, totalesGuardados,
                usuarioId, cajaSesionId, null, consultaId, out cambio);
        }

        public Venta RegistrarVenta(IList<VentaLinea> lineas, IList<PagoInput> pagos,
            decimal descuentoGeneral, int usuarioId, int cajaSesionId, out decimal cambio)
            => RegistrarVenta(lineas, pagos, descuentoGeneral, usuarioId, cajaSesionId, null, out cambio);

        /// <summary>
        /// Registra la venta. <paramref name="pagos"/> trae los importes de cada método.
        /// Devuelve la venta con su folio; el <paramref name="cambio"/> se devuelve aparte.
        /// Si <paramref name="pendienteId"/> tiene valor, se cobra un ticket en espera y se
        /// elimina de las pausadas dentro de la misma transacción (todo o nada).
        /// </summary>
        public Venta RegistrarVenta(
            IList<VentaLinea> lineas,
            IList<PagoInput> pagos,
            decimal descuentoGeneral,
            int usuarioId,
            int cajaSesionId,
            int? pendienteId,
            out decimal cambio)
            => RegistrarVentaInterna(lineas, pagos, descuentoGeneral, null, usuarioId, cajaSesionId, pendienteId, null, out cambio);

        private Venta RegistrarVentaInterna(
            IList<VentaLinea> lineas,
            IList<PagoInput> pagos,
            decimal descuentoGeneral,
            Core.Dtos.TotalesVenta totalesGuardados,
            int usuarioId,
            int cajaSesionId,
            int? pendienteId,
            int? consultaId,
            out decimal cambio)
        {
            // The out parameter has to be assigned before any validation can throw.
            cambio = 0m;

            if (lineas == null || lineas.Count == 0)
                throw new VentaException("No hay productos en el ticket.");
            if (pagos == null || pagos.Count == 0)
                throw new VentaException("No se indicó una forma de pago.");
            if (descuentoGeneral < 0m)
                throw new VentaException("El descuento general no puede ser negativo.");

            /* ---- Validar TODO contra los datos VIGENTES en la base antes de abrir la venta ----
               El carrito (caja) y los renglones (órdenes) traen precio, costo, nombre y
               existencia capturados cuando se escanearon/registraron. Entre ese paso y
               esta confirmación un administrador pudo editarlos o darlos de baja; cobrarlos
               tal cual daría precio/COGS/stock incongruentes en el kardex.
               Se recarga cada producto por id y se exige que NO haya cambiado: si cambió,
               se aborta con un mensaje accionable (re-escanear el producto vuelve a tomar
               los datos vigentes). Dos renglones del MISMO producto suman su cantidad. */
            var porProducto = new Dictionary<int, decimal>();
            var productosVig = new Dictionary<int, Producto>();
            foreach (var l in lineas)
            {
                // Zero or negative quantities are rejected, so every line contributes to stock and
                // amounts.
                if (l.Cantidad <= 0m)
                    throw new VentaException("La cantidad de '" + l.Nombre + "' debe ser mayor a cero.");
                if (l.PrecioUnitario < 0m)
                    throw new VentaException("El precio de '" + l.Nombre + "' no puede ser negativo.");
                decimal importe = l.ImporteBruto;
                // A line discount must lie between zero and the line's gross amount inclusive.
                if (l.Descuento < 0m || l.Descuento > importe)
                    throw new VentaException("El descuento de '" + l.Nombre + "' no es válido.");
                // Lines with ProductoId of zero or less skip the catalogue, stock and change
                // checks and are recorded with zero cost.
                if (l.ProductoId > 0)
                {
                    decimal acum;
                    // When the key is missing, TryGetValue leaves acum at 0, so repeated lines of
                    // the same product add up.
                    porProducto.TryGetValue(l.ProductoId, out acum);
                    porProducto[l.ProductoId] = acum + l.Cantidad;
                }
            }
            // There is one repository read per distinct product, not per line.
            foreach (var kv in porProducto)
            {
                var prod = _productos.ObtenerPorId(kv.Key);
                if (prod == null)
                    throw new VentaException("Uno de los productos del ticket ya no existe.");
                if (!prod.Activo)
                    throw new VentaException("El producto '" + prod.Nombre + "' fue dado de baja. Retírelo del ticket.");
                if (!prod.EsVendible)
                    throw new VentaException("El artículo '" + prod.Nombre + "' es un insumo interno y no puede cobrarse al público.");
                // Cada renglón que se va a cobrar debe seguir siendo el mismo artículo.
                foreach (var l in lineas)
                {
                    if (l.ProductoId != kv.Key) continue;
                    // Null and empty barcodes count as equal, and unit comparison ignores case.
                    // Promotion lines are exempt from the normal-price check because their price
                    // intentionally differs.
                    bool rastreable =
                        string.Equals(l.Nombre, prod.Nombre, StringComparison.Ordinal) &&
                        string.Equals(l.CodigoBarras ?? "", prod.CodigoBarras ?? "", StringComparison.Ordinal) &&
                        string.Equals(l.Unidad ?? "", prod.Unidad ?? "", StringComparison.OrdinalIgnoreCase) &&
                        (l.EsPromocion || l.PrecioNormal == prod.PrecioVenta) &&
                        l.PrecioMayoreo == prod.PrecioMayoreo;
                    if (!rastreable)
                        throw new VentaException("El producto '" + l.Nombre +
                            "' cambió después de agregarlo. Retírelo y vuelva a escanearlo.");
                }
                // Existencia vigente (el carrito la muestra para evitar ventas inviables).
                if (prod.Existencia < kv.Value)
                    throw new VentaException("Existencia insuficiente de '" + prod.Nombre +
                        "'. Disponible: " + prod.Existencia + ".");
                // This current product is kept so the detail rows take today's cost, not the one
                // captured in the cart.
                productosVig[kv.Key] = prod;
            }

            // Totales: con totalesGuardados (origen orden) se usan TAL CUAL los calculó la
            // orden —recalcular aquí duplicaría el IVA sobre un carrito que ya lo incluye—,
            // pero solo si siguen siendo coherentes con los renglones (mismo piso que la
            // venta normal: subtotal=Σ bruto, descuento=Σ renglón+general, total≥0).
            var calculados = CalcularTotales(lineas, descuentoGeneral);
            var totales = totalesGuardados ?? calculados;
            if (totalesGuardados != null)
            {
                // Only subtotal and discount are compared, with a 0.01 tolerance for rounding. Tax
                // and total are taken from the order as they stand.
                if (Math.Abs(totales.Subtotal - calculados.Subtotal) > 0.01m ||
                    Math.Abs(totales.Descuento - calculados.Descuento) > 0.01m)
                    throw new VentaException("Los servicios de la orden cambiaron después de calcular el total.");
                if (totales.Subtotal < 0m || totales.Descuento < 0m ||
                    totales.Impuesto < 0m || totales.Total < 0m)
                    throw new VentaException("Los totales guardados de la orden no son válidos.");
            }
            // This applies to both paths, including saved order totals.
            if (totales.Descuento > totales.Subtotal)
                throw new VentaException("El descuento total no puede superar el subtotal de la venta.");

            decimal aplicado = 0m, efectivo = 0m, noEfectivo = 0m;
            foreach (var p in pagos)
            {
                if (p == null) throw new VentaException("La forma de pago no es válida.");
                if (p.Monto < 0m) throw new VentaException("Los importes de pago no pueden ser negativos.");
                // Zero amounts are ignored before the method is checked, so they never reach the
                // sale.
                if (p.Monto == 0m) continue;
                // This rejects integers cast to MetodoPago that match no defined member.
                if (!Enum.IsDefined(typeof(MetodoPago), p.Metodo)) throw new VentaException("La forma de pago no es válida.");
                if (p.Metodo == MetodoPago.Credito)
                    throw new VentaException("Las ventas a crédito están deshabilitadas hasta contar con cuentas por cobrar y un cliente asociado.");
                aplicado += p.Monto;
                if (p.Metodo == MetodoPago.Efectivo) efectivo += p.Monto;
                else noEfectivo += p.Monto;
            }

            // Change can only come out of cash, so card or transfer amounts above the total cannot
            // be returned.
            if (noEfectivo > totales.Total + 0.0001m)
                throw new VentaException("Los pagos con tarjeta o transferencia superan el total de la venta.");

            // The 0.0001 tolerance keeps decimal noise from rejecting an exact payment.
            if (aplicado + 0.0001m < totales.Total)
                throw new VentaException("El pago (" + aplicado.ToString("N2") + ") es menor al total (" + totales.Total.ToString("N2") + ").");

            // Cash covers only what non-cash payments leave unpaid. For example, a total of 300
            // with card 100 and cash 500 leaves 200 for cash, so the change is 300.
            decimal porCobrarEnEfectivo = totales.Total - noEfectivo < 0m ? 0m : totales.Total - noEfectivo;
            cambio = efectivo - porCobrarEnEfectivo;
            if (cambio < 0m) cambio = 0m;

            var venta = new Venta
            {
                UsuarioId = usuarioId,
                CajaSesionId = cajaSesionId,
                Subtotal = totales.Subtotal,
                Descuento = totales.Descuento,
                Impuesto = totales.Impuesto,
                Total = totales.Total,
                PendienteId = pendienteId,
                ConsultaId = consultaId
            };

            foreach (var l in lineas)
            {
                // Detail rows keep the captured price and discount, but take cost from the current
                // product.
                venta.Detalles.Add(new DetalleVenta
                {
                    ProductoId = l.ProductoId,
                    Descripcion = l.Nombre,
                    Cantidad = l.Cantidad,
                    PrecioUnitario = l.PrecioUnitario,
                    CostoUnitario = (l.ProductoId > 0 && productosVig.ContainsKey(l.ProductoId))
                        ? productosVig[l.ProductoId].Costo : 0m,
                    Descuento = l.Descuento,
                    Subtotal = l.Importe
                });
            }

            foreach (var p in pagos)
            {
                // Cash is skipped here and added once below, net of change.
                if (p.Monto <= 0m || p.Metodo == MetodoPago.Efectivo) continue;
                venta.Pagos.Add(new PagoVenta
                {
                    Metodo = MetodoTexto(p.Metodo),
                    Monto = p.Monto
                });
            }

            // Recorded cash is what stayed in the drawer: 500 - 300 = 200 in the example above.
            // Recorded payments then add up to the sale total.
            decimal efectivoAplicado = efectivo - cambio;
            if (efectivoAplicado > 0m)
                venta.Pagos.Add(new PagoVenta { Metodo = "efectivo", Monto = efectivoAplicado });

            // The stock decrement, and marking the pending ticket or order, happen inside the
            // repository call.
            return _ventas.Registrar(venta);
        }

        public DevolucionResultado Cancelar(int ventaId, int usuarioId, string motivo,
            bool reintegrarStock, int? cajaSesionDevolucionId = null)
        {
            // A reason is required and is stored trimmed.
            if (string.IsNullOrWhiteSpace(motivo)) throw new VentaException("El motivo de cancelación es obligatorio.");
            return _ventas.Cancelar(ventaId, usuarioId, motivo.Trim(), reintegrarStock, cajaSesionDevolucionId);
        }

        public Venta ObtenerPorId(int id) => _ventas.ObtenerPorId(id);

        /// <summary>Tickets emitidos en un rango (ambos extremos con hora completa).</summary>
        public List<VentaResumen> ListarTickets(DateTime desde, DateTime hasta)
        {
            // Inclusivo en ambos extremos.
            return _ventas.ListarTickets(desde.Date, hasta.Date.AddDays(1).AddTicks(-1));
        }

        /// <summary>Arma el ticket para impresión o vista previa a partir de una venta.</summary>
        public TicketData ConstruirTicket(Venta venta, string cajeroNombre, decimal recibido, decimal cambio)
        {
            // Width 58 selects the 58 mm raster logo; any other width falls back to the 80 mm one.
            var t = new TicketData
            {
                NegocioNombre = _config.NegocioNombre,
                LogoPng = _config.Get("negocio.logo_png", ""),
                LogoRaster = _config.Get(_config.TicketAncho == 58
                    ? "negocio.logo_raster58"
                    : "negocio.logo_raster80", ""),
                Sucursal = _config.Get("negocio.sucursal", ""),
                Direccion = _config.Get("negocio.direccion", ""),
                Telefono = _config.Get("negocio.telefono", ""),
                Rfc = _config.Get("negocio.rfc", ""),
                Mensaje = _config.Get("ticket.mensaje", ""),
                Folio = venta.Folio,
                Fecha = venta.Fecha,
                Cajero = cajeroNombre,
                Subtotal = venta.Subtotal,
                Descuento = venta.Descuento,
                Impuesto = venta.Impuesto,
                Total = venta.Total,
                Recibido = recibido,
                Cambio = cambio,
                MonedaSimbolo = _config.MonedaSimbolo,
                AnchoMm = _config.TicketAncho,
                AbrirCajon = _config.AbrirCajon
            };
            // Lines and payments come from the stored sale, so the printed ticket matches what was
            // recorded.
            foreach (var d in venta.Detalles)
            {
                t.Lineas.Add(new TicketLinea
                {
                    Nombre = d.Descripcion,
                    Cantidad = d.Cantidad,
                    PrecioUnitario = d.PrecioUnitario,
                    Importe = d.Subtotal
                });
            }
            foreach (var p in venta.Pagos)
                t.Pagos.Add(new TicketPago { Metodo = p.Metodo, Monto = p.Monto });

            return t;
        }

        public void ImprimirTicket(TicketData ticket)
        {
            // The printer name is read from configuration on every print, so a changed setting
            // takes effect without rebuilding the service.
            _printer.Imprimir(ticket, _config.TicketImpresora);
        }

        public string VistaPreviaTicket(TicketData ticket) => _printer.VistaPreviaTexto(ticket);

        private static string MetodoTexto(MetodoPago m)
        {
            // Any method without its own case is stored as "efectivo", the same text used for net
            // cash above.
            switch (m)
            {
                case MetodoPago.Tarjeta: return "tarjeta";
                case MetodoPago.Transferencia: return "transferencia";
                case MetodoPago.Credito: return "credito";
                default: return "efectivo";
            }
        }
    }
}
