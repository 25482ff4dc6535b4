// Parte del servidor de nube de reemplazo (ver Program.cs): el servidor de sincronización de la
// cadena que usa SyncService ("Servidor propio" en la pantalla de sincronización). Las cadenas y
// sus suscripciones se dan de alta en los ajustes del servidor (cadena.<CODIGO>.*).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace NubeLocal
{
    public sealed class SincronizacionModulo : IModulo
    {
        public sealed class EstadoSincronizacion
        {
            public List<Sucursal> Sucursales { get; set; } = new List<Sucursal>();
            /// <summary>The last version given in each chain; everything stored takes the next one.</summary>
            public Dictionary<string, long> Versiones { get; set; } = new Dictionary<string, long>();
            public List<FilaInventario> Inventario { get; set; } = new List<FilaInventario>();
            public List<ProductoCatalogo> Catalogo { get; set; } = new List<ProductoCatalogo>();
            public List<VentaDia> Ventas { get; set; } = new List<VentaDia>();
            public List<Traspaso> Traspasos { get; set; } = new List<Traspaso>();
            public List<RegistroExpediente> Expediente { get; set; } = new List<RegistroExpediente>();
        }

        public sealed class Sucursal { public string Id { get; set; } public string Cadena { get; set; } public string Nombre { get; set; } public string MachineId { get; set; } public string Token { get; set; } }
        public sealed class FilaInventario { public string SucursalId { get; set; } public string Codigo { get; set; } public string Clave { get; set; } public string Nombre { get; set; } public decimal Existencia { get; set; } public decimal Precio { get; set; } public string ActualizadoUtc { get; set; } public long Version { get; set; } }
        public sealed class ProductoCatalogo { public string Cadena { get; set; } public string Codigo { get; set; } public string Clave { get; set; } public string Nombre { get; set; } public decimal Precio { get; set; } public decimal? PrecioMayoreo { get; set; } public string Unidad { get; set; } public bool Activo { get; set; } public long Version { get; set; } }
        public sealed class VentaDia { public string SucursalId { get; set; } public string Fecha { get; set; } public decimal Total { get; set; } public int Tickets { get; set; } }
        public sealed class Traspaso { public string Cadena { get; set; } public string Uid { get; set; } public string Folio { get; set; } public string OrigenId { get; set; } public string DestinoId { get; set; } public string Fecha { get; set; } public string Estado { get; set; } public string Nota { get; set; } public List<ItemTraspaso> Items { get; set; } = new List<ItemTraspaso>(); public long Version { get; set; } }
        public sealed class ItemTraspaso { public string Codigo { get; set; } public string Nombre { get; set; } public decimal Cantidad { get; set; } }
        /// <summary>A pet, consultation or vaccine (Tipo = mascotas|consultas|vacunas) as the branch sent it.</summary>
        public sealed class RegistroExpediente { public string SucursalId { get; set; } public string Tipo { get; set; } public string Uid { get; set; } public Dictionary<string, object> Datos { get; set; } public long Version { get; set; } }

        /// <summary>A chain's subscription, read from the server's settings.</summary>
        private sealed class Cadena
        {
            public string Codigo, Nombre, Vence, Matriz;
            public bool Activa, Expediente, Traspasos, Reportes, Catalogo;
            public bool EsMatriz(Sucursal s) => string.Equals(Matriz, s.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(Matriz, s.Nombre, StringComparison.OrdinalIgnoreCase);
        }

        private const string Archivo = "sincronizacion";
        private static readonly string[] Rutas = { "/api/enroll", "/api/estado", "/api/inventario", "/api/catalogo", "/api/ventas/resumen", "/api/sucursales",
            "/api/traspasos", "/api/traspasos/estado", "/api/exp/push", "/api/exp/pull", "/api/foto" };
        private static readonly string[] TiposExpediente = { "mascotas", "consultas", "vacunas" };
        private readonly Servidor _s;

        public SincronizacionModulo(Servidor s) { _s = s; }

        public Respuesta Atender(Peticion p)
        {
            if (!Rutas.Contains(p.Ruta)) return null;
            var d = p.Metodo == "POST" ? new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(p.Texto) as Dictionary<string, object> : null;
            if (p.Metodo == "POST" && d == null) return Respuesta.Error(400, "Se esperaba un objeto JSON.");
            lock (_s.Almacen.Candado)
            {
                var e = _s.Almacen.Leer<EstadoSincronizacion>(Archivo);
                if (p.Ruta == "/api/enroll") return p.Metodo == "POST" ? Enroll(e, d) : NoPermitido();
                var suc = p.Token == null ? null : e.Sucursales.FirstOrDefault(x => x.Token == p.Token);
                if (suc == null) return Respuesta.Error(401, "La sucursal no está registrada en la cadena.");
                var c = LeerCadena(suc.Cadena);
                if (p.Ruta == "/api/estado") return Estado(suc, c);
                if (c == null || !c.Activa) return Respuesta.Error(402, "La suscripción de la cadena no está activa.");
                switch (p.Metodo + " " + p.Ruta)
                {
                    case "POST /api/inventario": return SubirInventario(e, suc, d);
                    case "GET /api/inventario": return BajarInventario(e, suc, Num(p.Param("desde")));
                    case "POST /api/catalogo":
                        if (!c.Catalogo) return NoIncluye("el catálogo de la cadena");
                        return c.EsMatriz(suc) ? SubirCatalogo(e, suc, d) : Respuesta.Error(403, "Sólo la matriz de la cadena publica el catálogo.");
                    case "GET /api/catalogo": return c.Catalogo ? BajarCatalogo(e, suc, Num(p.Param("desde"))) : NoIncluye("el catálogo de la cadena");
                    case "POST /api/ventas/resumen": return c.Reportes ? SubirVentas(e, suc, d) : NoIncluye("los reportes de sucursales");
                    case "GET /api/ventas/resumen": return c.Reportes ? BajarVentas(e, suc, p.Param("desde"), p.Param("hasta")) : NoIncluye("los reportes de sucursales");
                    case "GET /api/sucursales":
                        return Respuesta.Json(new { sucursales = e.Sucursales.Where(x => x.Cadena == suc.Cadena && x.Id != suc.Id).Select(x => new { id = x.Id, nombre = x.Nombre }) });
                    case "POST /api/traspasos": return c.Traspasos ? CrearTraspaso(e, suc, d) : NoIncluye("los traspasos");
                    case "POST /api/traspasos/estado": return c.Traspasos ? CambiarEstadoTraspaso(e, suc, d) : NoIncluye("los traspasos");
                    case "GET /api/traspasos": return c.Traspasos ? BajarTraspasos(e, suc, Num(p.Param("desde"))) : NoIncluye("los traspasos");
                    case "POST /api/exp/push": return c.Expediente ? SubirExpediente(e, suc, d) : NoIncluye("el expediente compartido");
                    case "GET /api/exp/pull":
                        return c.Expediente ? BajarExpediente(e, suc, new[] { Num(p.Param("dm")), Num(p.Param("dc")), Num(p.Param("dv")) }) : NoIncluye("el expediente compartido");
                    case "POST /api/foto": return c.Expediente ? SubirFoto(suc, d) : NoIncluye("el expediente compartido");
                    case "GET /api/foto": return c.Expediente ? BajarFoto(suc, p.Param("hash")) : NoIncluye("el expediente compartido");
                    default: return NoPermitido();
                }
            }
        }

        // ------------------------------------------------------------------
        // Alta y estado
        // ------------------------------------------------------------------

        /// <summary>
        /// The same machine joining the same chain under the same branch name gets its branch back
        /// (with a new token); another name makes another branch, so two installs on one machine
        /// can be two branches.
        /// </summary>
        private Respuesta Enroll(EstadoSincronizacion e, Dictionary<string, object> d)
        {
            string codigo = (Str(d, "codigo") ?? "").Trim().ToUpperInvariant(), nombre = (Str(d, "nombre") ?? "").Trim(), maquina = Str(d, "machineId") ?? "";
            if (codigo == "" || nombre == "") return Respuesta.Error(400, "Faltan el código de cadena o el nombre de la sucursal.");
            var c = LeerCadena(codigo);
            if (c == null) return Respuesta.Error(404, "El código de cadena no existe.");
            if (!c.Activa) return Respuesta.Error(402, "La suscripción de la cadena no está activa.");
            var suc = e.Sucursales.FirstOrDefault(x => x.Cadena == codigo && x.MachineId == maquina && string.Equals(x.Nombre, nombre, StringComparison.OrdinalIgnoreCase));
            if (suc == null) e.Sucursales.Add(suc = new Sucursal { Id = Guid.NewGuid().ToString("N"), Cadena = codigo, Nombre = nombre, MachineId = maquina });
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            suc.Token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            _s.Almacen.Guardar(Archivo, e);
            return Respuesta.Json(new { token = suc.Token, sucursalNombre = suc.Nombre, sucursalId = suc.Id });
        }

        private static Respuesta Estado(Sucursal suc, Cadena c) => Respuesta.Json(new
        {
            activa = c != null && c.Activa,
            expediente = c != null && c.Expediente,
            traspasos = c != null && c.Traspasos,
            reportes = c != null && c.Reportes,
            catalogo = c != null && c.Catalogo,
            cuenta = c?.Nombre ?? "",
            expira = c?.Vence ?? "",
            matriz = c != null && c.EsMatriz(suc)
        });

        /// <summary>Null for an unknown code. Active while .activa=1 and today is not past .vence (yyyy-MM-dd).</summary>
        private Cadena LeerCadena(string codigo)
        {
            var a = _s.Ajustes.Todos();
            string k = "cadena." + codigo + ".", nombre, vence, matriz;
            if (!a.TryGetValue(k + "nombre", out nombre)) return null;
            a.TryGetValue(k + "vence", out vence);
            a.TryGetValue(k + "matriz", out matriz);
            Func<string, bool> si = n => { string v; return a.TryGetValue(k + n, out v) && v == "1"; };
            DateTime fin;
            bool vigente = string.IsNullOrEmpty(vence) || (DateTime.TryParseExact(vence, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out fin) && DateTime.Today <= fin);
            return new Cadena
            {
                Codigo = codigo, Nombre = nombre, Vence = vence, Matriz = matriz, Activa = si("activa") && vigente,
                Expediente = si("expediente"), Traspasos = si("traspasos"), Reportes = si("reportes"), Catalogo = si("catalogo")
            };
        }

        // ------------------------------------------------------------------
        // Inventario, catálogo y ventas por día
        // ------------------------------------------------------------------
        private Respuesta SubirInventario(EstadoSincronizacion e, Sucursal suc, Dictionary<string, object> d)
        {
            foreach (var x in Lista(d, "items"))
            {
                string codigo = Str(x, "codigo");
                if (string.IsNullOrWhiteSpace(codigo)) continue;
                var f = e.Inventario.FirstOrDefault(i => i.SucursalId == suc.Id && i.Codigo == codigo);
                if (f == null) e.Inventario.Add(f = new FilaInventario { SucursalId = suc.Id, Codigo = codigo });
                var nueva = new FilaInventario { Clave = Str(x, "clave"), Nombre = Str(x, "nombre"), Existencia = Dec(Val(x, "existencia")), Precio = Dec(Val(x, "precio")), ActualizadoUtc = Str(x, "actualizadoUtc") };
                // Only a row that changed takes a new version, so the other branches pull only what is new.
                if (f.Version != 0 && f.Clave == nueva.Clave && f.Nombre == nueva.Nombre && f.Existencia == nueva.Existencia && f.Precio == nueva.Precio) continue;
                f.Clave = nueva.Clave; f.Nombre = nueva.Nombre; f.Existencia = nueva.Existencia; f.Precio = nueva.Precio; f.ActualizadoUtc = nueva.ActualizadoUtc;
                f.Version = Siguiente(e, suc.Cadena);
            }
            _s.Almacen.Guardar(Archivo, e);
            return Respuesta.Json(new { ok = true });
        }

        private static Respuesta BajarInventario(EstadoSincronizacion e, Sucursal suc, long desde)
        {
            var otras = Otras(e, suc);
            return Respuesta.Json(new
            {
                items = e.Inventario.Where(f => f.Version > desde && otras.ContainsKey(f.SucursalId)).OrderBy(f => f.Version).Select(f => new
                {
                    sucursalId = f.SucursalId, sucursalNombre = otras[f.SucursalId].Nombre, codigo = f.Codigo, nombre = f.Nombre,
                    existencia = f.Existencia, precio = f.Precio, actualizadoUtc = f.ActualizadoUtc, version = f.Version
                }),
                maxVersion = Actual(e, suc.Cadena)
            });
        }

        private Respuesta SubirCatalogo(EstadoSincronizacion e, Sucursal suc, Dictionary<string, object> d)
        {
            foreach (var x in Lista(d, "productos"))
            {
                string codigo = Str(x, "codigo");
                if (string.IsNullOrWhiteSpace(codigo)) continue;
                var f = e.Catalogo.FirstOrDefault(i => i.Cadena == suc.Cadena && i.Codigo == codigo);
                if (f == null) e.Catalogo.Add(f = new ProductoCatalogo { Cadena = suc.Cadena, Codigo = codigo });
                object pm = Val(x, "precioMayoreo");
                var n = new ProductoCatalogo { Clave = Str(x, "clave"), Nombre = Str(x, "nombre"), Precio = Dec(Val(x, "precio")), PrecioMayoreo = pm == null ? (decimal?)null : Dec(pm), Unidad = Str(x, "unidad"), Activo = Val(x, "activo") as bool? ?? false };
                if (f.Version != 0 && f.Clave == n.Clave && f.Nombre == n.Nombre && f.Precio == n.Precio && f.PrecioMayoreo == n.PrecioMayoreo && f.Unidad == n.Unidad && f.Activo == n.Activo) continue;
                f.Clave = n.Clave; f.Nombre = n.Nombre; f.Precio = n.Precio; f.PrecioMayoreo = n.PrecioMayoreo; f.Unidad = n.Unidad; f.Activo = n.Activo;
                f.Version = Siguiente(e, suc.Cadena);
            }
            _s.Almacen.Guardar(Archivo, e);
            return Respuesta.Json(new { ok = true });
        }

        private static Respuesta BajarCatalogo(EstadoSincronizacion e, Sucursal suc, long desde) => Respuesta.Json(new
        {
            productos = e.Catalogo.Where(f => f.Cadena == suc.Cadena && f.Version > desde).OrderBy(f => f.Version).Select(f => new
            {
                codigo = f.Codigo, clave = f.Clave, nombre = f.Nombre, precio = f.Precio, precioMayoreo = f.PrecioMayoreo, unidad = f.Unidad, activo = f.Activo, version = f.Version
            })
        });

        private Respuesta SubirVentas(EstadoSincronizacion e, Sucursal suc, Dictionary<string, object> d)
        {
            foreach (var x in Lista(d, "dias"))
            {
                string fecha = Str(x, "fecha");
                if (string.IsNullOrWhiteSpace(fecha)) continue;
                var f = e.Ventas.FirstOrDefault(v => v.SucursalId == suc.Id && v.Fecha == fecha);
                if (f == null) e.Ventas.Add(f = new VentaDia { SucursalId = suc.Id, Fecha = fecha });
                f.Total = Dec(Val(x, "total"));
                f.Tickets = (int)Num(Val(x, "tickets"));
            }
            _s.Almacen.Guardar(Archivo, e);
            return Respuesta.Json(new { ok = true });
        }

        /// <summary>Every branch of the chain, this one included, between the two yyyy-MM-dd dates.</summary>
        private static Respuesta BajarVentas(EstadoSincronizacion e, Sucursal suc, string desde, string hasta)
        {
            var cadena = e.Sucursales.Where(x => x.Cadena == suc.Cadena).ToDictionary(x => x.Id);
            return Respuesta.Json(new
            {
                dias = e.Ventas.Where(v => cadena.ContainsKey(v.SucursalId) && (desde == null || string.CompareOrdinal(v.Fecha, desde) >= 0) && (hasta == null || string.CompareOrdinal(v.Fecha, hasta) <= 0))
                    .OrderBy(v => v.Fecha).ThenBy(v => cadena[v.SucursalId].Nombre)
                    .Select(v => new { sucursalNombre = cadena[v.SucursalId].Nombre, fecha = v.Fecha, total = v.Total, tickets = v.Tickets })
            });
        }

        // ------------------------------------------------------------------
        // Traspasos
        // ------------------------------------------------------------------
        private Respuesta CrearTraspaso(EstadoSincronizacion e, Sucursal suc, Dictionary<string, object> d)
        {
            string uid = Str(d, "uid"), destinoId = Str(d, "destinoId");
            if (string.IsNullOrWhiteSpace(uid)) return Respuesta.Error(400, "Falta el identificador del traspaso.");
            var previo = e.Traspasos.FirstOrDefault(t => t.Uid == uid);
            // The same transfer sent again (an answer lost on the way) is accepted once.
            if (previo != null) return previo.OrigenId == suc.Id ? Respuesta.Json(new { ok = true, version = previo.Version }) : Respuesta.Error(409, "Ese traspaso ya existe.");
            if (destinoId == suc.Id || !e.Sucursales.Any(x => x.Id == destinoId && x.Cadena == suc.Cadena))
                return Respuesta.Error(404, "La sucursal destino no pertenece a la cadena.");
            var t2 = new Traspaso { Cadena = suc.Cadena, Uid = uid, Folio = Str(d, "folio"), OrigenId = suc.Id, DestinoId = destinoId, Fecha = Str(d, "fecha"), Estado = "enviado", Nota = Str(d, "nota") };
            foreach (var x in Lista(d, "items")) t2.Items.Add(new ItemTraspaso { Codigo = Str(x, "codigo"), Nombre = Str(x, "nombre"), Cantidad = Dec(Val(x, "cantidad")) });
            t2.Version = Siguiente(e, suc.Cadena);
            e.Traspasos.Add(t2);
            _s.Almacen.Guardar(Archivo, e);
            return Respuesta.Json(new { ok = true, version = t2.Version });
        }

        /// <summary>Only the destination moves a transfer, and only from "enviado"; the new version brings it back to the origin.</summary>
        private Respuesta CambiarEstadoTraspaso(EstadoSincronizacion e, Sucursal suc, Dictionary<string, object> d)
        {
            string estado = Str(d, "estado");
            var t = e.Traspasos.FirstOrDefault(x => x.Uid == Str(d, "uid") && x.Cadena == suc.Cadena);
            if (t == null) return Respuesta.Error(404, "El traspaso no existe.");
            if (t.DestinoId != suc.Id) return Respuesta.Error(403, "Sólo la sucursal destino confirma o rechaza el traspaso.");
            if (estado != "recibido" && estado != "rechazado") return Respuesta.Error(400, "Estado no válido.");
            if (t.Estado == estado) return Respuesta.Json(new { ok = true, version = t.Version });
            if (t.Estado != "enviado") return Respuesta.Error(409, "El traspaso ya está " + t.Estado + ".");
            t.Estado = estado;
            t.Version = Siguiente(e, suc.Cadena);
            _s.Almacen.Guardar(Archivo, e);
            return Respuesta.Json(new { ok = true, version = t.Version });
        }

        private static Respuesta BajarTraspasos(EstadoSincronizacion e, Sucursal suc, long desde)
        {
            var cadena = e.Sucursales.Where(x => x.Cadena == suc.Cadena).ToDictionary(x => x.Id, x => x.Nombre);
            Func<string, string> nombre = id => { string n; return id != null && cadena.TryGetValue(id, out n) ? n : ""; };
            return Respuesta.Json(new
            {
                traspasos = e.Traspasos.Where(t => t.Cadena == suc.Cadena && t.Version > desde && (t.OrigenId == suc.Id || t.DestinoId == suc.Id)).OrderBy(t => t.Version).Select(t => new
                {
                    uid = t.Uid, folio = t.Folio, origenId = t.OrigenId, origenNombre = nombre(t.OrigenId), destinoId = t.DestinoId, destinoNombre = nombre(t.DestinoId),
                    fecha = t.Fecha, estado = t.Estado, nota = t.Nota, version = t.Version,
                    items = t.Items.Select(i => new { codigo = i.Codigo, nombre = i.Nombre, cantidad = i.Cantidad })
                }),
                maxVersion = Actual(e, suc.Cadena)
            });
        }

        // ------------------------------------------------------------------
        // Expediente compartido y fotos
        // ------------------------------------------------------------------
        private Respuesta SubirExpediente(EstadoSincronizacion e, Sucursal suc, Dictionary<string, object> d)
        {
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            foreach (var tipo in TiposExpediente)
                foreach (var x in Lista(d, tipo))
                {
                    string uid = Str(x, "uid");
                    if (string.IsNullOrWhiteSpace(uid)) continue;
                    var r = e.Expediente.FirstOrDefault(i => i.SucursalId == suc.Id && i.Tipo == tipo && i.Uid == uid);
                    if (r == null) e.Expediente.Add(r = new RegistroExpediente { SucursalId = suc.Id, Tipo = tipo, Uid = uid });
                    else if (ser.Serialize(r.Datos) == ser.Serialize(x)) continue;
                    r.Datos = x;
                    r.Version = Siguiente(e, suc.Cadena);
                }
            _s.Almacen.Guardar(Archivo, e);
            return Respuesta.Json(new { ok = true });
        }

        /// <summary>Other branches' records of each kind past its own cursor (dm, dc, dv).</summary>
        private static Respuesta BajarExpediente(EstadoSincronizacion e, Sucursal suc, long[] desde)
        {
            var otras = Otras(e, suc);
            var r = new Dictionary<string, object>();
            for (int i = 0; i < TiposExpediente.Length; i++)
                r[TiposExpediente[i]] = e.Expediente.Where(x => x.Tipo == TiposExpediente[i] && x.Version > desde[i] && otras.ContainsKey(x.SucursalId)).OrderBy(x => x.Version).Select(x =>
                {
                    var o = new Dictionary<string, object>(x.Datos ?? new Dictionary<string, object>());
                    o["sucursalId"] = x.SucursalId; o["sucursalNombre"] = otras[x.SucursalId].Nombre; o["version"] = x.Version;
                    return o;
                }).ToList();
            return Respuesta.Json(r);
        }

        private Respuesta SubirFoto(Sucursal suc, Dictionary<string, object> d)
        {
            string hash = (Str(d, "hash") ?? "").ToLowerInvariant();
            byte[] datos;
            try { datos = Convert.FromBase64String(Str(d, "datos") ?? ""); } catch (FormatException) { return Respuesta.Error(400, "La foto no viene en base64."); }
            if (datos.Length == 0 || datos.Length > 3000000) return Respuesta.Error(413, "La foto debe pesar entre 1 byte y 3 MB.");
            string calculado;
            using (var sha = SHA256.Create()) calculado = BitConverter.ToString(sha.ComputeHash(datos)).Replace("-", "").ToLowerInvariant();
            if (hash != calculado) return Respuesta.Error(400, "El hash no corresponde a la foto.");
            File.WriteAllBytes(Path.Combine(CarpetaFotos(suc), hash), datos);
            return Respuesta.Json(new { ok = true, hash });
        }

        private Respuesta BajarFoto(Sucursal suc, string hash)
        {
            hash = (hash ?? "").ToLowerInvariant();
            string f = hash.Length == 64 && hash.All(Uri.IsHexDigit) ? Path.Combine(CarpetaFotos(suc), hash) : null;
            return f != null && File.Exists(f) ? Respuesta.Json(new { datos = Convert.ToBase64String(File.ReadAllBytes(f)) }) : Respuesta.Error(404, "No hay foto con ese hash.");
        }

        private string CarpetaFotos(Sucursal suc) => Directory.CreateDirectory(Path.Combine(_s.Almacen.Archivos("sincronizacion-fotos"), suc.Cadena)).FullName;

        // ------------------------------------------------------------------
        // Apoyo
        // ------------------------------------------------------------------
        private static long Siguiente(EstadoSincronizacion e, string cadena) => e.Versiones[cadena] = Actual(e, cadena) + 1;
        private static long Actual(EstadoSincronizacion e, string cadena) { long v; return e.Versiones.TryGetValue(cadena, out v) ? v : 0; }

        /// <summary>The other branches of the caller's chain, by id.</summary>
        private static Dictionary<string, Sucursal> Otras(EstadoSincronizacion e, Sucursal suc) => e.Sucursales.Where(x => x.Cadena == suc.Cadena && x.Id != suc.Id).ToDictionary(x => x.Id);

        private static Respuesta NoIncluye(string que) => Respuesta.Error(403, "La suscripción de la cadena no incluye " + que + ".");
        private static Respuesta NoPermitido() => Respuesta.Error(405, "Método no permitido.");

        private static IEnumerable<Dictionary<string, object>> Lista(Dictionary<string, object> d, string clave) =>
            (Val(d, clave) as IEnumerable ?? new object[0]).OfType<Dictionary<string, object>>();

        private static object Val(Dictionary<string, object> d, string clave) { object v; return d != null && d.TryGetValue(clave, out v) ? v : null; }
        private static string Str(Dictionary<string, object> d, string clave) { var v = Val(d, clave); return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture); }
        private static decimal Dec(object v) { try { return v == null ? 0 : Convert.ToDecimal(v, CultureInfo.InvariantCulture); } catch (Exception) { return 0; } }
        private static long Num(object v) { try { return v == null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch (Exception) { return 0; } }
    }
}
