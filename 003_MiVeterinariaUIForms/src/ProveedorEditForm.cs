/*
 * Edits one supplier in a modal dialog. The constructor builds four labelled text boxes and an
 * Activo box, fills them from the given supplier or from a new active one, and wires Guardar to
 * the save button. Guardar builds a separate Proveedor from the boxes and passes it to Crear when
 * the form was opened with null, or to Actualizar otherwise. Only after that call returns does it
 * set DialogResult.OK and close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Alta (p == null) o edición de un proveedor. Termina con DialogResult.OK sólo cuando se
    /// guardó; si falla, el diálogo sigue abierto para corregir.
    /// </summary>
    public class ProveedorEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Proveedor _p;
        /// <summary>
        /// Set once in the constructor from whether p was null. It chooses between Crear and
        /// Actualizar, and it forces Activo to true on save.
        /// </summary>
        private readonly bool _esNuevo;
        private TextBox _txtNombre, _txtContacto, _txtTel, _txtCorreo;
        private CheckBox _chkActivo;

        public ProveedorEditForm(AppServices s, Proveedor p)
        {
            _s = s;
            _esNuevo = p == null;
            // For a new supplier the fields are read from a fresh Proveedor, so the filling code
            // at the end of the constructor needs no null checks.
            _p = p ?? new Proveedor { Activo = true };
            Text = _esNuevo ? "Nuevo proveedor" : "Editar proveedor";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(460, 356);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            // Each Campo call uses 62 pixels, so the four fields move y from 16 to 264 and the
            // Activo box lands at 258.
            int y = 16;
            _txtNombre = Campo("Nombre *", ref y);
            _txtContacto = Campo("Contacto", ref y);
            _txtTel = Campo("Teléfono", ref y);
            _txtCorreo = Campo("Correo", ref y);
            // A new supplier is always created active, so the box only shows when editing.
            _chkActivo = new CheckBox { Text = "Activo", Left = 24, Top = y - 6, Width = 200, Checked = _p.Activo, Visible = !_esNuevo };
            Controls.Add(_chkActivo);

            // Guardar has no DialogResult, so clicking it or pressing Enter runs Guardar without
            // closing the form; the form closes only when that save succeeds.
            var guardar = new Button { Text = "Guardar", Left = 24, Top = 296, Width = 200, Height = 44 };
            var cancelar = new Button { Text = "Cancelar", Left = 236, Top = 296, Width = 200, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(guardar);
            UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            guardar.Click += (_, __) => Guardar();
            Controls.Add(guardar); Controls.Add(cancelar);
            AcceptButton = guardar; CancelButton = cancelar;

            _txtNombre.Text = _p.Nombre;
            _txtContacto.Text = _p.Contacto;
            _txtTel.Text = _p.Telefono;
            _txtCorreo.Text = _p.Correo;
        }

        /// <summary>
        /// Adds a label at y and a text box 22 pixels below it, then moves y 40 pixels further so
        /// the next field starts below both.
        /// </summary>
        private TextBox Campo(string etq, ref int y)
        {
            Controls.Add(new Label { Text = etq, Left = 24, Top = y, Width = 412 });
            y += 22;
            var t = new TextBox { Left = 24, Top = y, Width = 412 };
            Controls.Add(t);
            y += 40;
            return t;
        }

        private void Guardar()
        {
            try
            {
                // A copy is saved so the caller's object stays as it was if saving fails.
                var p = new Proveedor
                {
                    Id = _p.Id, Nombre = _txtNombre.Text, Activo = _esNuevo || _chkActivo.Checked,
                    Contacto = _txtContacto.Text.Trim(), Telefono = _txtTel.Text.Trim(), Correo = _txtCorreo.Text.Trim()
                };
                // An exception from Crear or Actualizar is shown as a warning and skips the two
                // lines below, so DialogResult stays unset and the dialog stays open with the
                // user's text.
                if (_esNuevo) _s.Proveedores.Crear(p);
                else _s.Proveedores.Actualizar(p);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
