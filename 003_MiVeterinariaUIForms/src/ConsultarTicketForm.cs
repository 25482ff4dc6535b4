using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Dtos;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Busca tickets por fecha y folio y los muestra en la vista previa para reimprimirlos. Cash
    /// received and change are not stored, so a reprint leaves them out.
    /// </summary>
    public class ConsultarTicketForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private TextBox _txtFolio;
        private DataGridView _grid;
        private List<VentaResumen> _datos = new List<VentaResumen>();

        public ConsultarTicketForm(AppServices s)
        {
            _s = s;
            Text = "Consultar ticket"; Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(880, 560);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Consultar y reimprimir tickets", Dock = DockStyle.Fill, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });

            var filtros = new Panel { Dock = DockStyle.Top, Height = 56 };
            filtros.Controls.Add(new Label { Text = "Del:", Left = 12, Top = 18, Width = 34 });
            _dtDesde = new DateTimePicker { Left = 48, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            filtros.Controls.Add(new Label { Text = "al:", Left = 178, Top = 18, Width = 28 });
            _dtHasta = new DateTimePicker { Left = 208, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            filtros.Controls.Add(new Label { Text = "Folio:", Left = 344, Top = 18, Width = 48 });
            _txtFolio = new TextBox { Left = 394, Top = 14, Width = 160 };
            _txtFolio.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Cargar(); } };
            var btnBuscar = new Button { Text = "Buscar", Left = 566, Top = 10, Width = 120 }; UiTheme.EstiloBoton(btnBuscar, UiTheme.Acento); btnBuscar.Height = 36;
            btnBuscar.Click += (_, __) => Cargar();
            filtros.Controls.AddRange(new Control[] { _dtDesde, _dtHasta, _txtFolio, btnBuscar });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Folio", "Folio", 130));
            _grid.Columns.Add(Col("Fecha", "Fecha", 150));
            _grid.Columns.Add(Col("Cajero", "Cajero", 200, fill: true));
            _grid.Columns.Add(Col("Total", "Total", 130, right: true));
            _grid.Columns.Add(Col("Estado", "Estado", 120));
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Ver(); };

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            pie.Controls.Add(Boton("Ver / reimprimir", UiTheme.Primario, Ver));
            pie.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, Close));

            Controls.Add(_grid); Controls.Add(pie); Controls.Add(filtros); Controls.Add(header);
            Cargar();
        }

        private void Cargar()
        {
            try
            {
                var folio = _txtFolio.Text.Trim();
                _datos = _s.Ventas.ListarTickets(_dtDesde.Value, _dtHasta.Value)
                    .Where(v => folio.Length == 0 || (v.Folio ?? "").IndexOf(folio, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); _datos = new List<VentaResumen>(); }
            _grid.Rows.Clear();
            foreach (var v in _datos)
            {
                int i = _grid.Rows.Add(v.Folio, v.Fecha.ToString("dd/MM/yyyy HH:mm"), v.UsuarioNombre, UiTheme.Money(v.Total), v.Estado);
                if (v.Estado == "cancelada") _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Peligro;
            }
        }

        private VentaResumen Sel()
        {
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return (i < 0 || i >= _datos.Count) ? null : _datos[i];
        }

        private void Ver()
        {
            var r = Sel(); if (r == null) { MessageBox.Show("Seleccione un ticket.", "Mi Veterinaria"); return; }
            try
            {
                var venta = _s.Ventas.ObtenerPorId(r.Id);
                if (venta == null) { MessageBox.Show("El ticket ya no existe.", "Mi Veterinaria"); return; }
                var ticket = _s.Ventas.ConstruirTicket(venta, venta.UsuarioNombre ?? r.UsuarioNombre, 0m, 0m);
                var titulo = "Ticket " + venta.Folio + (venta.Estado == "cancelada" ? " (CANCELADO)" : "");
                using (var tp = new TicketPreviewForm(_s, ticket, titulo)) tp.ShowDialog(this);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private static DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            // Not sortable: row i must keep matching _datos[i].
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private static Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 180, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (_, __) => a();
            return b;
        }
    }
}
