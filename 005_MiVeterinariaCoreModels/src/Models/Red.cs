using System;
using System.Collections.Generic;

namespace MiVeterinaria.Core.Models
{
    public class InventarioRemoto
    {
        public string SucursalId { get; set; }
        public string SucursalNombre { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public decimal Existencia { get; set; }
        public decimal Precio { get; set; }
        public DateTime? ActualizadoUtc { get; set; }
        public long Version { get; set; }
        /// <summary>
        /// The value is treated as UTC whatever its Kind, then shown in local time as dd/MM/yyyy
        /// HH:mm. It is empty when there is no date.
        /// </summary>
        public string ActualizadoTexto => ActualizadoUtc.HasValue ? DateTime.SpecifyKind(ActualizadoUtc.Value, DateTimeKind.Utc).ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "";
    }

    // Registros locales que se envían al expediente compartido.
    public class ExpMascotaLocal
    {
        public string Uid { get; set; }
        public string Nombre { get; set; }
        public string Especie { get; set; }
        public string Raza { get; set; }
        public string Sexo { get; set; }
        /// <summary>
        /// Dates and numbers travel as text in the shared record, so any parsing happens where they
        /// are read or written.
        /// </summary>
        public string FechaNacimiento { get; set; }
        public string Peso { get; set; }
        public string Color { get; set; }
        public bool Esterilizado { get; set; }
        public string Microchip { get; set; }
        public string DuenoNombre { get; set; }
        public string DuenoTelefono { get; set; }
        public string FotoPath { get; set; }
        public bool Activo { get; set; }
    }

    public class ExpConsultaLocal
    {
        public string Uid { get; set; }
        public string MascotaUid { get; set; }
        public string Folio { get; set; }
        public string Fecha { get; set; }
        public string Motivo { get; set; }
        public string Diagnostico { get; set; }
        public string Tratamiento { get; set; }
        public string Peso { get; set; }
        public string Temperatura { get; set; }
        public string Veterinario { get; set; }
    }

    public class ExpVacunaLocal
    {
        public string Uid { get; set; }
        public string MascotaUid { get; set; }
        public string Tipo { get; set; }
        public string Nombre { get; set; }
        public string FechaAplicacion { get; set; }
        public string ProximaDosis { get; set; }
        public string Veterinario { get; set; }
        public string Lote { get; set; }
    }

    // Copias recibidas de otras sucursales.
    public class ExpMascotaRemota : ExpMascotaLocal
    {
        public string SucursalId { get; set; }
        public string SucursalNombre { get; set; }
        public string FotoHash { get; set; }
        public long Version { get; set; }
        /// <summary>
        /// Species and breed only, without the name or owner that Mascota.Descripcion adds. Trim
        /// removes the space when there is no breed.
        /// </summary>
        public string Descripcion => (Especies.Nombre(Especie) + " " + (Raza ?? "")).Trim();
    }

    public class ExpConsultaRemota : ExpConsultaLocal
    {
        public string SucursalId { get; set; }
        public string SucursalNombre { get; set; }
        public long Version { get; set; }
    }

    public class ExpVacunaRemota : ExpVacunaLocal
    {
        public string SucursalId { get; set; }
        public string SucursalNombre { get; set; }
        public long Version { get; set; }
    }

    public class TraspasoLocal
    {
        public string Uid { get; set; }
        public string Folio { get; set; }
        public string OrigenId { get; set; }
        public string OrigenNombre { get; set; }
        public string DestinoId { get; set; }
        public string DestinoNombre { get; set; }
        public string Fecha { get; set; }
        public string Estado { get; set; }
        public string Nota { get; set; }
        public bool EsMioOrigen { get; set; }
        public long VersionRemota { get; set; }
        public List<TraspasoItemLocal> Items { get; set; } = new List<TraspasoItemLocal>();

        /// <summary>
        /// EsMioOrigen decides which side is named: the destination when this branch sent the
        /// transfer, the origin when it received it.
        /// </summary>
        public string DireccionTexto => EsMioOrigen ? "Enviado a " + DestinoNombre : "Recibido de " + OrigenNombre;
        public string EstadoTexto
        {
            get
            {
                switch (Estado)
                {
                    // The same "enviado" state reads "En tránsito" to the sender and "Por recibir"
                    // to the receiver.
                    case "enviado": return EsMioOrigen ? "En tránsito" : "Por recibir";
                    case "recibido": return "Recibido";
                    case "rechazado": return "Rechazado";
                    // Unknown states are shown as stored, and null becomes "".
                    default: return Estado ?? "";
                }
            }
        }
    }

    public class TraspasoItemLocal
    {
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public decimal Cantidad { get; set; }
    }

    // Recibo de una operación hecha desde otra caja de la red; Equipo + Id la identifican.
    public class OperacionRed
    {
        public string Equipo { get; set; }
        public string Id { get; set; }
        public string Accion { get; set; }
        public string Contenido { get; set; }
        public int UsuarioId { get; set; }
    }

    public class RecepcionCompartida
    {
        public int Id { get; set; }
        public int ProveedorId { get; set; }
        public string ProveedorNombre { get; set; }
        public string Folio { get; set; }
        public string Estado { get; set; }
        public int Revision { get; set; }
        public DateTime Fecha { get; set; }
        /// <summary>
        /// Receipt lines reuse DetalleCompra rows.
        /// </summary>
        public List<DetalleCompra> Partidas { get; set; } = new List<DetalleCompra>();
    }
}
