/*
 * Clinic domain models: clients, pets, consultations with their service lines, appointments,
 * vaccines, vets, priced services, prescriptions and lab studies. Most members are stored fields
 * plus joined display names such as ClienteNombre. A few derive values: folios built from the
 * numeric id, a pet's age text and description, days until a vaccine's next dose, and a service's
 * price for a pet size. Derived dates read DateTime.Today, so their results change with the
 * current day. Activo flags default to true, and child lists start empty.
 */
using System;
using System.Collections.Generic;

namespace MiVeterinaria.Core.Models
{
    public class Cliente
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Telefono { get; set; }
        public string Correo { get; set; }
        public string Direccion { get; set; }
        public string Notas { get; set; }
        public bool Activo { get; set; } = true;
    }

    public class Mascota
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable, so a pet can exist without an owner id.
        /// </summary>
        public int? ClienteId { get; set; }
        public string Nombre { get; set; }
        public string Especie { get; set; }
        public string Raza { get; set; }
        public string Sexo { get; set; }
        public DateTime? FechaNacimiento { get; set; }
        public decimal? Peso { get; set; }
        public string Color { get; set; }
        public bool Esterilizado { get; set; }
        public string Microchip { get; set; }
        public string Foto { get; set; }
        /// <summary>
        /// Holds the size code that TamanosMascota and ServicioVet.PrecioPara read.
        /// </summary>
        public string Tamano { get; set; }
        public string Notas { get; set; }
        public bool Activo { get; set; } = true;
        public DateTime FechaRegistro { get; set; }
        public string Uid { get; set; }
        public string ClienteNombre { get; set; }

        // No hay columna folio: se deriva del id, como los demás folios.
        public string Folio => "MAS-" + Id.ToString("D6");

        public string EdadTexto
        {
            get
            {
                // A missing birth date, or one after today, gives empty text.
                if (!FechaNacimiento.HasValue) return "";
                DateTime n = FechaNacimiento.Value.Date, hoy = DateTime.Today;
                if (n > hoy) return "";
                // Counts whole months, one less when today's day of the month comes before the
                // birth day. Example: born on the 15th, and today is the 10th of the same month a
                // year later, so the count is 12 − 1 = 11 months.
                int meses = (hoy.Year - n.Year) * 12 + hoy.Month - n.Month - (hoy.Day < n.Day ? 1 : 0);
                // Twelve months or more report whole years only; for example, 30 months gives "2
                // años".
                if (meses >= 12) { int a = meses / 12; return a + (a == 1 ? " año" : " años"); }
                if (meses >= 1) return meses + (meses == 1 ? " mes" : " meses");
                // Under a month, the text counts days, which is 0 on the birth date itself.
                int d = (hoy - n).Days;
                return d + (d == 1 ? " día" : " días");
            }
        }

        public string Descripcion
        {
            get
            {
                // Species is capitalized and joined with the breed, then trimmed, so a missing
                // part leaves no stray space.
                string especie = (Especies.Nombre(Especie) + " " + (Raza ?? "")).Trim();
                string s = Nombre ?? "";
                // Parts are joined with a middle dot, as in "Name · Species Breed · Owner"; empty
                // parts are skipped.
                if (especie.Length > 0) s += " · " + especie;
                if (!string.IsNullOrWhiteSpace(ClienteNombre)) s += " · " + ClienteNombre;
                return s;
            }
        }
    }

    public class Consulta
    {
        public int Id { get; set; }
        /// <summary>
        /// Unlike Mascota, Receta and EstudioLaboratorio, the consultation stores its folio instead
        /// of deriving it.
        /// </summary>
        public string Folio { get; set; }
        public int MascotaId { get; set; }
        public int? ClienteId { get; set; }
        public int UsuarioId { get; set; }
        /// <summary>
        /// The cash session and sale ids are nullable and stay empty until the consultation is
        /// linked to them.
        /// </summary>
        public int? CajaSesionId { get; set; }
        public int? VentaId { get; set; }
        public DateTime FechaIngreso { get; set; }
        /// <summary>
        /// Only the intake time is required; the start, ready and delivery times are nullable.
        /// </summary>
        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaLista { get; set; }
        public DateTime? FechaEntrega { get; set; }
        /// <summary>
        /// Holds the state code that EstadosConsulta.Nombre turns into display text.
        /// </summary>
        public string Estado { get; set; }
        public string Veterinario { get; set; }
        public string Observaciones { get; set; }
        public string Motivo { get; set; }
        public decimal? Peso { get; set; }
        public decimal? Temperatura { get; set; }
        public string Sintomas { get; set; }
        public string Diagnostico { get; set; }
        public string Tratamiento { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
        public string MascotaNombre { get; set; }
        public string MascotaDescripcion { get; set; }
        public string ClienteNombre { get; set; }
        public string UsuarioNombre { get; set; }
        public List<DetalleConsulta> Detalles { get; set; } = new List<DetalleConsulta>();
    }

    public class DetalleConsulta
    {
        public int Id { get; set; }
        public int OrdenId { get; set; }
        public int ServicioId { get; set; }
        public string ServicioNombre { get; set; }
        public decimal Precio { get; set; }
        public decimal Cantidad { get; set; }
    }

    public class Cita
    {
        public int Id { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public int? MascotaId { get; set; }
        public int? ClienteId { get; set; }
        public string Motivo { get; set; }
        public string Veterinario { get; set; }
        public string Nota { get; set; }
        /// <summary>
        /// Holds the state code that EstadosCita.Nombre turns into display text.
        /// </summary>
        public string Estado { get; set; }
        public DateTime FechaRegistro { get; set; }
        public string MascotaNombre { get; set; }
        public string MascotaDescripcion { get; set; }
        public string ClienteNombre { get; set; }
        public string ClienteTelefono { get; set; }
    }

    public class Vacuna
    {
        public int Id { get; set; }
        public int MascotaId { get; set; }
        /// <summary>
        /// Holds the code that TiposAplicacion.Nombre turns into display text.
        /// </summary>
        public string Tipo { get; set; }
        public string Nombre { get; set; }
        public DateTime FechaAplicacion { get; set; }
        public DateTime? ProximaDosis { get; set; }
        public string Veterinario { get; set; }
        public string Lote { get; set; }
        public string Nota { get; set; }
        public DateTime FechaRegistro { get; set; }
        public string Uid { get; set; }
        public string MascotaNombre { get; set; }
        public string ClienteNombre { get; set; }

        /// <summary>
        /// Whole days from today to the next dose, comparing dates only, and null when there is no
        /// next dose. For example, due in three days gives 3, and due yesterday gives −1.
        /// </summary>
        public int? DiasParaProxima => ProximaDosis.HasValue ? (ProximaDosis.Value.Date - DateTime.Today).Days : (int?)null;
        /// <summary>
        /// This is a lifted comparison: a null value compares false, so a vaccine with no next dose
        /// is never overdue, and one due today (0) is not overdue either.
        /// </summary>
        public bool Vencida => DiasParaProxima < 0;
    }

    public class Veterinario
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Cedula { get; set; }
        public string Especialidad { get; set; }
        public string Telefono { get; set; }
        public bool Activo { get; set; } = true;
    }

    public class ServicioVet
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
        public decimal PrecioChico { get; set; }
        public decimal PrecioMediano { get; set; }
        public decimal PrecioGrande { get; set; }
        public int DuracionMinutos { get; set; }
        public bool Activo { get; set; } = true;

        /// <summary>
        /// Matches the size after trimming and lowercasing. Anything else, including null or empty,
        /// falls back to PrecioChico; for example, " Grande " gives PrecioGrande.
        /// </summary>
        public decimal PrecioPara(string tamano)
        {
            switch ((tamano ?? "").Trim().ToLowerInvariant())
            {
                case "grande": return PrecioGrande;
                case "mediano": return PrecioMediano;
                default: return PrecioChico;
            }
        }
    }

    public class Receta
    {
        public int Id { get; set; }
        public int MascotaId { get; set; }
        public int? ConsultaId { get; set; }
        public int Revision { get; set; }
        public string Estado { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaEmision { get; set; }
        public DateTime? FechaAnulacion { get; set; }
        public string Veterinario { get; set; }
        public string Cedula { get; set; }
        public string Indicaciones { get; set; }
        /// <summary>
        /// Patient, owner and business details are held as plain text fields on the prescription,
        /// alongside MascotaId.
        /// </summary>
        public string PacienteNombre { get; set; }
        public string PacienteDatos { get; set; }
        public string PropietarioNombre { get; set; }
        public string PropietarioTelefono { get; set; }
        public string PropietarioDireccion { get; set; }
        public string NegocioNombre { get; set; }
        public string NegocioDireccion { get; set; }
        public string NegocioTelefono { get; set; }
        public string MotivoAnulacion { get; set; }
        public string ConsultaFolio { get; set; }
        public int CreadoPor { get; set; }
        public int ActualizadoPor { get; set; }
        public List<MedicamentoReceta> Medicamentos { get; set; } = new List<MedicamentoReceta>();

        public string Folio => "REC-" + Id.ToString("D6");
        /// <summary>
        /// Maps the three known codes and returns any other code as is, including null, unlike the
        /// catalog helpers, which turn null into an empty string.
        /// </summary>
        public string EstadoNombre => Estado == "emitida" ? "Emitida" : Estado == "anulada" ? "Anulada" : Estado == "borrador" ? "Borrador" : Estado;
    }

    public class MedicamentoReceta
    {
        public string Medicamento { get; set; }
        public string Dosis { get; set; }
        public string Via { get; set; }
        public string Frecuencia { get; set; }
        public string Duracion { get; set; }
    }

    public class EstudioLaboratorio
    {
        public int Id { get; set; }
        public int MascotaId { get; set; }
        public int? ConsultaId { get; set; }
        public int Revision { get; set; }
        public string Nombre { get; set; }
        public string Laboratorio { get; set; }
        public string Muestra { get; set; }
        public string Veterinario { get; set; }
        public string Motivo { get; set; }
        public string Resultado { get; set; }
        public string Interpretacion { get; set; }
        public string Observaciones { get; set; }
        public string Estado { get; set; }
        public DateTime FechaSolicitud { get; set; }
        public DateTime? FechaMuestra { get; set; }
        public DateTime? FechaResultado { get; set; }
        public int CreadoPor { get; set; }
        public int ActualizadoPor { get; set; }
        public string MascotaNombre { get; set; }
        public string ClienteNombre { get; set; }
        public string ConsultaFolio { get; set; }
        /// <summary>
        /// Parameters and attachments start as empty lists, so a new study can be filled without
        /// null checks.
        /// </summary>
        public List<ResultadoLaboratorio> Parametros { get; set; } = new List<ResultadoLaboratorio>();
        public List<AdjuntoLaboratorio> Adjuntos { get; set; } = new List<AdjuntoLaboratorio>();

        /// <summary>
        /// Folio is derived like MAS- and REC-: id 7 gives "LAB-000007".
        /// </summary>
        public string Folio => "LAB-" + Id.ToString("D6");
        public string EstadoNombre => EstadosLaboratorio.Nombre(Estado);
    }

    public class ResultadoLaboratorio
    {
        public int EstudioId { get; set; }
        public int Posicion { get; set; }
        public string Parametro { get; set; }
        public string Valor { get; set; }
        public string Unidad { get; set; }
        public string Referencia { get; set; }
    }

    public class AdjuntoLaboratorio
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        /// <summary>
        /// Each attachment's whole content is held in memory as a single byte array.
        /// </summary>
        public byte[] Contenido { get; set; }
    }
}
