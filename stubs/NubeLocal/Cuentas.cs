// Parte del servidor de nube de reemplazo (ver Program.cs): las cuentas de dueño, sus negocios,
// sucursales y equipos principales, que comparten los módulos de cuenta, respaldos, informes,
// traspasos y existencias.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NubeLocal
{
    public sealed class EstadoCuentas
    {
        public List<CuentaNube> Cuentas { get; set; } = new List<CuentaNube>();
        public List<NegocioNube> Negocios { get; set; } = new List<NegocioNube>();
        public List<SucursalNube> Sucursales { get; set; } = new List<SucursalNube>();
        public List<DispositivoNube> Dispositivos { get; set; } = new List<DispositivoNube>();
        /// <summary>Permisos de un solo uso que la cuenta da a un servicio (p. ej. habilitar traspasos).</summary>
        public List<AutorizacionNube> Autorizaciones { get; set; } = new List<AutorizacionNube>();
    }

    public sealed class CuentaNube { public string Id { get; set; } public string Correo { get; set; } }
    public sealed class NegocioNube { public string Id { get; set; } public string CuentaId { get; set; } public string Nombre { get; set; } }

    public sealed class SucursalNube
    {
        public string Id { get; set; }
        public string NegocioId { get; set; }
        public string Nombre { get; set; }
        public string BaseId { get; set; }
        /// <summary>Sube cada vez que otro equipo pasa a ser la principal; el anterior deja de valer.</summary>
        public int Generacion { get; set; }
        public string DispositivoId { get; set; }
        public string UltimoRespaldoUtc { get; set; }
        public string UltimaComunicacionUtc { get; set; }
        /// <summary>Lo que la principal presentó como prueba de su identidad de informes (EmailReportService.CloudProof); se borra al cambiar de principal.</summary>
        public string PruebaInformes { get; set; }
    }

    public sealed class DispositivoNube
    {
        public string Id { get; set; }
        public string Token { get; set; }
        public string SucursalId { get; set; }
        public int Generacion { get; set; }
        public string Maquina { get; set; }
    }

    public sealed class AutorizacionNube
    {
        public string Token { get; set; }
        public string CuentaId { get; set; }
        public string SucursalId { get; set; }
        public string Servicio { get; set; }
        public string VenceUtc { get; set; }
    }

    public static class Cuentas
    {
        public static EstadoCuentas Leer(Servidor s) => s.Almacen.Leer<EstadoCuentas>("cuentas");
        public static void Guardar(Servidor s, EstadoCuentas e) => s.Almacen.Guardar("cuentas", e);

        /// <summary>
        /// The device of a bearer token, only while it is still its branch's current primary
        /// (same generation); null otherwise. Marks the branch's last communication.
        /// </summary>
        public static DispositivoNube PorToken(Servidor s, string token, out SucursalNube sucursal)
        {
            sucursal = null;
            if (string.IsNullOrEmpty(token)) return null;
            lock (s.Almacen.Candado)
            {
                var e = Leer(s);
                var d = e.Dispositivos.FirstOrDefault(x => x.Token == token);
                var suc = d == null ? null : e.Sucursales.FirstOrDefault(x => x.Id == d.SucursalId);
                if (suc == null || suc.DispositivoId != d.Id || suc.Generacion != d.Generacion) return null;
                suc.UltimaComunicacionUtc = DateTime.UtcNow.ToString("o");
                Guardar(s, e);
                sucursal = suc;
                return d;
            }
        }
    }
}
