/*
 * Synchronises a branch with a chain's central server through JSON over HTTP, authenticated with a
 * bearer token kept in configuration. Enroll trades a chain code and branch name for that token
 * and resets every pull cursor. ConsultarEstado reads which features the subscription includes and
 * caches them as configuration flags. SincronizarAhora, run on demand or from a ten-minute timer,
 * pushes local inventory and pulls the network inventory. It then runs transfers, the daily sales
 * summary, the master catalogue and clinical records only when the fresh subscription status
 * includes each one. Every pull keeps a version cursor in configuration and asks only for newer
 * rows, and a lock allows one synchronisation at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data;
using MiVeterinaria.Licensing;

namespace MiVeterinaria.Services
{
    /// <summary>Resultado de una sincronización.</summary>
    public class SyncResultado
    {
        /// <summary>
        /// True only when the inventory push and pull both completed. Failures in the optional
        /// steps do not clear it.
        /// </summary>
        public bool Ok { get; set; }
        /// <summary>
        /// Counts only inventory items sent by Subir. Transfers, catalogue rows and clinical
        /// records are not included.
        /// </summary>
        public int Subidos { get; set; }
        /// <summary>
        /// Counts only inventory rows received by Bajar in this run.
        /// </summary>
        public int Bajados { get; set; }
        /// <summary>
        /// Set when the server answered HTTP 402, during enrolment or during synchronisation.
        /// </summary>
        public bool SuscripcionVencida { get; set; }   // la sync se rechazó por suscripción vencida
        public string Mensaje { get; set; }
    }

    /// <summary>Estado de la suscripción.</summary>
    public class EstadoSuscripcion
    {
        /// <summary>
        /// True only when the estado response parsed as a JSON object. When it is false, every
        /// feature flag stays false.
        /// </summary>
        public bool Ok { get; set; }
        public bool Activa { get; set; }
        public bool Expediente { get; set; }       // trae expediente clínico
        public bool Traspasos { get; set; }        // trae traspasos
        public bool Reportes { get; set; }         // trae reportes
        public bool Catalogo { get; set; }         // trae catálogo compartido
        /// <summary>
        /// Taken from the "expira" field and parsed as UTC. It is null when that field is missing,
        /// is not a string or does not parse.
        /// </summary>
        public DateTime? Vence { get; set; }
        public string Cuenta { get; set; }
        public string Mensaje { get; set; }
    }

    /// <summary>
    /// Cliente de sincronización con el servidor central de la cadena.
    ///
    /// Enroll     POST /api/enroll    (código de cadena + nombre) -> token
    /// Subir      POST /api/inventario (lista de productos locales)
    /// Bajar      GET /api/inventario?desde=N (inventario de todas las sucursales)
    /// </summary>
    public class SyncService
    {
        /// <summary>Servidor de sincronización (nube) de todas las cadenas.</summary>
        public const string UrlNube = "https://veterinaria-nube.example";

        private readonly ConfiguracionService _config;
        private readonly IProductoRepository _productos;
        private readonly IInventarioRemotoRepository _remoto;
        private readonly IExpedienteRemotoRepository _exp;
        private readonly ITraspasoRepository _trasp;
        private readonly IVentaRepository _ventas;
        /// <summary>
        /// A non-null value means automatic synchronisation is running. IniciarAuto checks it to
        /// avoid starting a second timer.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Acquired with Monitor.TryEnter, so a second caller gets an immediate "already running"
        /// result instead of waiting.
        /// </summary>
        private readonly object _candado = new object();

        /// <summary>
        /// Exposes the repository that BajarExpediente fills, so other code can read records pulled
        /// from other branches.
        /// </summary>
        public IExpedienteRemotoRepository ExpedienteRemoto { get { return _exp; } }

        /// <summary>
        /// Reads the flag cached by the last successful ConsultarEstado. It stays false until that
        /// call has run at least once.
        /// </summary>
        public bool ExpedienteActivo
        {
            get { return _config.GetBool("sync.expediente_activo", false); }
        }

        /// <summary>
        /// Another flag cached by ConsultarEstado. SincronizarAhora itself uses the fresh status
        /// rather than this cached value.
        /// </summary>
        public bool TraspasosActivo
        {
            get { return _config.GetBool("sync.traspasos_activo", false); }
        }

        public bool ReportesActivo
        {
            get { return _config.GetBool("sync.reportes_activo", false); }
        }

        /// <summary>
        /// Also cached by ConsultarEstado. It defaults to false on a branch that has never fetched
        /// its status.
        /// </summary>
        public bool CatalogoActivo
        {
            get { return _config.GetBool("sync.catalogo_activo", false); }
        }

        public SyncService(ConfiguracionService config, IProductoRepository productos, IInventarioRemotoRepository remoto,
            IExpedienteRemotoRepository exp, ITraspasoRepository trasp, IVentaRepository ventas)
        {
            _config = config; _productos = productos; _remoto = remoto; _exp = exp; _trasp = trasp; _ventas = ventas;
        }

        /// <summary>
        /// Searches only the local copy saved by Bajar and makes no network call, so results are as
        /// old as the last successful pull.
        /// </summary>
        public List<InventarioRemoto> BuscarRemoto(string termino, int limite)
        {
            return _remoto.Buscar(termino, limite);
        }

        /// <summary>Sucursales remotas registradas (para la pestaña "Otras sucursales").</summary>
        public int ContarSucursalesRemotas()
        {
            // Counts branches in that same local copy, which is empty until the first pull stores
            // rows.
            return _remoto.ContarSucursales();
        }

        // ------------------------------------------------------------------
        // Identificador de máquina
        // ------------------------------------------------------------------
        public string ObtenerMachineId()
        {
            try
            {
                // The hardware fingerprint is preferred. Any exception or blank result falls
                // through to the stored alternative.
                string fp = MachineFingerprint.ObtenerCodigo();
                if (!string.IsNullOrWhiteSpace(fp)) return fp;
            }
            catch { }

            // The alternative is generated once and saved, so later enrolments from this machine
            // send the same ID.
            string alternativo = _config.Get("sync.machine_fallback", "");
            if (string.IsNullOrWhiteSpace(alternativo))
            {
                // Produces "ALT-" followed by the 32 hex digits of a GUID in "N" format, which has
                // no dashes.
                alternativo = "ALT-" + Guid.NewGuid().ToString("N");
                _config.Guardar("sync.machine_fallback", alternativo);
            }
            return alternativo;
        }

        // ------------------------------------------------------------------
        // Enroll
        // ------------------------------------------------------------------
        public SyncResultado Enroll(string codigo, string nombreSucursal, string urlBase, bool modoLocal)
        {
            SyncResultado r = new SyncResultado();
            // Blank input is rejected before any network call, and nothing is saved.
            if (string.IsNullOrWhiteSpace(codigo) || string.IsNullOrWhiteSpace(nombreSucursal))
            {
                r.Mensaje = "Captura el código de cadena y el nombre de la sucursal.";
                return r;
            }

            // A blank URL falls back to UrlNube. Trailing slashes are removed so that the later
            // "/api/..." joins produce exactly one slash.
            string baseUrl = (string.IsNullOrWhiteSpace(urlBase) ? UrlNube : urlBase.Trim()).TrimEnd('/');
            try
            {
                AsegurarTls();
                JavaScriptSerializer ser = new JavaScriptSerializer();
                string body = ser.Serialize(new { codigo = codigo.Trim(), nombre = nombreSucursal.Trim(), machineId = ObtenerMachineId() });
                // Sent without an Authorization header, because the branch has no token until this
                // call succeeds.
                string json = PostJsonSinToken(baseUrl + "/api/enroll", body);
                Dictionary<string, object> d = ser.DeserializeObject(json) as Dictionary<string, object>;
                // A response that is not a JSON object, or that has no token or an empty token,
                // fails the enrolment before any setting is written.
                string token = d != null && d.ContainsKey("token") ? Convert.ToString(d["token"]) : null;
                if (string.IsNullOrEmpty(token))
                {
                    r.Mensaje = "El servidor no devolvió un token.";
                    return r;
                }
                // The name and ID assigned by the server take precedence. The typed name is kept
                // only when the server omits sucursalNombre.
                string nombreReal = d.ContainsKey("sucursalNombre") ? Convert.ToString(d["sucursalNombre"]) : nombreSucursal.Trim();
                string sucId = d.ContainsKey("sucursalId") ? Convert.ToString(d["sucursalId"]) : "";
                // All settings are written only after a token arrives, so a failed enrolment
                // leaves any previous configuration intact.
                _config.Guardar("sync.url", baseUrl);
                _config.Guardar("sync.token", token);
                _config.Guardar("sync.codigo", codigo.Trim());
                _config.Guardar("sync.modo", modoLocal ? "local" : "nube");
                _config.Guardar("sucursal.nombre", nombreReal);
                _config.Guardar("sucursal.id", sucId);
                _config.Guardar("sync.suscripcion_activa", "1");
                // Resetting every cursor to 0 makes the next synchronisation pull inventory,
                // transfers, catalogue and records from the beginning for this chain.
                _config.Guardar("sync.pull_version", "0");
                _config.Guardar("sync.exp_mascotas_pull", "0");
                _config.Guardar("sync.exp_consultas_pull", "0");
                _config.Guardar("sync.exp_vacunas_pull", "0");
                _config.Guardar("sync.traspaso_pull", "0");
                _config.Guardar("sync.catalogo_pull", "0");
                // Reloads configuration so that readers such as EstaConfigurado see the newly
                // stored URL and token.
                _config.Recargar();
                r.Ok = true;
                r.Mensaje = "Sucursal registrada como \"" + nombreReal + "\".";
            }
            catch (Exception ex)
            {
                WebException we = ex as WebException;
                if (we != null)
                {
                    HttpWebResponse http = we.Response as HttpWebResponse;
                    if (http != null)
                    {
                        int code = (int)http.StatusCode;
                        // HTTP 402 means the chain's cloud subscription is inactive. The result is
                        // flagged so the caller can tell it apart from other errors.
                        if (code == 402) { r.SuscripcionVencida = true; r.Mensaje = "La suscripción de nube de esta cadena no está activa. Contacta a Dalrarel."; return r; }
                        if (code == 404) { r.Mensaje = "El código de cadena no es válido."; return r; }
                        // For 403, the server's own "error" text is shown when it can be read. The
                        // plan-limit message is used otherwise.
                        if (code == 403) { r.Mensaje = LeerError(http) ?? "Se alcanzó el máximo de sucursales del plan."; return r; }
                    }
                }
                // Other HTTP statuses, connection failures and JSON errors end here. They get the
                // short message from MensajeCorto.
                r.Mensaje = "No se pudo registrar: " + MensajeCorto(ex);
            }
            return r;
        }

        // ------------------------------------------------------------------
        // Consultar estado de la suscripción (quién manda)
        // ------------------------------------------------------------------
        public EstadoSuscripcion ConsultarEstado()
        {
            EstadoSuscripcion r = new EstadoSuscripcion();
            // Returns without a network call when the URL or token is missing. Ok stays false, so
            // SincronizarAhora skips every optional step.
            if (!EstaConfigurado) { r.Mensaje = "Sin configurar."; return r; }
            try
            {
                AsegurarTls();
                // Uses the stored token, trimmed, as the bearer credential for the /api/estado
                // request.
                string json = GetJson(_config.Get("sync.url", "").TrimEnd('/') + "/api/estado", _config.Get("sync.token", "").Trim());
                Dictionary<string, object> d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                // A response that is not an object leaves r.Ok false and leaves every cached flag
                // untouched.
                if (d != null)
                {
                    r.Ok = true;
                    // A missing key counts as false, so a feature is enabled only when the server
                    // explicitly reports true.
                    r.Activa = d.ContainsKey("activa") && Convert.ToBoolean(d["activa"]);
                    r.Expediente = d.ContainsKey("expediente") && Convert.ToBoolean(d["expediente"]);
                    r.Traspasos = d.ContainsKey("traspasos") && Convert.ToBoolean(d["traspasos"]);
                    r.Reportes = d.ContainsKey("reportes") && Convert.ToBoolean(d["reportes"]);
                    r.Catalogo = d.ContainsKey("catalogo") && Convert.ToBoolean(d["catalogo"]);
                    r.Cuenta = d.ContainsKey("cuenta") ? Convert.ToString(d["cuenta"]) : "";
                    r.Vence = ToFechaUtc(d.ContainsKey("expira") ? d["expira"] : null);
                    // These cached values back the *Activo properties and are overwritten on every
                    // successful status check.
                    _config.Guardar("sync.suscripcion_activa", r.Activa ? "1" : "0");
                    _config.Guardar("sync.expediente_activo", r.Expediente ? "1" : "0");
                    _config.Guardar("sync.traspasos_activo", r.Traspasos ? "1" : "0");
                    _config.Guardar("sync.reportes_activo", r.Reportes ? "1" : "0");
                    _config.Guardar("sync.catalogo_activo", r.Catalogo ? "1" : "0");
                    // Stored as yyyy-MM-dd, or as an empty string when no expiry date came back.
                    _config.Guardar("sync.suscripcion_vence", r.Vence.HasValue ? r.Vence.Value.ToString("yyyy-MM-dd") : "");
                    // The subscription names the chain's head branch ("matriz"): it publishes the catalogue.
                    _config.Guardar("sucursal.es_matriz", d.ContainsKey("matriz") && Convert.ToBoolean(d["matriz"]) ? "1" : "0");
                }
            }
            catch (Exception ex) { r.Mensaje = MensajeCorto(ex); }
            return r;
        }

        // ------------------------------------------------------------------
        // Sincronización automática e inmediata
        // ------------------------------------------------------------------
        public bool EstaConfigurado
        {
            // Both the URL and the token must be non-blank. Enroll sets them together.
            get
            {
                return !string.IsNullOrWhiteSpace(_config.Get("sync.url", ""))
                    && !string.IsNullOrWhiteSpace(_config.Get("sync.token", ""));
            }
        }

        public void IniciarAuto()
        {
            // Calling this again while a timer exists does nothing, so the method can be called
            // repeatedly.
            if (_timer != null) return;
            // The sync.automatico setting defaults to on. If the branch is configured later,
            // IniciarAuto must be called again to start the timer.
            if (!EstaConfigurado || !_config.GetBool("sync.automatico", true)) return;
            // The first run happens one minute after start and then every ten minutes. The catch
            // keeps an exception inside the timer callback from ending the process.
            _timer = new Timer(_ => { try { SincronizarAhora(); } catch { } },
                null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(10));
        }

        public void DetenerAuto()
        {
            // Dispose does not wait for a callback that is already running. The lock still keeps a
            // later manual sync from overlapping with it.
            if (_timer != null) { _timer.Dispose(); _timer = null; }
        }

        public SyncResultado SincronizarAhora()
        {
            SyncResultado r = new SyncResultado();
            // Returns before taking the lock, so the finally block never releases a lock that was
            // not acquired.
            if (!EstaConfigurado) { r.Mensaje = "Falta capturar la dirección del servidor y el token de la sucursal."; return r; }
            // TryEnter with no timeout returns at once. Timer runs and manual runs never queue
            // behind each other.
            if (!Monitor.TryEnter(_candado)) { r.Mensaje = "Ya hay una sincronización en curso."; return r; }
            try
            {
                AsegurarTls();
                string baseUrl, token;
                baseUrl = _config.Get("sync.url", "").TrimEnd('/');
                token = _config.Get("sync.token", "").Trim();
                // The inventory push and pull are unconditional. An exception from either skips
                // every later step and lands in the catch blocks below.
                r.Subidos = Subir(baseUrl, token);
                r.Bajados = Bajar(baseUrl, token);
                // La suscripción manda sobre cada API: si no incluye una, esa API
                // no se sincroniza y queda local en la sucursal.
                EstadoSuscripcion est = ConsultarEstado();
                if (est.Ok && est.Traspasos)
                {
                    // Each optional step runs inside EjecutarSeguro, so its failure is discarded
                    // and does not stop the next step. Transfers are pushed before they are
                    // pulled.
                    EjecutarSeguro(() => { SubirTraspasos(baseUrl, token); BajarTraspasos(baseUrl, token); });
                }
                if (est.Ok && est.Reportes)
                {
                    EjecutarSeguro(() => SubirVentasResumen(baseUrl, token));
                }
                if (est.Ok && est.Catalogo)
                {
                    // Catálogo maestro de cadena: la matriz lo controla y las
                    // demás consumen (selector de matriz de la suscripción).
                    EjecutarSeguro(() =>
                    {
                        // Reads the matriz flag that ConsultarEstado stored a moment earlier. The
                        // head branch only publishes the catalogue and every other branch only
                        // consumes it.
                        if (_config.GetBool("sucursal.es_matriz", false)) SubirCatalogo(baseUrl, token);
                        else BajarCatalogo(baseUrl, token);
                    });
                }
                if (est.Ok && est.Expediente)
                {
                    EjecutarSeguro(() => { SubirExpediente(baseUrl, token); BajarExpediente(baseUrl, token); });
                }
                // Reported as success once inventory worked, even if an optional step failed
                // silently inside EjecutarSeguro.
                r.Ok = true;
                r.Mensaje = "Sincronización correcta: " + r.Subidos + " subidos, " + r.Bajados + " recibidos.";
                // Recorded in local time. The last error is cleared, so the pair always reflects
                // the most recent run.
                _config.Guardar("sync.ultimo_ok", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                _config.Guardar("sync.ultimo_error", "");
                _config.Guardar("sync.suscripcion_activa", "1");
            }
            catch (WebException wex)
            {
                HttpWebResponse http = wex.Response as HttpWebResponse;
                // A 402 from any unguarded request marks the subscription inactive in
                // configuration. The message is saved as the last error.
                if (http != null && http.StatusCode == HttpStatusCode.PaymentRequired)
                {
                    r.Ok = false;
                    r.SuscripcionVencida = true;
                    r.Mensaje = "Sincronización en la nube pausada: la suscripción no está activa. Contacta a Dalrarel.";
                    _config.Guardar("sync.suscripcion_activa", "0");
                    _config.Guardar("sync.ultimo_error", r.Mensaje);
                }
                else
                {
                    r.Ok = false;
                    r.Mensaje = "No se pudo sincronizar: " + MensajeCorto(wex);
                    _config.Guardar("sync.ultimo_error", r.Mensaje);
                }
            }
            catch (Exception ex)
            {
                r.Ok = false;
                r.Mensaje = "No se pudo sincronizar: " + MensajeCorto(ex);
                _config.Guardar("sync.ultimo_error", r.Mensaje);
            }
            finally { Monitor.Exit(_candado); }
            return r;
        }

        // ----------------------------------------------------------
        // Un 4xx de la API (rechazo del servidor) no debe frenar la
        // sincronización del resto de lotes: se marca como rechazado.
        // ----------------------------------------------------------
        private static bool Es4xx(Exception ex)
        {
            // Only exceptions that carry an HTTP response with status 400–499 qualify. Timeouts,
            // 5xx answers and non-web exceptions return false and keep propagating.
            WebException we = ex as WebException;
            if (we != null)
            {
                HttpWebResponse http = we.Response as HttpWebResponse;
                if (http != null)
                {
                    int code = (int)http.StatusCode;
                    return code >= 400 && code < 500;
                }
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Inventario de la sucursal (subida) y de la red (bajada)
        // ------------------------------------------------------------------
        private int Subir(string baseUrl, string token)
        {
            // Builds the full list of qualifying products on every run, not only the ones that
            // changed.
            List<object> lote = new List<object>();
            foreach (Producto p in _productos.Listar(true))
            {
                // The barcode is preferred and the product key is the fallback. Products that have
                // neither are never sent.
                string codigo = !string.IsNullOrWhiteSpace(p.CodigoBarras) ? p.CodigoBarras.Trim()
                    : !string.IsNullOrWhiteSpace(p.Clave) ? p.Clave.Trim() : null;
                if (codigo == null) continue;
                // FechaModificacion is treated as local time and converted to UTC with a Z suffix.
                // For example, 10:00 local at UTC−6 becomes 16:00:00Z.
                DateTime modificadoUtc = DateTime.SpecifyKind(p.FechaModificacion, DateTimeKind.Local).ToUniversalTime();
                lote.Add(new
                {
                    codigo = codigo,
                    clave = p.Clave,
                    nombre = p.Nombre,
                    existencia = p.Existencia,
                    precio = p.PrecioVenta,
                    actualizadoUtc = modificadoUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                });
            }
            // No request is made when no product has a code. The result reports 0 items pushed.
            if (lote.Count == 0) return 0;
            // MaxJsonLength is raised to int.MaxValue because the serializer's default limit would
            // reject a large inventory. Other payloads in this class raise it for the same reason.
            string body = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new { items = lote });
            PostJson(baseUrl + "/api/inventario", token, body);
            return lote.Count;
        }

        private int Bajar(string baseUrl, string token)
        {
            long desde = 0;
            // A missing or unparseable cursor leaves desde at 0, which asks the server for
            // everything.
            long.TryParse(_config.Get("sync.pull_version", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out desde);
            string json = GetJson(baseUrl + "/api/inventario?desde=" + desde, token);
            Dictionary<string, object> d = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>;
            if (d == null) return 0;
            List<InventarioRemoto> recibidos = new List<InventarioRemoto>();
            // The cursor starts at its stored value, so it can only move forward within a run.
            long ultimaVersion = desde;
            if (d.ContainsKey("items"))
            {
                IEnumerable arr = d["items"] as IEnumerable;
                if (arr != null)
                {
                    foreach (object it in arr)
                    {
                        var x = it as Dictionary<string, object>;
                        if (x == null) continue;
                        // A missing or non-numeric version counts as 0. Such an item is still
                        // stored but never advances the cursor.
                        long ver = ToLong(Val(x, "version"));
                        if (ver > ultimaVersion) ultimaVersion = ver;
                        recibidos.Add(new InventarioRemoto
                        {
                            SucursalId = Convert.ToString(Val(x, "sucursalId")),
                            SucursalNombre = Convert.ToString(Val(x, "sucursalNombre")),
                            Codigo = Convert.ToString(Val(x, "codigo")),
                            Nombre = Convert.ToString(Val(x, "nombre")),
                            Existencia = ToDecimal(Val(x, "existencia")),
                            Precio = ToDecimal(Val(x, "precio")),
                            ActualizadoUtc = ToFechaUtc(Val(x, "actualizadoUtc")),
                            Version = ver
                        });
                    }
                }
            }
            // maxVersion lets the cursor pass versions that returned no items. For example, with
            // desde 40, items at versions 41 and 43 and maxVersion 50, the new cursor is 50.
            if (d.ContainsKey("maxVersion"))
            {
                long maxVer = ToLong(d["maxVersion"]);
                if (maxVer > ultimaVersion) ultimaVersion = maxVer;
            }
            // Upsert runs before the cursor is saved. If it throws, the cursor stays put and the
            // same rows are fetched again next time.
            if (recibidos.Count > 0) _remoto.Upsert(recibidos);
            _config.Guardar("sync.pull_version", ultimaVersion.ToString(CultureInfo.InvariantCulture));
            return recibidos.Count;
        }

        // ------------------------------------------------------------------
        // Catálogo maestro de la cadena
        // ------------------------------------------------------------------
        private void SubirCatalogo(string baseUrl, string token)
        {
            // Note that this passes false to Listar, while Subir passes true.
            List<Producto> productos = _productos.Listar(false);
            List<object> lote = new List<object>();
            foreach (Producto p in productos)
            {
                // Only sellable products are published to the chain catalogue.
                if (!p.EsVendible) continue;
                string codigo = !string.IsNullOrWhiteSpace(p.CodigoBarras) ? p.CodigoBarras.Trim()
                    : !string.IsNullOrWhiteSpace(p.Clave) ? p.Clave.Trim() : null;
                if (codigo == null) continue;
                lote.Add(new
                {
                    codigo = codigo,
                    clave = p.Clave,
                    nombre = p.Nombre,
                    precio = p.PrecioVenta,
                    precioMayoreo = p.PrecioMayoreo,
                    unidad = p.Unidad,
                    activo = p.Activo
                });
            }
            if (lote.Count == 0) return;
            string body = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new { productos = lote });
            // A 4xx rejection is ignored here. Any other error reaches EjecutarSeguro in
            // SincronizarAhora, which also discards it.
            try
            {
                PostJson(baseUrl + "/api/catalogo", token, body);
            }
            catch (Exception ex) when (Es4xx(ex))
            {
            }
        }

        private void BajarCatalogo(string baseUrl, string token)
        {
            long desde = 0;
            // Uses a separate cursor from inventory. Enroll resets it to 0, so a new branch
            // receives the whole catalogue.
            long.TryParse(_config.Get("sync.catalogo_pull", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out desde);
            string json = GetJson(baseUrl + "/api/catalogo?desde=" + desde, token);
            Dictionary<string, object> d = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>;
            if (d == null) return;
            long ultimaVersion = desde;
            if (d.ContainsKey("productos"))
            {
                IEnumerable arr = d["productos"] as IEnumerable;
                if (arr != null)
                {
                    foreach (object it in arr)
                    {
                        var x = it as Dictionary<string, object>;
                        if (x == null) continue;
                        long ver = ToLong(Val(x, "version"));
                        // The version is read before the code is checked, so rows without a code
                        // are skipped but still advance the cursor.
                        if (ver > ultimaVersion) ultimaVersion = ver;
                        string codigo = Str(x, "codigo");
                        if (string.IsNullOrWhiteSpace(codigo)) continue;
                        string nombre = Str(x, "nombre");
                        string clave = Str(x, "clave");
                        string unidad = Str(x, "unidad");
                        decimal precio = ToDecimal(Val(x, "precio"));
                        // A missing or null wholesale price stays null. A missing retail price, by
                        // contrast, becomes 0 through ToDecimal.
                        decimal? precioMayoreo = !x.ContainsKey("precioMayoreo") || x["precioMayoreo"] == null
                            ? (decimal?)null
                            : ToDecimal(x["precioMayoreo"]);
                        // A missing "activo" field reads as false, so such a row deactivates the
                        // local product.
                        bool activo = Bool(x, "activo");
                        // The lookup includes inactive products, so a product that was deactivated
                        // earlier is updated rather than duplicated.
                        Producto existente = _productos.ObtenerPorCodigoIncluyendoInactivos(codigo);
                        if (existente != null)
                        {
                            // Name, key, both prices and active state are overwritten from the
                            // catalogue. Unit changes only when one is sent, and stock and cost
                            // are never touched.
                            existente.Nombre = nombre;
                            existente.Clave = clave;
                            existente.PrecioVenta = precio;
                            existente.PrecioMayoreo = precioMayoreo;
                            if (!string.IsNullOrWhiteSpace(unidad)) existente.Unidad = unidad;
                            existente.Activo = activo;
                            _productos.Actualizar(existente);
                        }
                        else
                        {
                            // A new product starts with zero stock and cost. The name falls back
                            // to the code and the unit falls back to "pieza".
                            _productos.Crear(new Producto
                            {
                                CodigoBarras = codigo,
                                Clave = clave,
                                Nombre = string.IsNullOrWhiteSpace(nombre) ? codigo : nombre,
                                PrecioVenta = precio,
                                PrecioMayoreo = precioMayoreo,
                                Unidad = string.IsNullOrWhiteSpace(unidad) ? "pieza" : unidad,
                                Existencia = 0m,
                                Costo = 0m,
                                Activo = activo,
                                EsVendible = true
                            });
                        }
                    }
                }
            }
            // Saved only after the whole list is applied. An exception mid-loop leaves the cursor
            // unchanged, so the same rows are applied again next time.
            _config.Guardar("sync.catalogo_pull", ultimaVersion.ToString(CultureInfo.InvariantCulture));
        }

        // ------------------------------------------------------------------
        // Ventas por día (resumen para reportes consolidados)
        // ------------------------------------------------------------------
        private void SubirVentasResumen(string baseUrl, string token)
        {
            // Sends a rolling window of the last 60 days, counted from today's local date. The
            // whole window is resent on every run.
            List<VentaDiaResumen> dias = _ventas.ResumenPorDia(DateTime.Now.Date.AddDays(-60));
            if (dias == null || dias.Count == 0) return;
            List<object> lista = new List<object>();
            foreach (VentaDiaResumen x in dias)
                lista.Add(new { fecha = x.Fecha, total = x.Total, tickets = x.Tickets });
            string body = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new { dias = lista });
            PostJson(baseUrl + "/api/ventas/resumen", token, body);
        }

        /// <summary>
        /// Returns an empty list when sync is not configured but null on any failure, so callers
        /// can tell "nothing to show" from "could not fetch".
        /// </summary>
        public List<VentaDiaResumen> ObtenerReporteConsolidado(DateTime desde, DateTime hasta)
        {
            List<VentaDiaResumen> resultado = new List<VentaDiaResumen>();
            if (!EstaConfigurado) return resultado;
            try
            {
                AsegurarTls();
                string baseUrl = _config.Get("sync.url", "").TrimEnd('/');
                // Only the date parts are sent as yyyy-MM-dd. Times in desde and hasta are
                // ignored.
                string json = GetJson(baseUrl + "/api/ventas/resumen?desde=" + desde.ToString("yyyy-MM-dd") + "&hasta=" + hasta.ToString("yyyy-MM-dd"),
                    _config.Get("sync.token", "").Trim());
                Dictionary<string, object> d = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>;
                if (d != null && d.ContainsKey("dias"))
                {
                    IEnumerable arr = d["dias"] as IEnumerable;
                    if (arr != null)
                    {
                        foreach (object it in arr)
                        {
                            var x = it as Dictionary<string, object>;
                            if (x == null) continue;
                            resultado.Add(new VentaDiaResumen
                            {
                                SucursalNombre = Str(x, "sucursalNombre"),
                                Fecha = Str(x, "fecha"),
                                Total = ToDecimal(Val(x, "total")),
                                Tickets = (int)ToLong(Val(x, "tickets"))
                            });
                        }
                    }
                }
            }
            catch { return null; }
            return resultado;
        }

        // ------------------------------------------------------------------
        // Otras sucursales (directorio de la red; NO es el catálogo maestro)
        // ------------------------------------------------------------------
        public List<KeyValuePair<string, string>> ObtenerSucursalesRed()
        {
            // Unlike the consolidated report, this returns an empty list both when unconfigured
            // and on failure.
            List<KeyValuePair<string, string>> lista = new List<KeyValuePair<string, string>>();
            if (!EstaConfigurado) return lista;
            try
            {
                AsegurarTls();
                string json = GetJson(_config.Get("sync.url", "").TrimEnd('/') + "/api/sucursales", _config.Get("sync.token", "").Trim());
                Dictionary<string, object> d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                if (d != null && d.ContainsKey("sucursales"))
                {
                    IEnumerable arr = d["sucursales"] as IEnumerable;
                    if (arr != null)
                    {
                        foreach (object it in arr)
                        {
                            var x = it as Dictionary<string, object>;
                            if (x == null) continue;
                            // Each pair maps the branch id to its name. Either value is null when
                            // the server omits it.
                            lista.Add(new KeyValuePair<string, string>(Str(x, "id"), Str(x, "nombre")));
                        }
                    }
                }
            }
            catch { }
            return lista;
        }

        // ------------------------------------------------------------------
        // Traspasos entre sucursales
        // ------------------------------------------------------------------
        private void SubirTraspasos(string baseUrl, string token)
        {
            // Each transfer has its own try block. A 4xx rejection is handled per transfer, but
            // any other error leaves the loop and skips the remaining transfers.
            List<TraspasoLocal> pend = _trasp.Pendientes();
            foreach (TraspasoLocal t in pend)
            {
                try
                {
                    // A transfer is new for the cloud when this branch is its origin, its state is
                    // "enviado" and it has no server version yet.
                    if (t.EsMioOrigen && t.Estado == "enviado" && t.VersionRemota == 0)
                    {
                        // Traspaso nuevo aún no registrado en la nube.
                        List<object> it = new List<object>();
                        foreach (TraspasoItemLocal i in t.Items)
                            it.Add(new { codigo = i.Codigo, nombre = i.Nombre, cantidad = i.Cantidad });
                        string body = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new
                        {
                            uid = t.Uid,
                            destinoId = t.DestinoId,
                            folio = t.Folio,
                            fecha = t.Fecha,
                            nota = t.Nota,
                            items = it
                        });
                        // The whole transfer, with its lines, goes in a single POST identified by
                        // its local uid.
                        PostJson(baseUrl + "/api/traspasos", token, body);
                    }
                    else if (!t.EsMioOrigen)
                    {
                        // Traspaso que recibimos (o rechazamos) y debemos confirmar al origen.
                        if (t.Estado == "recibido" || t.Estado == "rechazado")
                        {
                            string body = new JavaScriptSerializer().Serialize(new { uid = t.Uid, estado = t.Estado });
                            PostJson(baseUrl + "/api/traspasos/estado", token, body);
                        }
                    }
                    // Reached for every pending transfer that did not throw, including ones that
                    // needed no request.
                    _trasp.MarcarPushed(t.Uid);
                }
                catch (Exception ex) when (Es4xx(ex))
                {
                    // 4xx: no aceptar -> liberar el inventario y marcar como hecho
                    if (t.EsMioOrigen && t.Estado == "enviado" && t.VersionRemota == 0)
                    {
                        // Applies only to a new outgoing transfer that the server refused. It is
                        // turned into a local rejection.
                        _trasp.CambiarEstado(t.Uid, "rechazado");
                    }
                    // Marked as pushed even after a 4xx, so a rejected transfer is not retried on
                    // every run.
                    _trasp.MarcarPushed(t.Uid);
                }
            }
        }

        private void BajarTraspasos(string baseUrl, string token)
        {
            long desde = 0;
            long.TryParse(_config.Get("sync.traspaso_pull", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out desde);
            // The branch id saved by Enroll decides which downloaded transfers count as outgoing.
            string miSucursal = _config.Get("sucursal.id", "");
            string json = GetJson(baseUrl + "/api/traspasos?desde=" + desde, token);
            Dictionary<string, object> d = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>;
            if (d == null) return;
            long ultimaVersion = desde;
            if (d.ContainsKey("traspasos"))
            {
                IEnumerable arr = d["traspasos"] as IEnumerable;
                if (arr != null)
                {
                    foreach (object it in arr)
                    {
                        var x = it as Dictionary<string, object>;
                        if (x == null) continue;
                        long ver = ToLong(Val(x, "version"));
                        if (ver > ultimaVersion) ultimaVersion = ver;

                        TraspasoLocal t = new TraspasoLocal
                        {
                            Uid = Str(x, "uid"),
                            Folio = Str(x, "folio"),
                            OrigenId = Str(x, "origenId"),
                            OrigenNombre = Str(x, "origenNombre"),
                            DestinoId = Str(x, "destinoId"),
                            DestinoNombre = Str(x, "destinoNombre"),
                            Fecha = Str(x, "fecha"),
                            Estado = Str(x, "estado"),
                            Nota = Str(x, "nota"),
                            EsMioOrigen = !string.IsNullOrEmpty(miSucursal) && string.Equals(Str(x, "origenId"), miSucursal, StringComparison.OrdinalIgnoreCase),
                            VersionRemota = ver
                        };
                        if (x.ContainsKey("items"))
                        {
                            IEnumerable lineas = x["items"] as IEnumerable;
                            if (lineas != null)
                                foreach (object o in lineas)
                                {
                                    var o2 = o as Dictionary<string, object>;
                                    if (o2 != null)
                                        t.Items.Add(new TraspasoItemLocal
                                        {
                                            Codigo = Str(o2, "codigo"),
                                            Nombre = Str(o2, "nombre"),
                                            Cantidad = ToDecimal(Val(o2, "cantidad"))
                                        });
                                }
                        }
                        // Each transfer is upserted as soon as it is parsed, together with its
                        // lines.
                        _trasp.UpsertRemoto(t);
                    }
                }
            }
            // As in Bajar, maxVersion can move the cursor past versions that returned no
            // transfers.
            if (d.ContainsKey("maxVersion"))
            {
                long maxVer = ToLong(d["maxVersion"]);
                if (maxVer > ultimaVersion) ultimaVersion = maxVer;
            }
            // The cursor is saved before restoration. The stock returns below run from local
            // state, not from this download.
            _config.Guardar("sync.traspaso_pull", ultimaVersion.ToString(CultureInfo.InvariantCulture));

            // Traspasos rechazados por el destino: restaurar el stock del origen UNA sola vez.
            foreach (TraspasoLocal t in _trasp.ParaRestaurar())
            {
                foreach (TraspasoItemLocal i in t.Items)
                    _productos.AjustarExistenciaPorCodigo(i.Codigo, i.Cantidad, null, "Traspaso rechazado (devolución)", t.Folio);
                _trasp.MarcarRestaurado(t.Uid);
            }
        }

        // ------------------------------------------------------------------
        // Expediente clínico
        // ------------------------------------------------------------------
        private void SubirExpediente(string baseUrl, string token)
        {
            // Each of the three record types has its own pending list. They are all sent together
            // in one request.
            List<ExpMascotaLocal> masc = _exp.MascotasPendientes();
            List<ExpConsultaLocal> cons = _exp.ConsultasPendientes();
            List<ExpVacunaLocal> vacs = _exp.VacunasPendientes();
            // No request is made when nothing is pending.
            if (masc.Count == 0 && cons.Count == 0 && vacs.Count == 0) return;

            List<object> mLote = new List<object>();
            List<string> subidasMarcadas = new List<string>();
            foreach (ExpMascotaLocal m in masc)
            {
                // Checked before the upload, so that a photo which existed but failed to upload
                // can be told apart from having no photo at all.
                bool tenia = ResolverFoto(m.FotoPath) != null;
                // Returns null when there is no photo, the file is empty or larger than 3,000,000
                // bytes, or the upload fails. The pet is then sent with a null fotoHash.
                string hash = SubirFoto(baseUrl, token, m.FotoPath);
                mLote.Add(new
                {
                    uid = m.Uid,
                    nombre = m.Nombre,
                    especie = m.Especie,
                    raza = m.Raza,
                    sexo = m.Sexo,
                    fechaNacimiento = m.FechaNacimiento,
                    peso = m.Peso,
                    color = m.Color,
                    esterilizado = m.Esterilizado,
                    microchip = m.Microchip,
                    duenoNombre = m.DuenoNombre,
                    duenoTelefono = m.DuenoTelefono,
                    fotoHash = hash,
                    activo = m.Activo
                });
                // Sólo se marca sincronizada si mandamos foto y se subió, o si no había foto.
                if (!tenia || hash != null) subidasMarcadas.Add(m.Uid);
            }

            List<object> cLote = new List<object>();
            foreach (ExpConsultaLocal c in cons)
                cLote.Add(new
                {
                    uid = c.Uid,
                    mascotaUid = c.MascotaUid,
                    folio = c.Folio,
                    fecha = c.Fecha,
                    motivo = c.Motivo,
                    diagnostico = c.Diagnostico,
                    tratamiento = c.Tratamiento,
                    peso = c.Peso,
                    temperatura = c.Temperatura,
                    veterinario = c.Veterinario
                });

            List<object> vLote = new List<object>();
            foreach (ExpVacunaLocal v in vacs)
                vLote.Add(new
                {
                    uid = v.Uid,
                    mascotaUid = v.MascotaUid,
                    tipo = v.Tipo,
                    nombre = v.Nombre,
                    fechaAplicacion = v.FechaAplicacion,
                    proximaDosis = v.ProximaDosis,
                    veterinario = v.Veterinario,
                    lote = v.Lote
                });

            string body = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new { mascotas = mLote, consultas = cLote, vacunas = vLote });
            // Marking happens only after this POST succeeds. If it throws, every record stays
            // pending for the next run.
            PostJson(baseUrl + "/api/exp/push", token, body);
            _exp.MarcarSincronizadas("mascotas", subidasMarcadas);
            // All consultations and vaccines that were sent are marked. Unlike pets, they have no
            // photo condition.
            _exp.MarcarSincronizadas("consultas", cons.ConvertAll(x => x.Uid));
            _exp.MarcarSincronizadas("vacunas", vacs.ConvertAll(x => x.Uid));
        }

        private void BajarExpediente(string baseUrl, string token)
        {
            // Pets, consultations and vaccines each keep an independent version cursor.
            long dm = LeerLong("sync.exp_mascotas_pull");
            long dc = LeerLong("sync.exp_consultas_pull");
            long dv = LeerLong("sync.exp_vacunas_pull");

            // Sends all three cursors in one request. The response may carry any mix of the three
            // lists.
            string json = GetJson(baseUrl + "/api/exp/pull?dm=" + dm + "&dc=" + dc + "&dv=" + dv, token);
            Dictionary<string, object> d = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>;
            if (d == null) return;

            long maxM = dm, maxC = dc, maxV = dv;
            List<ExpMascotaRemota> mascotas = new List<ExpMascotaRemota>();
            if (d.ContainsKey("mascotas"))
            {
                IEnumerable arr = d["mascotas"] as IEnumerable;
                if (arr != null)
                    foreach (object it in arr)
                    {
                        var x = it as Dictionary<string, object>;
                        if (x == null) continue;
                        // A missing version counts as 0 and does not move the pets cursor.
                        long ver = ToLong(Val(x, "version"));
                        if (ver > maxM) maxM = ver;
                        mascotas.Add(new ExpMascotaRemota
                        {
                            SucursalId = Str(x, "sucursalId"),
                            SucursalNombre = Str(x, "sucursalNombre"),
                            Uid = Str(x, "uid"),
                            Nombre = Str(x, "nombre"),
                            Especie = Str(x, "especie"),
                            Raza = Str(x, "raza"),
                            Sexo = Str(x, "sexo"),
                            FechaNacimiento = Str(x, "fechaNacimiento"),
                            Peso = Str(x, "peso"),
                            Color = Str(x, "color"),
                            Esterilizado = Bool(x, "esterilizado"),
                            Microchip = Str(x, "microchip"),
                            DuenoNombre = Str(x, "duenoNombre"),
                            DuenoTelefono = Str(x, "duenoTelefono"),
                            FotoHash = Str(x, "fotoHash"),
                            Activo = Bool(x, "activo"),
                            Version = ver
                        });
                    }
            }
            List<ExpConsultaRemota> consultas = new List<ExpConsultaRemota>();
            if (d.ContainsKey("consultas"))
            {
                IEnumerable arr = d["consultas"] as IEnumerable;
                if (arr != null)
                    foreach (object it in arr)
                    {
                        var x = it as Dictionary<string, object>;
                        if (x == null) continue;
                        // Same version handling as for pets, but it advances the consultations
                        // cursor only.
                        long ver = ToLong(Val(x, "version"));
                        if (ver > maxC) maxC = ver;
                        consultas.Add(new ExpConsultaRemota
                        {
                            SucursalId = Str(x, "sucursalId"),
                            SucursalNombre = Str(x, "sucursalNombre"),
                            Uid = Str(x, "uid"),
                            MascotaUid = Str(x, "mascotaUid"),
                            Folio = Str(x, "folio"),
                            Fecha = Str(x, "fecha"),
                            Motivo = Str(x, "motivo"),
                            Diagnostico = Str(x, "diagnostico"),
                            Tratamiento = Str(x, "tratamiento"),
                            Peso = Str(x, "peso"),
                            Temperatura = Str(x, "temperatura"),
                            Veterinario = Str(x, "veterinario"),
                            Version = ver
                        });
                    }
            }
            List<ExpVacunaRemota> vacunas = new List<ExpVacunaRemota>();
            if (d.ContainsKey("vacunas"))
            {
                IEnumerable arr = d["vacunas"] as IEnumerable;
                if (arr != null)
                    foreach (object it in arr)
                    {
                        var x = it as Dictionary<string, object>;
                        if (x == null) continue;
                        // Same version handling again, advancing the vaccines cursor only.
                        long ver = ToLong(Val(x, "version"));
                        if (ver > maxV) maxV = ver;
                        vacunas.Add(new ExpVacunaRemota
                        {
                            SucursalId = Str(x, "sucursalId"),
                            SucursalNombre = Str(x, "sucursalNombre"),
                            Uid = Str(x, "uid"),
                            MascotaUid = Str(x, "mascotaUid"),
                            Tipo = Str(x, "tipo"),
                            Nombre = Str(x, "nombre"),
                            FechaAplicacion = Str(x, "fechaAplicacion"),
                            ProximaDosis = Str(x, "proximaDosis"),
                            Veterinario = Str(x, "veterinario"),
                            Lote = Str(x, "lote"),
                            Version = ver
                        });
                    }
            }
            // Each list is stored only when it has rows. The three cursors are saved afterwards,
            // so a storage failure leaves all three unchanged.
            if (mascotas.Count > 0) _exp.UpsertMascotas(mascotas);
            if (consultas.Count > 0) _exp.UpsertConsultas(consultas);
            if (vacunas.Count > 0) _exp.UpsertVacunas(vacunas);
            _config.Guardar("sync.exp_mascotas_pull", maxM.ToString(CultureInfo.InvariantCulture));
            _config.Guardar("sync.exp_consultas_pull", maxC.ToString(CultureInfo.InvariantCulture));
            _config.Guardar("sync.exp_vacunas_pull", maxV.ToString(CultureInfo.InvariantCulture));
        }

        private long LeerLong(string clave)
        {
            // A missing or invalid value yields 0, which is TryParse's output on failure.
            long n;
            long.TryParse(_config.Get(clave, "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
            return n;
        }

        private string SubirFoto(string baseUrl, string token, string path)
        {
            try
            {
                string real = ResolverFoto(path);
                if (real == null) return null;
                byte[] bytes = File.ReadAllBytes(real);
                // The 3,000,000-byte limit applies to the raw file, before base64 encoding adds
                // about a third to its size.
                if (bytes.Length == 0 || bytes.Length > 3000000) return null;
                string hash;
                using (SHA256 sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                // The image travels as base64 inside the JSON body, together with its hash.
                string body = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(new { hash = hash, datos = Convert.ToBase64String(bytes) });
                PostJson(baseUrl + "/api/foto", token, body);
                return hash;
            }
            catch { return null; }
        }

        /// <summary>Descarga la foto de un hash desde el servidor (caché local).</summary>
        public string DescargarFoto(string hash)
        {
            // Returns null without a network call for a blank hash or an unconfigured branch.
            if (string.IsNullOrWhiteSpace(hash) || !EstaConfigurado) return null;
            try
            {
                // The cached file name is built from the hash, so a downloaded photo is served
                // from disk on every later call.
                string destino = Path.Combine(AppPaths.ImagenesDirectory, "red_" + hash + ".img");
                if (File.Exists(destino)) return destino;
                AsegurarTls();
                string json = GetJson(_config.Get("sync.url", "").TrimEnd('/') + "/api/foto?hash=" + Uri.EscapeDataString(hash),
                    _config.Get("sync.token", "").Trim());
                Dictionary<string, object> d = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>;
                string b64 = d != null && d.ContainsKey("datos") ? Convert.ToString(d["datos"]) : null;
                if (string.IsNullOrEmpty(b64)) return null;
                // Writes the decoded bytes into the images directory. Any error, including invalid
                // base64, returns null.
                File.WriteAllBytes(destino, Convert.FromBase64String(b64));
                return destino;
            }
            catch { return null; }
        }

        /// <summary>
        /// An existing path is returned as given. Otherwise the path is tried relative to the
        /// images directory, and null means no usable photo.
        /// </summary>
        private static string ResolverFoto(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            if (File.Exists(path)) return path;
            try
            {
                string p = Path.Combine(AppPaths.ImagenesDirectory, path);
                return File.Exists(p) ? p : null;
            }
            catch { return null; }
        }

        // ------------------------------------------------------------------
        // HTTP
        // ------------------------------------------------------------------
        private static void PostJson(string url, string token, string json)
        {
            // WebClient throws WebException for a non-success status. Callers rely on this for the
            // 402 and 4xx handling.
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                // UTF-8 both for the body and for reading responses, so accented names survive the
                // round trip.
                wc.Encoding = Encoding.UTF8;
                wc.UploadString(url, "POST", json);
            }
        }

        private static string GetJson(string url, string token)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                wc.Encoding = Encoding.UTF8;
                return wc.DownloadString(url);
            }
        }

        /// <summary>
        /// Used only by Enroll, which has no token yet.
        /// </summary>
        private static string PostJsonSinToken(string url, string json)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                wc.Encoding = Encoding.UTF8;
                return wc.UploadString(url, "POST", json);
            }
        }

        /// <summary>
        /// Reads the "error" field of a JSON error body. It returns null if the body cannot be read
        /// or has no such field.
        /// </summary>
        private static string LeerError(HttpWebResponse http)
        {
            try
            {
                using (Stream s = http.GetResponseStream())
                using (StreamReader sr = new StreamReader(s))
                {
                    var d = new JavaScriptSerializer().DeserializeObject(sr.ReadToEnd()) as Dictionary<string, object>;
                    if (d != null && d.ContainsKey("error")) return Convert.ToString(d["error"]);
                }
            }
            catch { }
            return null;
        }

        private static void AsegurarTls()
        {
            // Adds TLS 1.2 to the enabled protocols without removing any that are already enabled.
            // Failures are ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        private static object Val(Dictionary<string, object> d, string clave)
        {
            object v;
            // A missing key gives null, which every converter below maps to its default value.
            return d.TryGetValue(clave, out v) ? v : null;
        }

        private static long ToLong(object v)
        {
            if (v == null) return 0;
            // Converts with invariant culture. Null or unconvertible values give 0, so bad
            // versions never throw.
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        private static string Str(Dictionary<string, object> d, string clave)
        {
            object v = Val(d, clave);
            return v != null ? Convert.ToString(v) : null;
        }

        private static bool Bool(Dictionary<string, object> d, string clave)
        {
            object v = Val(d, clave);
            if (v == null) return false;
            // Null or unconvertible values give false. The string "true" in any letter case
            // converts.
            try { return Convert.ToBoolean(v); } catch { return false; }
        }

        private static decimal ToDecimal(object v)
        {
            if (v == null) return 0;
            // Invariant culture means numeric strings must use "." as the decimal separator.
            // Anything unconvertible gives 0.
            try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        private static DateTime? ToFechaUtc(object v)
        {
            string s = v as string;
            if (string.IsNullOrWhiteSpace(s)) return null;
            DateTime parsed;
            // Text without an offset is assumed to be UTC, and text with an offset is converted to
            // UTC. Non-string values return null.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                return parsed;
            return null;
        }

        private static void EjecutarSeguro(Action a)
        {
            // Discards every exception, so optional sync steps never affect the overall result.
            try { a(); } catch { }
        }

        private static string MensajeCorto(Exception ex)
        {
            WebException we = ex as WebException;
            if (we != null)
            {
                HttpWebResponse http = we.Response as HttpWebResponse;
                if (http != null)
                    return "el servidor respondió " + (int)http.StatusCode + " (" + http.StatusCode + ").";
            }
            // A WebException without an HTTP response means the server was never reached, for
            // example because of DNS, a timeout or a refused connection.
            if (we != null) return "no se pudo conectar con el servidor.";
            return ex.Message;
        }
    }
}
