/*
 * Builds the point-of-sale main window: a header with the logged-in user, a 3×4 grid of large menu
 * buttons, a support button, and a footer describing the current cash register session. Each menu
 * action first checks either the open-register state held in `_s.Session` or a permission through
 * `PermisoHelper.Asegurar`, then shows a modal form. Most forms go through `Abrir`, which disposes
 * the form and refreshes the footer. Opening a register or doing a cut re-reads the user's open
 * register from `_s.Caja` into the session. Logging out records an audit entry, sets
 * `CerrarSesionSolicitado` and closes the window.
 */
using MiVeterinaria.UI.Controls;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiVeterinaria.UI.Forms
{
    public class MainForm : Form
    {
        private readonly AppServices _s;
        private Label _lblEstado;

        /// <summary>
        /// Only `CerrarSesion` sets this to true, just before `Close`. Closing the window any other
        /// way leaves it false.
        /// </summary>
        public bool CerrarSesionSolicitado { get; private set; }

        public MainForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // `KeyPreview` lets the form see key presses before the focused child control does, so
            // F2 works wherever the focus is.
            KeyPreview = true;
            KeyDown += MainForm_KeyDown;
        }

        private void ConstruirUi()
        {
            Text = "Mi Veterinaria - Punto de Venta";
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(900, 600);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;

            // Barra superior
            var encabezado = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Color.White };
            var logo = IntegratedLogo.Create(240, 70);
            logo.Location = new Point(22, 8);
            // When no user is in the session, the label shows "Usuario: " with nothing after it.
            var u = _s.Session.UsuarioActual;
            var lblUsuario = new Label
            {
                Text = "Usuario: " + (u != null ? u.Nombre + " (" + u.RolNombre + ")" : ""),
                ForeColor = AccessStyle.Ink,
                Font = new Font("Segoe UI", 10f),
                Top = 24,
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            encabezado.Controls.Add(logo);
            encabezado.Controls.Add(lblUsuario);
            // Recomputes the label's `Left` on every header resize to keep it 24 px from the right
            // edge. For example, a header 1200 px wide and a label 200 px wide give `Left` = 976.
            encabezado.Resize += (s, e) => lblUsuario.Left = encabezado.Width - lblUsuario.Width - 24;

            // Pie de estado
            var pie = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = UiTheme.PrimarioOscuro };
            _lblEstado = new Label { ForeColor = Color.White, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0) };
            pie.Controls.Add(_lblEstado);

            // Menú principal en cuadrícula de botones con gran área de clic (estilo kiosco)
            var lamina = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(30),
                ColumnCount = 3,
                RowCount = 4,
                BackColor = UiTheme.Fondo
            };
            // Three 33.33% columns and four 25% rows give twelve equal cells, and the twelve menu
            // buttons below fill every one of them.
            for (int c = 0; c < 3; c++)
                lamina.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            for (int r = 0; r < 4; r++)
                lamina.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));

            // `Add(control, column, row)` places each button in a fixed cell, column first.
            lamina.Controls.Add(BotonMenu("🛒  VENDER (F2)", UiTheme.Primario, (s, e) => AbrirVenta()), 0, 0);
            lamina.Controls.Add(BotonMenu("📦  Productos de venta", UiTheme.Acento, (s, e) => Abrir(new ProductosForm(_s, false))), 1, 0);
            lamina.Controls.Add(BotonMenu("💵  Caja", UiTheme.Acento, (s, e) => AbrirCaja()), 2, 0);

            lamina.Controls.Add(BotonMenu("🧾  Compras", UiTheme.Acento, (s, e) => AbrirCompras()), 0, 1);
            lamina.Controls.Add(BotonMenu("🚚  Proveedores", UiTheme.Acento, (s, e) => AbrirProveedores()), 1, 1);
            lamina.Controls.Add(BotonMenu("✂  Corte de Caja", UiTheme.Acento, (s, e) => AbrirCorte()), 2, 1);

            lamina.Controls.Add(BotonMenu("📊  Reportes", UiTheme.Acento, (s, e) => AbrirReportes()), 0, 2);
            lamina.Controls.Add(BotonMenu("👤  Usuarios", UiTheme.Acento, (s, e) => AbrirUsuarios()), 1, 2);
            lamina.Controls.Add(BotonMenu("⚙  Configuración", UiTheme.Acento, (s, e) => AbrirConfig()), 2, 2);

            lamina.Controls.Add(BotonMenu("💾  Respaldo", UiTheme.Acento, (s, e) => AbrirRespaldo()), 0, 3);
            lamina.Controls.Add(BotonMenu("🚪  Cerrar sesión", UiTheme.Peligro, (s, e) => CerrarSesion()), 1, 3);
            lamina.Controls.Add(BotonMenu("🧴  Insumos internos", UiTheme.Acento, (s, e) => Abrir(new ProductosForm(_s, true))), 2, 3);

            var btnSoporte = new Button
            {
                Text = "Centro de soporte · Chat y asistencia",
                Dock = DockStyle.Bottom,
                Height = 42,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = AccessStyle.Ink
            };
            btnSoporte.FlatAppearance.BorderSize = 0;
            btnSoporte.Click += (sender, args) =>
            {
                // The support dialog opens without a permission check and without refreshing the
                // footer afterwards.
                using (var f = new CentroSoporteForm(_s))
                    f.ShowDialog(this);
            };
            // The Fill grid is added before the edge-docked controls. WinForms then lays out the
            // header, footer and support button first, and the grid gets only the space left over.
            Controls.Add(lamina);
            Controls.Add(btnSoporte);
            Controls.Add(pie);
            Controls.Add(encabezado);
            // This needs `_lblEstado`, which was created above, so it must stay after the footer
            // is built.
            ActualizarEstado();
        }

        /// <summary>
        /// `EstiloBotonMenu` runs before the color is set, so the color passed in overrides any
        /// back color the theme applies.
        /// </summary>
        private Button BotonMenu(string texto, Color color, EventHandler onClick)
        {
            var b = new Button { Text = texto, Dock = DockStyle.Fill, Margin = new Padding(12) };
            UiTheme.EstiloBotonMenu(b);
            b.BackColor = color;
            b.Click += onClick;
            return b;
        }

        private void ActualizarEstado()
        {
            var caja = _s.Session.CajaActual;
            // With an open register the text reads like "Caja ABIERTA desde 05/03 14:30 (inicial
            // …)", using day/month and 24-hour time.
            string txt = caja is null
                ? "Caja CERRADA"
                : "Caja ABIERTA desde " + caja.FechaApertura.ToString("dd/MM HH:mm") + " (inicial " + UiTheme.Money(caja.MontoInicial) + ")";
            // The weekday and date are read only when this method runs. The footer therefore
            // updates only after a dialog closes or a register changes.
            _lblEstado.Text = txt + "    |    " + DateTime.Now.ToString("dddd dd/MM/yyyy");
        }

        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Setting `Handled` keeps F2 from also reaching the focused control.
            if (e.KeyCode == Keys.F2) { AbrirVenta(); e.Handled = true; }
        }

        /// <summary>
        /// Takes ownership of the form and disposes it once the modal dialog closes. It then
        /// refreshes the footer so any register change made inside the dialog shows up.
        /// </summary>
        private void Abrir(Form f)
        {
            using (f) f.ShowDialog(this);
            ActualizarEstado();
        }

        private void AbrirVenta()
        {
            // A sale needs an open register. The user is offered the opening dialog, and the sale
            // form opens only if that dialog ends with OK.
            if (_s.Session.CajaActual is null)
            {
                if (MessageBox.Show("No hay caja abierta. ¿Desea abrir la caja ahora?", "Mi Veterinaria",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                if (!AbrirAperturaCaja()) return;
            }
            Abrir(new VentaForm(_s));
        }

        /// <summary>
        /// Returns true only when `AperturaCajaForm` ends with OK. The session's register is then
        /// reloaded from `_s.Caja` for the current user, not taken from the form.
        /// </summary>
        private bool AbrirAperturaCaja()
        {
            using (var f = new AperturaCajaForm(_s))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id);
                    ActualizarEstado();
                    return true;
                }
            }
            return false;
        }

        private void AbrirCaja()
        {
            // With no open register, this button shows the opening dialog and stops there, even if
            // opening succeeds. Register movements open only on a later click.
            if (_s.Session.CajaActual is null) { AbrirAperturaCaja(); return; }
            Abrir(new MovimientoCajaForm(_s));
        }

        private void AbrirCorte()
        {
            if (_s.Session.CajaActual is null)
            {
                MessageBox.Show("No hay caja abierta para cortar.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The permission prompt comes after the open-register check, so a user with no
            // register gets only the information message.
            if (!PermisoHelper.Asegurar(_s, this, "caja.corte", "Realizar corte de caja")) return;
            using (var f = new CorteCajaForm(_s))
            {
                f.ShowDialog(this);
                // The register is re-read whatever the dialog returned, because the cut may have
                // closed it. The footer then reflects what `_s.Caja` reports.
                _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id);
                ActualizarEstado();
            }
        }

        private void AbrirCompras()
        {
            // Each admin action follows the same pattern. It passes a permission key and a
            // description to `Asegurar`, and does nothing if that returns false.
            if (!PermisoHelper.Asegurar(_s, this, "compras.administrar", "Registrar compras")) return;
            Abrir(new ComprasForm(_s));
        }

        private void AbrirProveedores()
        {
            if (!PermisoHelper.Asegurar(_s, this, "proveedores.administrar", "Administrar proveedores")) return;
            Abrir(new ProveedoresForm(_s));
        }

        private void AbrirReportes()
        {
            if (!PermisoHelper.Asegurar(_s, this, "reportes.ver", "Ver reportes")) return;
            Abrir(new ReporteVentasForm(_s));
        }
        private void AbrirUsuarios()
        {
            if (!PermisoHelper.Asegurar(_s, this, "usuarios.administrar", "Administrar usuarios")) return;
            Abrir(new UsuariosForm(_s));
        }

        private void AbrirConfig()
        {
            if (!PermisoHelper.Asegurar(_s, this, "configuracion.editar", "Editar configuración")) return;
            Abrir(new ConfiguracionVetForm(_s));
        }
        private void AbrirRespaldo()
        {
            if (!PermisoHelper.Asegurar(_s, this, "respaldo.administrar", "Administrar respaldos")) return;
            Abrir(new RespaldoForm(_s));
        }

        private void CerrarSesion()
        {
            if (MessageBox.Show("¿Cerrar sesión?", "Mi Veterinaria", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            CerrarSesionSolicitado = true;
            // The audit entry is written only after the user confirms. `?.Id` passes null when no
            // user is in the session.
            _s.Auditoria.Registrar(_s.Session.UsuarioActual?.Id, "logout", null, null, null);
            Close();
        }
    }
}
