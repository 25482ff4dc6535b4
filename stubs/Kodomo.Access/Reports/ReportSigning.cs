// Stand-in for the maker's Kodomo.Access client library, written only from this program's calls.
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Kodomo.Access.Reports
{
    /// <summary>
    /// Client ids and RSA signatures for report requests.
    ///
    /// Canonical string (UTF-8, fields joined by a single "\n", no trailing newline):
    ///
    ///     KODOMO-REPORT-1
    ///     {clientId}
    ///     {operation}
    ///     {issuedUtc}        e.g. 2024-05-01T12:00:00.000Z
    ///     {nonce}            32 lowercase hex digits (16 random bytes)
    ///     {payloadSha256}    lowercase hex SHA-256 of the UTF-8 bytes of SignedRequest.Payload
    ///
    /// Signature = base64( RSA PKCS#1 v1.5 signature with SHA-256 over that string ).
    /// A server verifies it with the modulus/exponent it registered for the client id, and checks
    /// that ClientId(modulus, exponent) equals SignedRequest.ClientId.
    /// </summary>
    public static class ReportSigning
    {
        const string Version = "KODOMO-REPORT-1";

        /// <summary>
        /// First 32 lowercase hex digits of SHA-256(modulus bytes followed by exponent bytes),
        /// both decoded from base64.
        /// </summary>
        public static string ClientId(string modulusB64, string exponentB64)
        {
            if (string.IsNullOrEmpty(modulusB64)) throw new ArgumentNullException(nameof(modulusB64));
            if (string.IsNullOrEmpty(exponentB64)) throw new ArgumentNullException(nameof(exponentB64));
            byte[] modulus = Convert.FromBase64String(modulusB64), exponent = Convert.FromBase64String(exponentB64);
            var all = new byte[modulus.Length + exponent.Length];
            Buffer.BlockCopy(modulus, 0, all, 0, modulus.Length);
            Buffer.BlockCopy(exponent, 0, all, modulus.Length, exponent.Length);
            using (var sha = SHA256.Create()) return Hex.Lower(sha.ComputeHash(all)).Substring(0, 32);
        }

        public static SignedRequest Sign<T>(string clientId, string operation, T payload, RSACryptoServiceProvider key)
        {
            if (string.IsNullOrEmpty(clientId) || clientId.IndexOf('\n') >= 0) throw new ArgumentException("Identificador de cliente inválido.", nameof(clientId));
            if (string.IsNullOrEmpty(operation) || operation.IndexOf('\n') >= 0) throw new ArgumentException("Operación inválida.", nameof(operation));
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (key.PublicOnly) throw new InvalidOperationException("La clave no permite firmar.");
            var request = new SignedRequest
            {
                ClientId = clientId,
                Operation = operation,
                Payload = Encoding.UTF8.GetString(WireJson.Encode(payload)),
                IssuedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                Nonce = NewNonce()
            };
            byte[] canonical = Encoding.UTF8.GetBytes(Canonical(request));
            request.Signature = Convert.ToBase64String(key.SignData(canonical, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            return request;
        }

        static string Canonical(SignedRequest r)
        {
            string payloadHash;
            using (var sha = SHA256.Create()) payloadHash = Hex.Lower(sha.ComputeHash(Encoding.UTF8.GetBytes(r.Payload)));
            return string.Join("\n", Version, r.ClientId, r.Operation, r.IssuedUtc, r.Nonce, payloadHash);
        }

        static string NewNonce()
        {
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Hex.Lower(bytes);
        }
    }
}
