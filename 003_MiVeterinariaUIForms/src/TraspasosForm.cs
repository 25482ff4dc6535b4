/*
 * Builds a window with two tabs for moving stock between branches: one tab assembles product lines
 * and sends them to a chosen branch, and the other lists past and incoming transfers so the user
 * can confirm or reject the ones in transit. Send lines live in _lineas and history records in
 * _historial. Each grid is repainted from its list in the same order, so a grid row index is also
 * the list index. Branch loading and sync run on background threads and hand their results back
 * through BeginInvoke. After any send, confirm or reject, the history is reloaded and a sync is
 * started.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>Enviar productos de esta sucursal a otra y recibir traspasos entrantes.</summary>
    public class TraspasosForm : Form
    {
        private readonly AppServices _s;
        private ComboBox _destino;
        private TextBox _buscaProd;
        private NumericUpDown _cant;
        private DataGridView _gEnvio;
        private DataGridView _gHist;
        private Label _avisoEnvio;
        private Label _avisoHist;
        /// <summary>
        /// Pending lines of the transfer being assembled; row i of _gEnvio always shows item i,
        /// which the double-click removal relies on.
        /// </summary>
        private readonly List<TraspasoItemLocal> _lineas = new List<TraspasoItemLocal>();
        /// <summary>
        /// Snapshot behind _gHist, replaced on each reload; Seleccion maps the current grid row to
        /// it by index.
        /// </summary>
        private List<TraspasoLocal> _historial = new List<TraspasoLocal>();

        public TraspasosForm(AppServices s)
        {
            _s = s;
            Text = "Traspasos entre sucursales";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(940, 620);
            MinimumSize = new Size(840, 540);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Header };
            header.Controls.Add(new Label
            {
                Text = "  🔁  Traspasos de stock entre sucursales",
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                Font = UiTheme.FuenteTitulo,
                TextAlign = ContentAlignment.MiddleLeft
            });

            // Both tabs are built before the sync check below, because that check writes into
            // _avisoEnvio, which TabEnviar creates.
            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(TabEnviar());
            tabs.TabPages.Add(TabHistorial());

            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = UiTheme.Fondo };
            content.Controls.Add(tabs);
            // The Fill panel is added before the Top header so WinForms docks the header first and
            // the tabs take the remaining space.
            Controls.Add(content);
            Controls.Add(header);

            if (!_s.Sync.EstaConfigurado)
            {
                _avisoEnvio.ForeColor = UiTheme.Advertencia;
                _avisoEnvio.Text = "Conecta la sincronización (nube) para poder traspasar.";
            }
            else
            {
                // This runs on a background thread, started once the window is shown so that its
                // handle exists when the branches come back.
                Shown += (sender, e) => CargarDestinosAsync();
            }
            // Runs even without sync configured, so locally stored transfers still show; _gHist
            // already exists at this point.
            CargarHistorial();
        }

        // ---------- Pestaña ENVIAR ----------
        private TabPage TabEnviar()
        {
            var tab = new TabPage("Enviar");
            var form = new Panel { Dock = DockStyle.Top, Height = 96, Padding = new Padding(12), BackColor = UiTheme.Panel };
            form.Controls.Add(new Label { Text = "Sucursal destino:", Left = 12, Top = 12, Width = 120 });
            _destino = new ComboBox { Left = 130, Top = 8, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
            form.Controls.Add(_destino);

            form.Controls.Add(new Label { Text = "Producto (código o nombre):", Left = 12, Top = 52, Width = 180 });
            _buscaProd = new TextBox { Left = 196, Top = 48, Width = 230 };
            // Enter adds the line, and SuppressKeyPress keeps the key press from reaching the text
            // box.
            _buscaProd.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Return) { AgregarLinea(); e.Handled = true; e.SuppressKeyPress = true; } };
            form.Controls.Add(_buscaProd);
            form.Controls.Add(new Label { Text = "Cant.:", Left = 436, Top = 52, Width = 42 });
            _cant = new NumericUpDown { Left = 480, Top = 48, Width = 70, Minimum = 1, Maximum = 100000, Value = 1 };
            form.Controls.Add(_cant);
            form.Controls.Add(Boton("Agregar", UiTheme.Acento, AgregarLinea, 100, 44, 560, 46));

            _gEnvio = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_gEnvio);
            _gEnvio.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gEnvio.Columns.Add(Col("Codigo", "Código", 140));
            _gEnvio.Columns.Add(Col("Prod", "Producto", 320, true));
            _gEnvio.Columns.Add(Col("Cant", "Cantidad", 100));
            _gEnvio.CellDoubleClick += (sender, e) =>
            {
                // Double-clicking a row removes that line; the header reports index -1 and is
                // ignored, and the grid is rebuilt so indexes stay aligned.
                if (e.RowIndex >= 0 && e.RowIndex < _lineas.Count) { _lineas.RemoveAt(e.RowIndex); PintarLineas(); }
            };

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(6) };
            pie.Controls.Add(Boton("Enviar traspaso", UiTheme.Exito, EnviarTraspaso, 170, 42, 0, 0));
            _avisoEnvio = new Label { Left = 190, Top = 14, Width = 520, ForeColor = UiTheme.TextoSuave };
            pie.Controls.Add(_avisoEnvio);

            var grid = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = UiTheme.Fondo };
            // The grid is added before the footer so the footer docks to the bottom first and the
            // grid fills what is left; the same holds for grid and form in the tab.
            grid.Controls.Add(_gEnvio);
            grid.Controls.Add(pie);
            tab.Controls.Add(grid);
            tab.Controls.Add(form);
            return tab;
        }

        // ---------- Pestaña HISTORIAL / RECIBIR ----------
        private TabPage TabHistorial()
        {
            var tab = new TabPage("Recibir / Historial");
            _gHist = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_gHist);
            _gHist.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gHist.Columns.Add(Col("Folio", "Folio", 110));
            _gHist.Columns.Add(Col("Dir", "Dirección", 240, true));
            _gHist.Columns.Add(Col("Fecha", "Fecha", 140));
            _gHist.Columns.Add(Col("Estado", "Estado", 120));
            _gHist.Columns.Add(Col("Items", "Productos", 90));

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(6) };
            // Inside a FlowLayoutPanel the left and top passed to Boton are overridden by the flow
            // layout.
            pie.Controls.Add(Boton("Confirmar recepción", UiTheme.Exito, Confirmar, 180, 42, 0, 0));
            pie.Controls.Add(Boton("Rechazar", UiTheme.Peligro, Rechazar, 120, 42, 0, 0));
            pie.Controls.Add(Boton("Sincronizar ahora", UiTheme.Primario, SincronizarAhora, 160, 42, 0, 0));
            _avisoHist = new Label { Left = 470, Top = 16, Width = 440, ForeColor = UiTheme.TextoSuave };
            pie.Controls.Add(_avisoHist);

            var grid = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = UiTheme.Fondo };
            grid.Controls.Add(_gHist);
            grid.Controls.Add(pie);
            tab.Controls.Add(grid);
            return tab;
        }

        // ---------- Lógica Enviar ----------
        private void CargarDestinosAsync()
        {
            _avisoEnvio.ForeColor = UiTheme.TextoSuave;
            _avisoEnvio.Text = "Cargando sucursales…";
            // The branch list is fetched off the UI thread; the combo box is touched only inside
            // BeginInvoke.
            new Thread(() =>
            {
                // Each pair's key becomes ItemSuc.Id and its value the shown branch name.
                var lista = _s.Sync.ObtenerSucursalesRed(); // (id, nombre)
                try
                {
                    // IsHandleCreated skips the update when the window has no handle; the empty
                    // catch absorbs a handle destroyed between this check and the BeginInvoke
                    // call.
                    if (IsHandleCreated)
                        BeginInvoke(new Action(() =>
                        {
                            _destino.Items.Clear();
                            foreach (var kv in lista) _destino.Items.Add(new ItemSuc(kv.Key, kv.Value));
                            // The first branch is preselected so a send can proceed without
                            // picking; an empty list leaves no selection, and EnviarTraspaso then
                            // refuses to send.
                            if (_destino.Items.Count > 0) { _destino.SelectedIndex = 0; _avisoEnvio.Text = ""; }
                            else { _avisoEnvio.ForeColor = UiTheme.Advertencia; _avisoEnvio.Text = "No hay otras sucursales conectadas todavía."; }
                        }));
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        private void AgregarLinea()
        {
            var term = (_buscaProd.Text ?? "").Trim();
            if (term.Length == 0) return;

            var hits = _s.Productos.Buscar(term, 8);
            if (hits.Count == 0) { MessageBox.Show("Producto no encontrado.", "Mi Veterinaria"); return; }

            // An exact match on barcode or Clave wins over the search order; otherwise the first
            // hit is taken.
            var p = hits.Find(x => x.CodigoBarras == term || x.Clave == term) ?? hits[0];
            // The line key is the barcode, or Clave when the barcode is blank; a product with
            // neither cannot be added.
            var codigo = string.IsNullOrWhiteSpace(p.CodigoBarras) ? p.Clave : p.CodigoBarras;
            if (string.IsNullOrWhiteSpace(codigo))
            {
                MessageBox.Show("El producto no tiene código.", "Mi Veterinaria");
                return;
            }

            var cant = _cant.Value;
            // Lines are merged by code: adding 3 and then 2 of the same product leaves one line
            // with quantity 5.
            var existente = _lineas.Find(x => x.Codigo == codigo);
            if (existente != null) existente.Cantidad += cant;
            else _lineas.Add(new TraspasoItemLocal { Codigo = codigo, Nombre = p.Nombre, Cantidad = cant });

            // Inputs are reset for the next entry: the term is cleared, the quantity goes back to
            // 1, and focus returns to the search box.
            _buscaProd.Clear();
            _cant.Value = 1;
            _buscaProd.Focus();
            PintarLineas();
        }

        private void PintarLineas()
        {
            // Rebuilt from _lineas every time, which keeps row indexes equal to list indexes.
            _gEnvio.Rows.Clear();
            foreach (var l in _lineas)
                _gEnvio.Rows.Add(l.Codigo, l.Nombre, l.Cantidad);
        }

        private void EnviarTraspaso()
        {
            // Without a selected branch (empty combo, or sync not configured so nothing was
            // loaded) nothing is sent.
            if (!(_destino.SelectedItem is ItemSuc suc))
            {
                MessageBox.Show("Elige la sucursal destino.", "Mi Veterinaria");
                return;
            }
            if (_lineas.Count == 0)
            {
                MessageBox.Show("Agrega productos al traspaso.", "Mi Veterinaria");
                return;
            }
            try
            {
                // With no logged-in user the id 0 is passed.
                var userId = _s.Session.UsuarioActual != null ? _s.Session.UsuarioActual.Id : 0;
                var folio = _s.Traspasos.Crear(suc.Id, suc.Nombre, _lineas, "", userId);
                // Lines are cleared only after Crear returns; if it throws, the catch shows the
                // message and the list stays intact for another attempt.
                _lineas.Clear();
                PintarLineas();
                MessageBox.Show("Traspaso " + folio + " enviado a " + suc.Nombre + ". Saldrá al sincronizar.",
                    "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                CargarHistorial();
                // Starts a background sync right away so the new transfer does not wait for a
                // later one; it does nothing when sync is not configured.
                SincronizarAhora();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ---------- Lógica Historial / Recibir ----------
        private void CargarHistorial()
        {
            // _historial is loaded before the null check, so it is filled even when the grid is
            // not built yet.
            _historial = _s.Traspasos.Listar(300);
            if (_gHist == null) return;
            _gHist.Rows.Clear();
            foreach (var t in _historial)
            {
                var idx = _gHist.Rows.Add(t.Folio, t.DireccionTexto, FechaCorta(t.Fecha), t.EstadoTexto, t.Items.Count);
                // Incoming transfers still in the "enviado" state are tinted yellow as awaiting
                // receipt; rejected ones, in either direction, are tinted red.
                if (!t.EsMioOrigen && t.Estado == "enviado")
                    _gHist.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(255, 248, 214);
                else if (t.Estado == "rechazado")
                    _gHist.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(250, 225, 225);
            }
            // The pending count comes from its own call rather than from counting _historial.
            int n = _s.Traspasos.ContarEntrantes();
            _avisoHist.ForeColor = n > 0 ? UiTheme.Peligro : UiTheme.TextoSuave;
            _avisoHist.Text = n > 0 ? "📥 " + n + " traspaso(s) por recibir" : "Sin traspasos por recibir.";
        }

        private TraspasoLocal Seleccion()
        {
            // No current row gives -1; that or an index past _historial yields null, which callers
            // treat as no selection.
            int i = _gHist.CurrentRow == null ? -1 : _gHist.CurrentRow.Index;
            return i >= 0 && i < _historial.Count ? _historial[i] : null;
        }

        private void Confirmar()
        {
            var t = Seleccion();
            // Only incoming transfers still in transit may be confirmed; outgoing, received or
            // rejected ones are refused here.
            if (t == null || t.EsMioOrigen || t.Estado != "enviado")
            {
                MessageBox.Show("Selecciona un traspaso entrante en tránsito.", "Mi Veterinaria");
                return;
            }
            if (MessageBox.Show("¿Confirmar la recepción de " + t.Folio + "? Entrará el stock a esta sucursal.",
                    "Mi Veterinaria", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // On success both the history and a sync refresh; a failure shows the exception
            // message and leaves the grid as it was.
            try
            {
                var userId = _s.Session.UsuarioActual != null ? _s.Session.UsuarioActual.Id : 0;
                _s.Traspasos.Confirmar(t.Uid, userId);
                CargarHistorial();
                SincronizarAhora();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Rechazar()
        {
            var t = Seleccion();
            if (t == null || t.EsMioOrigen || t.Estado != "enviado")
            {
                MessageBox.Show("Selecciona un traspaso entrante en tránsito.", "Mi Veterinaria");
                return;
            }
            if (MessageBox.Show("¿Rechazar " + t.Folio + "? El stock regresará a la sucursal de origen.",
                    "Mi Veterinaria", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // Unlike Confirmar, no user id is passed.
                _s.Traspasos.Rechazar(t.Uid);
                CargarHistorial();
                SincronizarAhora();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void SincronizarAhora()
        {
            // Without sync configured this is a no-op, so callers can invoke it unconditionally.
            if (!_s.Sync.EstaConfigurado) return;
            new Thread(() =>
            {
                // Sync runs off the UI thread. The history reload is marshalled back because it
                // touches controls, and a failed sync is shown in the history's notice.
                var r = _s.Sync.SincronizarAhora();
                try
                {
                    // CargarHistorial runs first and resets the notice to the pending count; a
                    // failed sync then overwrites that text with r.Mensaje.
                    if (IsHandleCreated) BeginInvoke(new Action(() => { CargarHistorial(); if (!r.Ok) { _avisoHist.ForeColor = UiTheme.Peligro; _avisoHist.Text = r.Mensaje; } }));
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        // ---------- Helpers ----------
        private static string FechaCorta(string f)
        {
            // Blank input yields empty text; a parseable value is reformatted as day/month/year
            // and time, and anything else is shown as stored.
            if (string.IsNullOrWhiteSpace(f)) return "";
            return DateTime.TryParse(f, out var d) ? d.ToString("dd/MM/yyyy HH:mm") : f;
        }

        /// <summary>
        /// Columns are not sortable, so a header click cannot reorder rows away from _lineas or
        /// _historial.
        /// </summary>
        private static DataGridViewTextBoxColumn Col(string n, string h, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn
            {
                Name = n,
                HeaderText = h,
                Width = w,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        /// <summary>
        /// Wraps an Action as a Click handler so the layout code can pass method groups such as
        /// AgregarLinea.
        /// </summary>
        private static Button Boton(string t, Color c, Action a, int w, int h, int left, int top)
        {
            var b = new Button { Text = t, Width = w, Height = h, Left = left, Top = top, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (s, e) => a();
            return b;
        }

        /// <summary>
        /// Combo box entry carrying the branch id; ToString supplies the text the ComboBox
        /// displays.
        /// </summary>
        private class ItemSuc
        {
            public string Id;
            public string Nombre;
            public ItemSuc(string id, string nombre) { Id = id; Nombre = nombre; }
            public override string ToString() => Nombre;
        }
    }
}
