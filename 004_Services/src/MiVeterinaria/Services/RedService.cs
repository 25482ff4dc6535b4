using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using MiVeterinaria.Data;

namespace MiVeterinaria.Services
{
    /// <summary>Configuración de red ENTRE COMPUTADORAS del mismo local (caja + computadora principal + caja/es extra).
    /// La computadora principal comparte por red su carpeta local de datos y habilita en el Firewall las reglas de carpetas compartidas;
    /// cada caja comprueba que llega a esa carpeta y puede escribir en ella.</summary>
    public class RedService
    {
        public const string NombreRecurso = "MiVeterinariaDatos";

        public string NombreEquipo() { return Environment.MachineName; }

        /// <summary>
        /// Returns the first IPv4 address of this host that is not loopback, skipping IPv6
        /// addresses. When there is none, or the name lookup throws, "(no disponible)" is returned,
        /// so callers always get a string to show.
        /// </summary>
        public string DireccionIP()
        {
            try
            {
                foreach (var ip in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
                    if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                        return ip.ToString();
            }
            catch { }
            return "(no disponible)";
        }

        /// <summary>Comparte la carpeta local de datos en la red del local y habilita en el Firewall las reglas de carpetas compartidas (solo en la PC principal, donde está la base, para los usuarios con cuenta, no para invitados ni anónimos).</summary>
        public ResultadoRed ConfigurarComoServidor()
        {
            var r = new ResultadoRed();
            try
            {
                string carpeta = AppPaths.CarpetaDatosLocal;
                // The folder must exist before icacls and net share run against it.
                // CreateDirectory does nothing when it already exists.
                Directory.CreateDirectory(carpeta);

                // net share /GRANT takes an account name, and that name depends on the Windows
                // language, so it is looked up from the well-known SID. icacls below avoids the
                // problem by taking the SID directly with the * prefix.
                string cuenta = CuentaAutenticados();
                string salida;
                // 1) Permisos NTFS a nivel de carpeta y todo lo que cuelgue: Usuarios autenticados = Modificar
                Ejecutar("icacls", "\"" + carpeta + "\" /grant *S-1-5-11:(OI)(CI)M /Q", out salida);
                // 2) Quitar el recurso compartido si ya existía y compartirlo de nuevo con permiso de cambio para los usuarios autenticados
                Ejecutar("net", "share " + NombreRecurso + " /delete /y", out salida);
                // Only this exit code decides the outcome. On a first run the delete above fails
                // because no share exists yet, so its result is not checked.
                int cod = Ejecutar("net", "share " + NombreRecurso + "=\"" + carpeta + "\" /GRANT:\"" + cuenta + "\",CHANGE /REMARK:\"Datos de Mi Veterinaria\"", out salida);
                if (cod != 0)
                {
                    r.Exito = false;
                    // salida carries the command's own output so the user can see why it failed.
                    // Ejecutar returns -1 when the command cannot start or runs longer than 20
                    // seconds.
                    r.Mensaje = "No se pudo compartir la carpeta en la red.\n\nEjecuta Mi Veterinaria como ADMINISTRADOR (clic derecho › Ejecutar como administrador) e inténtalo de nuevo.\n\n" + salida;
                    return r;
                }
                // 3) Permitir el tráfico de carpetas compartidas (grupo integrado de Windows, salta el problema de idioma)
                Ejecutar("netsh", "advfirewall firewall set rule group=\"@FirewallAPI.dll,-28502\" new enable=Yes", out salida);

                r.Exito = true;
                // For a machine named PRINCIPAL this is \\PRINCIPAL\MiVeterinariaDatos, the same
                // path ProbarConexionCaja builds from a bare server name.
                r.RutaCompartida = "\\\\" + Environment.MachineName + "\\" + NombreRecurso;
                r.Mensaje = "¡Servidor configurado!\n\nEn cada CAJA, escribe este nombre de servidor:\n\n    " + Environment.MachineName + "\n\n(o su dirección IP:  " + DireccionIP() + " )";
                return r;
            }
            catch (Exception ex)
            {
                r.Exito = false;
                r.Mensaje = "Error al configurar el servidor: " + ex.Message + "\n\nAsegúrate de ejecutar el programa como administrador.";
                return r;
            }
        }

        /// <summary>Comprueba que el equipo de esta caja puede llegar a la carpeta compartida del servidor y escribir en ella.</summary>
        public ResultadoRed ProbarConexionCaja(string servidor)
        {
            var r = new ResultadoRed();
            // Surrounding spaces and slashes are stripped, so " \\PRINCIPAL\ " becomes
            // "PRINCIPAL". A null or blank entry returns before any file access.
            string s = (servidor ?? "").Trim().Trim('\\', '/').Trim();
            if (s.Length == 0) { r.Mensaje = "Escribe el nombre o la dirección IP del servidor."; return r; }
            // A remaining backslash means a share was given, so "PRINCIPAL\Otra" becomes
            // \\PRINCIPAL\Otra. A bare name such as PRINCIPAL gets the default share and becomes
            // \\PRINCIPAL\MiVeterinariaDatos.
            string ruta = s.Contains("\\") ? "\\\\" + s : "\\\\" + s + "\\" + NombreRecurso;
            try
            {
                Directory.CreateDirectory(ruta);     // si ya existe no hace nada; exige permiso de escritura
                // A new GUID for each test keeps two cajas that test at the same time from
                // touching the same file.
                string prueba = Path.Combine(ruta, ".prueba-caja-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(prueba, "ok");
                // The test file is removed again. If the delete throws, the test is reported as
                // failed even though the write succeeded.
                File.Delete(prueba);
                r.Exito = true;
                r.RutaCompartida = ruta;
                r.Mensaje = "Conexión correcta con el servidor.";
                return r;
            }
            catch (Exception ex)
            {
                r.Exito = false;
                r.Mensaje = "No se pudo conectar con el servidor en:\n" + ruta + "\n\n" + ex.Message + "\n\nRevisa que: 1) el servidor ya esté configurado y encendido, 2) ambos equipos estén en la misma red, y 3) el nombre o IP sea correcto.";
                return r;
            }
        }

        /// <summary>
        /// Returns the localized name of Authenticated Users for net share. If the SID cannot be
        /// translated, the English name is used.
        /// </summary>
        private static string CuentaAutenticados()
        {
            try
            {
                var sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);   // S-1-5-11
                return ((NTAccount)sid.Translate(typeof(NTAccount))).Value;          // "NT AUTHORITY\Usuarios autentificados" / "NT AUTHORITY\Authenticated Users"
            }
            catch { return "Authenticated Users"; }
        }

        /// <summary>
        /// Runs a command without a shell or window and returns its exit code. It returns -1 when
        /// the command cannot start or exceeds the timeout. salida receives stdout followed by
        /// stderr, or the exception message.
        /// </summary>
        private static int Ejecutar(string exe, string args, out string salida)
        {
            salida = "";
            try
            {
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi))
                {
                    // Both streams are read asynchronously before waiting. Otherwise a command
                    // that fills one pipe could block forever while this thread waits for it to
                    // exit.
                    var so = p.StandardOutput.ReadToEndAsync(); var se = p.StandardError.ReadToEndAsync();
                    // After 20,000 ms the process is killed and -1 is returned, and salida stays
                    // empty.
                    if (!p.WaitForExit(20000)) { try { p.Kill(); } catch { } return -1; }
                    salida = so.Result + se.Result;
                    return p.ExitCode;
                }
            }
            catch (Exception ex) { salida = ex.Message; return -1; }
        }
    }
}
