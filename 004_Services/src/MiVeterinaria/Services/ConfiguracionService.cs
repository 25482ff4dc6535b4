using System.Collections.Generic;
using System.Globalization;
using MiVeterinaria.Core.Interfaces;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// The configuracion table kept in memory. Reads come from the cache; Guardar writes through
    /// and updates it; Recargar reads the table again after another part of the program wrote it.
    /// The sync writes from a background thread, so the cache is locked.
    /// </summary>
    public class ConfiguracionService
    {
        private readonly IConfiguracionRepository _repo;
        private readonly object _lock = new object();
        private Dictionary<string, string> _valores;

        public ConfiguracionService(IConfiguracionRepository repo) { _repo = repo; Recargar(); }

        public void Recargar()
        {
            var valores = _repo.ObtenerTodos() ?? new Dictionary<string, string>();
            lock (_lock) _valores = valores;
        }

        public string Get(string clave, string porDefecto)
        {
            string v;
            lock (_lock) return _valores.TryGetValue(clave, out v) && v != null ? v : porDefecto;
        }

        public bool GetBool(string clave, bool porDefecto)
        {
            string v = Get(clave, null);
            return v == null ? porDefecto : v.Trim() == "1";
        }

        public int GetInt(string clave, int porDefecto)
        {
            int n;
            return int.TryParse(Get(clave, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : porDefecto;
        }

        public void Guardar(string clave, string valor)
        {
            _repo.Guardar(clave, valor);
            lock (_lock) _valores[clave] = valor;
        }

        /// <summary>Saves several keys in one transaction, then updates the cache.</summary>
        public void GuardarVarios(IDictionary<string, string> valores)
        {
            _repo.GuardarVarios(valores);
            lock (_lock) foreach (var kv in valores) _valores[kv.Key] = kv.Value;
        }

        public string NegocioNombre => Get("negocio.nombre", "Mi Veterinaria");
        public string MonedaSimbolo => Get("moneda.simbolo", "$");
        public bool ImpuestoActivo => GetBool("impuesto.activo", false);
        public decimal ImpuestoTasa
        {
            get
            {
                decimal t;
                return decimal.TryParse(Get("impuesto.tasa", "0"), NumberStyles.Number, CultureInfo.InvariantCulture, out t) ? t : 0m;
            }
        }
        public bool ImpuestoIncluido => GetBool("impuesto.incluido", true);
        public int TicketAncho => GetInt("ticket.ancho", 80) == 58 ? 58 : 80;
        public string TicketImpresora => Get("ticket.impresora", "");
        public bool AbrirCajon => GetBool("ticket.abrir_cajon", false);
        public string RespaldoCarpeta => Get("respaldo.carpeta", "");
    }
}
