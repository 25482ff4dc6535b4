/*
 * Static helpers that turn stored state, type, species and size codes into display text, with
 * checks for valid lab states and pet sizes. The lookups match exact, case-sensitive codes. An
 * unknown code comes back unchanged, and null becomes an empty string, so screens never receive
 * null from these helpers.
 */
using System.Globalization;

namespace MiVeterinaria.Core.Models
{
    // Cada clase convierte los códigos que se guardan en la base en el texto que muestran las pantallas.
    public static class EstadosConsulta
    {
        public static string Nombre(string estado)
        {
            switch (estado)
            {
                case "espera": return "En espera";
                case "en_proceso": return "En consulta";
                case "lista": return "Por cobrar";
                case "entregada": return "Entregada";
                case "cancelada": return "Cancelada";
                default: return estado ?? "";
            }
        }
    }

    public static class EstadosCita
    {
        public static string Nombre(string estado)
        {
            switch (estado)
            {
                case "agendada": return "Agendada";
                case "atendida": return "Atendida";
                case "no_asistio": return "No asistió";
                case "cancelada": return "Cancelada";
                default: return estado ?? "";
            }
        }
    }

    public static class EstadosLaboratorio
    {
        /// <summary>
        /// Accepts exactly the four codes that Nombre maps; any other value fails, including a
        /// different casing.
        /// </summary>
        public static bool Valido(string estado) => estado == "pendiente" || estado == "en_proceso" || estado == "completado" || estado == "cancelado";

        public static string Nombre(string estado)
        {
            switch (estado)
            {
                case "pendiente": return "Pendiente";
                case "en_proceso": return "En proceso";
                case "completado": return "Completado";
                case "cancelado": return "Cancelado";
                default: return estado ?? "";
            }
        }
    }

    public static class TiposAplicacion
    {
        /// <summary>
        /// Only the two lowercase codes are translated; anything else is returned as given.
        /// </summary>
        public static string Nombre(string tipo) => tipo == "desparasitacion" ? "Desparasitación" : tipo == "vacuna" ? "Vacuna" : tipo ?? "";
    }

    public static class Especies
    {
        // Se guardan en minúsculas; se muestran con la primera letra en mayúscula.
        public static string Nombre(string especie)
        {
            string s = (especie ?? "").Trim();
            if (s.Length == 0) return "";
            // Only the first character changes, using the current culture's casing rules; for
            // example, "  perro " becomes "Perro" after trimming.
            return char.ToUpper(s[0], CultureInfo.CurrentCulture) + s.Substring(1);
        }
    }

    public static class TamanosMascota
    {
        /// <summary>
        /// Accepts the three lowercase codes only. ServicioVet.PrecioPara is more lenient and trims
        /// and lowercases before matching.
        /// </summary>
        public static bool EsValido(string tamano) => tamano == "chico" || tamano == "mediano" || tamano == "grande";

        public static string Nombre(string tamano) => tamano == "chico" ? "Chico" : tamano == "mediano" ? "Mediano" : tamano == "grande" ? "Grande" : tamano ?? "";
    }
}
