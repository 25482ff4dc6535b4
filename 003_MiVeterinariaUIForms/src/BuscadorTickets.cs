/*
 * Builds a filter strip (two date pickers, a folio box and a search button) and a five-column
 * ticket grid, and keeps the list of VentaResumen rows behind that grid. Host forms place Filtros
 * and Grid in their own layouts. Cargar fetches the tickets for the date range from _s.Ventas,
 * filters them by folio in memory, refills the grid in list order and then raises Cargado.
 * Seleccionado maps the grid's current row back to the list by position, which holds because rows
 * are added in list order and no column can be sorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Dtos;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// The date range, folio filter and ticket grid that ConsultarTicketForm and DevolucionesForm
    /// share. Cargado runs after every reload.
    /// </summary>
    internal sealed class BuscadorTickets
    {
        private readonly AppServices _s;
        private readonly DateTimePicker _dtDesde, _dtHasta;
        private readonly TextBox _txtFolio;
        /// <summary>
        /// Row i of Grid shows _datos[i]. Cargar replaces the whole list on each call and sets it
        /// to an empty list when the query throws.
        /// </summary>
        private List<VentaResumen> _datos = new List<VentaResumen>();

        public Panel Filtros { get; }
        public DataGridView Grid { get; }
        public event Action Cargado;

        public BuscadorTickets(AppServices s)
        {
            _s = s;
            Filtros = new Panel { Dock = DockStyle.Top, Height = 56 };
            Filtros.Controls.Add(new Label { Text = "Del:", Left = 12, Top = 18, Width = 34 });
            _dtDesde = new DateTimePicker { Left = 48, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            Filtros.Controls.Add(new Label { Text = "al:", Left = 178, Top = 18, Width = 28 });
            _dtHasta = new DateTimePicker { Left = 208, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            Filtros.Controls.Add(new Label { Text = "Folio:", Left = 344, Top = 18, Width = 48 });
            _txtFolio = new TextBox { Left = 394, Top = 14, Width = 160 };
            // Enter in the folio box runs the search. SuppressKeyPress keeps the key from reaching
            // the text box.
            _txtFolio.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Cargar(); } };
            var btnBuscar = new Button { Text = "Buscar", Left = 566, Top = 10, Width = 120 }; UiTheme.EstiloBoton(btnBuscar, UiTheme.Acento); btnBuscar.Height = 36;
            btnBuscar.Click += (_, __) => Cargar();
            Filtros.Controls.AddRange(new Control[] { _dtDesde, _dtHasta, _txtFolio, btnBuscar });

            Grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(Grid);
            Grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            Grid.Columns.Add(Col("Folio", "Folio", 130));
            Grid.Columns.Add(Col("Fecha", "Fecha", 150));
            Grid.Columns.Add(Col("Cajero", "Cajero", 200, fill: true));
            Grid.Columns.Add(Col("Total", "Total", 130, right: true));
            Grid.Columns.Add(Col("Estado", "Estado", 120));
        }

        /// <summary>
        /// The constructor doesn't call this, so the grid stays empty until the host calls Cargar
        /// or the user searches.
        /// </summary>
        public void Cargar()
        {
            try
            {
                var folio = _txtFolio.Text.Trim();
                // The folio filter is a case-insensitive substring match, so "a12" keeps "VA120".
                // Empty text keeps every ticket, and a null folio counts as "", so it passes only
                // when the filter is empty.
                _datos = _s.Ventas.ListarTickets(_dtDesde.Value, _dtHasta.Value)
                    .Where(v => folio.Length == 0 || (v.Folio ?? "").IndexOf(folio, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); _datos = new List<VentaResumen>(); }
            // After a failed query _datos is empty, so the grid is cleared and Cargado is still
            // raised.
            Grid.Rows.Clear();
            foreach (var v in _datos)
            {
                int i = Grid.Rows.Add(v.Folio, v.Fecha.ToString("dd/MM/yyyy HH:mm"), v.UsuarioNombre, UiTheme.Money(v.Total), v.Estado);
                // The comparison is exact, so only the lowercase state "cancelada" gets the
                // warning color.
                if (v.Estado == "cancelada") Grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Peligro;
            }
            // This is raised on every path, including after a failed query, so listeners can
            // refresh their buttons against the new list.
            Cargado?.Invoke();
        }

        public VentaResumen Seleccionado
        {
            get
            {
                // Returns null when there is no current row or the index falls outside _datos.
                int i = Grid.CurrentRow == null ? -1 : Grid.CurrentRow.Index;
                return (i < 0 || i >= _datos.Count) ? null : _datos[i];
            }
        }

        internal static DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            // Not sortable: row i must keep matching its item in the list behind the grid.
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }
    }
}
