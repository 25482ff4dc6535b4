namespace MiVeterinaria.Core.Models
{
    /// <summary>
    /// A key/value pair whose value is always kept as text, whatever the setting holds.
    /// </summary>
    public class ConfiguracionItem
    {
        public string Clave { get; set; }
        public string Valor { get; set; }
    }
}
