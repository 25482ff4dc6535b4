using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace MiVeterinaria.Tests
{
    // La nube de reemplazo (stubs/NubeLocal) en este proceso, en un puerto libre de 127.0.0.1 y con
    // una carpeta de datos temporal.
    public sealed class NubeDePrueba : IDisposable
    {
        public NubeLocal.Servidor Servidor { get; }
        public string Carpeta { get; }
        public string Base => Servidor.Base;

        // Mono carga la configuración del proceso sin candado: dos hilos que usan por primera vez a
        // la vez el serializador DataContract (o HTTP) pueden fallar con "Item has already been
        // added. Key: 'system.runtime.serialization'". Se carga una vez aquí, antes de que las
        // pruebas de nube corran en paralelo.
        static NubeDePrueba()
        {
            Kodomo.Access.WireJson.Encode(new Kodomo.Access.BranchStock.StockQuery());
            GC.KeepAlive(WebRequest.DefaultWebProxy);
        }

        public NubeDePrueba()
        {
            Carpeta = Path.Combine(Path.GetTempPath(), "mivet-nube-" + Guid.NewGuid().ToString("N"));
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            var puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            Servidor = new NubeLocal.Servidor(puerto, Carpeta);
        }

        // Agrega o cambia una línea clave=valor de los ajustes del servidor.
        public void Ajustar(string clave, string valor) => Servidor.Ajustes.Guardar(clave, valor);

        public void Dispose()
        {
            Servidor.Dispose();
            try { Directory.Delete(Carpeta, true); } catch (IOException) { }
        }
    }
}
