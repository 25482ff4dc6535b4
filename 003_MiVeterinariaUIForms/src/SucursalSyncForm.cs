/*
 * Lets the user connect this branch to a chain for synchronization, either through a fixed cloud
 * address or an own server, and run a sync on demand. The constructor builds the layout and ends
 * with Cargar, which fills the controls from _s.Config; from then on the mode combo drives
 * AplicarModo and MostrarRegistro. Joining and syncing call _s.Sync on background threads, using
 * values read beforehand on the UI thread, and hand the result back through BeginInvoke.
 * MostrarRegistro rebuilds the three status labels from the stored sync settings and is called
 * again after each operation.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace MiVeterinaria.UI.Forms
{
    public class SucursalSyncForm : Form
    {
        /// <summary>
        /// Config holds the sync.* and sucursal.nombre keys this form reads and writes; Sync does
        /// the enrolment, status queries and synchronization.
        /// </summary>
        private readonly AppServices _s;
        private ComboBox _modo;
        private TextBox _url, _codigo, _nombre;
        private CheckBox _auto;
        private Label _estado, _susc, _registro;
        private Button _btnUnirse, _btnSync, _btnContactar;
        /// <summary>
        /// Kept as digits only because Contactar puts it straight into the path of the wa.me chat
        /// link.
        /// </summary>
        private const string SoporteWa = "525550001234";

        public SucursalSyncForm(AppServices s)
        {
            _s = s;
            Text = "Sincronización entre sucursales";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(660, 560); MinimumSize = new Size(600, 520);
            BackColor = UiTheme.Fondo; Font = UiTheme.FuenteBase;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;

            var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  🔄  Sincronización entre sucursales", Dock = DockStyle.Fill, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });

            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18), BackColor = UiTheme.Fondo };
            // Running vertical offset for the stacked controls; Etiqueta advances it by reference,
            // so rows must be added in display order.
            int y = 6;
            _registro = new Label { Left = 2, Top = y, Width = 620, Height = 22, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = UiTheme.Texto };
            panel.Controls.Add(_registro);
            y += 30;

            panel.Controls.Add(new Label { Text = "Modo de conexión", Left = 2, Top = y, Width = 300, ForeColor = UiTheme.Primario, Font = new Font("Segoe UI", 10, FontStyle.Bold) });
            y += 24;
            _modo = new ComboBox { Left = 4, Top = y, Width = 610, DropDownStyle = ComboBoxStyle.DropDownList };
            _modo.Items.Add("Nube Dalrarel  (suscripción mensual)");
            _modo.Items.Add("Servidor propio  (local, sin mensualidad)");
            // Attached before Cargar sets SelectedIndex, so loading a saved mode already runs
            // AplicarModo once. The subscription line follows the mode chosen here.
            _modo.SelectedIndexChanged += (a, b) => { AplicarModo(); MostrarRegistro(); };
            panel.Controls.Add(_modo);
            y += 40;

            panel.Controls.Add(Etiqueta("Dirección del servidor", ref y, out _url, 610));
            panel.Controls.Add(Etiqueta("Código de cadena", ref y, out _codigo, 610));
            panel.Controls.Add(Etiqueta("Nombre de esta sucursal", ref y, out _nombre, 610));
            // The default set here is replaced in Cargar by the stored sync.automatico value,
            // which also defaults to true.
            _auto = new CheckBox { Left = 4, Top = y, Width = 600, Text = "Sincronizar automáticamente cada 10 minutos", Checked = true };
            panel.Controls.Add(_auto); y += 30;
            _susc = new Label { Left = 4, Top = y, Width = 620, Height = 22, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            panel.Controls.Add(_susc); y += 26;
            _estado = new Label { Left = 4, Top = y, Width = 620, Height = 44, ForeColor = UiTheme.TextoSuave };
            panel.Controls.Add(_estado);

            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft, BackColor = UiTheme.Panel };
            _btnUnirse = Boton("Unirse / Registrar", UiTheme.Exito, Unirse);
            botones.Controls.Add(_btnUnirse);
            _btnSync = Boton("Sincronizar ahora", UiTheme.Primario, SincronizarAhora);
            botones.Controls.Add(_btnSync);
            _btnContactar = Boton("Activar la nube", UiTheme.Advertencia, Contactar);
            botones.Controls.Add(_btnContactar);
            botones.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, () => Close()));

            // The Fill panel goes in first and the header last, so the header and button bar take
            // their edges first and the panel fills the space between them.
            Controls.Add(panel); Controls.Add(botones); Controls.Add(header);
            Cargar();
        }

        /// <summary>
        /// Index 1 is the own-server entry; index 0, and -1 before Cargar selects one, both count
        /// as cloud mode.
        /// </summary>
        private bool ModoLocal => _modo.SelectedIndex == 1;

        private void Cargar()
        {
            var modo = _s.Config.Get("sync.modo", "");
            // Any stored value other than "local", including the empty default, selects the cloud
            // entry. Because the index starts at -1, this assignment always raises
            // SelectedIndexChanged.
            _modo.SelectedIndex = (modo == "local") ? 1 : 0;
            _url.Text = _s.Config.Get("sync.url", "");
            _codigo.Text = _s.Config.Get("sync.codigo", "");
            _nombre.Text = _s.Config.Get("sucursal.nombre", "");
            _auto.Checked = _s.Config.GetBool("sync.automatico", true);
            // This runs again after the URL has been loaded. In cloud mode it replaces the stored
            // sync.url with the fixed cloud address and locks the box, so the saved address shows
            // only in own-server mode.
            AplicarModo();
            MostrarRegistro();
            // Consulta viva al servidor para traer la suscripción más reciente.
            if (_s.Sync.EstaConfigurado) Shown += (_, __) => ConsultarEstadoAsync();
        }

        private void AplicarModo()
        {
            if (!ModoLocal)
            {
                _url.Text = "https://veterinaria.nube-sucursales.example";
                _url.Enabled = false;
            }
            else
            {
                // Clears the box only while it still holds the cloud address. An own-server
                // address that was loaded or typed stays when the user switches back to local.
                if (_url.Text == "https://veterinaria.nube-sucursales.example") _url.Text = "";
                _url.Enabled = true;
            }
        }

        private void MostrarRegistro()
        {
            if (_s.Sync.EstaConfigurado)
            {
                var nom = _s.Config.Get("sucursal.nombre", "");
                _registro.Text = $"✔ Registrada como: {(string.IsNullOrEmpty(nom) ? "(sin nombre)" : nom)}";
                _registro.ForeColor = UiTheme.Exito;
            }
            else
            {
                _registro.Text = "Esta sucursal aún no está conectada.";
                _registro.ForeColor = UiTheme.TextoSuave;
            }

            // Último resultado de sincronización o error
            var ultimo = _s.Config.Get("sync.ultimo_ok", "");
            var err = _s.Config.Get("sync.ultimo_error", "");
            // A stored error takes precedence over the last successful sync time, so both are
            // never shown at once.
            if (!string.IsNullOrEmpty(err))
            {
                _estado.ForeColor = UiTheme.Peligro;
                _estado.Text = $"⚠ {err}";
            }
            else if (!string.IsNullOrEmpty(ultimo))
            {
                _estado.ForeColor = UiTheme.Exito;
                _estado.Text = $"Última sincronización: {ultimo}";
            }
            else
            {
                _estado.ForeColor = UiTheme.TextoSuave;
                _estado.Text = "Aún no se ha sincronizado en este equipo.";
            }

            var activa = _s.Config.GetBool("sync.suscripcion_activa", false);
            var vence = _s.Config.Get("sync.suscripcion_vence", "");
            // In own-server mode the subscription flags are ignored and the contact button is
            // hidden. In cloud mode the button stays visible whether or not the subscription is
            // active.
            if (ModoLocal)
            {
                _susc.ForeColor = UiTheme.TextoSuave;
                _susc.Text = "Servidor propio (sin suscripción de nube).";
                _btnContactar.Visible = false;
            }
            else
            {
                if (activa)
                {
                    _susc.ForeColor = UiTheme.Exito;
                    _susc.Text = $"☁ Suscripción de nube ACTIVA" + (string.IsNullOrEmpty(vence) ? "" : $" (vence {vence})");
                }
                else
                {
                    _susc.ForeColor = UiTheme.Advertencia;
                    _susc.Text = "☁ Suscripción de nube: inactiva o vencida";
                }
                _btnContactar.Visible = true;
            }
        }

        /// <summary>Consulta el estado vivo y refresca el aviso.</summary>
        private void ConsultarEstadoAsync()
        {
            // The thread is a background thread, so it never keeps the process alive. The
            // IsHandleCreated check skips BeginInvoke once the window is gone, and the empty catch
            // drops the exception if the form closes between the check and the call.
            new Thread(() =>
            {
                _s.Sync.ConsultarEstado();
                try { if (IsHandleCreated) BeginInvoke(new Action(MostrarRegistro)); } catch { }
            }) { IsBackground = true }.Start();
        }

        private void Unirse()
        {
            // Both values are read here on the UI thread, because the worker thread below must not
            // touch the controls.
            var codigo = (_codigo.Text ?? "").Trim();
            var nombre = (_nombre.Text ?? "").Trim();
            if (string.IsNullOrEmpty(codigo) || string.IsNullOrEmpty(nombre))
            {
                MessageBox.Show("Escribe el código de cadena y el nombre de esta sucursal.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The auto-sync choice is saved before enrolment, whatever the enrolment result.
            _s.Config.Guardar("sync.automatico", _auto.Checked ? "1" : "0");
            // The address is passed only for an own server; cloud mode sends null along with local
            // = false.
            string url = ModoLocal ? (_url.Text ?? "").Trim() : null;
            bool local = ModoLocal;
            // Disabled so a second enrolment cannot start while one is running; it is re-enabled
            // on the UI thread whether the result is success or failure.
            _btnUnirse.Enabled = false;
            _estado.ForeColor = UiTheme.TextoSuave; _estado.Text = "⏳ Registrando…";
            new Thread(() =>
            {
                var r = _s.Sync.Enroll(codigo, nombre, url, local);
                try
                {
                    if (IsHandleCreated) BeginInvoke(new Action(() =>
                    {
                        _btnUnirse.Enabled = true;
                        if (r.Ok)
                        {
                            // Arrancar ya la sincronización automática.
                            try { _s.Sync.DetenerAuto(); _s.Sync.IniciarAuto(); } catch { }
                            // First refreshes the labels from the config that Enroll just updated,
                            // then starts a live status query that refreshes them again when it
                            // returns.
                            MostrarRegistro(); ConsultarEstadoAsync();
                            MessageBox.Show(r.Mensaje, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            _estado.ForeColor = UiTheme.Peligro; _estado.Text = $"⚠ {r.Mensaje}";
                            // A failure caused by an expired subscription also asks whether to
                            // open the contact chat.
                            if (r.SuscripcionVencida) OfrecerContacto();
                        }
                    }));
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        private void SincronizarAhora()
        {
            // The branch must already be enrolled, because SincronizarAhora on the service has no
            // code or name to work with otherwise.
            if (!_s.Sync.EstaConfigurado)
            {
                MessageBox.Show("Primero únete a la cadena con el código.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _btnSync.Enabled = false;
            _estado.ForeColor = UiTheme.TextoSuave; _estado.Text = "⏳ Sincronizando…";
            new Thread(() =>
            {
                var r = _s.Sync.SincronizarAhora();
                try
                {
                    if (IsHandleCreated) BeginInvoke(new Action(() =>
                    {
                        _btnSync.Enabled = true;
                        // MostrarRegistro runs first, and the next two lines then overwrite its
                        // _estado text with this run's own result message.
                        MostrarRegistro();
                        _estado.ForeColor = r.Ok ? UiTheme.Exito : UiTheme.Peligro;
                        _estado.Text = (r.Ok ? "✔ " : "⚠ ") + r.Mensaje;
                        if (r.SuscripcionVencida) OfrecerContacto();
                    }));
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        private void OfrecerContacto()
        {
            if (MessageBox.Show("La suscripción de nube no está activa. ¿Quieres contactar a Dalrarel para activarla?", "Mi Veterinaria", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Contactar();
        }

        private void Contactar()
        {
            // Escaped so the spaces and punctuation survive as a single query value in the link.
            var msg = Uri.EscapeDataString("Hola, quiero activar la sincronización en la nube de Mi Veterinaria para mis sucursales.");
            // If no handler can open the link, the catch shows the number to write to instead.
            try
            {
                // UseShellExecute lets the system open the link with its default handler instead
                // of trying to run it as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"https://wa.me/{SoporteWa}?text={msg}") { UseShellExecute = true });
            }
            catch { MessageBox.Show($"Escríbenos por WhatsApp al 5550001234.", "Mi Veterinaria"); }
        }

        /// <summary>
        /// Builds a 46-pixel panel with a caption above a text box, returns the box through caja,
        /// and advances y by 52, which leaves a 6-pixel gap before the next row.
        /// </summary>
        private static Control Etiqueta(string t, ref int y, out TextBox caja, int ancho)
        {
            var panel = new Panel { Left = 0, Top = y, Width = ancho + 8, Height = 46 };
            panel.Controls.Add(new Label { Text = t, Left = 2, Top = 0, Width = ancho, ForeColor = UiTheme.Texto });
            caja = new TextBox { Left = 4, Top = 20, Width = ancho };
            panel.Controls.Add(caja);
            y += 52;
            return panel;
        }

        /// <summary>
        /// Creates a themed 160×40 button whose Click simply runs the given action.
        /// </summary>
        private static Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 160, Height = 40, Margin = new Padding(6) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (s, e) => a();
            return b;
        }
    }
}
