/*
 * Lists tickets through a BuscadorTickets, whose filter panel and grid are placed straight into
 * this form, and opens the selected sale in TicketPreviewForm, either from the button or by
 * double-clicking a row. The sale is read again by id before each preview, so a ticket deleted
 * after the list loaded is reported instead of shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Busca tickets por fecha y folio y los muestra en la vista previa para reimprimirlos. Cash
    /// received and change are not stored, so a reprint leaves them out.
    /// </summary>
    public class ConsultarTicketForm : Form
    {
        private readonly AppServices _s;
        private readonly BuscadorTickets _buscador;

        public ConsultarTicketForm(AppServices s)
        {
            _s = s;
            Text = "Consultar ticket"; Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(880, 560);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Consultar y reimprimir tickets", Dock = DockStyle.Fill, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });

            _buscador = new BuscadorTickets(s);
            // RowIndex is -1 on a header double-click, so the check keeps a click on the header
            // from opening a preview.
            _buscador.Grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Ver(); };

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            pie.Controls.Add(Boton("Ver / reimprimir", UiTheme.Primario, Ver));
            pie.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, Close));

            // WinForms docks the last-added control first, so the header takes the top edge, the
            // filters sit under it, the footer takes the bottom, and the grid, added first, gets
            // the space that remains.
            Controls.Add(_buscador.Grid); Controls.Add(pie); Controls.Add(_buscador.Filtros); Controls.Add(header);
            _buscador.Cargar();
        }

        private void Ver()
        {
            var r = _buscador.Seleccionado; if (r == null) { MessageBox.Show("Seleccione un ticket.", "Mi Veterinaria"); return; }
            try
            {
                var venta = _s.Ventas.ObtenerPorId(r.Id);
                if (venta == null) { MessageBox.Show("El ticket ya no existe.", "Mi Veterinaria"); return; }
                // The name stored on the sale wins; the name on the listed row is used only when
                // the sale has none.
                var ticket = _s.Ventas.ConstruirTicket(venta, venta.UsuarioNombre ?? r.UsuarioNombre, 0m, 0m);
                // Only the exact state "cancelada" adds the mark, so a cancelled sale still
                // reprints, with CANCELADO in the title.
                var titulo = "Ticket " + venta.Folio + (venta.Estado == "cancelada" ? " (CANCELADO)" : "");
                using (var tp = new TicketPreviewForm(_s, ticket, titulo)) tp.ShowDialog(this);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Builds a fixed-size styled button that calls the given action on click; Ver and Close
        /// are both passed in as that action.
        /// </summary>
        private static Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 180, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (_, __) => a();
            return b;
        }
    }
}
