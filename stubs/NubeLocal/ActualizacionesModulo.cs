// Parte del servidor de nube de reemplazo (ver Program.cs): el aviso de actualización firmado
// (stable.json) y el instalador que anuncia. La versión, las notas, el instalador y la clave
// privada de firma salen de los ajustes del servidor.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace NubeLocal
{
    public sealed class ActualizacionesModulo : IModulo
    {
        private const string Prefijo = "/actualizaciones/mi-veterinaria-pos/windows/";
        private readonly Servidor _s;

        public ActualizacionesModulo(Servidor s) { _s = s; Instalador(); }

        public Respuesta Atender(Peticion p)
        {
            if (!p.Ruta.StartsWith(Prefijo, StringComparison.Ordinal)) return null;
            if (p.Metodo != "GET") return Respuesta.Error(405, "Método no permitido.");
            var nombre = p.Ruta.Substring(Prefijo.Length);
            var instalador = Instalador();
            if (nombre == "stable.json") return Aviso(instalador);
            if (nombre == Path.GetFileName(instalador)) return Respuesta.Bytes(File.ReadAllBytes(instalador), 200, "application/octet-stream");
            return Respuesta.Error(404, "No existe ese archivo de actualización.");
        }

        /// <summary>
        /// The envelope UpdateManifest.Verify reads: payload = base64 of the release JSON, signature =
        /// RSA PKCS#1 v1.5 SHA-256 over those bytes. Published now, valid for 30 days.
        /// </summary>
        private Respuesta Aviso(string instalador)
        {
            var clave = _s.Ajustes.Get("actualizaciones.clave_privada");
            if (string.IsNullOrEmpty(clave)) return Respuesta.Error(503, "El servidor no tiene clave para firmar actualizaciones.");
            var bytes = File.ReadAllBytes(instalador);
            string sha;
            using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            var ahora = DateTime.UtcNow;
            // Members in the order of their names, as the client's data contract has them.
            var release = new
            {
                channel = "stable",
                expiresUtc = ahora.AddDays(30).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                installerUrl = _s.Base + Prefijo + Uri.EscapeDataString(Path.GetFileName(instalador)),
                minimumVersion = _s.Ajustes.Get("actualizaciones.version_minima", "0.0.0"),
                notes = _s.Ajustes.Get("actualizaciones.notas", ""),
                productId = "mi-veterinaria-pos",
                publishedUtc = ahora.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                schema = 1,
                sha256 = sha,
                size = (long)bytes.Length,
                version = Version()
            };
            var datos = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(release));
            byte[] firma;
            using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(clave);
                firma = rsa.SignData(datos, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            return Respuesta.Json(new
            {
                keyId = _s.Ajustes.Get("actualizaciones.clave_id", "mi-veterinaria-actualizaciones-1"),
                payload = Convert.ToBase64String(datos),
                signature = Convert.ToBase64String(firma)
            });
        }

        private string Version() => _s.Ajustes.Get("actualizaciones.version", "1.0.1");

        /// <summary>
        /// The configured installer (a path, relative to the data folder), or else a small
        /// placeholder for the announced version, written in the data folder the first time.
        /// </summary>
        private string Instalador()
        {
            var configurado = _s.Ajustes.Get("actualizaciones.instalador");
            if (!string.IsNullOrEmpty(configurado)) return Path.Combine(_s.Carpeta, configurado);
            var archivo = Path.Combine(_s.Almacen.Archivos("actualizaciones"), "MiVeterinaria-Setup-" + Version() + ".exe");
            if (!File.Exists(archivo))
                File.WriteAllText(archivo, "Instalador de reemplazo de Mi Veterinaria " + Version() + ", servido por la nube local.\r\n");
            return archivo;
        }
    }
}
