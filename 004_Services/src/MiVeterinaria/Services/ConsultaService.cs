/*
 * Turns a pet and a set of services into a consultation order priced by the pet's size, then moves
 * it through the states espera, en_proceso and lista and finally charges it as a sale through
 * VentaService. Crear stores the order's lines together with its Subtotal, Impuesto and Total.
 * CalcularTotalesConProductos and the charging path reuse those stored totals and add any extra
 * products on top. GuardarExpediente fills in the clinical data separately and never changes the
 * charged lines. Charging runs under a lock, so the state check and the sale registration happen
 * as one step within an instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Services
{
    public class ConsultaService
    {
        private readonly IConsultaRepository _ordenes;
        private readonly IMascotaRepository _mascotas;
        private readonly IServicioVetRepository _servicios;
        private readonly VentaService _ventas;
        /// <summary>
        /// When this is null, GuardarExpediente does not check permission at all. When it is set,
        /// it is called on every save, so a permission withdrawn after construction takes effect on
        /// the next call.
        /// </summary>
        private readonly Func<bool> permiteGuardarExpediente;
        /// <summary>
        /// This lock is held by the five-argument Cobrar for the whole check-and-register sequence.
        /// Two charges of the same consultation through this instance therefore cannot both pass
        /// the VentaId check before a sale exists.
        /// </summary>
        private readonly object _candadoCobro = new object();

        public ConsultaService(IConsultaRepository ordenes, IMascotaRepository mascotas,
            IServicioVetRepository servicios, VentaService ventas,
            Func<bool> permiteGuardarExpediente = null)
        {
            _ordenes = ordenes;
            _mascotas = mascotas;
            _servicios = servicios;
            _ventas = ventas;
            this.permiteGuardarExpediente = permiteGuardarExpediente;
        }

        /// <summary>
        /// A null estado reaches the repository as an empty string.
        /// </summary>
        public List<Consulta> Listar(string estado, DateTime desde, DateTime hasta) =>
            _ordenes.Listar(estado ?? "", desde, hasta);

        public Consulta ObtenerPorId(int id) => _ordenes.ObtenerPorId(id);

        public List<Consulta> ListarPorMascota(int mascotaId) => _ordenes.ListarPorMascota(mascotaId);

        /// <summary>Registra una consulta/cita con precio por el tamaño de la mascota.</summary>
        public int Crear(int mascotaId, IEnumerable<int> serviciosIds,
                         string veterinario, string motivo, string observaciones, int usuarioId)
        {
            // The pet must exist and be active. Its ClienteId is copied into the order, so the
            // owner comes from the pet and not from the caller.
            var mascota = _mascotas.ObtenerPorId(mascotaId);
            if (mascota == null || !mascota.Activo)
                throw new ArgumentException("Seleccione una mascota activa.");

            // A null list counts as empty and is rejected. Duplicate ids collapse, so {3, 3, 7}
            // yields two detail lines, each with quantity 1.
            var ids = (serviciosIds ?? Enumerable.Empty<int>()).Distinct().ToList();
            if (ids.Count == 0)
                throw new ArgumentException("Seleccione al menos un servicio.");

            var orden = new Consulta
            {
                MascotaId = mascota.Id,
                ClienteId = mascota.ClienteId,
                UsuarioId = usuarioId,
                Veterinario = (veterinario ?? "").Trim(),
                Motivo = (motivo ?? "").Trim(),
                Observaciones = (observaciones ?? "").Trim()
            };

            var lineas = new List<VentaLinea>();
            foreach (var sid in ids)
            {
                var s = _servicios.ObtenerPorId(sid);
                if (s == null || !s.Activo)
                    throw new ArgumentException("Uno de los servicios ya no está disponible.");
                // The price comes from the service's size table. Zero or a negative value means no
                // price for that size, and one bad service aborts the whole order before anything
                // is stored.
                decimal precio = s.PrecioPara(mascota.Tamano);
                if (precio <= 0m)
                    throw new ArgumentException(
                        "El servicio '" + s.Nombre + "' no tiene precio para tamaño " +
                        TamanosMascota.Nombre(mascota.Tamano) + ".");

                orden.Detalles.Add(new DetalleConsulta
                {
                    ServicioId = s.Id,
                    ServicioNombre = s.Nombre,
                    Precio = precio,
                    Cantidad = 1m
                });
                // This parallel list of sale lines exists only so the totals are computed exactly
                // as VentaService computes a sale.
                lineas.Add(Linea(s.Nombre, precio));
            }

            // ITBIS se calcula una sola vez para todo, como en una venta.
            var totales = _ventas.CalcularTotales(lineas, 0m);
            // The discount is 0, so these three amounts come entirely from VentaService. Later
            // charging reads these stored totals instead of recomputing them from Detalles.
            orden.Subtotal = totales.Subtotal;
            orden.Impuesto = totales.Impuesto;
            orden.Total = totales.Total;

            return _ordenes.Crear(orden);
        }


        /// <summary>
        /// Guarda los datos del expediente (temperatura, peso, síntomas,
        /// diagnóstico y tratamiento). Es el lugar donde el médico llena la
        /// consulta. No altera las líneas cobradas de la orden.
        /// </summary>
        public void GuardarExpediente(Consulta orden)
        {
            // The permission check runs before the null check, so a user without permission gets
            // the permission error even for a null argument.
            if (permiteGuardarExpediente != null && !permiteGuardarExpediente())
                throw new InvalidOperationException(
                    "Tu usuario no tiene permiso vigente para editar el expediente.");

            if (orden == null) throw new ArgumentNullException("orden");

            // Temperature must be between 20 and 45 inclusive (38.5 passes, 46 fails). Weight must
            // be between 0 and 500 inclusive. A null value means the measurement was not recorded
            // and is not checked.
            if (orden.Temperatura.HasValue
                && (orden.Temperatura.Value < 20m || orden.Temperatura.Value > 45m))
                throw new ArgumentException("La temperatura registrada no es válida.");

            if (orden.Peso.HasValue
                && (orden.Peso.Value < 0m || orden.Peso.Value > 500m))
                throw new ArgumentException("El peso registrado no es válido.");

            orden.Veterinario = (orden.Veterinario ?? "").Trim();
            orden.Motivo = (orden.Motivo ?? "").Trim();
            orden.Sintomas = (orden.Sintomas ?? "").Trim();
            orden.Diagnostico = (orden.Diagnostico ?? "").Trim();
            orden.Tratamiento = (orden.Tratamiento ?? "").Trim();
            orden.Observaciones = (orden.Observaciones ?? "").Trim();

            _ordenes.GuardarExpediente(orden);
        }

        /// <summary>
        /// The repository receives the expected current state, the new state and a timestamp.
        /// Iniciar moves espera to en_proceso and MarcarLista moves en_proceso to lista.
        /// </summary>
        public void Iniciar(int id) =>
            _ordenes.CambiarEstado(id, "espera", "en_proceso", DateTime.Now);

        public void MarcarLista(int id) =>
            _ordenes.CambiarEstado(id, "en_proceso", "lista", DateTime.Now);

        public void Cancelar(int id)
        {
            // Only entregada and cancelada are refused. Any other current state is passed along as
            // the state the repository should expect.
            var orden = ObtenerObligatoria(id);
            if (orden.Estado == "entregada")
                throw new InvalidOperationException(
                    "Una consulta cobrada no se cancela aquí; utilice Devoluciones.");
            if (orden.Estado == "cancelada")
                throw new InvalidOperationException("La consulta ya está cancelada.");
            _ordenes.Cancelar(id, orden.Estado, DateTime.Now);
        }

        /// <summary>
        /// Cobra una consulta generando la venta real. Los servicios entran
        /// como líneas no inventariables, sin productos extra.
        /// </summary>
        public CobroOrdenResultado Cobrar(int id, IList<PagoInput> pagos,
                                          int usuarioId, int cajaSesionId)
        {
            // Passing an empty product list means only the service lines are charged.
            return Cobrar(id, new List<VentaLinea>(), pagos, usuarioId, cajaSesionId);
        }

        /// <summary>
        /// Totales de una consulta sumados a los de los productos extra,
        /// antes de registrar el cobro.
        /// </summary>
        public MiVeterinaria.Core.Dtos.TotalesVenta CalcularTotalesConProductos(
            int id, IList<VentaLinea> productos)
        {
            // Adds the order's stored totals to the products' totals, with Descuento coming only
            // from the products. For example, an order at 1000/180/1180 plus products at
            // 200/36/236 gives 1200/216/1416.
            var orden = ObtenerObligatoria(id);
            var totalesProductos = _ventas.CalcularTotales(
                productos ?? new List<VentaLinea>(), 0m);

            return new MiVeterinaria.Core.Dtos.TotalesVenta
            {
                Subtotal = orden.Subtotal + totalesProductos.Subtotal,
                Descuento = totalesProductos.Descuento,
                Impuesto = orden.Impuesto + totalesProductos.Impuesto,
                Total = orden.Total + totalesProductos.Total
            };
        }

        public CobroOrdenResultado Cobrar(int id, IList<VentaLinea> productos,
                                          IList<PagoInput> pagos,
                                          int usuarioId, int cajaSesionId)
        {
            lock (_candadoCobro)
            {
                var orden = ObtenerObligatoria(id);
                // Charging requires state lista and no linked sale. The VentaId check blocks a
                // second charge of the same order.
                if (orden.Estado != "lista")
                    throw new InvalidOperationException(
                        "La consulta debe estar marcada como POR COBRAR antes de cobrarla.");
                if (orden.VentaId.HasValue)
                    throw new InvalidOperationException("La consulta ya fue cobrada.");

                // Service lines are rebuilt from the stored detail prices, so later changes to
                // catalog prices do not affect the amount charged.
                var lineas = orden.Detalles
                    .Select(d => Linea(d.ServicioNombre, d.Precio))
                    .ToList();
                if (productos != null) lineas.AddRange(productos);

                decimal cambio;
                // The combined totals are passed to the sale explicitly, so the stored service
                // totals are kept as they were rather than being recalculated together with the
                // products.
                var totales = CalcularTotalesConProductos(id, productos);
                // The consultation id goes along with the sale, and the change owed to the
                // customer comes back through cambio.
                var venta = _ventas.RegistrarVentaConTotales(
                    lineas, pagos, 0m, totales, usuarioId, cajaSesionId, id,
                    out cambio);
                return new CobroOrdenResultado { Venta = venta, Cambio = cambio };
            }
        }

        private Consulta ObtenerObligatoria(int id)
        {
            var orden = _ordenes.ObtenerPorId(id);
            // Centralizes the "does not exist" error for Cancelar, CalcularTotalesConProductos and
            // Cobrar.
            if (orden == null) throw new InvalidOperationException("La consulta no existe.");
            return orden;
        }

        // ProductoId = 0: los servicios no tocan el inventario.
        private static VentaLinea Linea(string servicio, decimal precio) => new VentaLinea
        {
            ProductoId = 0,
            Nombre = servicio,
            Unidad = "servicio",
            PrecioNormal = precio,
            PrecioUnitario = precio,
            Cantidad = 1m,
            ExistenciaDisponible = 999999m
        };
    }
}
