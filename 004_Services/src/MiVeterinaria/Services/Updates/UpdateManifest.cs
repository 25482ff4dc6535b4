/*
 * Checks a signed update notice and then the installer it describes. Verify decodes the envelope,
 * checks the key id and the RSA signature, and only then parses the signed bytes as an
 * UpdateRelease and checks its schema, product, channel, dates, hash, size and version. IsNewer
 * compares that release with the running version. VerifyInstaller then checks a downloaded stream
 * against the release's size and hash. Every rejection is an InvalidDataException, so callers need
 * to catch only that type.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace MiVeterinaria.Services.Updates
{
    /// <summary>
    /// Checks the signed update notice and the downloaded installer. Envelope format:
    /// payload = base64 of the UTF-8 JSON of UpdateRelease; signature = base64 of the RSA
    /// PKCS#1 v1.5 SHA-256 signature over those decoded JSON bytes; keyId names the signing key.
    /// </summary>
    public static class UpdateManifest
    {
        /// <summary>Id of the update server's signing key this build trusts.</summary>
        public const string KeyId = "mi-veterinaria-actualizaciones-1";

        /// <summary>Public half of the update server's signing key (RSA 3072, XML).</summary>
        public const string ClavePublica =
            "<RSAKeyValue><Modulus>rvpS+Yg7edTYY7A4+XBxrEC/NQFk1Ha0GcY71R0nLSx5VDC+pxWNtkkmZLRGLxokoVwK5v6/Zczos8GkZ+wkkicdDNUSfZ+99rQXU9wgP/x4PRzKcn8E11eEebPWgM1Jf0HGybFczDLJRVdw0g4SSBodU0lTzXBSANHDoJHFVya/q21L57WPGNWVvUQckkn1bq1J+wVQ6G0BOwV8qJU6UW1rj1UBBtLqKxLRaqPCUCiUk+CjrhHbPYhJzqMa66+WCStNBp37k1/kxoxl50f22y5OhPDrgk9pVbL5iq8kmFWJZ4AEqiQXR+tfS5tMwIInW8ivB0cydkweg+hjThcagqzTdfxBem8DAmMHpPwTSukpelbd7+hVoV+HfY1zXuflQd97evD8SrvAC8weIPUU/jod72zz/BrhuiZuKL8kB1GoFdCifcxuN0m/gAZc+6xeca9SY2QBcZiGRKSxG3Y3iyNQ+WeWI4pW6ss9IjPtqE+/poEqYj4F1K7J5vaEsxu/</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>How far a publication date may lie ahead of this machine's clock.</summary>
        private static readonly TimeSpan Tolerancia = TimeSpan.FromMinutes(5);

        /// <summary>
        /// publicKey replaces the built-in ClavePublica when given. now comes from the caller, so
        /// the expiry and future-date checks use whatever clock the caller passes.
        /// </summary>
        public static UpdateRelease Verify(byte[] envelope, DateTimeOffset now, string publicKey = null)
        {
            if (envelope == null || envelope.Length == 0) throw Invalido("El aviso de actualización está vacío.");
            SignedUpdate sobre = Leer<SignedUpdate>(envelope, "El aviso de actualización no tiene un formato válido.");
            if (sobre.KeyId != KeyId) throw Invalido("El aviso de actualización está firmado con una clave desconocida.");

            byte[] datos, firma;
            try
            {
                datos = Convert.FromBase64String(sobre.Payload ?? "");
                firma = Convert.FromBase64String(sobre.Signature ?? "");
            }
            catch (FormatException) { throw Invalido("El aviso de actualización no tiene un formato válido."); }

            bool valida;
            try
            {
                using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
                {
                    rsa.FromXmlString(publicKey ?? ClavePublica);
                    // An empty payload or signature is rejected before VerifyData runs, so an
                    // envelope with nothing signed can never pass.
                    valida = datos.Length > 0 && firma.Length > 0
                        && rsa.VerifyData(datos, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            // A malformed key counts as a failed check, like a wrong signature.
            catch (Exception) { valida = false; }
            if (!valida) throw Invalido("La firma del aviso de actualización no es válida.");

            // The release is read from the very bytes whose signature was just checked, so none of
            // its fields can be changed without breaking the signature.
            UpdateRelease r = Leer<UpdateRelease>(datos, "El contenido del aviso de actualización no es válido.");
            if (r.Schema != 1) throw Invalido("El aviso de actualización usa un formato que esta versión no reconoce.");
            if (r.ProductId != "mi-veterinaria-pos" || r.Channel != "stable")
                throw Invalido("El aviso de actualización no corresponde a este programa.");
            // Fecha reads a timestamp without an offset as UTC and converts every result to UTC,
            // so the comparisons below do not depend on this machine's time zone.
            if (!Fecha(r.PublishedUtc, out DateTimeOffset publicado) || !Fecha(r.ExpiresUtc, out DateTimeOffset expira))
                throw Invalido("El aviso de actualización tiene fechas no válidas.");
            // Expiry is strict: a notice that expires exactly at now is already rejected.
            if (expira <= now) throw Invalido("El aviso de actualización ya venció.");
            // Publication may lie up to Tolerancia ahead of now. With now at 12:00, a notice
            // published at 12:04 passes and one published at 12:06 is rejected.
            if (publicado > now + Tolerancia) throw Invalido("El aviso de actualización tiene una fecha futura; revisa la fecha del equipo.");
            // Sixty-four hex digits are the 32 bytes of a SHA-256 digest, the same form that
            // VerifyInstaller compares against.
            if (r.Sha256 == null || !Regex.IsMatch(r.Sha256, "^[0-9a-fA-F]{64}$") || r.Size <= 0)
                throw Invalido("El aviso de actualización no describe bien el instalador.");
            // The version is checked here so that IsNewer's Version.Parse does not throw for any
            // release that Verify returned.
            if (!Version.TryParse(r.Version ?? "", out _))
                throw Invalido("El aviso de actualización tiene una versión no válida.");
            return r;
        }

        public static bool IsNewer(UpdateRelease release, Version current) =>
            Completa(Version.Parse(release.Version)) > Completa(current);

        /// <summary>Checks length and SHA-256 of the whole stream; leaves it at position 0.</summary>
        public static void VerifyInstaller(Stream s, UpdateRelease release)
        {
            // The stream must be seekable. It is rewound first so that the hash covers the whole
            // installer wherever the download left the position.
            s.Position = 0;
            if (s.Length != release.Size)
                throw Invalido("El instalador descargado no tiene el tamaño esperado.");
            string hash;
            // BitConverter gives uppercase pairs split by hyphens. Removing the hyphens leaves 64
            // hex digits, and the comparison below ignores case.
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
            // The stream is rewound again so that the caller can run or copy the installer from
            // its start.
            s.Position = 0;
            if (!string.Equals(hash, release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw Invalido("El instalador descargado no coincide con el aviso firmado.");
        }

        private static T Leer<T>(byte[] json, string mensaje)
        {
            // Any other failure, such as malformed JSON or a wrong type, becomes an
            // InvalidDataException with the given message. The null check's own exception passes
            // through unchanged.
            try
            {
                using (var ms = new MemoryStream(json))
                {
                    var r = (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
                    // The JSON literal null deserializes to null and is rejected like malformed
                    // input.
                    if (r == null) throw Invalido(mensaje);
                    return r;
                }
            }
            catch (Exception x) when (!(x is InvalidDataException)) { throw Invalido(mensaje); }
        }

        private static bool Fecha(string texto, out DateTimeOffset fecha) =>
            DateTimeOffset.TryParse(texto, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out fecha);

        /// <summary>Missing parts count as 0, so 1.2 and 1.2.0.0 compare equal.</summary>
        private static Version Completa(Version v) =>
            new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

        /// <summary>
        /// Each failure shares this one exception type, which carries a message meant to be shown
        /// to the user.
        /// </summary>
        private static InvalidDataException Invalido(string mensaje) => new InvalidDataException(mensaje);
    }
}
