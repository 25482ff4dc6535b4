using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MiVeterinaria.Data;
using MiVeterinaria.Licensing;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// Licence state of this machine. The maker's key check is not part of this build, so the
    /// product is never activated here: only the per-machine trial counts. The trial starts on the
    /// first call and is kept in a small file in the licence folder; a record that does not belong
    /// to this machine, cannot be read, was edited or starts in the future gives no trial days.
    /// </summary>
    public class LicenseService
    {
        public const int DiasPrueba = 30;

        private readonly string _directorio;
        private readonly Func<DateTime> _reloj;

        /// <summary>Both parameters exist for tests; the program uses the licence folder and the clock.</summary>
        public LicenseService(string directorio = null, Func<DateTime> reloj = null)
        {
            _directorio = directorio;
            _reloj = reloj ?? (() => DateTime.Now);
        }

        public LicenseEstado Estado()
        {
            string codigo = MachineFingerprint.ObtenerCodigo();
            var e = new LicenseEstado { MachineCodigo = codigo };
            DateTime hoy = _reloj().Date;
            DateTime? inicio = InicioPrueba(codigo, hoy);
            if (inicio == null || inicio.Value > hoy)
            {
                e.Mensaje = "No se pudo validar el periodo de prueba de este equipo. Contacta a tu proveedor con el Machine ID para activar el producto.";
                return e;
            }
            e.EnPrueba = true;
            e.Expira = inicio.Value.AddDays(DiasPrueba);
            e.DiasPruebaRestantes = Math.Max(0, (e.Expira.Value - hoy).Days);
            e.Mensaje = e.DiasPruebaRestantes > 0
                ? "Periodo de prueba: quedan " + e.DiasPruebaRestantes + " día(s), hasta el " + e.Expira.Value.AddDays(-1).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + "."
                : "El periodo de prueba terminó. Activa el producto con la llave de tu proveedor.";
            return e;
        }

        public bool Activar(string key, out string error)
        {
            error = string.IsNullOrWhiteSpace(key)
                ? "Pega la llave de activación que te dio tu proveedor."
                : "Esta versión no puede verificar llaves de activación. Contacta a tu proveedor y envíale el Machine ID de este equipo: " + MachineFingerprint.ObtenerCodigo();
            return false;
        }

        /// <summary>
        /// Reads the first-use date, or records today on the first call. Returns null when the
        /// record is missing, unreadable, altered or made on another machine.
        /// </summary>
        private DateTime? InicioPrueba(string codigo, DateTime hoy)
        {
            try
            {
                string dir = _directorio ?? AppPaths.LicenciaDirectory;
                Directory.CreateDirectory(dir);
                string archivo = Path.Combine(dir, "prueba.txt");
                if (!File.Exists(archivo))
                {
                    string fecha = hoy.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // CreateNew never overwrites a record another start wrote first.
                    using (var w = new StreamWriter(new FileStream(archivo, FileMode.CreateNew, FileAccess.Write, FileShare.None)))
                        w.Write("inicio=" + fecha + "\nequipo=" + codigo + "\ncontrol=" + Control(fecha, codigo) + "\n");
                }
                string[] l = File.ReadAllText(archivo).Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
                if (l.Length != 3 || !l[0].StartsWith("inicio=") || l[1] != "equipo=" + codigo
                    || l[2] != "control=" + Control(l[0].Substring(7), codigo)
                    || !DateTime.TryParseExact(l[0].Substring(7), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime inicio))
                    return null;
                return inicio;
            }
            catch (Exception x) when (x is IOException || x is UnauthorizedAccessException) { return null; }
        }

        /// <summary>Catches hand edits of the record (a checksum, not a secret).</summary>
        private static string Control(string fecha, string codigo)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("mi-veterinaria-prueba|" + fecha + "|" + codigo))).Replace("-", "");
        }
    }
}
