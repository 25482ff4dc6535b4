using System;
using System.Security.Cryptography;

namespace MiVeterinaria.Services.Security
{
    /// <summary>
    /// PBKDF2 (SHA-256) hashes. Every hash gets a fresh random salt, so setting the same password
    /// again still changes the stored hash. The self-contained form keeps iterations, salt and
    /// hash in one string ("pbkdf2$iteraciones$salt$hash") for PINs, which have no salt column.
    /// </summary>
    public static class PasswordHasher
    {
        private const int Iteraciones = 10000;
        private const int BytesSalt = 16;
        private const int BytesHash = 32;

        public static void CrearHash(string password, out string hash, out string salt)
        {
            byte[] s = new byte[BytesSalt];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(s);
            salt = Convert.ToBase64String(s);
            hash = Convert.ToBase64String(Derivar(password, s, Iteraciones));
        }

        public static bool Verificar(string password, string hash, string salt)
        {
            if (password == null || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt)) return false;
            try { return Iguales(Derivar(password, Convert.FromBase64String(salt), Iteraciones), Convert.FromBase64String(hash)); }
            catch (FormatException) { return false; }
        }

        public static string CrearHashAutocontenido(string valor)
        {
            string hash, salt;
            CrearHash(valor, out hash, out salt);
            return "pbkdf2$" + Iteraciones + "$" + salt + "$" + hash;
        }

        public static bool VerificarAutocontenido(string valor, string autocontenido)
        {
            string[] p = (autocontenido ?? "").Split('$');
            int iter;
            if (valor == null || p.Length != 4 || p[0] != "pbkdf2" || !int.TryParse(p[1], out iter) || iter <= 0) return false;
            try { return Iguales(Derivar(valor, Convert.FromBase64String(p[2]), iter), Convert.FromBase64String(p[3])); }
            catch (FormatException) { return false; }
        }

        private static byte[] Derivar(string valor, byte[] salt, int iteraciones)
        {
            using (var kdf = new Rfc2898DeriveBytes(valor ?? "", salt, iteraciones, HashAlgorithmName.SHA256))
                return kdf.GetBytes(BytesHash);
        }

        // Compares every byte, so the time taken does not tell how much of the hash matched.
        private static bool Iguales(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int dif = 0;
            for (int i = 0; i < a.Length; i++) dif |= a[i] ^ b[i];
            return dif == 0;
        }
    }
}
