/*
 * Main point-of-sale window for the veterinary clinic, holding the queue of consultations, a
 * collapsible navigation sidebar, a header, a status bar and a tray icon that warns about upcoming
 * appointments. Nearly every action follows one path: check a permission through PermisoHelper,
 * open a modal form or call a service on _s, then call Refrescar. Refrescar rebuilds the grid and
 * the counters from the consultations service and keeps _datos in the same order as the grid rows,
 * which Sel depends on. Session state, mainly the open cash register in _s.Session.CajaActual, is
 * shared with the other forms and reloaded after any dialog that can change it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MiVeterinaria.UI.Controls;
using MiVeterinaria.UI.Transfers;

namespace MiVeterinaria.UI.Forms
{
    public class ConsultasForm : Form
    {
        /// <summary>
        /// Shared service container; every service call, the session and the configuration come
        /// through it.
        /// </summary>
        private readonly AppServices _s;
        private Panel _sidebar;
        private FlowLayoutPanel _navFlow;
        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);
        private Button _btnInvSuc;
        private Button _btnBuscarRed;
        private Button _btnTraspasos;
        private Button _btnReportesRed;
        private Button _btnCatalogo;
        /// <summary>
        /// Every sidebar button, kept so ToggleSidebar can resize and relabel them all together.
        /// </summary>
        private readonly System.Collections.Generic.List<Button> _navButtons = new System.Collections.Generic.List<Button>();
        /// <summary>
        /// Tracks the sidebar state; starts expanded to match the 240-pixel width set in
        /// ConstruirSidebar.
        /// </summary>
        private bool _sidebarExpandido = true;
        private DataGridView _grid;
        private ComboBox _filtro;
        private Label _lblEspera;
        private Label _lblProceso;
        private Label _lblListas;
        private Label _lblCaja;
        private Label _lblRecordatorios;
        /// <summary>
        /// Consultations currently shown, in grid row order; Sel maps the selected row index
        /// straight into this list, so it must be replaced only together with a grid rebuild.
        /// </summary>
        private System.Collections.Generic.List<MiVeterinaria.Core.Models.Consulta> _datos = new System.Collections.Generic.List<MiVeterinaria.Core.Models.Consulta>();

        // Bandeja + recordatorio de citas próximas (mientras la app está abierta)
        private NotifyIcon _bandeja;
        /// <summary>
        /// Runs on the UI thread, so its Tick can touch the tray icon and the form without
        /// marshalling.
        /// </summary>
        private System.Windows.Forms.Timer _timerCitas;
        /// <summary>
        /// Appointment ids that already raised a balloon in this window's lifetime, so each
        /// appointment is announced at most once, even though the timer re-checks every ten
        /// minutes.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _citasAvisadas = new System.Collections.Generic.HashSet<int>();

        public ConsultasForm(AppServices s)
        {
            _s = s;
            // KeyPreview lets the form see F2, F3, F5 and F12 in Atajos before a focused child
            // such as the grid takes the key.
            Text = "Mi Veterinaria POS"; Icon = UiTheme.AppIcon; WindowState = FormWindowState.Maximized; MinimumSize = new Size(1080, 650); BackColor = UiTheme.Fondo; Font = UiTheme.FuenteBase; KeyPreview = true;
            ConstruirUi(); ConfigurarNotificaciones();
            // The startup work waits for Shown so the session's cash register and the first
            // balloons come after the window is on screen.
            Shown += delegate { AlMostrar(); };
            KeyDown += Atajos;
            // Hiding the tray icon before disposing it keeps a stale icon from lingering in the
            // notification area; errors during shutdown are swallowed.
            FormClosed += delegate { try { if (_bandeja != null) { _bandeja.Visible = false; _bandeja.Dispose(); } if (_timerCitas != null) _timerCitas.Dispose(); } catch { } };
        }

        /// <summary>
        /// Set only by CerrarSesion, so after the form closes this tells a logout apart from any
        /// other way of closing the window.
        /// </summary>
        public bool CerrarSesionSolicitado { get; private set; }

        /// <summary>
        /// Creates the tray icon and a ten-minute timer; if anything here fails, the whole setup is
        /// skipped and _bandeja may stay null, which RevisarCitasProximas checks for.
        /// </summary>
        private void ConfigurarNotificaciones()
        {
            try
            {
                _bandeja = new NotifyIcon { Icon = UiTheme.AppIcon, Visible = true, Text = "Mi Veterinaria" };
                // Clicking a balloon brings the main window back maximized and active.
                _bandeja.BalloonTipClicked += delegate { try { WindowState = FormWindowState.Maximized; Activate(); } catch { } };
                // 10 * 60000 ms is 600,000 ms, a tick every ten minutes; each tick looks 60
                // minutes ahead, so an appointment is normally caught between 50 and 60 minutes
                // before its time.
                _timerCitas = new System.Windows.Forms.Timer { Interval = 10 * 60000 };
                _timerCitas.Tick += delegate { RevisarCitasProximas(60); };
                _timerCitas.Start();
            }
            catch { }
        }

        /// <summary>
        /// Raises one balloon for each "agendada" appointment that starts within the next minutos
        /// minutes and has not been announced yet. Example: with now 10:00 and an appointment at
        /// 10:45, diff is 45, which lies in 0..60, so the text reads "En 45 min: ..." and the id is
        /// remembered. Past appointments (diff below 0) and later ones are skipped; any service
        /// error ends the check silently.
        /// </summary>
        private void RevisarCitasProximas(int minutos)
        {
            if (_bandeja == null) return;
            try
            {
                var ahora = DateTime.Now;
                foreach (var c in _s.Citas.Proximas(1))
                {
                    if (c.Estado != "agendada") continue;
                    if (_citasAvisadas.Contains(c.Id)) continue;
                    // Fractional minutes; the message truncates with an int cast, so 44.9 shows as
                    // 44.
                    var diff = (c.Fecha - ahora).TotalMinutes;
                    if (diff < 0 || diff > minutos) continue;
                    _citasAvisadas.Add(c.Id);
                    _bandeja.ShowBalloonTip(9000, "Cita próxima",
                        "En " + (int)diff + " min: " + (c.MascotaNombre ?? "cita") + (string.IsNullOrWhiteSpace(c.ClienteNombre) ? "" : " (" + c.ClienteNombre + ")") + " a las " + c.Fecha.ToString("HH:mm"),
                        ToolTipIcon.Warning);
                }
            }
            catch { }
        }

        /// <summary>
        /// WinForms docks the controls added last first, so the header takes the full top width,
        /// the status bar the full bottom, the sidebar the left strip between them, and the center
        /// fills what is left; changing this order changes the layout.
        /// </summary>
        private void ConstruirUi()
        {
            Controls.Add(ConstruirCentro());
            Controls.Add(ConstruirSidebar());
            Controls.Add(ConstruirBarraEstado());
            Controls.Add(ConstruirHeader());
        }

        /// <summary>
        /// The title label is added first and fills, so it takes whatever width the logo on the
        /// left and the user label and logout button on the right leave.
        /// </summary>
        private Control ConstruirHeader()
        {
            var h = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Color.White };
            var titulo = new Label { Text = "  🐾  " + _s.Config.NegocioNombre, Dock = DockStyle.Fill, ForeColor = AccessStyle.Ink, Font = new Font("Segoe UI", 20, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            var user = new Label { Text = _s.Session.UsuarioActual == null ? "" : _s.Session.UsuarioActual.Nombre, Dock = DockStyle.Right, Width = 220, ForeColor = AccessStyle.Ink, TextAlign = ContentAlignment.MiddleCenter };
            var salir = new Button { Text = "Cerrar sesión", Dock = DockStyle.Right, Width = 135 };
            UiTheme.EstiloBoton(salir, UiTheme.PrimarioOscuro); salir.Click += delegate { CerrarSesion(); };
            var logo = IntegratedLogo.Create(180, 66);
            logo.Dock = DockStyle.Left;
            h.Controls.Add(titulo); h.Controls.Add(salir); h.Controls.Add(user); h.Controls.Add(logo);
            return h;
        }

        /// <summary>
        /// Builds the navigation list in display order; buttons whose visibility depends on cloud
        /// sync are kept in fields so ActualizarVisibilidadNube can show or hide them.
        /// </summary>
        private Control ConstruirSidebar()
        {
            _sidebar = new Panel { Dock = DockStyle.Left, Width = 240, BackColor = UiTheme.Sidebar };
            var btnMenu = new Button { Text = "☰", Dock = DockStyle.Top, Height = 44, ForeColor = Color.White, BackColor = UiTheme.Sidebar, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 18) };
            btnMenu.FlatAppearance.BorderSize = 0;
            btnMenu.Click += delegate { ToggleSidebar(); };

            _navFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = UiTheme.Sidebar, Padding = new Padding(0) };
            // The vertical scroll bar can come back on resize, on added buttons and on wheel
            // scrolling, so it is hidden again on each of these events.
            _navFlow.SizeChanged += delegate { OcultarScrollNav(); };
            _navFlow.ControlAdded += delegate { OcultarScrollNav(); };
            _navFlow.MouseWheel += delegate { OcultarScrollNav(); };
            Nav("💬", "Centro de soporte", () => Abrir(new CentroSoporteForm(_s)));
            Nav("⚗", "Laboratorio", () => Abrir(new LaboratorioForm(_s)));
            Nav("℞", "Recetas", () => Abrir(new RecetasForm(_s)));
            Nav("＋", "Nueva consulta", NuevaOrden);
            Nav("🐾", "Consultas", Refrescar);
            Nav("🧴", "Venta rápida de productos", AbrirVentaProductos);
            // Permission-gated entries pass a factory so the target form is built only after
            // PermisoHelper.Asegurar passes.
            Nav("🐕", "Mascotas", () => AbrirConPermiso("mascotas.gestionar", "Mascotas", () => new MascotasForm(_s)));
            Nav("📅", "Citas / agenda", () => Abrir(new CitasForm(_s)));
            Nav("💉", "Recordatorios", () => Abrir(new RecordatoriosForm(_s)));
            Nav("⚕", "Doctores", () => Abrir(new VeterinariosForm(_s)));
            Nav("🩺", "Servicios y precios", () => AbrirConPermiso("servicios.gestionar", "Servicios", () => new ServiciosVetForm(_s)));
            Nav("👥", "Clientes", () => Abrir(new ClientesForm(_s)));
            Nav("💵", "Caja", AbrirCaja);
            Nav("✂", "Corte de caja", AbrirCorte);
            Nav("🔎", "Consultar ticket", () => Abrir(new ConsultarTicketForm(_s)));
            Nav("↩", "Devoluciones", () => Abrir(new DevolucionesForm(_s)));
            Nav("🛒", "Productos de venta", () => AbrirConPermiso("productos.administrar", "Administrar productos de venta", () => new ProductosForm(_s)));
            Nav("🧴", "Insumos internos", () => AbrirConPermiso("productos.administrar", "Administrar insumos internos", () => new ProductosForm(_s, true)));
            Nav("📥", "Compras", () => AbrirConPermiso("compras.administrar", "Registrar compras", () => new ComprasForm(_s)));
            Nav("🚚", "Proveedores", () => AbrirConPermiso("proveedores.administrar", "Proveedores", () => new ProveedoresForm(_s)));
            Nav("📊", "Reportes", () => AbrirConPermiso("reportes.ver", "Reportes", () => new ReporteVentasForm(_s)));
            Nav("👤", "Usuarios", () => AbrirConPermiso("usuarios.administrar", "Usuarios", () => new UsuariosForm(_s)));
            Nav("⚙", "Configuración", () => AbrirConPermiso("configuracion.editar", "Configuración", () => new ConfiguracionVetForm(_s)));
            Nav("⌂", "Cuenta y sucursales", () => AbrirConPermiso("configuracion.editar", "Configurar cuenta y sucursales", () => new AccountServicesForm(_s, _s.CuentaCompartida, false)));
            // The callback passed here opens the account and branches form as a modal over
            // whatever owner window the branches form supplies.
            Nav("⌂", "Mis sucursales", () => AbrirConPermiso("traspasos.ver", "Consultar sucursales", () => new MisSucursalesForm(new TransferWorkspaceAdapter(_s), owner => { using (var account = new AccountServicesForm(_s, _s.CuentaCompartida, false)) account.ShowDialog(owner); }, false, true)));
            Nav("🖧", "Red / multi-caja", AbrirConfigRed);
            Nav("☁", "Sincronización (nube)", AbrirConfigNube);
            _btnInvSuc = Nav("🏬", "Inventario sucursales", () => AbrirConPermiso("configuracion.editar", "Inventario de sucursales", () => new InventarioSucursalesForm(_s)));
            _btnBuscarRed = Nav("🔎", "Buscar en la red", () => AbrirConPermiso("mascotas.gestionar", "Buscar mascota en la red", () => new BuscarMascotaRedForm(_s)));
            _btnTraspasos = Nav("🔁", "Traspasos", () => AbrirConPermiso("productos.administrar", "Traspasos entre sucursales", () => new TraspasosForm(_s)));
            _btnReportesRed = Nav("📈", "Reportes de sucursales", () => AbrirConPermiso("reportes.ver", "Reportes de sucursales", () => new ReportesRedForm(_s)));
            _btnCatalogo = Nav("📦", "Catálogo maestro", () => AbrirConPermiso("productos.administrar", "Catálogo maestro", () => new CatalogoMaestroForm(_s)));
            Nav("💾", "Respaldo", () => AbrirConPermiso("respaldo.administrar", "Respaldo", () => new RespaldoForm(_s)));
            Nav("🔒", "Licencia", () => Abrir(new ActivacionForm(new MiVeterinaria.Services.LicenseService())));
            // When the update dialog returns OK, the main window is closed through BeginInvoke, so
            // Close runs after the click handler and the using block have finished.
            Nav("↻", "Actualizaciones", () => { using (var a = new ActualizacionesForm(_s.Actualizaciones)) { if (a.ShowDialog(this) == DialogResult.OK) BeginInvoke(new Action(Close)); } });

            _sidebar.Controls.Add(_navFlow);
            _sidebar.Controls.Add(btnMenu);
            // Runs after the five cloud buttons exist; they start visible and are hidden here
            // unless sync allows them.
            ActualizarVisibilidadNube();
            return _sidebar;
        }

        // Estos botones del menú sólo tienen sentido con la sucursal emparejada a la nube,
        // y la opción de consolidar (reportes dashboard) sólo en la sucursal matriz.
        private void ActualizarVisibilidadNube()
        {
            // If reading EstaConfigurado throws, configurado stays false and every cloud-dependent
            // button is hidden; the && short-circuit then skips the per-feature flags.
            bool configurado = false;
            try { configurado = _s.Sync.EstaConfigurado; } catch { }
            bool matriz = _s.Config.GetBool("sucursal.es_matriz", false);
            if (_btnInvSuc != null) _btnInvSuc.Visible = configurado;
            if (_btnTraspasos != null) { try { _btnTraspasos.Visible = configurado && _s.Sync.TraspasosActivo; } catch { } }
            if (_btnBuscarRed != null) { try { _btnBuscarRed.Visible = configurado && _s.Sync.ExpedienteActivo; } catch { } }
            if (_btnReportesRed != null) { try { _btnReportesRed.Visible = configurado && matriz && _s.Sync.ReportesActivo; } catch { } }
            if (_btnCatalogo != null) { try { _btnCatalogo.Visible = configurado && _s.Sync.CatalogoActivo; } catch { } }
        }

        /// <summary>
        /// Re-evaluates the cloud buttons after the sync dialog closes, since pairing may have
        /// changed there.
        /// </summary>
        private void AbrirConfigNube()
        {
            if (!PermisoHelper.Asegurar(_s, this, "configuracion.editar", "Sincronización en la nube")) return;
            using (var f = new SucursalSyncForm(_s)) f.ShowDialog(this);
            ActualizarVisibilidadNube();
        }

        /// <summary>
        /// The icon and text are stored in Tag as a two-element array so ToggleSidebar can rebuild
        /// the label either way; the button is returned so callers can keep it.
        /// </summary>
        private Button Nav(string icono, string texto, Action accion)
        {
            var b = new Button { Tag = new[] { icono, texto }, Text = icono + "   " + texto, Width = 220, Height = 40 };
            UiTheme.EstiloBotonSidebar(b);
            b.Click += (a, e) => accion();
            _navButtons.Add(b);
            _navFlow.Controls.Add(b);
            return b;
        }

        /// <summary>Oculta la barra del FlowLayoutPanel aunque el panel esté fuera del viewport
        /// y Windows no esté pintando el scroll automático. Sin esto, WinForms deja a veces una
        /// columna con scroll vertical visible junto al menú.</summary>
        private void OcultarScrollNav()
        {
            try
            {
                if (_navFlow != null && _navFlow.IsHandleCreated)
                    ShowScrollBar(_navFlow.Handle, 1, false); // 1 = SB_VERT
            }
            catch { }
        }

        /// <summary>
        /// Switches between the 240-pixel sidebar with full labels and a 64-pixel strip showing
        /// only the icon of each button.
        /// </summary>
        private void ToggleSidebar()
        {
            _sidebarExpandido = !_sidebarExpandido;
            _sidebar.Width = _sidebarExpandido ? 240 : 64;
            _navFlow.Padding = _sidebarExpandido ? Padding.Empty : new Padding(10, 0, 0, 0);
            foreach (var b in _navButtons)
            {
                var tag = (string[])b.Tag;
                b.Width = _sidebarExpandido ? 220 : 44;
                b.Text = _sidebarExpandido ? tag[0] + "   " + tag[1] : tag[0];
                b.Padding = _sidebarExpandido ? new Padding(16, 0, 0, 0) : new Padding(0);
                b.TextAlign = _sidebarExpandido ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleCenter;
            }
            // AutoScrollPosition reads back negative offsets but takes positive ones when set; for
            // example a list scrolled down 120 pixels reads Y = -120, so 120 is written back and
            // the scroll position survives the width changes.
            var pos = -_navFlow.AutoScrollPosition.Y;
            _navFlow.AutoScrollPosition = new Point(0, pos);
            OcultarScrollNav();
        }

        /// <summary>
        /// Filter bar on top, action buttons at the bottom, grid filling the middle; the grid is
        /// added first so the two docked panels claim their edges before it fills.
        /// </summary>
        private Control ConstruirCentro()
        {
            var b = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = UiTheme.Fondo };
            var filtros = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = UiTheme.Panel, Padding = new Padding(12) };
            filtros.Controls.Add(new Label { Text = "Mostrar:", Left = 12, Top = 18, Width = 70 });
            _filtro = new ComboBox { Left = 82, Top = 14, Width = 190, DropDownStyle = ComboBoxStyle.DropDownList };
            _filtro.Items.AddRange(new object[] { "Consultas activas", "En espera", "En consulta", "Por cobrar", "Atendidas hoy", "Todas las de hoy" });
            // Changing the filter rebuilds the grid at once; index 0, "Consultas activas", is the
            // default and also what Refrescar uses before the combo exists.
            _filtro.SelectedIndex = 0; _filtro.SelectedIndexChanged += (a, e) => Refrescar(); filtros.Controls.Add(_filtro);
            var refr = new Button { Text = "Actualizar", Left = 285, Top = 10, Width = 130, Height = 38 };
            UiTheme.EstiloBoton(refr, UiTheme.Acento); refr.Height = 38; refr.Click += (a, e) => Refrescar(); filtros.Controls.Add(refr);
            _lblEspera = Contador("Espera: 0", Color.FromArgb(230, 126, 34), 420);
            _lblProceso = Contador("En proceso: 0", UiTheme.Primario, 535);
            _lblListas = Contador("Listos: 0", UiTheme.Exito, 650);
            filtros.Controls.Add(_lblEspera); filtros.Controls.Add(_lblProceso); filtros.Controls.Add(_lblListas);
            _grid = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Folio", "Consulta", 90));
            _grid.Columns.Add(Col("Hora", "Ingreso", 58));
            _grid.Columns.Add(Col("Estado", "Estado", 100));
            _grid.Columns.Add(Col("Mascota", "Mascota", 130));
            // Only this column stretches; the other columns keep fixed widths because automatic
            // sizing is turned off.
            _grid.Columns.Add(Col("Descripcion", "Especie / raza", 190, true)); _grid.Columns["Descripcion"].MinimumWidth = 120;
            _grid.Columns.Add(Col("Cliente", "Dueño", 130));
            _grid.Columns.Add(Col("Veterinario", "Veterinario", 110));
            _grid.Columns.Add(Col("Total", "Total", 82));
            // Header clicks give RowIndex -1 and are ignored.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) VerDetalle(); };
            var ac = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 112, Padding = new Padding(5), BackColor = UiTheme.Panel, WrapContents = true };
            ac.Controls.Add(Boton("＋ Nueva consulta", UiTheme.Primario, NuevaOrden, 155));
            ac.Controls.Add(Boton("🧴 Venta rápida", UiTheme.Primario, AbrirVentaProductos, 175));
            ac.Controls.Add(Boton("▶ Iniciar", UiTheme.Acento, Iniciar, 130));
            ac.Controls.Add(Boton("✓ Marcar listo", UiTheme.Exito, MarcarLista, 155));
            ac.Controls.Add(Boton("$ Cobrar consulta", Color.FromArgb(20, 145, 85), Cobrar, 190));
            ac.Controls.Add(Boton("🩺 Expediente", UiTheme.Acento, VerDetalle, 155));
            ac.Controls.Add(Boton("Cancelar consulta", UiTheme.Peligro, CancelarOrden, 155));
            b.Controls.Add(_grid); b.Controls.Add(ac); b.Controls.Add(filtros); return b;
        }

        private Control ConstruirBarraEstado()
        {
            var b = new Panel { Dock = DockStyle.Bottom, Height = 38, BackColor = Color.White };
            _lblCaja = new Label { Dock = DockStyle.Left, Width = 300, Padding = new Padding(12, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft };
            var info = new Label { Dock = DockStyle.Fill, Text = "F2 Nueva consulta   ·   F3 Venta rápida   ·   F5 Actualizar   ·   F12 Cobro unificado", ForeColor = UiTheme.TextoSuave, TextAlign = ContentAlignment.MiddleCenter };
            // The reminders label is clickable and opens the reminders form, after which Abrir
            // refreshes the counts.
            _lblRecordatorios = new Label { Dock = DockStyle.Right, Width = 240, TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, ForeColor = UiTheme.Peligro, Font = new Font("Segoe UI", 9.75f, FontStyle.Bold) };
            _lblRecordatorios.Click += delegate { Abrir(new RecordatoriosForm(_s)); };
            b.Controls.Add(info); b.Controls.Add(_lblRecordatorios); b.Controls.Add(_lblCaja); return b;
        }

        /// <summary>
        /// The open register for the current user is loaded before the first Refrescar, so the
        /// status bar shows the right register state from the start.
        /// </summary>
        private void AlMostrar()
        {
            if (_s.Session.UsuarioActual != null) _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id);
            Refrescar();
            OcultarScrollNav();
            // Resumen de la agenda del día al entrar, tanto si caja está abierta como si no
            try
            {
                // Counts only today's appointments still in "agendada" state; no balloon is shown
                // when the count is zero or the tray icon is missing.
                int citasHoy = _s.Citas.ListarDia(DateTime.Today).FindAll(c => c.Estado == "agendada").Count;
                if (citasHoy > 0 && _bandeja != null)
                    _bandeja.ShowBalloonTip(6000, "Mi Veterinaria", "Hoy hay " + citasHoy + " cita(s) agendada(s).", ToolTipIcon.Info);
            }
            catch { }
            // At first show the window looks two hours ahead instead of the timer's one hour.
            RevisarCitasProximas(120);
        }

        /// <summary>
        /// Reloads every consultation from 2000-01-01 to the last tick of today, filters by the
        /// combo, rebuilds the grid, then refreshes the counters, register state, reminders and
        /// cloud buttons.
        /// </summary>
        private void Refrescar()
        {
            // Tomorrow at midnight minus one tick is 23:59:59.9999999 today, so all of today is
            // included.
            var todas = _s.Consultas.Listar(string.Empty, new DateTime(2000, 1, 1), DateTime.Today.AddDays(1).AddTicks(-1));
            int modo = _filtro == null ? 0 : _filtro.SelectedIndex;
            // Modes follow the combo items: 0 active (espera, en_proceso or lista), 1 to 3 a
            // single state, 4 "entregada" entered today, and any other index everything entered
            // today.
            if (modo == 0) _datos = todas.Where(x => x.Estado == "espera" || x.Estado == "en_proceso" || x.Estado == "lista").ToList();
            else if (modo == 1) _datos = todas.Where(x => x.Estado == "espera").ToList();
            else if (modo == 2) _datos = todas.Where(x => x.Estado == "en_proceso").ToList();
            else if (modo == 3) _datos = todas.Where(x => x.Estado == "lista").ToList();
            else if (modo == 4) _datos = todas.Where(x => x.Estado == "entregada" && x.FechaIngreso.Date == DateTime.Today).ToList();
            else _datos = todas.Where(x => x.FechaIngreso.Date == DateTime.Today).ToList();
            // Clearing and re-adding rows in _datos order keeps row index i equal to _datos index
            // i for Sel.
            _grid.Rows.Clear();
            foreach (var o in _datos)
            {
                // Rows.Add returns the new row's index, used next to color the row by state.
                var i = _grid.Rows.Add(o.Folio, o.FechaIngreso.ToString("HH:mm"), MiVeterinaria.Core.Models.EstadosConsulta.Nombre(o.Estado), o.MascotaNombre, o.MascotaDescripcion, o.ClienteNombre, o.Veterinario, UiTheme.Money(o.Total));
                _grid.Rows[i].DefaultCellStyle.BackColor = ColorEstado(o.Estado);
            }
            // The three counters come from the unfiltered list, so they stay the same whichever
            // filter is chosen.
            _lblEspera.Text = "Espera: " + todas.Count(x => x.Estado == "espera");
            _lblProceso.Text = "En proceso: " + todas.Count(x => x.Estado == "en_proceso");
            _lblListas.Text = "Listos: " + todas.Count(x => x.Estado == "lista");
            _lblCaja.Text = _s.Session.CajaActual == null ? "● CAJA CERRADA" : "● CAJA ABIERTA";
            _lblCaja.ForeColor = _s.Session.CajaActual == null ? UiTheme.Peligro : UiTheme.Exito;
            if (_lblRecordatorios != null)
            {
                int vacunas = _s.Vacunas.ConteoAlertas(15);
                int citas = _s.Citas.ConteoProximas(1);
                int traspasos = 0;
                // A failure counting incoming transfers leaves the count at 0 instead of stopping
                // the refresh.
                try { traspasos = _s.Traspasos.ContarEntrantes(); } catch { }
                // Each part appears only when its count is above zero; with all three at zero the
                // label is empty.
                _lblRecordatorios.Text = (citas > 0 ? "📅 " + citas + " citas   " : "") + (traspasos > 0 ? "📥 " + traspasos + " traspasos   " : "") + (vacunas > 0 ? "🔔 " + vacunas + " avisos" : "");
            }

            // La visibilidad depende del último emparejamiento de sucursal, por si el usuario
            // recién conectó o desconectó la nube.
            try { ActualizarVisibilidadNube(); } catch { }
        }

        /// <summary>
        /// Returns the consultation behind the current grid row, or null when there is no row or
        /// the index is out of range for _datos.
        /// </summary>
        private MiVeterinaria.Core.Models.Consulta Sel()
        {
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return i >= 0 && i < _datos.Count ? _datos[i] : null;
        }

        private void NuevaOrden()
        {
            if (!PermisoHelper.Asegurar(_s, this, "consultas.gestionar", "Crear consulta")) return;
            using (var f = new NuevaConsultaForm(_s)) { if (f.ShowDialog(this) == DialogResult.OK) Refrescar(); }
        }

        private void Iniciar()
        {
            if (!PermisoHelper.Asegurar(_s, this, "consultas.gestionar", "Iniciar orden")) return;
            // The action name also forms the audit code, so "iniciar" is logged as
            // "consulta.iniciar".
            EjecutarSeleccion("iniciar", x => _s.Consultas.Iniciar(x.Id));
        }

        private void MarcarLista()
        {
            if (!PermisoHelper.Asegurar(_s, this, "consultas.gestionar", "Marcar orden lista")) return;
            EjecutarSeleccion("marcar lista", x => _s.Consultas.MarcarLista(x.Id));
        }

        private void CancelarOrden()
        {
            if (!PermisoHelper.Asegurar(_s, this, "consultas.gestionar", "Cancelar consulta")) return;
            // Nothing happens without a selection, and the cancel runs only after the user answers
            // Yes.
            var o = Sel(); if (o == null) return;
            if (MessageBox.Show("¿Cancelar la orden " + o.Folio + "?", "Mi Veterinaria", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            EjecutarSeleccion("cancelar", x => _s.Consultas.Cancelar(x.Id));
        }

        /// <summary>
        /// Runs a state change on the selected consultation, writes an audit entry and refreshes;
        /// on any error the message is shown and the grid is still refreshed so it reflects the
        /// stored state.
        /// </summary>
        private void EjecutarSeleccion(string accion, Action<MiVeterinaria.Core.Models.Consulta> ejecutar)
        {
            var o = Sel(); if (o == null) { MessageBox.Show("Seleccione una orden.", "Mi Veterinaria"); return; }
            try
            {
                ejecutar(o);
                // Spaces become underscores, so "marcar lista" is logged as
                // "consulta.marcar_lista"; this needs a logged-in user.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "consulta." + accion.Replace(" ", "_"), "consultas", o.Id.ToString(), o.Folio);
                Refrescar();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Refrescar();
            }
        }

        /// <summary>
        /// Charging needs an open register; when none is open the opening dialog is offered, and
        /// cancelling it stops the charge.
        /// </summary>
        private void Cobrar()
        {
            if (!PermisoHelper.Asegurar(_s, this, "consultas.gestionar", "Cobrar consulta")) return;
            var o = Sel(); if (o == null) { MessageBox.Show("Seleccione una orden.", "Mi Veterinaria"); return; }
            if (_s.Session.CajaActual == null && !AbrirAperturaCaja()) return;

            try
            {
                // The order is read again by id because the grid row may be stale; it must still
                // exist and be in "lista" state.
                var ordenActualizada = _s.Consultas.ObtenerPorId(o.Id);
                if (ordenActualizada == null)
                {
                    MessageBox.Show("La orden ya no existe.", "Mi Veterinaria");
                    return;
                }
                if (ordenActualizada.Estado != "lista")
                {
                    MessageBox.Show("Marque la orden como LISTA antes de cobrarla.", "Mi Veterinaria");
                    return;
                }

                using (var cobro = new CobroOrdenUnificadoForm(_s, ordenActualizada))
                {
                    // Cancelling the charge dialog returns straight away, and like the earlier
                    // early returns it skips the final Refrescar.
                    if (cobro.ShowDialog(this) != DialogResult.OK) return;
                    // The products and payments collected by the dialog are charged against the
                    // current user and open register; the result carries the sale and the change
                    // that feed the ticket.
                    var resultado = _s.Consultas.Cobrar(ordenActualizada.Id, cobro.Productos, cobro.Pagos,
                        _s.Session.UsuarioActual.Id, _s.Session.CajaActual.Id);
                    var ticket = _s.Ventas.ConstruirTicket(resultado.Venta, _s.Session.UsuarioActual.Nombre,
                        cobro.EfectivoRecibido, resultado.Cambio);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "consulta.cobrar", "consultas",
                        ordenActualizada.Id.ToString(), resultado.Venta.Folio);
                    using (var tp = new TicketPreviewForm(_s, ticket, "Orden cobrada y entregada")) tp.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            Refrescar();
        }

        /// <summary>
        /// Opens the file for the selected row using the record re-read by id rather than the row
        /// snapshot; if it no longer exists nothing happens.
        /// </summary>
        private void VerDetalle()
        {
            var resumen = Sel();
            if (resumen == null) { MessageBox.Show("Seleccione una consulta.", "Mi Veterinaria"); return; }
            var o = _s.Consultas.ObtenerPorId(resumen.Id);
            if (o == null) return;
            using (var f = new ExpedienteConsultaForm(_s, o)) { if (f.ShowDialog(this) == DialogResult.OK) Refrescar(); }
        }

        /// <summary>
        /// Returns true only when the opening dialog ends with OK, then reloads the user's open
        /// register; Refrescar runs either way so the status bar matches.
        /// </summary>
        private bool AbrirAperturaCaja()
        {
            using (var f = new AperturaCajaForm(_s)) { bool ok = f.ShowDialog(this) == DialogResult.OK; if (ok) _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id); Refrescar(); return ok; }
        }

        private void AbrirVentaProductos()
        {
            if (_s.Session.CajaActual == null && !AbrirAperturaCaja()) return;
            Abrir(new VentaForm(_s));
        }

        private void AbrirConfigRed()
        {
            if (!PermisoHelper.Asegurar(_s, this, "configuracion.editar", "Configuración de red")) return;
            using (var f = new SetupRedForm()) { if (f.ShowDialog(this) == DialogResult.OK && f.DebeReiniciar) MessageBox.Show("La configuración de red cambió. Cierra y vuelve a abrir Mi Veterinaria en este equipo para aplicarla.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        private void AbrirCaja()
        {
            // With no open register this only offers to open one and does not go on to the cash
            // movements form.
            if (_s.Session.CajaActual == null) { AbrirAperturaCaja(); return; }
            Abrir(new MovimientoCajaForm(_s));
        }

        private void AbrirCorte()
        {
            if (_s.Session.CajaActual == null) { MessageBox.Show("No hay caja abierta.", "Mi Veterinaria"); return; }
            if (!PermisoHelper.Asegurar(_s, this, "caja.corte", "Corte de caja")) return;
            using (var f = new CorteCajaForm(_s)) f.ShowDialog(this);
            // The register is reloaded from the service after the cut dialog, so the session and
            // the status bar follow whatever state that dialog left.
            _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id); Refrescar();
        }

        /// <summary>
        /// The form is disposed once its modal closes, and the window is always refreshed
        /// afterwards.
        /// </summary>
        private void Abrir(Form f) { using (f) f.ShowDialog(this); Refrescar(); }
        /// <summary>
        /// The factory runs only after the permission check passes, so a denied user never causes
        /// the form to be built.
        /// </summary>
        private void AbrirConPermiso(string permiso, string accion, Func<Form> crear) { if (!PermisoHelper.Asegurar(_s, this, permiso, accion)) return; Abrir(crear()); }

        /// <summary>
        /// The flag is set before Close so it is already true by the time FormClosed handlers run;
        /// this expects a logged-in user for the audit entry.
        /// </summary>
        private void CerrarSesion()
        {
            CerrarSesionSolicitado = true;
            _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "logout", null, null, null);
            Close();
        }

        /// <summary>
        /// Marking each key as handled stops the focused control from also acting on it.
        /// </summary>
        private void Atajos(object s, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F2) { NuevaOrden(); e.Handled = true; }
            else if (e.KeyCode == Keys.F3) { AbrirVentaProductos(); e.Handled = true; }
            else if (e.KeyCode == Keys.F5) { Refrescar(); e.Handled = true; }
            else if (e.KeyCode == Keys.F12) { Cobrar(); e.Handled = true; }
        }

        private static Label Contador(string texto, Color color, int left) => new Label { Text = texto, Left = left, Top = 13, Width = 110, Height = 34, BackColor = color, ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
        private static Button Boton(string texto, Color color, Action accion, int ancho) { var b = new Button { Text = texto, Width = ancho, Height = 44, Margin = new Padding(4) }; UiTheme.EstiloBoton(b, color); b.Click += (a, e) => accion(); return b; }
        private static DataGridViewTextBoxColumn Col(string nombre, string texto, int ancho, bool fill = false) { var c = new DataGridViewTextBoxColumn { Name = nombre, HeaderText = texto, Width = ancho, SortMode = DataGridViewColumnSortMode.NotSortable }; if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; return c; }
        /// <summary>
        /// Row backgrounds by state; "entregada" and any unknown state use white.
        /// </summary>
        private static Color ColorEstado(string estado) { if (estado == "lista") return Color.FromArgb(220, 248, 228); if (estado == "en_proceso") return Color.FromArgb(224, 238, 252); if (estado == "espera") return Color.FromArgb(255, 244, 220); if (estado == "cancelada") return Color.FromArgb(250, 225, 225); return Color.White; }
    }
}
