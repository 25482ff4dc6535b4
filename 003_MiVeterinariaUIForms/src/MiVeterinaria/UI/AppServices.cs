/*
 * Builds the application's whole data and service layer once at startup and keeps it for the forms
 * to share. It opens the SQLite database, creates repositories over one connection factory, then
 * services over those repositories, runs the daily backup, and starts sync, email, cloud and
 * transfer work. It also serves cross-branch stock lookups: the cloud-primary machine runs a stock
 * agent plus a loop that answers requests, while a machine in cashier mode writes a request row to
 * red_consultas_stock and polls it. The table is the only channel between the two sides: a row
 * moves from 'nueva' to 'leyendo' to 'respuesta' or 'error'. IniciarServiciosCorreo must run
 * before IniciarStockSucursales and IniciarTraspasosNube, because both use Nube.
 */
using System;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Data;
using MiVeterinaria.Data.Database;
using MiVeterinaria.Data.Repositories;
using MiVeterinaria.Licensing;
using MiVeterinaria.Printing;
using MiVeterinaria.Services;

namespace MiVeterinaria.UI
{
    /// <summary>
    /// Compone toda la capa de datos y servicios de la aplicación. Se crea una sola
    /// vez al abrir y los formularios la comparten.
    /// </summary>
    public class AppServices
    {
        /// <summary>
        /// The single connection factory that every repository and the stock relay share; Crear
        /// sets it before anything else touches the database.
        /// </summary>
        public IDbConnectionFactory Factory { get; private set; }
        /// <summary>
        /// Created last in Crear, after Session, Auth and Usuarios exist.
        /// </summary>
        internal RecepcionCompartidaService Recepciones { get; private set; }
        private BranchStockClient stockClient;
        /// <summary>
        /// Stays null until IniciarStockSucursales runs on the primary machine, so
        /// BuscarStockSucursales checks it before searching directly.
        /// </summary>
        private BranchStockService stock;
        /// <summary>
        /// Also serves as the started flag for IniciarStockSucursales. Its token stops both the
        /// stock agent and ResponderCajas.
        /// </summary>
        private System.Threading.CancellationTokenSource stockAgent;
        /// <summary>
        /// Thirty-second Windows Forms timer created in IniciarServiciosCorreo;
        /// IniciarTraspasosNube adds a second handler to it.
        /// </summary>
        private System.Windows.Forms.Timer onlineTimer;

        /// <summary>
        /// Returns credentials for the branch stock server, or null when this machine is not the
        /// cloud primary or its cloud state has no branch. It is passed to BranchStockService as a
        /// delegate rather than a value, so the service can read the current link state when it
        /// needs it.
        /// </summary>
        private BranchStockConnection ConexionStock()
        {
            if (!Nube.IsPrimary) return null;
            var sesion = Nube.State();
            var sucursal = sesion?.Branch;
            return sucursal == null ? null : new BranchStockConnection
            {
                DeviceToken = sesion.DeviceToken, DeviceId = sesion.DeviceId,
                BranchId = sucursal.Id, BusinessId = sucursal.BusinessId,
                Generation = sucursal.Generation
            };
        }
        /// <summary>
        /// Does nothing on non-primary machines or when already started. stockAgent is never set
        /// back to null, so after CerrarStockSucursales a later call also returns early.
        /// </summary>
        internal void IniciarStockSucursales()
        {
            if (!Nube.IsPrimary || stockAgent != null) return;
            // The endpoint is the shared cloud base address plus a fixed path ending in a slash.
            stockClient = new BranchStockClient(ServidoresNube.Nube + "/veterinaria-local-respaldos/api/v1/inventario-sucursales/");
            stock = new BranchStockService(Factory, stockClient, ConexionStock);
            stockAgent = new System.Threading.CancellationTokenSource();
            var token = stockAgent.Token;
            // Both loops run on the thread pool with the same token, so one Cancel stops both of
            // them.
            System.Threading.Tasks.Task.Run(() => stock.RunAgent(token));
            System.Threading.Tasks.Task.Run(() => ResponderCajas(token));
        }
        /// <summary>
        /// Cancels before disposing, so the running loops see cancellation rather than a disposed
        /// source.
        /// </summary>
        internal void CerrarStockSucursales() { stockAgent?.Cancel(); stockAgent?.Dispose(); stockClient?.Dispose(); }
        /// <summary>
        /// Checks the permission, normalizes the query, then picks a route: a direct search when
        /// this machine runs the agent and is still linked, a relay through the shared table in
        /// cashier mode, or an error otherwise. A missing user becomes id 0, which must still pass
        /// ExigirPermisoStock.
        /// </summary>
        internal async System.Threading.Tasks.Task<Kodomo.Access.BranchStock.StockSearchReply> BuscarStockSucursales(Kodomo.Access.BranchStock.StockQuery query, System.Threading.CancellationToken cancellation)
        {
            var user = Session.UsuarioActual?.Id ?? 0;
            // The revision is captured before the await so a login or logout during the search can
            // be detected afterwards.
            var revision = Session.Revision;
            ExigirPermisoStock(user);
            // Valida y fija el contrato de entrada: solo texto y la bandera de código
            // exacto. Después se vuelve a autenticar al usuario, pues la pantalla larga
            // pudo quedar atrás mientras llegaba la respuesta.
            var texto = query?.Text?.Trim();
            // For example, "  vacuna  " becomes "vacuna"; a null query, a blank text or a text of
            // 101 characters is rejected.
            if (string.IsNullOrEmpty(texto) || texto.Length > 100) throw new ArgumentException("Escribe el nombre, el código de barras o el SKU.");
            // The outgoing query is rebuilt so only these two fields reach the search.
            query = new Kodomo.Access.BranchStock.StockQuery { Text = texto, ExactCode = query.ExactCode };
            Kodomo.Access.BranchStock.StockSearchReply reply;
            // ConexionStock is checked again because the branch link can be lost after the agent
            // started.
            if (stock != null && ConexionStock() != null) reply = await stock.Search(query, cancellation).ConfigureAwait(false);
            else if (RedConfig.Modo == ModoRed.Caja) reply = await System.Threading.Tasks.Task.Run(() => ConsultarDesdeCaja(user, query, cancellation), cancellation).ConfigureAwait(false);
            else throw new InvalidOperationException("Vincula esta sucursal desde Cuenta y servicios.");
            // The reply is discarded if the session changed while waiting.
            if (Session.Revision != revision) throw new InvalidOperationException("La sesión cambió. Vuelve a consultar con tu usuario.");
            // The permission is checked a second time because it could have been revoked during a
            // search that lasts up to about 22 seconds.
            ExigirPermisoStock(user);
            return reply;
        }
        private void ExigirPermisoStock(int usuario)
        {
            // The user must exist, be active and hold "sucursales.stock.ver". A null user fails
            // the Activo check, and so does a null Activo.
            if (Usuarios.ObtenerPorId(usuario)?.Activo != true || !Auth.ObtenerPermisos(usuario).Contains("sucursales.stock.ver")) throw new InvalidOperationException("Tu usuario no tiene permiso para consultar existencias de otras sucursales.");
        }
        /// <summary>
        /// Cashier side of the relay: it enqueues a request, polls for the answer and always
        /// deletes its row at the end. The id is a 32-character hex GUID. The deadline is 22
        /// seconds ahead in Unix seconds, and the primary ignores rows past that deadline.
        /// </summary>
        private async System.Threading.Tasks.Task<Kodomo.Access.BranchStock.StockSearchReply> ConsultarDesdeCaja(int usuario, Kodomo.Access.BranchStock.StockQuery query, System.Threading.CancellationToken cancel)
        {
            var id = Guid.NewGuid().ToString("N"); var vence = DateTimeOffset.UtcNow.AddSeconds(22).ToUnixTimeSeconds();
            using (var c = Factory.CreateOpenConnection())
            using (var tx = c.BeginTransaction())
            {
                var ahora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Expired rows are purged first so abandoned requests do not count toward the
                // limit.
                c.Execute("DELETE FROM red_consultas_stock WHERE vence<@ahora", new { ahora }, tx);
                // The limit of 20 counts pending requests from every user and machine, not just
                // this one. Counting and inserting in one transaction keeps the check and the
                // insert together.
                if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM red_consultas_stock", transaction: tx) >= 20) throw new InvalidOperationException("Ya hay varias consultas en curso. Intenta en unos segundos.");
                // No estado is given here; TomarConsulta only picks rows whose estado is 'nueva'.
                c.Execute(@"INSERT INTO red_consultas_stock(id,usuario_id,termino,exacto,vence)
                    VALUES (@id,@usuario,@Text,@ExactCode,@vence)", new { id, usuario, query.Text, query.ExactCode, vence }, tx);
                tx.Commit();
            }
            try
            {
                // The deadline is compared in whole seconds. With a 400 ms pause, that gives
                // roughly 55 polls before giving up.
                while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() < vence)
                {
                    cancel.ThrowIfCancellationRequested();
                    Consulta resultado;
                    using (var c = Factory.CreateOpenConnection())
                        resultado = c.QueryFirstOrDefault<Consulta>(@"SELECT estado,respuesta FROM red_consultas_stock
                            WHERE id=@id AND usuario_id=@usuario", new { id, usuario });
                    // The primary stores the reply as UTF-8 JSON text, so it is turned back into
                    // bytes before decoding.
                    if (resultado?.Estado == "respuesta") return Kodomo.Access.WireJson.Decode<Kodomo.Access.BranchStock.StockSearchReply>(System.Text.Encoding.UTF8.GetBytes(resultado.Respuesta));
                    // An error row carries the primary's message, which becomes this exception's
                    // text.
                    if (resultado?.Estado == "error") throw new InvalidOperationException(resultado.Respuesta);
                    await System.Threading.Tasks.Task.Delay(400, cancel).ConfigureAwait(false);
                }
                throw new InvalidOperationException("La computadora principal no respondió. Revisa que esté abierta y vinculada a la sucursal.");
            }
            finally
            {
                // Runs on success, error, timeout and cancellation alike. Failures are swallowed
                // so they cannot replace the exception already in flight; a row left behind is
                // removed later by the expiry purge.
                try { using (var c = Factory.CreateOpenConnection()) c.Execute("DELETE FROM red_consultas_stock WHERE id=@id AND usuario_id=@usuario", new { id, usuario }); } catch (Exception) { }
            }
        }
        /// <summary>
        /// Primary side of the relay. After answering one request it loops at once without waiting,
        /// so a queue drains quickly. When idle or unlinked it waits 800 ms. Any error other than
        /// shutdown cancellation is swallowed so the loop keeps running.
        /// </summary>
        private async System.Threading.Tasks.Task ResponderCajas(System.Threading.CancellationToken cancel)
        {
            while (!cancel.IsCancellationRequested)
            {
                try { if (ConexionStock() != null) { var consulta = TomarConsulta(); if (consulta != null) { await Responder(consulta, cancel).ConfigureAwait(false); continue; } } }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return; } catch (Exception) { }
                try { await System.Threading.Tasks.Task.Delay(800, cancel).ConfigureAwait(false); } catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return; }
            }
        }
        /// <summary>
        /// Claims the request that expires soonest, with ties broken by id. The conditional UPDATE
        /// acts as a compare-and-set: if two responders read the same row, only the one whose
        /// update changes exactly one row gets it, and the other gets null.
        /// </summary>
        private Consulta TomarConsulta()
        {
            var ahora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using (var c = Factory.CreateOpenConnection())
            {
                // Dapper matches columns to properties ignoring case, so termino and exacto fill
                // Termino and Exacto; only usuario_id needs an alias.
                var consulta = c.QueryFirstOrDefault<Consulta>(@"SELECT id,usuario_id as UsuarioId,termino,exacto
                    FROM red_consultas_stock WHERE estado='nueva' AND vence>@ahora ORDER BY vence,id LIMIT 1", new { ahora });
                return consulta == null || c.Execute(@"UPDATE red_consultas_stock SET estado='leyendo'
                    WHERE id=@Id AND estado='nueva'", consulta) != 1 ? null : consulta;
            }
        }
        /// <summary>
        /// Answers for the user who asked, not for whoever is logged in here, checking that user's
        /// permission before and after the search. InvalidOperationException and ArgumentException
        /// messages are passed through; any other failure gets a fixed message.
        /// </summary>
        private async System.Threading.Tasks.Task Responder(Consulta consulta, System.Threading.CancellationToken cancel)
        {
            string estado; string respuesta;
            try
            {
                ExigirPermisoStock(consulta.UsuarioId);
                var reply = await stock.Search(new Kodomo.Access.BranchStock.StockQuery { Text = consulta.Termino, ExactCode = consulta.Exacto }, cancel).ConfigureAwait(false);
                ExigirPermisoStock(consulta.UsuarioId);
                respuesta = System.Text.Encoding.UTF8.GetString(Kodomo.Access.WireJson.Encode(reply)); estado = "respuesta";
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (Exception exception) { respuesta = exception is InvalidOperationException || exception is ArgumentException ? exception.Message : "No se pudo consultar el inventario de las otras sucursales."; estado = "error"; }
            using (var c = Factory.CreateOpenConnection())
                c.Execute("UPDATE red_consultas_stock SET estado=@estado,respuesta=@respuesta WHERE id=@Id AND estado='leyendo'", new { estado, respuesta, consulta.Id });
        }
        public AuthService Auth { get; private set; }
        public PasswordRecoveryService Recuperacion { get; private set; }
        /// <summary>
        /// Also used by ExigirPermisoStock to reload the user on every check.
        /// </summary>
        public UsuarioService Usuarios { get; private set; }
        public ProductoService Productos { get; private set; }
        public CajaService Caja { get; private set; }
        public VentaService Ventas { get; private set; }
        public ConfiguracionService Config { get; private set; }
        public ReporteService Reportes { get; private set; }
        public ProveedorService Proveedores { get; private set; }
        public CompraService Compras { get; private set; }
        public PendienteService Pendientes { get; private set; }
        public ClienteService Clientes { get; private set; }
        public ServicioVetService ServiciosVet { get; private set; }
        public MascotaService Mascotas { get; private set; }
        public ConsultaService Consultas { get; private set; }
        public VacunaService Vacunas { get; private set; }
        public CitaService Citas { get; private set; }
        public VeterinarioService Veterinarios { get; private set; }
        public LaboratorioService Laboratorio { get; private set; }
        public RecetaService Recetas { get; private set; }
        public UpdateCoordinator Actualizaciones { get; private set; }
        public SyncService Sync { get; private set; }
        /// <summary>Traspasos entre sucursales.</summary>
        public TraspasoService Traspasos { get; private set; }
        public PromocionService Promociones { get; private set; }
        public BackupService Backup { get; private set; }
        /// <summary>Reparación y poda de datos.</summary>
        public MantenimientoService Mantenimiento { get; private set; }
        public AuditoriaService Auditoria { get; private set; }
        /// <summary>
        /// The same printer instance is handed to VentaService in Crear.
        /// </summary>
        public ITicketPrinter Printer { get; private set; }
        /// <summary>Si falló el respaldo automático de esta apertura, aquí queda el motivo.</summary>
        public string ErrorRespaldoAutomatico { get; private set; }
        /// <summary>
        /// Shared session read by the consultation permission check, laboratory, prescriptions,
        /// email, cloud and transfer services.
        /// </summary>
        public AppSession Session { get; private set; }
        /// <summary>
        /// The order matters. The writable location must be settled before the factory opens the
        /// file, the schema must exist before repositories and the catalog run, and Config must
        /// exist before the services that take it. IniciarServiciosCorreo must come before
        /// IniciarTraspasosNube, which uses its Nube, CuentaCompartida and timer. The stock agent
        /// is not started here.
        /// </summary>
        public static AppServices Crear()
        {
            var services = new AppServices();
            // Si la carpeta de datos quedó bloqueada, la app arranca en otra ubicación
            // escribible antes de abrir la base de datos.
            AppPaths.AsegurarUbicacionEscribible();
            services.Factory = new SqliteConnectionFactory(AppPaths.DatabasePath);
            DbInitializer.Inicializar(services.Factory);

            var usuariosRepo = new UsuarioRepository(services.Factory);
            var categoriasRepo = new CategoriaRepository(services.Factory);
            var productosRepo = new ProductoRepository(services.Factory);
            var inventarioRepo = new InventarioRepository(services.Factory);
            var cajaRepo = new CajaRepository(services.Factory);
            var ventasRepo = new VentaRepository(services.Factory);
            var configRepo = new ConfiguracionRepository(services.Factory);
            var auditoriaRepo = new AuditoriaRepository(services.Factory);
            var proveedoresRepo = new ProveedorRepository(services.Factory);
            var comprasRepo = new CompraRepository(services.Factory);
            var pendientesRepo = new PendienteRepository(services.Factory);
            var clientesRepo = new ClienteRepository(services.Factory);
            var serviciosRepo = new ServicioVetRepository(services.Factory);
            var mascotasRepo = new MascotaRepository(services.Factory);
            var consultasRepo = new ConsultaRepository(services.Factory);
            var vacunasRepo = new VacunaRepository(services.Factory);
            var citasRepo = new CitaRepository(services.Factory);
            var veterinariosRepo = new VeterinarioRepository(services.Factory);
            var remotosRepo = new InventarioRemotoRepository(services.Factory);
            var expedientesRepo = new ExpedienteRemotoRepository(services.Factory);
            var traspasosRepo = new TraspasoRepository(services.Factory);
            var promocionesRepo = new PromocionRepository(services.Factory);
            var mantenimientoRepo = new MantenimientoRepository(services.Factory);

            services.Printer = new ThermalTicketPrinter();
            services.Config = new ConfiguracionService(configRepo);
            services.Auth = new AuthService(usuariosRepo);
            services.Recuperacion = new PasswordRecoveryService(usuariosRepo, services.Auth, services.Config);
            services.Usuarios = new UsuarioService(usuariosRepo);
            services.Productos = new ProductoService(productosRepo, categoriasRepo, inventarioRepo);
            services.Caja = new CajaService(cajaRepo);
            services.Ventas = new VentaService(ventasRepo, productosRepo, services.Config, services.Printer);
            services.Reportes = new ReporteService(ventasRepo, services.Config);
            services.Proveedores = new ProveedorService(proveedoresRepo);
            services.Compras = new CompraService(comprasRepo);
            services.Pendientes = new PendienteService(pendientesRepo);
            services.Clientes = new ClienteService(clientesRepo);
            services.ServiciosVet = new ServicioVetService(serviciosRepo);
            services.Mascotas = new MascotaService(mascotasRepo);
            // The delegate is evaluated on each use, so it can read services.Session even though
            // Session is assigned later in this method.
            services.Consultas = new ConsultaService(consultasRepo, mascotasRepo, serviciosRepo, services.Ventas,
                () =>
                {
                    var sesion = services.Session?.UsuarioActual;
                    // The user is reloaded from the repository so that deactivation or a password
                    // change since login take effect immediately. A changed hash means the
                    // logged-in session no longer matches.
                    var usuario = sesion == null ? null : usuariosRepo.ObtenerPorId(sesion.Id);
                    return usuario != null && usuario.Activo && usuario.PasswordHash == sesion.PasswordHash &&
                           usuariosRepo.ObtenerPermisos(usuario.Id).Contains("consultas.gestionar");
                });
            services.Vacunas = new VacunaService(vacunasRepo);
            services.Citas = new CitaService(citasRepo);
            services.Veterinarios = new VeterinarioService(veterinariosRepo);
            services.Sync = new SyncService(services.Config, productosRepo, remotosRepo, expedientesRepo, traspasosRepo, ventasRepo);
            services.Traspasos = new TraspasoService(traspasosRepo, productosRepo, services.Config);
            services.Promociones = new PromocionService(promocionesRepo);
            // Backups work on the database file path, not through the connection factory.
            services.Backup = new BackupService(AppPaths.DatabasePath);
            services.Mantenimiento = new MantenimientoService(mantenimientoRepo);

            services.Auditoria = new AuditoriaService(auditoriaRepo);
            services.Session = new AppSession();
            services.Laboratorio = new LaboratorioService(
                new LaboratorioRepository(services.Factory), usuariosRepo, services.Session);
            services.Recetas = new RecetaService(
                new RecetaRepository(services.Factory), usuariosRepo, services.Session);
            // Receives the container while it is still being built; Informes, Nube,
            // CuentaCompartida, TraspasosNube and Recepciones are still null at this point.
            services.Actualizaciones = new UpdateCoordinator(services);

            // Catálogo inicial: en cada arranque se completa lo que falte.
            services.ServiciosVet.AsegurarCatalogoInicial();

            // Respaldo automático del DÍA, antes de abrir el sistema a los usuarios.
            services.EjecutarRespaldoAutomatico();


            // A sync startup failure is ignored so the application still opens.
            try { services.Sync.IniciarAuto(); } catch { }

            // Passing nulls makes each argument fall back to its default inside the method.
            services.IniciarServiciosCorreo(null, null, null, null);
            services.IniciarTraspasosNube();
            // Recepciones is created only after Auth, Usuarios and Session exist.
            services.Recepciones = new RecepcionCompartidaService(services.Factory, services.Session, services.Auth, services.Usuarios);
            return services;
        }
        /// <summary>
        /// Respaldo local automático, una vez al día (antes de abrir el sistema a los
        /// usuarios).
        /// </summary>
        public void EjecutarRespaldoAutomatico()
        {
            // Cleared first so a message from an earlier run is not shown again after a successful
            // or skipped backup.
            ErrorRespaldoAutomatico = null;
            try
            {
                // Skipped while first-run setup is still pending.
                if (new FirstRunService(Factory).Pendiente) return;
                if (!Config.GetBool("respaldo.automatico", true)) return;
                // The stored value is the last backup date; it is empty when no backup has run
                // yet.
                if (!Backup.DebeRespaldarHoy(Config.Get("respaldo.ultimo", ""))) return;
                var carpeta = Config.RespaldoCarpeta;
                if (string.IsNullOrWhiteSpace(carpeta)) carpeta = AppPaths.DefaultBackupsDirectory;
                // Fourteen backups are kept unless configured otherwise.
                int conservar = Config.GetInt("respaldo.conservar", 14);
                Backup.CrearRespaldoYPodar(carpeta, conservar);
                // The local date, for example "2024-03-09", is saved only after the backup
                // succeeds, so a failed attempt is retried on the next opening.
                Config.Guardar("respaldo.ultimo", DateTime.Now.ToString("yyyy-MM-dd"));
            }
            catch (Exception exception)
            {
                // No interrumpe la apertura y queda visible para el dueño.
                ErrorRespaldoAutomatico = "No se pudo completar el respaldo automático. " + exception.Message;
            }
        }
        // ------------------------------------------------------------------
        //  Correo automático
        // ------------------------------------------------------------------
        public EmailReportService Informes { get; private set; }
        public EmailAccessService CorreoAcceso { get; private set; }
        public MiVeterinaria.Services.CloudBackupService Nube { get; private set; }
        public MiVeterinaria.Services.AccountServicesService CuentaCompartida { get; private set; }
        public MiVeterinaria.Services.OwnerAccountSession CuentaNube { get; private set; }
        /// <summary>
        /// Crea los servicios de correo, de respaldo en la nube y de la cuenta
        /// compartida, y los revisa periódicamente.
        /// </summary>
        private void IniciarServiciosCorreo(EmailAccessClient client, string machine, string modulus, string exponent)
        {
            // Each null argument is replaced by its default: a new client, this machine's
            // fingerprint code and the configured server RSA key.
            CorreoAcceso = new EmailAccessService(Factory, Auth, Session, Config, client ?? new EmailAccessClient(), machine ?? MachineFingerprint.ObtenerCodigo(), modulus ?? ServerKeySettings.RsaModulus, exponent ?? ServerKeySettings.RsaExponent, ServerKeySettings.Fingerprint);
            var identidad = new ReportIdentity(AppPaths.DatabasePath, null);
            Informes = new EmailReportService(Factory, identidad, new EmailReportClient(),
                Session, MachineFingerprint.ObtenerCodigo(),
                !EmailReportLocation.IsLocalData(AppPaths.DataDirectory));
            // The version is reduced to three parts, for example 2.1.0 from 2.1.0.0.
            Nube = new MiVeterinaria.Services.CloudBackupService(Factory, AppPaths.DataDirectory, typeof(AppServices).Assembly.GetName().Version.ToString(3), EmailReportLocation.IsLocalData(AppPaths.DataDirectory));
            CuentaNube = new MiVeterinaria.Services.OwnerAccountSession(Session, () => Nube.BoundAccount);
            // Informes and Nube call into each other, so these callbacks can only be assigned
            // after both objects exist.
            Informes.EnsureCloudPrimary = Nube.EnsureReportPrimary;
            Informes.RetireIdentity = identidad.Retire;
            Nube.ReportProof = Informes.CloudProof;
            Nube.AfterPrimaryReplacement = Informes.RetireForCloudTransfer;
            Informes.AfterVerified = () => Nube.EnsureReportPrimary();
            // Authorization events are written to the audit log under the "autorizacion" action.
            CuentaCompartida = new MiVeterinaria.Services.AccountServicesService(Factory, Session, Auth, Config, CorreoAcceso, Informes, Nube, null, (user, detail) => Auditoria.Registrar(user, "autorizacion", null, null, detail));
            CuentaCompartida.AccountVerified = (owner, mask) => CuentaNube.Remember(owner);
            onlineTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            // Tick runs on the UI thread. FlushNotifications runs there synchronously, while
            // report and cloud ticks are pushed to the thread pool and not awaited.
            onlineTimer.Tick += (a, b) => { CorreoAcceso.FlushNotifications(); _ = System.Threading.Tasks.Task.Run(() => Informes.Tick(DateTime.Now)); _ = System.Threading.Tasks.Task.Run(() => Nube.Tick()); };
            onlineTimer.Start();
            // One round runs now so the first checks do not wait 30 seconds.
            CorreoAcceso.FlushNotifications();
            _ = System.Threading.Tasks.Task.Run(() => Informes.Tick(DateTime.Now));
            _ = System.Threading.Tasks.Task.Run(() => Nube.Tick());
        }
        public TransferService TraspasosNube { get; private set; }
        private void IniciarTraspasosNube()
        {
            // Builds transfer credentials from the current cloud state, or null when no branch is
            // linked. Unlike ConexionStock it does not check for primary; IsPrimary is read once
            // here and passed as a plain value.
            TraspasosNube = new TransferService(Factory, new TransferClient(null, ServidoresNube.Nube + "/veterinaria-local-traspasos/api/v1/"), () =>
            {
                var sesion = Nube.State(); var sucursal = sesion?.Branch;
                return sucursal == null ? null : new TransferConnection { DeviceToken = sesion.DeviceToken, Context = new Kodomo.Access.Transfers.TransferContext { AccountId = sesion.AccountId, BusinessId = sucursal.BusinessId, BusinessName = sucursal.Business, BranchId = sucursal.Id, BranchName = sucursal.Name, DatabaseId = sucursal.DatabaseId, DeviceId = sesion.DeviceId, Generation = sucursal.Generation } };
            }, Nube.IsPrimary, Session);
            // Enabling transfers from the shared account is routed to this transfer service.
            CuentaCompartida.ConfigureTransfers((owner, authority) => TraspasosNube.HabilitarDesdeCuentaAsync(owner, authority));
            // The handler is added to the same 30-second timer, so transfers share the cadence of
            // the email and cloud ticks.
            onlineTimer.Tick += (a, b) => _ = System.Threading.Tasks.Task.Run(() => TraspasosNube.TickAsync());
            _ = System.Threading.Tasks.Task.Run(() => TraspasosNube.TickAsync());
        }

        /// <summary>
        /// One row of red_consultas_stock. The primary fills Id, UsuarioId, Termino and Exacto; the
        /// cashier reads only Estado and Respuesta.
        /// </summary>
        private sealed class Consulta
        {
            public string Id { get; set; }
            public int UsuarioId { get; set; }
            public string Termino { get; set; }
            public bool Exacto { get; set; }
            public string Estado { get; set; }
            public string Respuesta { get; set; }
        }
    }
}
