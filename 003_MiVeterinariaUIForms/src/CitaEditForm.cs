/*
 * Shows a fixed-size dialog that creates a new appointment or edits an existing one. Its controls
 * are stacked top to bottom using a running y offset that the Etiqueta and Campo helpers advance.
 * Pets and clients are loaded once into lists whose order matches their combo boxes, after a
 * leading placeholder with Id 0. Choosing a pet looks up its owner and preselects that client, and
 * Cargar copies a stored appointment into the controls. Guardar writes the controls back into the
 * same Cita, or into a new one, and sends it to the appointment service, closing with OK only if
 * that call does not throw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Services;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Alta/edición de una cita. Elegir la mascota suele bastar: el
    /// dueño se rellena solo.
    /// </summary>
    public class CitaEditForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// Null means the dialog creates a new appointment; otherwise Guardar changes this same
        /// instance and sends it to the update call.
        /// </summary>
        private readonly Cita? _item;
        private DateTimePicker _fecha = null!, _hora = null!;
        private ComboBox _mascota = null!, _cliente = null!, _motivo = null!, _veterinario = null!;
        private TextBox _nota = null!;
        private Label _infoDueno = null!;

        /// <summary>
        /// Kept so AlElegirMascota can find the full pet, including its owner's name, from the Id
        /// of the selected option.
        /// </summary>
        private List<Mascota> _mascotas = new List<Mascota>();
        private List<Cliente> _clientes = new List<Cliente>();

        public CitaEditForm(AppServices s, Cita? item, DateTime fechaDefault)
        {
            _s = s; _item = item;
            Text = item == null ? "Nueva cita" : "Editar cita";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(480, 560);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0, 0, 0, 8) };
            int y = 16;

            Etiqueta(panel, "Fecha                                        Hora", ref y);
            _fecha = new DateTimePicker { Left = 20, Top = y, Width = 250, Format = DateTimePickerFormat.Short,
                Value = fechaDefault.Date };
            _hora = new DateTimePicker
            {
                Left = 285, Top = y, Width = 150, Format = DateTimePickerFormat.Time, ShowUpDown = true,
                Value = item != null ? item.Fecha : fechaDefault.Date.AddHours(10)
            };
            panel.Controls.Add(_fecha); panel.Controls.Add(_hora);
            y += 52;

            Etiqueta(panel, "Mascota (quién va)", ref y);
            _mascota = new ComboBox { Left = 20, Top = y, Width = 415, DropDownStyle = ComboBoxStyle.DropDownList };
            // The placeholder with Id 0 stands for no pet; Guardar turns an Id of 0 or less into a
            // null MascotaId.
            _mascota.Items.Add(new MascotaOpcion { Id = 0, Nombre = "(sin registrar)" });
            _mascotas = _s.Mascotas.Listar("", true);
            foreach (var m in _mascotas)
                _mascota.Items.Add(new MascotaOpcion
                {
                    Id = m.Id, Nombre = $"{m.Nombre} · {Especies.Nombre(m.Especie)}", ClienteId = m.ClienteId
                });
            _mascota.DisplayMember = nameof(MascotaOpcion.Nombre);
            // Hooked before the first selection at the end of the constructor, so setting index 0
            // there already runs AlElegirMascota and clears the owner label.
            _mascota.SelectedIndexChanged += (_, __) => AlElegirMascota();
            panel.Controls.Add(_mascota);
            y += 46;

            _infoDueno = new Label { Left = 20, Top = y, Width = 415, Height = 20, ForeColor = UiTheme.TextoSuave };
            panel.Controls.Add(_infoDueno);
            y += 26;

            Etiqueta(panel, "Dueño (cliente)", ref y);
            _cliente = new ComboBox { Left = 20, Top = y, Width = 415, DropDownStyle = ComboBoxStyle.DropDownList };
            _cliente.Items.Add(new ClienteOpcion { Id = 0, Nombre = "(sin cliente)" });
            _clientes = _s.Clientes.Listar(true);
            foreach (var c in _clientes) _cliente.Items.Add(new ClienteOpcion { Id = c.Id, Nombre = c.Nombre });
            _cliente.DisplayMember = nameof(ClienteOpcion.Nombre);
            panel.Controls.Add(_cliente);
            y += 52;

            Etiqueta(panel, "Motivo de la cita", ref y);
            // DropDown style lets the user type a reason that is not in the list; whatever Text
            // holds is saved as the reason.
            _motivo = new ComboBox { Left = 20, Top = y, Width = 415, DropDownStyle = ComboBoxStyle.DropDown };
            _motivo.Items.AddRange(new object[]
            {
                "Consulta general", "Vacunación", "Desparasitación", "Cirugía",
                "Estética / baño", "Urgencia", "Seguimiento / control"
            });
            panel.Controls.Add(_motivo);
            y += 52;

            Etiqueta(panel, "Veterinario que atiende", ref y);
            _veterinario = new ComboBox { Left = 20, Top = y, Width = 415, DropDownStyle = ComboBoxStyle.DropDown };
            foreach (var v in _s.Veterinarios.Listar(true)) _veterinario.Items.Add(v.Nombre);
            panel.Controls.Add(_veterinario);
            y += 52;

            _nota = Campo(panel, "Nota", ref y);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = UiTheme.Panel };
            var guardar = new Button { Text = "Guardar", Left = 180, Top = 10, Width = 135, Height = 40 };
            var cancelar = new Button { Text = "Cancelar", Left = 325, Top = 10, Width = 110, Height = 40, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(guardar);
            UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            guardar.Click += (_, __) => Guardar();
            bottom.Controls.Add(guardar); bottom.Controls.Add(cancelar);

            Controls.Add(panel);
            Controls.Add(bottom);
            AcceptButton = guardar;
            CancelButton = cancelar;

            // Both combos start on their placeholder, and Cargar runs after this so a stored
            // appointment overrides these defaults.
            _mascota.SelectedIndex = 0;
            _cliente.SelectedIndex = 0;
            if (item != null) Cargar(item);
        }

        private void AlElegirMascota()
        {
            var mo = _mascota.SelectedItem as MascotaOpcion;
            // Choosing the placeholder clears the owner label but leaves the client selection as
            // it was.
            if (mo == null || mo.Id == 0) { _infoDueno.Text = ""; return; }
            var m = _mascotas.FirstOrDefault(x => x.Id == mo.Id);
            if (m == null) return;
            _infoDueno.Text = string.IsNullOrWhiteSpace(m.ClienteNombre)
                ? "Sin dueño registrado" : $"Dueño: {m.ClienteNombre}";
            // The client combo changes only when the pet has an owner whose Id appears in the
            // list; otherwise the current client stays selected.
            if (m.ClienteId != null)
                for (int i = 0; i < _cliente.Items.Count; i++)
                    if (((ClienteOpcion)_cliente.Items[i]).Id == m.ClienteId.Value)
                    { _cliente.SelectedIndex = i; break; }
        }

        private void Cargar(Cita x)
        {
            _fecha.Value = x.Fecha.Date;
            _hora.Value = x.Fecha;
            _motivo.Text = x.Motivo;
            _veterinario.Text = x.Veterinario;
            _nota.Text = x.Nota;
            // Selecting the pet fires AlElegirMascota, which may switch the client to the pet's
            // owner. The client loop below runs afterwards, so a stored ClienteId wins, while a
            // null ClienteId keeps the owner picked from the pet. If a stored Id is not in a list,
            // that combo stays on its placeholder.
            if (x.MascotaId != null)
                for (int i = 0; i < _mascota.Items.Count; i++)
                    if (((MascotaOpcion)_mascota.Items[i]).Id == x.MascotaId.Value)
                    { _mascota.SelectedIndex = i; break; }
            if (x.ClienteId != null)
                for (int i = 0; i < _cliente.Items.Count; i++)
                    if (((ClienteOpcion)_cliente.Items[i]).Id == x.ClienteId.Value)
                    { _cliente.SelectedIndex = i; break; }
        }

        private void Guardar()
        {
            try
            {
                var mo = _mascota.SelectedItem as MascotaOpcion;
                var co = _cliente.SelectedItem as ClienteOpcion;
                var c = _item ?? new Cita();
                // Only the date part of one picker and the time of day of the other are kept, so a
                // chosen day plus 10:30 from _hora gives that day at 10:30.
                c.Fecha = _fecha.Value.Date.Add(_hora.Value.TimeOfDay);
                c.MascotaId = (mo != null && mo.Id > 0) ? mo.Id : (int?)null;
                c.ClienteId = (co != null && co.Id > 0) ? co.Id : (int?)null;
                c.Motivo = _motivo.Text;
                c.Veterinario = _veterinario.Text;
                c.Nota = _nota.Text;
                // New appointments start with the state "agendada"; an edit keeps whatever state
                // the Cita already has.
                if (_item == null)
                {
                    c.Estado = "agendada";
                    _s.Citas.Crear(c);
                }
                else
                    _s.Citas.Actualizar(c);
                // Reached only if the service call did not throw; on an exception the message is
                // shown and the dialog stays open with the user's input intact.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Adds a label at the current y and moves y down 24 pixels, to where the control under the
        /// label goes.
        /// </summary>
        private static void Etiqueta(Panel c, string e, ref int y)
        {
            c.Controls.Add(new Label { Text = e, Left = 20, Top = y, Width = 415 });
            y += 24;
        }

        /// <summary>
        /// Adds a label plus a single-line text box; y advances 24 and then 52, 76 pixels in all.
        /// </summary>
        private static TextBox Campo(Panel c, string e, ref int y)
        {
            Etiqueta(c, e, ref y);
            var t = new TextBox { Left = 20, Top = y, Width = 415 };
            c.Controls.Add(t);
            y += 52;
            return t;
        }

        /// <summary>
        /// Display item for the pet combo; DisplayMember makes the list show Nombre.
        /// </summary>
        private class MascotaOpcion
        {
            public int Id { get; set; }
            public string Nombre { get; set; }
            public int? ClienteId { get; set; }
        }

        private class ClienteOpcion
        {
            public int Id { get; set; }
            public string Nombre { get; set; }
        }
    }
}
