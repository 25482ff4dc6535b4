/*
 * Shows the branches of the business linked to this principal in a grid, with a count of branches
 * and of confirmed backups. The constructor builds a single-column layout: a title, a summary and
 * metrics labels, an action row, then a toggleable connection guide above the grid, and a status
 * label at the bottom. RefreshDirectoryAsync reads the workspace state, fetches the directory and
 * binds one Row per peer. The busy flag is shared by that method and the closing handler. While it
 * is set, a second refresh returns at once and the window refuses to close.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MiVeterinaria.UI.Transfers
{
    public sealed class MisSucursalesForm : Form
    {
        private readonly ITransferBranchWorkspace workspace;
        private readonly Action<IWin32Window> configure;
        private readonly DataGridView grid = TransferUi.Grid("ListaMisSucursales");
        /// <summary>
        /// The summary label is rewritten by UpdateContext. The metrics label holds the counts from
        /// the last successful refresh. The status label reports progress or the last error.
        /// </summary>
        private readonly Label status = TransferUi.Copy(string.Empty, 10); private readonly Label summary = TransferUi.Copy(string.Empty, 11, true);
        private readonly Label metrics = TransferUi.Copy(string.Empty, 12, true);
        private readonly Button refresh;
        private readonly Label guide;
        private readonly NumericUpDown hours = new NumericUpDown { Name = "HorasAvisoTraspaso", Minimum = 1, Maximum = 168, Width = 75 };
        private bool busy;

        public MisSucursalesForm(ITransferBranchWorkspace workspace, Action<IWin32Window> configure = null, bool showGuide = false, bool autoLoad = true)
        {
            this.workspace = workspace ?? throw new System.ArgumentNullException(nameof(workspace));
            this.configure = configure;
            TransferUi.Setup(this, "Mis sucursales · Mi Veterinaria", 1080, 760);
            Name = "MisSucursales";
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 7 };
            // Row 4 holds the guide and grid and takes all leftover height; every other row is
            // sized to its content.
            for (int i = 0; i < 7; i++) layout.RowStyles.Add(new RowStyle(i == 4 ? SizeType.Percent : SizeType.AutoSize, i == 4 ? 100 : 0));
            Controls.Add(layout);
            layout.Controls.Add(TransferUi.Copy("Mis sucursales", 22, true), 0, 0);
            layout.Controls.Add(summary, 0, 1);
            layout.Controls.Add(metrics, 0, 2);
            var actions = TransferUi.Row();
            refresh = TransferUi.Action("Actualizar sucursales", "ActualizarMisSucursales", () => { _ = RefreshDirectoryAsync(); }, 210);
            actions.Controls.Add(refresh);
            actions.Controls.Add(TransferUi.Action("Conectar otra sucursal", "ConectarOtraSucursal", () => guide.Visible = !guide.Visible, 220));
            if (configure != null) actions.Controls.Add(TransferUi.Action("Cuenta de esta principal", "CuentaEstaPrincipal", () => { configure(this); _ = RefreshDirectoryAsync(); }, 225));
            layout.Controls.Add(actions, 0, 3);
            var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            guide = TransferUi.Copy("CONECTAR UN LOCAL NUEVO\n1. En la principal del local nuevo, instala y activa Mi Veterinaria.\n2. En Cuenta y servicios, usa la misma cuenta del dueño y elige Agregar una sucursal.\n3. Selecciona el negocio existente y un nombre distinto para el local.\n4. Elige informes y/o respaldos en nube y confirma el resumen.\n5. Revisa el nombre de esta sucursal y su primera copia confirmada.\n\nRecuperar una sucursal sirve para reemplazar su computadora. Este botón no cambia el negocio ni los datos de este equipo.");
            guide.Name = "GuiaConectarSucursal"; guide.Visible = showGuide; guide.Padding = new Padding(12); guide.BackColor = Color.FromArgb(238, 246, 255);
            content.Controls.Add(guide, 0, 0);
            // Each pair is a Row property name and its header; the branch name column is 190 wide
            // and the others 160.
            foreach (var c in new[] { new[] { "Name", "Sucursal" }, new[] { "Principal", "Principal" }, new[] { "Backup", "Respaldo confirmado" } })
                TransferUi.Column(grid, c[0], c[1], c[0] == "Name" ? 190 : 160);
            content.Controls.Add(grid, 0, 1);
            layout.Controls.Add(content, 0, 4);
            status.Name = "EstadoConsultaMisSucursales"; layout.Controls.Add(status, 0, 6);
            // Caps label width so long text wraps instead of widening the layout. For example, a
            // client width of 1080 gives 1032, and a width of 320 gives 272, which is raised to
            // the 300 floor.
            layout.Resize += (s, e) => { var w = new System.Drawing.Size(Math.Max(300, layout.ClientSize.Width - 48), 0); summary.MaximumSize = w; status.MaximumSize = w; guide.MaximumSize = w; };
            // Blocks closing while a refresh is awaiting the directory, so the rest of that method
            // never runs against a closed form.
            FormClosing += (s, e) => { if (busy) e.Cancel = true; };
            if (autoLoad) Shown += (s, e) => { _ = RefreshDirectoryAsync(); };
            UpdateContext();
        }

        /// <summary>
        /// Reads the workspace state again on each call and shows placeholders when no context is
        /// present. It runs before every refresh as well as at construction.
        /// </summary>
        private void UpdateContext()
        {
            var s = workspace.State();
            summary.Text = "Negocio: " + (s.Context?.BusinessName ?? "Sin vincular")
                + " · Esta sucursal: " + (s.Context?.BranchName ?? "Sin configurar")
                + "\nLa lista corresponde sólo a este negocio y producto. Cada local conserva su inventario, caja y respaldos.";
        }

        /// <summary>
        /// Any failure, including the checks below, is caught. It is shown in the danger colour,
        /// and the grid and metrics keep their previous contents.
        /// </summary>
        public async Task RefreshDirectoryAsync()
        {
            if (busy) return;
            busy = true; refresh.Enabled = false; UseWaitCursor = true; UpdateContext();
            try
            {
                var state = workspace.State();
                // The message points to the in-window account button only when a configure
                // callback was supplied, otherwise to the settings path.
                if (!state.IsPrimary || !state.Linked)
                    throw new System.InvalidOperationException("Abre esta pantalla en la principal y configura su cuenta " + (configure == null ? "desde Ajustes → Cuenta compartida y servicios." : "desde Cuenta de esta principal."));
                status.Text = "Consultando sucursales autorizadas…";
                var peers = await workspace.DirectoryAsync();
                if (IsDisposed) return;
                // A single peer from another business rejects the whole list, so nothing foreign
                // is ever bound.
                if (peers.Any(x => x.BusinessId != state.Context.BusinessId))
                    throw new System.InvalidOperationException("La lista recibida no corresponde al negocio de esta principal.");
                // The own branch is recognised by matching BranchId with this principal's context,
                // and its name gets a marker.
                grid.DataSource = peers.Select(x => new Row(x, x.BranchId == state.Context.BranchId)).ToList();
                // Counts every peer and only those whose LastBackupUtc is non-empty. For example,
                // 3 peers, one without a backup date, read "3 sucursales · 2 con respaldo
                // confirmado".
                metrics.Text = peers.Count + " sucursales · " + peers.Count(x => !string.IsNullOrEmpty(x.LastBackupUtc)) + " con respaldo confirmado";
                status.ForeColor = UiTheme.Texto;
                status.Text = "Consulta confirmada: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")
                    + ". La fecha indica la última copia completa confirmada. Cada local conserva su operación y sus datos; esta consulta no combina sus bases.";
            }
            catch (Exception ex) { if (!IsDisposed) { status.ForeColor = UiTheme.Peligro; status.Text = "No se confirmó una lista nueva: " + ex.Message; } }
            finally { busy = false; if (!IsDisposed) { refresh.Enabled = true; UseWaitCursor = false; } }
        }

        private sealed class Row
        {
            private readonly Kodomo.Access.Transfers.TransferPeer peer; private readonly bool own;
            public Row(Kodomo.Access.Transfers.TransferPeer p, bool own) { peer = p; this.own = own; }
            public string Name => peer.Name + (own ? " · Esta sucursal" : "");
            public string Principal => peer.HasPrimary ? "Registrada" : "Sin principal registrada";
            public string Transfers => peer.Enabled ? "Configurados" : "Sin configurar";
            public string Communication => !string.IsNullOrEmpty(peer.LastCommunicationUtc) ? TransferUi.Date(peer.LastCommunicationUtc) : "Sin registro";
            public string Backup => !string.IsNullOrEmpty(peer.LastBackupUtc) ? TransferUi.Date(peer.LastBackupUtc) : "Sin respaldo";
            /// <summary>
            /// Compatibility is reported only for enabled peers; disabled ones show the same text
            /// as Transfers.
            /// </summary>
            public string Returns => peer.Enabled ? (peer.ReturnsSupported ? "Compatible" : "Revisar versión") : "Sin configurar";
        }
    }
}
