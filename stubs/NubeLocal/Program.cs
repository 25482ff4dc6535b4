// Servidor de reemplazo para la nube del fabricante y para el servidor de sincronización de la
// cadena, que no se pueden tener aquí. Atiende en 127.0.0.1 y guarda sus datos en una carpeta
// propia. Uso: mono NubeLocal.exe [--puerto 8787] [--datos carpeta]
using System;
using System.IO;
using System.Threading;

namespace NubeLocal
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int puerto = 8787;
            string datos = Path.Combine(Environment.CurrentDirectory, "datos-nube");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--puerto") puerto = int.Parse(args[i + 1]);
                else if (args[i] == "--datos") datos = args[i + 1];
                else { Console.Error.WriteLine("Uso: NubeLocal.exe [--puerto 8787] [--datos carpeta]"); return 2; }
            }
            using (var servidor = new Servidor(puerto, datos))
            {
                Console.WriteLine("Nube local en " + servidor.Base + " (datos en " + servidor.Carpeta + "). Ctrl+C para salir.");
                var fin = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; fin.Set(); };
                fin.WaitOne();
            }
            return 0;
        }
    }
}
