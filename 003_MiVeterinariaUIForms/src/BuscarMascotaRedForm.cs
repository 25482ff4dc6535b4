/*
 * Searches, read-only, the pet records that other branches shared through the cloud sync service,
 * and shows them in a grid. Every change to the search box reloads the grid. Grid rows are added
 * in the same order as the _datos list, so a row index selects its record for the detail dialog. A
 * manual sync runs on a background thread, then reloads the results on the UI thread.
 */
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MiVeterinaria.UI.Forms
{
    public class BuscarMascotaRedForm : Form
    {
        private readonly AppServices _s;
        private TextBox _busca; private DataGridView _grid; private Label _aviso; private Button _btnSync;
        /// <summary>
        /// Holds the current results in row order; VerExpediente relies on the row index matching a
        /// position in this list.
        /// </summary>
        private List<ExpMascotaRemota> _datos = new List<ExpMascotaRemota>();
        public BuscarMascotaRedForm(AppServices s)
        {
            _s = s;
            Text = "Buscar mascota en la red"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(940, 600); MinimumSize = new Size(820, 500);
            BackColor = UiTheme.Fondo; Font = UiTheme.FuenteBase;
            var head = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Header };
            head.Controls.Add(new Label { Text = "  🔎🐾  Expediente de otras sucursales (solo lectura)", Dock = DockStyle.Fill, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });
            var top = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Panel, Padding = new Padding(12) };
            top.Controls.Add(new Label { Text = "Buscar (nombre, microchip o dueño):", Left = 12, Top = 16, Width = 240 });
            _busca = new TextBox { Left = 256, Top = 12, Width = 320 };
            // Each keystroke triggers a fresh remote search, with no delay between them.
            _busca.TextChanged += (_, __) => Cargar();
            top.Controls.Add(_busca);
            _aviso = new Label { Left = 590, Top = 16, Width = 330, ForeColor = UiTheme.Texto, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            top.Controls.Add(_aviso);
            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Mascota", "Mascota", 160, fill: false));
            _grid.Columns.Add(Col("Desc", "Especie / raza", 180, fill: true));
            _grid.Columns["Desc"].MinimumWidth = 120;
            _grid.Columns.Add(Col("Chip", "Microchip", 140, fill: false));
            _grid.Columns.Add(Col("Dueno", "Dueño", 160, fill: false));
            _grid.Columns.Add(Col("Tel", "Teléfono", 110, fill: false));
            _grid.Columns.Add(Col("Suc", "Sucursal", 150, fill: false));
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) VerExpediente(); };
            var acc = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(6) };
            acc.Controls.Add(Boton("Ver expediente", UiTheme.Acento, VerExpediente));
            _btnSync = Boton("Sincronizar ahora", UiTheme.Primario, SincronizarAhora);
            acc.Controls.Add(_btnSync);
            acc.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, () => Close()));
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = UiTheme.Fondo };
            body.Controls.Add(_grid); body.Controls.Add(acc);
            Controls.Add(body); Controls.Add(top); Controls.Add(head);
            Cargar();
        }

        /// <summary>
        /// When sync is not configured or the remote record feature is off, the grid and list are
        /// emptied and a warning is shown instead of querying.
        /// </summary>
        private void Cargar()
        {
            _grid.Rows.Clear();
            if (!_s.Sync.EstaConfigurado || !_s.Sync.ExpedienteActivo)
            { _aviso.ForeColor = UiTheme.Advertencia; _aviso.Text = "Expediente en la nube no activo."; _datos = new List<ExpMascotaRemota>(); return; }
            // A null search text is treated as empty, and the search asks for at most 400 results.
            _datos = _s.Sync.ExpedienteRemoto.BuscarMascotas((_busca.Text ?? "").Trim(), 400);
            foreach (var m in _datos) _grid.Rows.Add(m.Nombre, m.Descripcion, m.Microchip, m.DuenoNombre, m.DuenoTelefono, m.SucursalNombre);
            int suc = _s.Sync.ExpedienteRemoto.ContarSucursales();
            _aviso.ForeColor = UiTheme.Texto;
            // A count of zero branches shows a hint; otherwise the label reads, for example, "12
            // resultado(s) · 3 sucursal(es)".
            _aviso.Text = suc == 0 ? "Sin expedientes de otras sucursales todavía." : _datos.Count + " resultado(s) · " + suc + " sucursal(es)";
        }

        private void VerExpediente()
        {
            // Out-of-range indexes are ignored, so a stale selection cannot read past the list.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            if (i < 0 || i >= _datos.Count) return;
            using (var f = new ExpedienteRedForm(_s, _datos[i])) { f.ShowDialog(this); }
        }

        private void SincronizarAhora()
        {
            if (!_s.Sync.EstaConfigurado) { MessageBox.Show("Configura primero la sincronización.", "Mi Veterinaria"); return; }
            _btnSync.Enabled = false; _aviso.ForeColor = UiTheme.TextoSuave; _aviso.Text = "⏳ Sincronizando…";
            // The sync call blocks this worker thread, not the UI. The result is marshalled back
            // only if the window handle exists, and any exception from that marshalling is
            // swallowed. The button is re-enabled and the grid reloaded afterwards; a failed
            // result replaces the status with its message.
            var t = new System.Threading.Thread(() => { var r = _s.Sync.SincronizarAhora(); try { if (IsHandleCreated) BeginInvoke(new Action(() => { _btnSync.Enabled = true; Cargar(); if (!r.Ok) { _aviso.ForeColor = UiTheme.Peligro; _aviso.Text = r.Mensaje; } })); } catch { } });
            t.IsBackground = true; t.Start();
        }

        private static DataGridViewTextBoxColumn Col(string n, string h, int w, bool fill = false)
        {
            // Sorting is turned off for every column, which keeps row order aligned with _datos
            // for the index lookup.
            var c = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            // Only the description column uses Fill; the others keep fixed widths, since the
            // grid's own auto-sizing is set to None.
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private static Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 160, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (_, __) => a(); return b;
        }
    }
}
