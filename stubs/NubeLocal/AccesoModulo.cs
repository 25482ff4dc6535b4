// Parte del servidor de nube de reemplazo (ver Program.cs): el correo del dueño probado con un
// código que se escribe en el buzón, para la cuenta ("cuenta") y para recuperar el acceso al
// entrar ("recuperacion"), y los avisos al dueño. Cada respuesta va firmada con
// acceso.clave_privada, la pareja de ServerKeySettings del programa.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace NubeLocal
{
    public sealed class EstadoAcceso
    {
        public List<CodigoAcceso> Codigos { get; set; } = new List<CodigoAcceso>();
        /// <summary>Sesiones de dueño que da "verificar" para la cuenta; valen como Bearer en CuentaModulo.</summary>
        public List<SesionDueno> Sesiones { get; set; } = new List<SesionDueno>();
    }

    public sealed class CodigoAcceso
    {
        public string Correo { get; set; }
        public string Proposito { get; set; }
        public string Maquina { get; set; }
        public string Hash { get; set; }
        public string VenceUtc { get; set; }
        public int Intentos { get; set; }
    }

    public sealed class SesionDueno { public string Token { get; set; } public string CuentaId { get; set; } public string VenceUtc { get; set; } }

    public sealed class AccesoModulo : IModulo
    {
        const string Prefijo = "/veterinaria-local-acceso/api/v1/";
        const int IntentosMaximos = 5;
        readonly Servidor s;
        public AccesoModulo(Servidor s) { this.s = s; }

        public Respuesta Atender(Peticion p)
        {
            if (!p.Ruta.StartsWith(Prefijo, StringComparison.Ordinal)) return null;
            var ruta = p.Ruta.Substring(Prefijo.Length);
            if (p.Metodo != "POST" || ruta != "codigo" && ruta != "verificar" && ruta != "avisos") return Respuesta.Error(404, "Ruta de acceso desconocida.");
            Dictionary<string, object> d;
            try { d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(p.Texto); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { d = null; }
            string correo = (Texto(d, "email") ?? "").Trim().ToLowerInvariant(), proposito = Texto(d, "purpose"), maquina = Texto(d, "machine"), nonce = Texto(d, "nonce");
            if (correo.IndexOf('@') <= 0 || string.IsNullOrEmpty(maquina) || string.IsNullOrEmpty(nonce)) return Respuesta.Error(400, "La solicitud de acceso no es válida.");
            var mask = correo.Substring(0, Math.Min(correo.IndexOf('@'), correo.IndexOf('@') > 2 ? 2 : 1)) + "***" + correo.Substring(correo.IndexOf('@'));
            lock (s.Almacen.Candado)
            {
                var cuentas = Cuentas.Leer(s);
                var e = s.Almacen.Leer<EstadoAcceso>("acceso");
                var cuenta = cuentas.Cuentas.FirstOrDefault(c => c.Correo == correo);
                e.Codigos.RemoveAll(c => Vencido(c.VenceUtc));
                e.Sesiones.RemoveAll(x => Vencido(x.VenceUtc));
                if (ruta == "avisos")
                {
                    if (cuenta == null) return Respuesta.Error(404, "Ese correo no es el de una cuenta de dueño.");
                    s.Buzon.Escribir(correo, Texto(d, "subject") ?? "Aviso de Mi Veterinaria", Texto(d, "text") ?? "");
                    return Firmado(new { operation = ruta, purpose = proposito, email = correo, machine = maquina, nonce, mask });
                }
                if (proposito != "cuenta" && proposito != "recuperacion") return Respuesta.Error(400, "La solicitud de acceso no es válida.");
                if (proposito == "recuperacion" && cuenta == null) return Respuesta.Error(404, "Ese correo no es el de una cuenta de dueño.");
                var pendiente = e.Codigos.FirstOrDefault(c => c.Correo == correo && c.Proposito == proposito && c.Maquina == maquina);
                if (ruta == "codigo")
                {
                    var codigo = (BitConverter.ToUInt32(Aleatorio(4), 0) % 1000000).ToString("D6", CultureInfo.InvariantCulture);
                    var minutos = Minutos("acceso.codigo_minutos", 15);
                    if (pendiente != null) e.Codigos.Remove(pendiente);
                    e.Codigos.Add(new CodigoAcceso { Correo = correo, Proposito = proposito, Maquina = maquina, Hash = Kodomo.Access.AccessTokens.Hash(codigo), VenceUtc = DateTime.UtcNow.AddMinutes(minutos).ToString("o") });
                    s.Almacen.Guardar("acceso", e);
                    s.Buzon.Escribir(correo, proposito == "cuenta" ? "Tu código para verificar tu cuenta" : "Tu código para recuperar el acceso",
                        "Tu código es: " + codigo + "\r\n\r\nVence en " + minutos + " minutos. Lo pidió el equipo " + maquina + ". Si no fuiste tú, ignora este correo.");
                    return Firmado(new { operation = ruta, purpose = proposito, email = correo, machine = maquina, nonce, mask });
                }
                if (pendiente == null) return Respuesta.Error(400, "El código venció o no se pidió en este equipo. Pide uno nuevo.");
                if (pendiente.Hash != Kodomo.Access.AccessTokens.Hash((Texto(d, "code") ?? "").Trim()))
                {
                    if (++pendiente.Intentos >= IntentosMaximos) e.Codigos.Remove(pendiente);
                    s.Almacen.Guardar("acceso", e);
                    return Respuesta.Error(403, "El código no es correcto.");
                }
                e.Codigos.Remove(pendiente);
                string token = null, vence = null;
                if (proposito == "cuenta")
                {
                    if (cuenta == null)
                    {
                        cuenta = new CuentaNube { Id = Guid.NewGuid().ToString("N"), Correo = correo };
                        cuentas.Cuentas.Add(cuenta);
                        Cuentas.Guardar(s, cuentas);
                    }
                    token = Hex(Aleatorio(32));
                    vence = DateTime.UtcNow.AddMinutes(Minutos("acceso.sesion_minutos", 60)).ToString("o");
                    e.Sesiones.Add(new SesionDueno { Token = token, CuentaId = cuenta.Id, VenceUtc = vence });
                }
                s.Almacen.Guardar("acceso", e);
                return Firmado(new { operation = ruta, purpose = proposito, email = correo, machine = maquina, nonce, mask, accountId = cuenta.Id, ownerToken = token, expiresUtc = vence });
            }
        }

        /// <summary>The account of an owner session token that has not run out, or null.</summary>
        public static CuentaNube Dueno(Servidor s, string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (s.Almacen.Candado)
            {
                var sesion = s.Almacen.Leer<EstadoAcceso>("acceso").Sesiones.FirstOrDefault(x => x.Token == token && !Vencido(x.VenceUtc));
                return sesion == null ? null : Cuentas.Leer(s).Cuentas.FirstOrDefault(c => c.Id == sesion.CuentaId);
            }
        }

        /// <summary>{payload, signature}: the answer as JSON text and its RSA PKCS#1 v1.5 SHA-256 signature.</summary>
        Respuesta Firmado(object respuesta)
        {
            var clave = s.Ajustes.Get("acceso.clave_privada");
            if (string.IsNullOrEmpty(clave)) return Respuesta.Error(500, "Falta acceso.clave_privada en los ajustes del servidor.");
            var payload = new JavaScriptSerializer().Serialize(respuesta);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(clave);
                return Respuesta.Json(new { payload, signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
            }
        }

        int Minutos(string clave, int porDefecto) { int m; return int.TryParse(s.Ajustes.Get(clave), out m) && m > 0 ? m : porDefecto; }

        internal static bool Vencido(string utc)
        {
            DateTime v;
            return !DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out v) || v.ToUniversalTime() < DateTime.UtcNow;
        }

        internal static byte[] Aleatorio(int n) { var b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
        internal static string Hex(byte[] b) => string.Concat(b.Select(x => x.ToString("x2")));
        internal static string Texto(Dictionary<string, object> d, string clave) { object v; return d != null && d.TryGetValue(clave, out v) ? v as string : null; }
    }
}
