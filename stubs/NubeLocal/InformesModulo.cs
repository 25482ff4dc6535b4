// Parte del servidor de nube de reemplazo (ver Program.cs): informes por correo. Registra la clave
// pública de cada equipo emisor, verifica la firma de sus peticiones (ReportSigning), rechaza las
// repetidas y escribe cada informe en el buzón, una sola vez.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Kodomo.Access;
using Kodomo.Access.Reports;

namespace NubeLocal
{
    public sealed class EstadoInformes
    {
        public List<EmisorInformes> Emisores { get; set; } = new List<EmisorInformes>();
        /// <summary>Nonces ya usados, hasta que su petición queda fuera de hora.</summary>
        public List<FirmaUsada> Firmas { get; set; } = new List<FirmaUsada>();
        /// <summary>"clientId/id del informe" de los informes ya escritos en el buzón.</summary>
        public List<string> Recibidos { get; set; } = new List<string>();
    }

    public sealed class EmisorInformes
    {
        public string Id { get; set; }
        public string Modulo { get; set; }
        public string Exponente { get; set; }
        public string Correo { get; set; }
        public string Negocio { get; set; }
        public string Sucursal { get; set; }
        public string Maquina { get; set; }
        public string RegistradoUtc { get; set; }
    }

    public sealed class FirmaUsada { public string Nonce { get; set; } public long VenceTicks { get; set; } }

    public sealed class InformesModulo : IModulo
    {
        const string Prefijo = "/veterinaria-local-informes/api/v1/";
        readonly Servidor s;
        public InformesModulo(Servidor s) { this.s = s; }

        public Respuesta Atender(Peticion p)
        {
            if (!p.Ruta.StartsWith(Prefijo, StringComparison.Ordinal)) return null;
            string ruta = p.Ruta.Substring(Prefijo.Length);
            if (p.Metodo != "POST" || (ruta != "registro" && ruta != "envios")) return Respuesta.Error(404, "Ruta desconocida.");
            SignedRequest r; Dictionary<string, object> datos;
            try
            {
                r = WireJson.Decode<SignedRequest>(p.Cuerpo);
                datos = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r?.Payload ?? "");
            }
            catch (Exception ex) when (ex is SerializationException || ex is FormatException || ex is ArgumentException || ex is InvalidOperationException) { return Respuesta.Error(400, "La petición firmada no es válida."); }
            if (r == null || datos == null || r.Operation != (ruta == "registro" ? "registro" : "envio")) return Respuesta.Error(400, "La petición firmada no es válida.");
            lock (s.Almacen.Candado)
            {
                var e = s.Almacen.Leer<EstadoInformes>("informes");
                EmisorInformes emisor;
                if (ruta == "registro")
                {
                    emisor = new EmisorInformes { Id = r.ClientId, Modulo = Texto(datos, "modulus"), Exponente = Texto(datos, "exponent"), Correo = (Texto(datos, "email") ?? "").Trim().ToLowerInvariant(), Negocio = Texto(datos, "business"), Sucursal = Texto(datos, "branch"), Maquina = Texto(datos, "machine"), RegistradoUtc = DateTime.UtcNow.ToString("o") };
                    try { if (ReportSigning.ClientId(emisor.Modulo, emisor.Exponente) != r.ClientId) return Respuesta.Error(400, "La clave no corresponde al emisor."); }
                    catch (Exception ex) when (ex is ArgumentException || ex is FormatException) { return Respuesta.Error(400, "La clave del emisor no es válida."); }
                    // Sólo a un correo de dueño ya verificado por la cuenta.
                    if (!Cuentas.Leer(s).Cuentas.Any(c => string.Equals(c.Correo, emisor.Correo, StringComparison.OrdinalIgnoreCase)))
                        return Respuesta.Error(403, "Verifica primero el correo del dueño en la cuenta.");
                }
                else if ((emisor = e.Emisores.FirstOrDefault(x => x.Id == r.ClientId)) == null)
                    return Respuesta.Error(401, "Este equipo no está registrado para enviar informes.");
                var error = Verificar(r, emisor, e);
                if (error != null) return Respuesta.Error(401, error);
                if (ruta == "registro")
                {
                    e.Emisores.RemoveAll(x => x.Id == emisor.Id);
                    e.Emisores.Add(emisor);
                    s.Almacen.Guardar("informes", e);
                    return Respuesta.Json(new { clientId = emisor.Id, estado = "registrado" });
                }
                // Sólo la principal actual de una sucursal, que presentó este emisor como su prueba de informes.
                if (!Cuentas.Leer(s).Sucursales.Any(x => x.PruebaInformes == emisor.Id))
                    return Respuesta.Error(403, "Esta computadora no es la principal de su sucursal.");
                string id = Texto(datos, "id");
                if (string.IsNullOrEmpty(id)) return Respuesta.Error(400, "Falta el identificador del informe.");
                // Un reintento del mismo informe (p. ej. tras perder la respuesta) no se vuelve a mandar.
                if (!e.Recibidos.Contains(emisor.Id + "/" + id))
                {
                    s.Buzon.Escribir(emisor.Correo, Texto(datos, "subject") ?? "Informe de " + emisor.Sucursal, Texto(datos, "body") ?? "");
                    e.Recibidos.Add(emisor.Id + "/" + id);
                }
                s.Almacen.Guardar("informes", e);
                return Respuesta.Json(new { id, estado = "aceptado" });
            }
        }

        /// <summary>Null when the request is on time, not repeated and signed with the sender's key; the nonce is then used up.</summary>
        string Verificar(SignedRequest r, EmisorInformes emisor, EstadoInformes e)
        {
            DateTime emitida;
            if (!DateTime.TryParseExact(r.IssuedUtc, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out emitida))
                return "La hora de la petición no es válida.";
            int minutos;
            var tolerancia = TimeSpan.FromMinutes(int.TryParse(s.Ajustes.Get("informes.tolerancia-minutos", "15"), out minutos) ? minutos : 15);
            var ahora = DateTime.UtcNow;
            if (emitida < ahora - tolerancia || emitida > ahora + tolerancia) return "La petición está fuera de hora; revisa el reloj del equipo.";
            e.Firmas.RemoveAll(f => f.VenceTicks < ahora.Ticks);
            if (string.IsNullOrEmpty(r.Nonce) || e.Firmas.Any(f => f.Nonce == r.Nonce)) return "La petición ya se recibió.";
            string hash;
            using (var sha = SHA256.Create()) hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(r.Payload)).Select(b => b.ToString("x2")));
            var canonica = string.Join("\n", "KODOMO-REPORT-1", r.ClientId, r.Operation, r.IssuedUtc, r.Nonce, hash);
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(emisor.Modulo), Exponent = Convert.FromBase64String(emisor.Exponente) });
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(canonica), Convert.FromBase64String(r.Signature ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        return "La firma de la petición no es válida.";
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException) { return "La firma de la petición no es válida."; }
            e.Firmas.Add(new FirmaUsada { Nonce = r.Nonce, VenceTicks = (emitida + tolerancia).Ticks });
            return null;
        }

        static string Texto(Dictionary<string, object> d, string clave) { object v; return d.TryGetValue(clave, out v) ? v as string : null; }
    }
}
