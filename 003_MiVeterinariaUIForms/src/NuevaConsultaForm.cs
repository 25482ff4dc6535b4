/*
 * Creates a veterinary consultation order for a chosen pet. The user ticks services in a grid
 * whose prices depend on the pet's size. Changing the pet reloads the services, repricing them for
 * the new size while keeping the ticked ones by Id. Every tick change rebuilds sale lines for the
 * ticked services and passes them to `Ventas.CalcularTotales` to show the total. `Guardar` sends
 * the pet, the service Ids and the text fields to `Consultas.Crear` and stores the result in
 * `OrdenId`. It then audits and closes with `DialogResult.OK`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    public class NuevaConsultaForm : Form
    {
        private readonly AppServices _s;
        private ComboBox _mascota;
        private DataGridView _serviciosGrid;
        private TextBox _veterinario, _motivo, _observaciones;
        private Label _total, _infoMascota;
        private List<Mascota> _mascotas = new List<Mascota>();
        private List<ServicioVet> _servicios = new List<ServicioVet>();
        /// <summary>
        /// Set only after `Consultas.Crear` succeeds, so callers should read it only when the
        /// dialog returns OK.
        /// </summary>
        public int OrdenId { get; private set; }

        public NuevaConsultaForm(AppServices s)
        {
            _s = s;
            Text = "Nueva consulta";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(850, 700);
            MinimumSize = new Size(760, 650);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Nueva consulta", Dock = DockStyle.Fill, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, TextAlign = ContentAlignment.MiddleLeft });

            var pacienteBar = new Panel { Dock = DockStyle.Top, Width = 850, Height = 112, BackColor = UiTheme.Panel, Padding = new Padding(18, 10, 18, 10) };
            pacienteBar.Controls.Add(new Label { Text = "Mascota (paciente)", Left = 18, Top = 10, Width = 500 });
            _mascota = new ComboBox { Left = 18, Top = 36, Width = 610, DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // Every pet change, including the one raised while binding the list, reloads the
            // services so their prices match the new pet's size.
            _mascota.SelectedIndexChanged += (_, __) => CargarServicios();
            var btnNuevaMascota = new Button { Text = "+ Nueva mascota", Left = 640, Top = 34, Width = 180, Height = 34, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            UiTheme.EstiloBoton(btnNuevaMascota, UiTheme.Acento);
            btnNuevaMascota.Click += (_, __) => NuevaMascota();
            _infoMascota = new Label { Left = 18, Top = 76, Width = 800, Height = 22, ForeColor = UiTheme.TextoSuave, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            pacienteBar.Controls.Add(_mascota); pacienteBar.Controls.Add(btnNuevaMascota); pacienteBar.Controls.Add(_infoMascota);

            _serviciosGrid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = false };
            UiTheme.EstiloGrid(_serviciosGrid);
            // Set again after `EstiloGrid` so that the grid stays editable whatever the styling
            // applied. Only the checkbox column is editable; the text columns are read-only.
            _serviciosGrid.ReadOnly = false;
            _serviciosGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _serviciosGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Elegir", HeaderText = "", Width = 55, ReadOnly = false });
            _serviciosGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Servicio", HeaderText = "Servicio", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
            _serviciosGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Precio", HeaderText = "Precio", Width = 130, ReadOnly = true });
            _serviciosGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Duracion", HeaderText = "Tiempo", Width = 110, ReadOnly = true });
            // A checkbox edit stays pending until the cell is committed. Committing as soon as it
            // becomes dirty makes `CellValueChanged` fire on the click itself, not when focus
            // leaves the cell.
            _serviciosGrid.CurrentCellDirtyStateChanged += (_, __) =>
            {
                if (_serviciosGrid.IsCurrentCellDirty)
                    _serviciosGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // Only changes in column 0 (`Elegir`) on real rows recompute the total. Header events
            // have `RowIndex` -1.
            _serviciosGrid.CellValueChanged += (_, e) =>
            {
                if (e.RowIndex >= 0 && e.ColumnIndex == 0) Recalcular();
            };

            var pie = new Panel { Dock = DockStyle.Bottom, Width = 850, Height = 210, BackColor = UiTheme.Panel, Padding = new Padding(18) };
            pie.Controls.Add(new Label { Text = "Veterinario (opcional)", Left = 18, Top = 13, Width = 300 });
            _veterinario = new TextBox { Left = 18, Top = 38, Width = 330 }; pie.Controls.Add(_veterinario);
            pie.Controls.Add(new Label { Text = "Motivo de la consulta", Left = 370, Top = 13, Width = 300 });
            _motivo = new TextBox { Left = 370, Top = 38, Width = 450, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }; pie.Controls.Add(_motivo);
            pie.Controls.Add(new Label { Text = "Observaciones", Left = 18, Top = 74, Width = 300 });
            _observaciones = new TextBox { Left = 18, Top = 98, Width = 802, Height = 50, Multiline = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }; pie.Controls.Add(_observaciones);
            _total = new Label { Text = "TOTAL  $0.00", Left = 18, Top = 158, Width = 330, Height = 38, Font = new Font("Segoe UI", 20, FontStyle.Bold), ForeColor = UiTheme.Exito };
            var btnGuardar = new Button { Text = "Crear consulta", Left = 520, Top = 155, Width = 190, Height = 44, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            var btnCancelar = new Button { Text = "Cancelar", Left = 720, Top = 155, Width = 100, Height = 44, Anchor = AnchorStyles.Top | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnGuardar);
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            btnGuardar.Click += (_, __) => Guardar();
            pie.Controls.Add(_total); pie.Controls.Add(btnGuardar); pie.Controls.Add(btnCancelar);

            Controls.Add(_serviciosGrid);
            Controls.Add(pie); Controls.Add(pacienteBar); Controls.Add(header);
            // Enter triggers `Guardar` through `AcceptButton`, and Escape cancels.
            AcceptButton = btnGuardar; CancelButton = btnCancelar;
            CargarMascotas(0);
        }

        /// <summary>
        /// Resetting `DataSource` to null first forces the ComboBox to rebind even when the new
        /// list is a different instance of the same shape. `seleccionarId` selects a just-created
        /// pet by Id; 0 leaves the default selection.
        /// </summary>
        private void CargarMascotas(int seleccionarId = 0)
        {
            _mascotas = _s.Mascotas.Listar("", true);
            _mascota.DataSource = null;
            _mascota.DataSource = _mascotas;
            _mascota.DisplayMember = "Descripcion";
            if (seleccionarId > 0)
            {
                for (int i = 0; i < _mascotas.Count; i++)
                    if (_mascotas[i].Id == seleccionarId) { _mascota.SelectedIndex = i; break; }
            }
            // Binding a non-empty list selects an item and raises `SelectedIndexChanged`, which
            // fills the services. An empty list raises nothing, so the services are loaded here
            // with the `"chico"` fallback size.
            if (_mascotas.Count == 0) CargarServicios();
        }

        private void NuevaMascota()
        {
            using var f = new MascotaEditForm(_s, null);
            if (f.ShowDialog(this) == DialogResult.OK) CargarMascotas(f.MascotaId);
        }

        /// <summary>
        /// Falls back to `"chico"` when no pet is selected, matching the fallback in
        /// `CargarServicios`.
        /// </summary>
        private string TamanoActual()
        {
            return _mascota.SelectedItem is Mascota m ? m.Tamano : "chico";
        }

        private void CargarServicios()
        {
            var masc = _mascota.SelectedItem as Mascota;
            string tam = masc == null ? "chico" : masc.Tamano;
            // The info line is blank without a pet. The owner part appears only when
            // `ClienteNombre` is not null, and the age part only when `EdadTexto` is non-empty.
            _infoMascota.Text = masc == null ? "" : $"{(masc.ClienteNombre != null ? "Dueño: " + masc.ClienteNombre + "   ·   " : "")}Tamaño: {TamanosMascota.Nombre(tam)}" + (string.IsNullOrEmpty(masc.EdadTexto) ? "" : $"   ·   Edad: {masc.EdadTexto}");

            // Conservar selección
            var prevSel = new HashSet<int>();
            // Reads ticks from the current rows against the old `_servicios` before both are
            // replaced. Matching by Id, not by row, keeps choices correct even if the new list
            // comes back in a different order.
            for (int i = 0; i < _serviciosGrid.Rows.Count && i < _servicios.Count; i++)
                if (Convert.ToBoolean(_serviciosGrid.Rows[i].Cells["Elegir"].Value ?? false)) prevSel.Add(_servicios[i].Id);

            _servicios = _s.ServiciosVet.Listar(true);
            _serviciosGrid.Rows.Clear();
            foreach (var sv in _servicios)
            {
                // A price of zero or less shows as "No disponible", but the row can still be
                // ticked. It then contributes its `PrecioPara` value to the total.
                decimal precio = sv.PrecioPara(tam);
                _serviciosGrid.Rows.Add(prevSel.Contains(sv.Id), sv.Nombre,
                    precio > 0 ? UiTheme.Money(precio) : "No disponible",
                    $"{sv.DuracionMinutos} min");
            }
            Recalcular();
        }

        /// <summary>
        /// Grid row i corresponds to `_servicios[i]`; the loop stops at the shorter of the two. A
        /// cell never touched may hold null, which counts as unticked.
        /// </summary>
        private List<int> Seleccionados()
        {
            var ids = new List<int>();
            for (int i = 0; i < _serviciosGrid.Rows.Count && i < _servicios.Count; i++)
                if (Convert.ToBoolean(_serviciosGrid.Rows[i].Cells["Elegir"].Value ?? false))
                    ids.Add(_servicios[i].Id);
            return ids;
        }

        /// <summary>
        /// Each ticked service becomes a quantity-1 line whose normal and unit prices are both its
        /// size price, with `ProductoId` 0, a very large `ExistenciaDisponible` and unit
        /// `"servicio"`. The total shown is whatever `CalcularTotales` returns for these lines with
        /// 0 as its second argument.
        /// </summary>
        private void Recalcular()
        {
            string tam = TamanoActual();
            var lineas = new List<Core.Dtos.VentaLinea>();
            foreach (var id in Seleccionados())
            {
                // Recalculation is skipped for an Id no longer in `_servicios` instead of failing.
                var sv = _servicios.FirstOrDefault(x => x.Id == id);
                if (sv == null) continue;
                decimal precio = sv.PrecioPara(tam);
                lineas.Add(new Core.Dtos.VentaLinea { ProductoId = 0, Nombre = sv.Nombre, Unidad = "servicio", PrecioNormal = precio, PrecioUnitario = precio, Cantidad = 1, ExistenciaDisponible = 999999 });
            }
            var t = _s.Ventas.CalcularTotales(lineas, 0);
            _total.Text = "TOTAL  " + UiTheme.Money(t.Total);
        }

        private void Guardar()
        {
            // A failure from creating or auditing is shown as a warning, and the form stays open
            // so the user can correct it and retry.
            try
            {
                // A consultation cannot be created without a selected pet. The resulting
                // `ArgumentException` is caught below and shown to the user.
                if (!(_mascota.SelectedItem is Mascota m)) throw new ArgumentException("Registre o seleccione una mascota.");
                var ids = Seleccionados();
                // The Id list may be empty, and the three text fields are passed untrimmed;
                // `Consultas.Crear` decides what it accepts.
                OrdenId = _s.Consultas.Crear(m.Id, ids, _veterinario.Text, _motivo.Text, _observaciones.Text, _s.Session.UsuarioActual.Id);
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "consulta.crear", "consultas", OrdenId.ToString(), $"Mascota {m.Nombre}");
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
