/*
 * Keeps one RSA key pair per database for the current Windows account and uses it to sign report
 * requests. The key is stored as a DPAPI-protected XML blob under the user's local application
 * data, not in the shared database folder. Exists loads the key lazily and caches it. Create
 * writes a key only when none loads, and Retire discards both the cached key and the file.
 * Modulus, Exponent, ClientId and Sign need a loaded key and throw InvalidOperationException
 * without one.
 */
using Kodomo.Access;
using Kodomo.Access.Reports;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace MiVeterinaria.Services {
    public sealed class ReportIdentity : IReportIdentity {
        const int IdentityBits = 2048;
        readonly string path; RSACryptoServiceProvider key;
        // Estado fuera de la carpeta compartida de la base, en los datos locales del usuario.
        public ReportIdentity(string databasePath, string stateDirectory = null) {
            string directory = stateDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MiVeterinaria", "informes");
            // The full path is upper-cased before hashing, so spellings that differ only in letter
            // case map to the same state file and therefore the same identity.
            path = Path.Combine(directory, AccessTokens.Hash(Path.GetFullPath(databasePath).ToUpperInvariant()) + ".bin");
        }
        public bool Exists { get {
            if (key != null) return true; if (!File.Exists(path)) return false;
            try { byte[] blob = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
                // PersistKeyInCsp is false, so the key lives only in memory and the .bin file. The
                // key is cached only after both decryption and XML parsing succeed.
                var loaded = new RSACryptoServiceProvider(IdentityBits) { PersistKeyInCsp = false }; loaded.FromXmlString(Encoding.UTF8.GetString(blob)); key = loaded; return true; }
            catch (CryptographicException) { return false; }   // cifrado con otra cuenta/equipo: sin identidad local
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; } } }
        public void Create() { if (Exists) return;
            // La clave privada se protege con DPAPI antes de escribirla: nunca se
            // persiste como texto plano y solo la puede leer la misma cuenta de usuario.
            var pair = new RSACryptoServiceProvider(IdentityBits) { PersistKeyInCsp = false };
            byte[] protectedKey = ProtectedData.Protect(Encoding.UTF8.GetBytes(pair.ToXmlString(true)), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // CreateNew throws if the file already exists. A file that this account cannot decrypt
            // therefore makes Exists return false, but Create still will not overwrite it.
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                stream.Write(protectedKey, 0, protectedKey.Length);
            }
            key = pair; }
        /// <summary>
        /// After Retire, Exists is false until Create runs again. A new key pair then produces a
        /// different ClientId.
        /// </summary>
        public void Retire() { if (key != null) { key.Dispose(); key = null; } if (File.Exists(path)) File.Delete(path); }
        /// <summary>
        /// This only exports the public half of the key, so Modulus and Exponent never carry
        /// private parameters.
        /// </summary>
        RSAParameters Public { get { if (!Exists) throw new InvalidOperationException("Configura los informes desde la computadora principal."); return key.ExportParameters(false); } }
        public string Modulus { get { return Convert.ToBase64String(Public.Modulus); } }
        public string Exponent { get { return Convert.ToBase64String(Public.Exponent); } }
        /// <summary>
        /// Derived purely from the public modulus and exponent, so it stays stable for as long as
        /// the same key file is kept.
        /// </summary>
        public string ClientId { get { return ReportSigning.ClientId(Modulus, Exponent); } }
        // Mismo valor que el ClientId.
        public string InstallationId { get { return ClientId; } }
        public SignedRequest Sign<T>(string operation, T payload) {
            if (!Exists) throw new InvalidOperationException("Este equipo no es el emisor de informes.");
            return ReportSigning.Sign(ClientId, operation, payload, key);
        }
    }
}
