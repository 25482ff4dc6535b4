// Stand-in for the maker's Kodomo.Access client library, written only from this program's calls.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Kodomo.Access
{
    public static class AccessTokens
    {
        /// <summary>Lowercase hex SHA-256 of the UTF-8 text (64 characters, safe as a file name).</summary>
        public static string Hash(string value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            using (var sha = SHA256.Create()) return Hex.Lower(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }
    }

    internal static class Hex
    {
        internal static string Lower(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes) sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}
