// Parte del servidor de nube de reemplazo (ver Program.cs): recibe las peticiones HTTP y las
// reparte entre los módulos, que guardan su estado con Almacen y sus correos con Buzon.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace NubeLocal
{
    /// <summary>Una petición ya leída: método, ruta sin consulta, consulta, encabezados y cuerpo.</summary>
    public sealed class Peticion
    {
        public string Metodo { get; set; }
        public string Ruta { get; set; }
        public Dictionary<string, string> Consulta { get; set; }
        public WebHeaderCollection Encabezados { get; set; }
        public byte[] Cuerpo { get; set; }
        public string Texto => Encoding.UTF8.GetString(Cuerpo ?? new byte[0]);
        public string Param(string nombre) { string v; return Consulta.TryGetValue(nombre, out v) ? v : null; }
        /// <summary>El token de "Authorization: Bearer ...", o null.</summary>
        public string Token
        {
            get
            {
                var a = Encabezados["Authorization"];
                return a != null && a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? a.Substring(7).Trim() : null;
            }
        }
    }

    public sealed class Respuesta
    {
        public int Estado { get; set; } = 200;
        public string Tipo { get; set; } = "application/json; charset=utf-8";
        public byte[] Cuerpo { get; set; } = new byte[0];

        public static Respuesta Json(object valor, int estado = 200) => new Respuesta { Estado = estado, Cuerpo = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(valor)) };
        public static Respuesta Bytes(byte[] cuerpo, int estado = 200, string tipo = "application/json; charset=utf-8") => new Respuesta { Estado = estado, Cuerpo = cuerpo, Tipo = tipo };
        public static Respuesta Error(int estado, string mensaje) => Json(new { error = mensaje, message = mensaje }, estado);
    }

    /// <summary>
    /// Un grupo de rutas. Cada módulo tiene un constructor (Servidor) y devuelve null cuando la
    /// ruta no es suya.
    /// </summary>
    public interface IModulo
    {
        Respuesta Atender(Peticion p);
    }

    public sealed class Servidor : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<IModulo> _modulos;
        private readonly Thread _hilo;

        public string Base { get; }
        public string Carpeta { get; }
        public Ajustes Ajustes { get; }
        public Almacen Almacen { get; }
        public Buzon Buzon { get; }

        public Servidor(int puerto, string carpeta)
        {
            Carpeta = Path.GetFullPath(carpeta);
            Directory.CreateDirectory(Carpeta);
            Base = "http://127.0.0.1:" + puerto;
            Ajustes = new Ajustes(Carpeta);
            Almacen = new Almacen(Carpeta);
            Buzon = new Buzon(Path.Combine(Carpeta, "buzon"));
            // Todos los módulos de este ensamblado, en orden de nombre.
            _modulos = typeof(Servidor).Assembly.GetTypes()
                .Where(t => typeof(IModulo).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                .OrderBy(t => t.Name)
                .Select(t => (IModulo)Activator.CreateInstance(t, this)).ToList();
            _listener.Prefixes.Add(Base + "/");
            _listener.Start();
            _hilo = new Thread(Escuchar) { IsBackground = true, Name = "NubeLocal" };
            _hilo.Start();
        }

        private void Escuchar()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Atender(ctx));
            }
        }

        private void Atender(HttpListenerContext ctx)
        {
            Respuesta r;
            try
            {
                byte[] cuerpo;
                using (var ms = new MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); cuerpo = ms.ToArray(); }
                var consulta = new Dictionary<string, string>();
                foreach (string k in ctx.Request.QueryString.AllKeys) if (k != null) consulta[k] = ctx.Request.QueryString[k];
                var p = new Peticion { Metodo = ctx.Request.HttpMethod, Ruta = ctx.Request.Url.AbsolutePath, Consulta = consulta, Encabezados = (WebHeaderCollection)ctx.Request.Headers, Cuerpo = cuerpo };
                r = _modulos.Select(m => m.Atender(p)).FirstOrDefault(x => x != null) ?? Respuesta.Error(404, "Ruta desconocida.");
            }
            catch (Exception ex) { r = Respuesta.Error(500, ex.Message); }
            try
            {
                ctx.Response.StatusCode = r.Estado;
                ctx.Response.ContentType = r.Tipo;
                ctx.Response.ContentLength64 = r.Cuerpo.Length;
                ctx.Response.OutputStream.Write(r.Cuerpo, 0, r.Cuerpo.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Los ajustes del servidor: ajustes.txt en su carpeta de datos, una línea clave=valor. La
    /// primera vez se copia ajustes-predeterminados.txt, que va junto al programa.
    /// </summary>
    public sealed class Ajustes
    {
        private readonly string _archivo;
        public Ajustes(string carpeta)
        {
            _archivo = Path.Combine(carpeta, "ajustes.txt");
            var predeterminado = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ajustes-predeterminados.txt");
            if (!File.Exists(_archivo) && File.Exists(predeterminado)) File.Copy(predeterminado, _archivo);
        }

        public Dictionary<string, string> Todos()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(_archivo))
                foreach (var linea in File.ReadAllLines(_archivo))
                {
                    var i = linea.IndexOf('=');
                    if (i > 0 && !linea.TrimStart().StartsWith("#")) d[linea.Substring(0, i).Trim()] = linea.Substring(i + 1).Trim();
                }
            return d;
        }

        public string Get(string clave, string porDefecto = null) { string v; return Todos().TryGetValue(clave, out v) ? v : porDefecto; }

        public void Guardar(string clave, string valor)
        {
            var d = Todos();
            d[clave] = valor;
            File.WriteAllLines(_archivo, d.Select(kv => kv.Key + "=" + kv.Value));
        }
    }

    /// <summary>Estado de los módulos: un archivo JSON por nombre, con un candado para todos.</summary>
    public sealed class Almacen
    {
        private readonly string _carpeta;
        public object Candado { get; } = new object();
        public Almacen(string carpeta) { _carpeta = Path.Combine(carpeta, "estado"); Directory.CreateDirectory(_carpeta); }

        public T Leer<T>(string nombre) where T : new()
        {
            lock (Candado)
            {
                var f = Path.Combine(_carpeta, nombre + ".json");
                return File.Exists(f) ? new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<T>(File.ReadAllText(f)) : new T();
            }
        }

        public void Guardar<T>(string nombre, T valor)
        {
            lock (Candado) File.WriteAllText(Path.Combine(_carpeta, nombre + ".json"), new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(valor));
        }

        /// <summary>Carpeta para archivos grandes (respaldos, fotos) de un módulo.</summary>
        public string Archivos(string nombre) { var d = Path.Combine(_carpeta, nombre); Directory.CreateDirectory(d); return d; }
    }

    /// <summary>Los correos que la nube mandaría se escriben como archivos de texto.</summary>
    public sealed class Buzon
    {
        public string Carpeta { get; }
        public Buzon(string carpeta) { Carpeta = carpeta; Directory.CreateDirectory(carpeta); }

        public string Escribir(string para, string asunto, string cuerpo)
        {
            var f = Path.Combine(Carpeta, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
            File.WriteAllText(f, "Para: " + para + "\r\nAsunto: " + asunto + "\r\n\r\n" + cuerpo, Encoding.UTF8);
            return f;
        }
    }
}
