/*
 * Lists veterinary services with their price for small, medium and large pets and their duration
 * in minutes, and opens a modal editor to add or change one. The list form keeps the loaded
 * services in _datos and writes one grid row per item in the same order, so a grid row index picks
 * the matching object. Every action that may change data ends by calling Cargar, which rebuilds
 * both. The editor either fills a new ServicioVet or overwrites the one it was given, then passes
 * it to the service layer to create or update. It closes with OK only when that call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Services;

namespace MiVeterinaria.UI.Forms
{
    public class ServiciosVetForm : Form
    {
        private readonly AppServices _s;
        private readonly DataGridView _grid;
        /// <summary>
        /// Kept parallel to the grid rows: index i here is row i there, which Sel relies on.
        /// </summary>
        private List<ServicioVet> _datos = new List<ServicioVet>();

        public ServiciosVetForm(AppServices s)
        {
            _s = s;
            Text = "Servicios y precios";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 560);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var barra = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Header };
            barra.Controls.Add(new Label
            {
                Text = "  Servicios y precios por tamaño de mascota", Dock = DockStyle.Fill,
                ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft
            });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Column widths come from Col; only the Servicio column is set to fill the leftover
            // width.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Servicio", 260, fill: true));
            _grid.Columns.Add(Col("Chico", "Chico", 120));
            _grid.Columns.Add(Col("Mediano", "Mediano", 120));
            _grid.Columns.Add(Col("Grande", "Grande", 120));
            _grid.Columns.Add(Col("Duracion", "Minutos", 90));
            // RowIndex is -1 for a header double-click, which must not open the editor.
            _grid.CellDoubleClick += (o, e) => { if (e.RowIndex >= 0) Editar(); };

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            pie.Controls.Add(Boton("Nuevo servicio", UiTheme.Primario, Nuevo));
            pie.Controls.Add(Boton("Editar", UiTheme.Acento, Editar));
            pie.Controls.Add(Boton("Desactivar", UiTheme.Peligro, Eliminar));

            // The Fill grid is added first so that the bottom and top panels, added after it, are
            // docked first and the grid takes only the space they leave.
            Controls.Add(_grid);
            Controls.Add(pie);
            Controls.Add(barra);
            Cargar();
        }

        private void Cargar()
        {
            // Replaces the list instead of appending to it, so rows and _datos stay in step after
            // every reload.
            _datos = _s.ServiciosVet.Listar(true);
            _grid.Rows.Clear();
            foreach (var it in _datos)
                _grid.Rows.Add(it.Nombre, UiTheme.Money(it.PrecioChico), UiTheme.Money(it.PrecioMediano), UiTheme.Money(it.PrecioGrande), it.DuracionMinutos);
        }

        private ServicioVet Sel()
        {
            // With no current row, i becomes -1; the bounds check returns null for that and for
            // any index past the list, so callers do nothing.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return (i < 0 || i >= _datos.Count) ? null : _datos[i];
        }

        private void Nuevo()
        {
            // Passing null opens the editor in create mode; the list reloads only when the editor
            // reports OK, which it sets after a successful save.
            using (var f = new ServicioVetEditForm(_s, null))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            var it = Sel(); if (it == null) return;
            // Reloaded even after Cancel: a failed save has already filled the listed object.
            using (var f = new ServicioVetEditForm(_s, it)) { f.ShowDialog(this); Cargar(); }
        }

        private void Eliminar()
        {
            var it = Sel(); if (it == null) return;
            // Declining the prompt leaves data untouched; the service's Eliminar is reached only
            // after Yes.
            if (MessageBox.Show("¿Desactivar el servicio '" + it.Nombre + "'?", "Mi Veterinaria",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _s.ServiciosVet.Eliminar(it.Id);
            Cargar();
        }

        private static DataGridViewTextBoxColumn Col(string n, string h, int w, bool fill = false)
        {
            // Sorting is disabled so the user cannot reorder rows and break the match between row
            // index and _datos index.
            var c = new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private static Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 165, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            // The button runs the given action directly, so Editar runs the same code from its
            // button as from a double-click.
            b.Click += (o, e) => a();
            return b;
        }
    }

    public class ServicioVetEditForm : Form
    {
        private readonly AppServices _s;
        private readonly ServicioVet _item;
        private TextBox _nombre, _descripcion, _chico, _mediano, _grande, _duracion;

        public ServicioVetEditForm(AppServices s, ServicioVet item)
        {
            _s = s; _item = item;
            // A null item means create; otherwise the fields are loaded from item and saving
            // overwrites that same object.
            Text = item == null ? "Nuevo servicio" : "Editar servicio";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(520, 450);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            // Campo advances y by 76 per field. Starting from 18, the name label is at 18 and its
            // box at 42, and the description at 94/118. The price row then sits at 170/194, with y
            // ending at 242, and duration at 242/266.
            int y = 18;
            _nombre = Campo("Nombre del servicio", ref y);
            _descripcion = Campo("Descripción", ref y);
            var l1 = new Label { Text = "Precio chico", Left = 20, Top = y, Width = 145 };
            var l2 = new Label { Text = "Precio mediano", Left = 185, Top = y, Width = 145 };
            var l3 = new Label { Text = "Precio grande", Left = 350, Top = y, Width = 145 };
            y += 24;
            _chico = new TextBox { Left = 20, Top = y, Width = 145 };
            _mediano = new TextBox { Left = 185, Top = y, Width = 145 };
            _grande = new TextBox { Left = 350, Top = y, Width = 145 };
            y += 48;
            Controls.AddRange(new Control[] { l1, l2, l3, _chico, _mediano, _grande });
            _duracion = Campo("Duración estimada (minutos)", ref y);

            var guardar = new Button { Text = "Guardar", Left = 220, Top = 382, Width = 135, Height = 44 };
            // Only Cancelar carries a DialogResult; Guardar sets OK itself after saving, so a
            // failed validation keeps the dialog open.
            var cancelar = new Button { Text = "Cancelar", Left = 365, Top = 382, Width = 130, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(guardar, null);
            UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            guardar.Click += (o, e) => Guardar();
            Controls.Add(guardar); Controls.Add(cancelar);
            AcceptButton = guardar; CancelButton = cancelar;

            if (item != null)
            {
                _nombre.Text = item.Nombre;
                _descripcion.Text = item.Descripcion;
                // Format 0.## shows at most two decimals and none for whole values: 1500 shows as
                // 1500 and 1500.5 as 1500.5. It uses the current culture, so Guardar can parse it
                // back.
                _chico.Text = item.PrecioChico.ToString("0.##");
                _mediano.Text = item.PrecioMediano.ToString("0.##");
                _grande.Text = item.PrecioGrande.ToString("0.##");
                _duracion.Text = item.DuracionMinutos.ToString();
            }
            else
            {
                // New services start with a 30-minute duration.
                _duracion.Text = "30";
            }
        }

        private TextBox Campo(string etiqueta, ref int y)
        {
            Controls.Add(new Label { Text = etiqueta, Left = 20, Top = y, Width = 475 });
            y += 24;
            var t = new TextBox { Left = 20, Top = y, Width = 475 };
            Controls.Add(t);
            y += 52;
            return t;
        }

        private void Guardar()
        {
            try
            {
                decimal p1, p2, p3; int dur;
                // All four fields are parsed before the object is touched. An empty or malformed
                // value throws here, is caught below and shown, and nothing is saved.
                if (!decimal.TryParse(_chico.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out p1)
                    || !decimal.TryParse(_mediano.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out p2)
                    || !decimal.TryParse(_grande.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out p3)
                    || !int.TryParse(_duracion.Text, out dur))
                    throw new ArgumentException("Revise precios y duración.");

                // On edit this writes straight into the object that is also held in the list
                // form's _datos.
                var it = _item ?? new ServicioVet();
                it.Nombre = _nombre.Text;
                it.Descripcion = _descripcion.Text;
                it.PrecioChico = p1; it.PrecioMediano = p2; it.PrecioGrande = p3;
                it.DuracionMinutos = dur;
                // Saving sets Activo to true whether creating or editing.
                it.Activo = true;
                if (_item == null) _s.ServiciosVet.Crear(it); else _s.ServiciosVet.Actualizar(it);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Any failure, from parsing or from Crear or Actualizar, is shown as a warning and
                // leaves the dialog open for correction.
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
