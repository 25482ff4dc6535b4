/*
 * Reads and writes this machine's network settings in red.config under AppPaths.RaizLocal. The
 * file is parsed lazily, once, and the mode and server path are cached in static fields. Guardar
 * writes the file, then clears both its own cache and AppPaths' cached data folder so the next
 * read reflects the new settings. RutaArchivo depends on RaizLocal rather than DataDirectory, so
 * reading the config never recurses into the data-folder logic.
 */
using System;
using System.IO;

namespace MiVeterinaria.Data
{
    /// <summary>
    /// Configuración local de red de esta máquina (red.config).
    /// Formato: dos líneas, modo= y rutaServidor=.
    /// </summary>
    public static class RedConfig
    {
        public static string RutaArchivo =>
            Path.Combine(AppPaths.RaizLocal, "red.config");

        /// <summary>
        /// True as soon as the file exists, even if its contents are empty or cannot be parsed.
        /// </summary>
        public static bool Configurado => File.Exists(RutaArchivo);

        private static bool _cargado;
        private static ModoRed _modo = ModoRed.Autonoma;
        private static string _rutaServidor = "";

        public static ModoRed Modo
        {
            get { Cargar(); return _modo; }
        }

        public static string RutaServidor
        {
            get { Cargar(); return _rutaServidor; }
        }

        /// <summary>
        /// Indica si está configurado para trabajar en red (Caja o Servidor).
        /// </summary>
        public static bool EsRed => Modo != ModoRed.Autonoma;

        private static void Cargar()
        {
            if (_cargado) return;
            // The flag is set before reading, so a missing or unreadable file is not retried on
            // every access; only Guardar resets it.
            _cargado = true;
            _modo = ModoRed.Autonoma;
            _rutaServidor = "";
            try
            {
                if (!File.Exists(RutaArchivo)) return;
                foreach (var linea in File.ReadAllLines(RutaArchivo))
                {
                    var igual = linea.IndexOf('=');
                    // Lines with no '=' or starting with '=' are skipped. Only the first '='
                    // splits the line, so a value may itself contain '='.
                    if (igual <= 0) continue;
                    // Keys are trimmed and compared case-insensitively, e.g. ' Modo = Caja ' gives
                    // the key modo and the value Caja, which selects Caja mode. A later line with
                    // the same key overrides an earlier one.
                    var clave = linea.Substring(0, igual).Trim().ToLowerInvariant();
                    var valor = linea.Substring(igual + 1).Trim();
                    if (clave == "modo")
                    {
                        if (valor.Equals("servidor", StringComparison.OrdinalIgnoreCase))
                            _modo = ModoRed.Servidor;
                        else if (valor.Equals("caja", StringComparison.OrdinalIgnoreCase))
                            _modo = ModoRed.Caja;
                        else
                            _modo = ModoRed.Autonoma;
                    }
                    else if (clave == "rutaservidor")
                    {
                        _rutaServidor = valor;
                    }
                }
            }
            catch
            {
                // Any read failure falls back to standalone (Autonoma) mode with no server path.
                _modo = ModoRed.Autonoma;
                _rutaServidor = "";
            }
        }

        /// <summary>
        /// Guarda la configuración de red de esta máquina.
        /// </summary>
        public static void Guardar(ModoRed modo, string rutaServidor)
        {
            var dir = Path.GetDirectoryName(RutaArchivo);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The enum name is lowercased, e.g. Caja becomes caja, which Cargar maps back to the
            // same mode. A null path is written as empty.
            File.WriteAllText(RutaArchivo,
                "modo=" + modo.ToString().ToLowerInvariant() + Environment.NewLine +
                "rutaServidor=" + (rutaServidor ?? "").Trim() + Environment.NewLine);
            _cargado = false;
            AppPaths.ReiniciarCache();
        }
    }
}
