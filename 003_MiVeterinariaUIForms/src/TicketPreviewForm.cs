/*
 * Two dialogs built on the services in _s. TicketPreviewForm shows the text preview of a ticket,
 * plus its logo when it has one, and can send the ticket to the printer. TicketsPendientesForm
 * lists pending tickets and lets the user suspend the current sale, recover one or delete one. It
 * returns the choice through DialogResult together with SuspenderSolicitado or
 * PendienteSeleccionado, which the caller reads after the dialog closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MiVeterinaria.Core.Dtos;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>Vista previa del ticket con opción de imprimirlo.</summary>
    public class TicketPreviewForm : Form
    {
        private readonly AppServices _s;
        private readonly TicketData _ticket;

        public TicketPreviewForm(AppServices s, TicketData ticket, string mensaje)
        {
            _s = s; _ticket = ticket;
            Text = "Ticket";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(380, 560);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var lbl = new Label { Text = mensaje, Dock = DockStyle.Top, Height = 50, ForeColor = UiTheme.Primario, Font = UiTheme.FuenteGrande, Padding = new Padding(8) };
            // Read-only multiline box holding the preview text built by
            // _s.Ventas.VistaPreviaTicket for this ticket.
            var txt = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9.5f),
                Text = _s.Ventas.VistaPreviaTicket(_ticket), BackColor = Color.White
            };
            var botones = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8) };
            var imprimir = new Button { Text = "Imprimir", Dock = DockStyle.Left, Width = 160 };
            UiTheme.EstiloBoton(imprimir);
            imprimir.Click += (a, b) => Imprimir();
            // Setting DialogResult closes the dialog when it is shown modally, with no Click
            // handler needed.
            var cerrar = new Button { Text = "Cerrar", Dock = DockStyle.Right, Width = 120, DialogResult = DialogResult.OK };
            UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
            botones.Controls.Add(imprimir); botones.Controls.Add(cerrar);

            // The Fill text box is added before the logo, the button bar and the message label.
            // Those later controls therefore claim their edges first, the label ending up above
            // the logo, and the text box takes what is left.
            Controls.Add(txt);

            // Logo del ticket: vista previa aparte (fuera del texto).
            if (!string.IsNullOrEmpty(ticket.LogoPng))
            {
                // Invalid base64 or image data lands in the empty catch, and the preview then
                // shows without a logo.
                try
                {
                    using (var ms = new System.IO.MemoryStream(Convert.FromBase64String(ticket.LogoPng)))
                    using (var orig = Image.FromStream(ms))
                    {
                        var logo = new PictureBox
                        {
                            Image = new Bitmap(orig),   // copia independiente del stream
                            Dock = DockStyle.Top,
                            Height = 105,
                            SizeMode = PictureBoxSizeMode.Zoom,
                            BackColor = Color.White
                        };
                        // The bitmap copy belongs to this PictureBox, so it is disposed together
                        // with the control.
                        logo.Disposed += (sender, args) => logo.Image?.Dispose();
                        Controls.Add(logo);
                    }
                }
                catch (Exception) { }
            }

            Controls.Add(botones);
            Controls.Add(lbl);
        }

        private void Imprimir()
        {
            // The confirmation appears only if ImprimirTicket returns without throwing; any
            // exception is shown with its message instead.
            try { _s.Ventas.ImprimirTicket(_ticket); MessageBox.Show("Ticket enviado a la impresora.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception ex) { MessageBox.Show($"No se pudo imprimir:\n{ex.Message}\n\nConfigure la impresora en Configuración.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }

    /// <summary>
    /// Consulta de tickets pendientes y su recuperación:
    /// la nota queda pendiente; al recuperarla se vuelve a hacer la venta.
    /// </summary>
    public class TicketsPendientesForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        /// <summary>
        /// Set only by the suspend button, just before it closes the dialog with OK.
        /// </summary>
        public bool SuspenderSolicitado { get; private set; }
        /// <summary>
        /// Set only by Recuperar. The OK result is shared with suspension, so the caller tells the
        /// two apart by this property and SuspenderSolicitado.
        /// </summary>
        public Core.Models.Pendiente PendienteSeleccionado { get; private set; }
        /// <summary>
        /// Keeps the rows in the same order as the grid, so that a grid row index can be used
        /// directly as an index into this list.
        /// </summary>
        private System.Collections.Generic.List<Core.Models.Pendiente> _datos = new System.Collections.Generic.List<Core.Models.Pendiente>();

        public TicketsPendientesForm(AppServices s, int partidasActuales)
        {
            _s = s;
            Text = "Tickets pendientes";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(700, 460);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Tickets pendientes", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Num", "Ticket", 90));
            _grid.Columns.Add(Col("Part", "Partidas", 100, right: true));
            _grid.Columns.Add(Col("Total", "Total", 130, right: true));
            _grid.Columns.Add(Col("Atendio", "Atendió", 170, fill: true));
            _grid.Columns.Add(Col("Fecha", "Fecha", 150));
            // A double-click on the header row gives RowIndex -1 and is ignored.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Recuperar(); };

            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8), FlowDirection = FlowDirection.LeftToRight };
            var btnSuspender = Boton("⏸ Suspender ticket actual", UiTheme.Advertencia, () => { SuspenderSolicitado = true; DialogResult = DialogResult.OK; Close(); });
            // Suspending makes sense only when the current sale has lines, so the caller passes
            // the current line count.
            btnSuspender.Enabled = partidasActuales > 0;
            btnSuspender.Width = 220;
            botones.Controls.Add(btnSuspender);
            botones.Controls.Add(Boton("↥ Recuperar", UiTheme.Exito, Recuperar));
            botones.Controls.Add(Boton("🗑 Eliminar", UiTheme.Peligro, Eliminar));
            botones.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, () => { DialogResult = DialogResult.Cancel; Close(); }));

            Controls.Add(_grid);
            Controls.Add(botones);
            Controls.Add(header);
            Cargar();
        }

        private Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 130, Height = 44, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (s, e) => a();
            return b;
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            // Sorting is disabled for every column, because Sel maps a grid row to _datos by
            // position and a sorted grid would point at the wrong ticket.
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void Cargar()
        {
            // The list is replaced and the grid rebuilt from scratch, which keeps both in step
            // after a deletion. A ticket number of 12 shows as "#12".
            _datos = _s.Pendientes.Listar();
            _grid.Rows.Clear();
            foreach (var x in _datos)
                _grid.Rows.Add($"#{x.Numero}", x.Partidas.ToString(), UiTheme.Money(x.Total), x.UsuarioNombre, x.Fecha.ToString("dd/MM HH:mm"));
        }

        private Core.Models.Pendiente Sel()
        {
            if (_grid.CurrentRow == null) return null;
            var i = _grid.CurrentRow.Index;
            // Returns null when there is no current row or the index falls outside the list.
            return (i >= 0 && i < _datos.Count) ? _datos[i] : null;
        }

        private void Recuperar()
        {
            var p = Sel(); if (p == null) return;
            // The ticket is fetched again by Id through ObtenerPorId, so the caller gets that
            // record rather than the list row.
            PendienteSeleccionado = _s.Pendientes.ObtenerPorId(p.Id);
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Eliminar()
        {
            var p = Sel(); if (p == null) return;
            if (MessageBox.Show($"¿Eliminar el ticket pendiente #{p.Numero}?", "Mi Veterinaria", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            _s.Pendientes.Eliminar(p.Id);
            // The grid is reloaded after the deletion, and the dialog stays open.
            Cargar();
        }
    }
}
