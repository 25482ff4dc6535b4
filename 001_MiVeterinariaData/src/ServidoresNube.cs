using System;
using System.IO;

namespace MiVeterinaria.Data
{
    /// <summary>
    /// Direcciones de los servidores de la nube de esta máquina (servidores.config, junto a
    /// red.config). Formato: una línea clave=valor por servidor, nube= y descargas=. Sin archivo,
    /// o sin una clave, se usa la dirección de siempre.
    /// </summary>
    public static class ServidoresNube
    {
        public const string NubePredeterminada = "https://veterinaria-nube.example";
        public const string DescargasPredeterminada = "https://descargas.example";

        public static string RutaArchivo => Path.Combine(AppPaths.RaizLocal, "servidores.config");

        /// <summary>Base de la cuenta, respaldos, informes, acceso, traspasos y existencias.</summary>
        public static string Nube => Leer("nube", NubePredeterminada);

        /// <summary>Base del aviso de actualizaciones.</summary>
        public static string Descargas => Leer("descargas", DescargasPredeterminada);

        // Se lee en cada uso, así que un cambio del archivo vale sin reiniciar. Sin barra final.
        private static string Leer(string clave, string predeterminada)
        {
            try
            {
                if (File.Exists(RutaArchivo))
                    foreach (var linea in File.ReadAllLines(RutaArchivo))
                    {
                        var igual = linea.IndexOf('=');
                        if (igual > 0 && linea.Substring(0, igual).Trim().Equals(clave, StringComparison.OrdinalIgnoreCase) && linea.Substring(igual + 1).Trim().Length > 0)
                            return linea.Substring(igual + 1).Trim().TrimEnd('/');
                    }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return predeterminada;
        }
    }
}
