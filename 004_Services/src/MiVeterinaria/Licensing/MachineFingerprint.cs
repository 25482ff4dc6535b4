using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MiVeterinaria.Licensing
{
    /// <summary>
    /// A code that names this computer, stable across restarts: a hash of the operating system's
    /// machine id (MachineGuid on Windows, /etc/machine-id on Linux) and the computer name, shown
    /// as five groups of four characters. Never empty.
    /// </summary>
    public static class MachineFingerprint
    {
        public static string ObtenerCodigo()
        {
            string id = null;
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    id = k?.GetValue("MachineGuid") as string;
            }
            catch (Exception) { }
            foreach (var archivo in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (string.IsNullOrWhiteSpace(id) && File.Exists(archivo)) id = File.ReadAllText(archivo).Trim();
            byte[] h;
            using (var sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes((id ?? "") + "|" + Environment.MachineName.ToUpperInvariant()));
            var sb = new StringBuilder();
            for (int i = 0; i < 10; i++)
            {
                if (i > 0 && i % 2 == 0) sb.Append('-');
                sb.Append(h[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
