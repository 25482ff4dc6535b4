/*
 * Lets the user choose how this PC works on the network: standalone, as the server that holds the
 * data, or as a till that uses the server's data. The constructor presets the radio buttons from
 * RedConfig, and each radio change shows the panel for that mode. The server panel asks RedService
 * to set this PC up as server. The till panel tests a server name and keeps the shared path it
 * returns in _rutaCaja. Guardar saves the chosen mode with that path through RedConfig and sets
 * DebeReiniciar when the new setup differs from the saved one.
 */
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Data;
using MiVeterinaria.Services;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Asistente para elegir cómo se usa este equipo en la red:
    ///   · Autónoma: todo corre en esta PC.
    ///   · Servidor: esta PC guarda los datos y los comparte por la red.
    ///   · Caja: usa los datos del equipo que oficia de servidor.
    /// </summary>
    public class SetupRedForm : Form
    {
        private readonly RedService _red = new RedService();
        private RadioButton _rbAutonoma, _rbServidor, _rbCaja;
        private Panel _panelServidor, _panelCaja;
        private TextBox _txtServidor;
        private Label _lblResultado;
        private Button _guardar;
        /// <summary>
        /// Empty means no server path is known yet. It is filled from saved configuration or by a
        /// successful connection test, and emptied when the server name is edited.
        /// </summary>
        private string _rutaCaja = "";

        /// <summary>
        /// Set only by Guardar, just before closing with OK; it stays false after Cancel.
        /// </summary>
        public bool DebeReiniciar { get; private set; }

        public SetupRedForm()
        {
            Text = "Configuración de red · Mi Veterinaria";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(560, 560);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var barra = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = UiTheme.Header };
            barra.Controls.Add(new Label { Text = "  🖧  ¿Cómo se usará este equipo?", Dock = DockStyle.Fill,
                ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });
            Controls.Add(barra);

            // Each Radio call moves y down by 64, so starting from 78 the three options end at
            // 270, where both mode panels are placed on top of each other.
            int y = 78;
            _rbAutonoma = Radio("Una sola computadora (autónoma)",
                "Todo se guarda en esta PC. Es la opción normal si solo hay una caja.", ref y, true);
            _rbServidor = Radio("Servidor (esta PC guarda los datos)",
                "Esta PC guarda la información y la comparte a las demás cajas por la red.", ref y, false);
            _rbCaja = Radio("Caja (usa los datos del servidor)",
                "Esta PC trabaja con la base que está en el servidor, por la red local.", ref y, false);

            // Shares its position with _panelCaja; ActualizarPaneles makes at most one of them
            // visible.
            _panelServidor = new Panel { Left = 34, Top = y, Width = 500, Height = 96, Visible = false };
            var btnSrv = new Button { Text = "Configurar este equipo como servidor", Left = 0, Top = 4, Width = 320, Height = 40 };
            UiTheme.EstiloBoton(btnSrv, UiTheme.Primario);
            btnSrv.Click += (o, e) => ConfigurarServidor();
            _panelServidor.Controls.Add(btnSrv);
            _panelServidor.Controls.Add(new Label
            {
                Text = "Comparte la carpeta de datos y abre el firewall. Requiere ejecutar como administrador.",
                Left = 0, Top = 48, Width = 500, Height = 40, ForeColor = UiTheme.TextoSuave
            });
            Controls.Add(_panelServidor);

            _panelCaja = new Panel { Left = 34, Top = y, Width = 500, Height = 96, Visible = false };
            _panelCaja.Controls.Add(new Label { Text = "Nombre o dirección IP del servidor:", Left = 0, Top = 2, Width = 500 });
            _txtServidor = new TextBox { Left = 0, Top = 26, Width = 330, Height = 28, Font = new Font("Consolas", 11f) };
            var btnProbar = new Button { Text = "Probar conexión", Left = 340, Top = 24, Width = 160, Height = 32 };
            UiTheme.EstiloBoton(btnProbar, UiTheme.Acento);
            btnProbar.Click += (o, e) => ProbarCaja();
            // Any edit to the server name discards a path found by an earlier test, forcing a new
            // test before saving.
            _txtServidor.TextChanged += (o, e) => _rutaCaja = "";
            _panelCaja.Controls.Add(_txtServidor);
            _panelCaja.Controls.Add(btnProbar);
            Controls.Add(_panelCaja);

            // Placed 104 below the panels, at 374 with this layout, above the buttons at 508.
            _lblResultado = new Label { Left = 34, Top = y + 104, Width = 500, Height = 96, ForeColor = UiTheme.Texto };
            Controls.Add(_lblResultado);

            _guardar = new Button { Text = "Guardar y continuar", Left = 300, Top = 508, Width = 190, Height = 40 };
            var cancelar = new Button { Text = "Cancelar", Left = 34, Top = 508, Width = 120, Height = 40, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(_guardar, null);
            UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            _guardar.Click += (o, e) => Guardar();
            Controls.Add(_guardar); Controls.Add(cancelar);
            AcceptButton = _guardar; CancelButton = cancelar;

            switch (RedConfig.Modo)
            {
                case ModoRed.Servidor: _rbServidor.Checked = true; break;
                case ModoRed.Caja:
                    _rbCaja.Checked = true;
                    // The text is set before _rutaCaja because setting it fires TextChanged, which
                    // would otherwise blank the path just restored.
                    _txtServidor.Text = RedConfig.RutaServidor;
                    _rutaCaja = RedConfig.RutaServidor;
                    break;
                default: _rbAutonoma.Checked = true; break;
            }
            // Needed when the checked radio did not change, as with standalone already checked by
            // default, because CheckedChanged then never fires.
            ActualizarPaneles();
        }

        private RadioButton Radio(string titulo, string detalle, ref int y, bool marcado)
        {
            // Checked is set in the initializer before CheckedChanged is hooked, so
            // ActualizarPaneles does not run while the panels are still null.
            var rb = new RadioButton
            {
                Text = titulo, Left = 24, Top = y, Width = 510, Height = 24, Checked = marcado,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold)
            };
            // Fires both for the radio being checked and for the one being unchecked;
            // ActualizarPaneles reads every radio, so either call gives the same result.
            rb.CheckedChanged += (o, e) => ActualizarPaneles();
            Controls.Add(rb);
            y += 24;
            Controls.Add(new Label { Text = detalle, Left = 46, Top = y, Width = 490, Height = 32, ForeColor = UiTheme.TextoSuave });
            y += 40;
            return rb;
        }

        private void ActualizarPaneles()
        {
            _panelServidor.Visible = _rbServidor.Checked;
            _panelCaja.Visible = _rbCaja.Checked;
            // Switching mode clears any message left from an earlier test or server setup.
            _lblResultado.Text = "";
        }

        private void ConfigurarServidor()
        {
            // The RedService call runs on the UI thread, so the form does not respond until it
            // returns; the wait cursor signals this.
            Cursor = Cursors.WaitCursor;
            var r = _red.ConfigurarComoServidor();
            Cursor = Cursors.Default;
            _lblResultado.ForeColor = r.Exito ? UiTheme.Exito : UiTheme.Peligro;
            _lblResultado.Text = r.Mensaje;
        }

        private void ProbarCaja()
        {
            Cursor = Cursors.WaitCursor;
            var r = _red.ProbarConexionCaja(_txtServidor.Text);
            Cursor = Cursors.Default;
            _lblResultado.ForeColor = r.Exito ? UiTheme.Exito : UiTheme.Peligro;
            _lblResultado.Text = r.Mensaje;
            // Only a successful test records the path; a failed test leaves _rutaCaja as it was.
            if (r.Exito) _rutaCaja = r.RutaCompartida;
        }

        private void Guardar()
        {
            // If neither Servidor nor Caja is checked, the mode falls back to Autonoma.
            ModoRed modo = _rbServidor.Checked ? ModoRed.Servidor : _rbCaja.Checked ? ModoRed.Caja : ModoRed.Autonoma;

            // A till with no confirmed path gets one automatic test; if it fails, the message is
            // shown and the dialog stays open without saving.
            if (modo == ModoRed.Caja && string.IsNullOrWhiteSpace(_rutaCaja))
            {
                var r = _red.ProbarConexionCaja(_txtServidor.Text);
                if (!r.Exito) { _lblResultado.ForeColor = UiTheme.Peligro; _lblResultado.Text = r.Mensaje; return; }
                _rutaCaja = r.RutaCompartida;
            }

            // Restart is flagged when the mode changes or a till points to a different path. For
            // example, Caja to Caja with the same path gives false, while Autonoma to Servidor
            // gives true.
            DebeReiniciar = modo != RedConfig.Modo || (modo == ModoRed.Caja && _rutaCaja != RedConfig.RutaServidor);
            // Modes other than Caja are saved with an empty server path.
            RedConfig.Guardar(modo, modo == ModoRed.Caja ? _rutaCaja : "");
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
