/*
 * Builds a fixed-size dialog that creates or edits a pet record. The constructor lays out a
 * scrolling column of labelled inputs and fills the owner list from the client service. When it is
 * given an existing item, Cargar copies that item's values into the controls. The photo path is
 * kept in _fotoPath, which CambiarFoto, the remove button and Cargar change, each followed by
 * MostrarFoto to redraw the preview. Guardar reads the controls back into the item or a new one,
 * copies a newly chosen photo into the app's image folder, then creates or updates through the
 * Mascotas service and closes with OK; any exception along the way is shown in a message box and
 * the dialog stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data;
using MiVeterinaria.Services;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>Alta / edición de una mascota: especie, raza, peso, tamaño (para servicios), etc.</summary>
    public class MascotaEditForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// Null means creation mode; when set, Guardar fills this same instance in place and then
        /// updates it.
        /// </summary>
        private readonly Mascota _item;
        private TextBox _nombre, _raza, _color, _microchip, _peso, _notas;
        private ComboBox _especie, _sexo, _tamano, _cliente;
        private DateTimePicker _nacimiento;
        private CheckBox _esterilizado;
        private PictureBox _fotoPreview;
        /// <summary>
        /// Path shown in the preview; it may point outside the image folder until Guardar copies
        /// the file there.
        /// </summary>
        private string _fotoPath;

        /// <summary>
        /// Set only by a successful Guardar: the id returned by Crear for a new pet, or the
        /// existing item's Id when editing.
        /// </summary>
        public int MascotaId { get; private set; }

        public MascotaEditForm(AppServices s, Mascota item)
        {
            _s = s;
            _item = item;
            Text = item == null ? "Nueva mascota" : "Editar mascota";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(520, 620);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            // Contenedor con scroll para todos los campos del formulario.
            var contenido = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0, 0, 0, 8) };

            // Running vertical offset; each helper called with ref y adds its own height, so the
            // order of the calls below is the order on screen.
            int y = 18;
            _fotoPreview = new PictureBox { Left = 20, Top = y, Width = 120, Height = 120, BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            contenido.Controls.Add(_fotoPreview);
            var botonFoto = new Button { Text = "Cambiar foto…", Left = 155, Top = y + 24, Width = 180, Height = 36 };
            UiTheme.EstiloBoton(botonFoto, UiTheme.Acento);
            botonFoto.Click += (a, b) => CambiarFoto();
            var botonQuitarFoto = new Button { Text = "Quitar foto", Left = 155, Top = y + 66, Width = 180, Height = 30 };
            UiTheme.EstiloBoton(botonQuitarFoto, UiTheme.TextoSuave);
            botonQuitarFoto.Click += (a, b) => { _fotoPath = null; MostrarFoto(); };
            contenido.Controls.Add(botonFoto); contenido.Controls.Add(botonQuitarFoto);
            // 138 clears the 120-pixel preview plus an 18-pixel gap before the first label.
            y += 138;

            _nombre = Campo(contenido, "Nombre de la mascota", ref y);
            _especie = Combo(contenido, "Especie", ref y, editable: true, items: new object[] { "Perro", "Gato", "Otro" });
            _raza = Campo(contenido, "Raza", ref y);
            _sexo = Combo(contenido, "Sexo", ref y, editable: false, items: new object[] { "(sin especificar)", "Macho", "Hembra" });

            Etiqueta(contenido, "Fecha de nacimiento (destíldala si se desconoce)", ref y);
            // MaxDate of today blocks future birth dates; leaving the box unchecked is how an
            // unknown date is saved as null.
            _nacimiento = new DateTimePicker { Left = 20, Top = y, Width = 475, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, MaxDate = DateTime.Today };
            contenido.Controls.Add(_nacimiento); y += 52;

            _peso = Campo(contenido, "Peso (kg)", ref y);
            _tamano = Combo(contenido, "Tamaño (define el precio de los servicios)", ref y, editable: false, items: new object[] { "Chico", "Mediano", "Grande" });
            _color = Campo(contenido, "Color / señas", ref y);
            _microchip = Campo(contenido, "Microchip (opcional)", ref y);

            _esterilizado = new CheckBox { Text = "Esterilizado / castrado", Left = 20, Top = y, Width = 475, Height = 26 };
            contenido.Controls.Add(_esterilizado); y += 34;

            _cliente = Combo(contenido, "Dueño (cliente)", ref y, editable: false, items: null);
            // Id 0 is the no-owner entry; Guardar turns any Id that is not positive into a null
            // ClienteId.
            _cliente.Items.Add(new ClienteOpcion { Id = 0, Nombre = "(sin dueño)" });
            foreach (var c in _s.Clientes.Listar(true)) _cliente.Items.Add(new ClienteOpcion { Id = c.Id, Nombre = c.Nombre });
            // Without DisplayMember the combo would show the type name of each ClienteOpcion
            // instead of the client's name.
            _cliente.DisplayMember = "Nombre";

            _notas = Campo(contenido, "Notas", ref y);

            var pie = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = UiTheme.Panel };
            var ok = new Button { Text = "Guardar", Left = 220, Top = 10, Width = 135, Height = 42 };
            var cancelar = new Button { Text = "Cancelar", Left = 365, Top = 10, Width = 130, Height = 42, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            ok.Click += (a, b) => Guardar();
            pie.Controls.Add(ok); pie.Controls.Add(cancelar);

            Controls.Add(contenido); Controls.Add(pie);
            AcceptButton = ok; CancelButton = cancelar;

            // Defaults are set after every combo has its items, so a new pet starts on Perro,
            // unspecified sex, Chico and no owner; Cargar then overrides them when editing.
            _especie.SelectedIndex = 0; _sexo.SelectedIndex = 0; _tamano.SelectedIndex = 0; _cliente.SelectedIndex = 0;
            MostrarFoto();
            if (item != null) Cargar(item);
        }

        private void Cargar(Mascota x)
        {
            _nombre.Text = x.Nombre;
            // Setting Text instead of SelectedIndex lets a species outside the three list entries
            // appear, since this combo is editable.
            _especie.Text = Especies.Nombre(x.Especie);
            _raza.Text = x.Raza;
            _color.Text = x.Color;
            _microchip.Text = x.Microchip;
            _notas.Text = x.Notas;
            // Formats with at most two decimals in the current culture, so 12.5 shows as "12,5"
            // under a comma-decimal culture; ParsePeso tries that same culture first when reading
            // it back.
            _peso.Text = x.Peso.HasValue ? x.Peso.Value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : "";
            _esterilizado.Checked = x.Esterilizado;
            // Case-insensitive match; any other value, including null, falls back to index 0,
            // "(sin especificar)".
            _sexo.SelectedIndex = string.Equals(x.Sexo, "macho", StringComparison.OrdinalIgnoreCase) ? 1
                                : string.Equals(x.Sexo, "hembra", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
            // This comparison is case-sensitive, so any value other than lowercase "grande" or
            // "mediano" shows as Chico.
            _tamano.SelectedIndex = x.Tamano == "grande" ? 2 : x.Tamano == "mediano" ? 1 : 0;
            if (x.FechaNacimiento.HasValue) { _nacimiento.Checked = true; _nacimiento.Value = x.FechaNacimiento.Value; }
            else _nacimiento.Checked = false;
            // A null ClienteId matches the Id 0 entry; if no entry has the owner's id, the default
            // index 0 set in the constructor stays selected.
            for (int i = 0; i < _cliente.Items.Count; i++)
                if (((ClienteOpcion)_cliente.Items[i]).Id == (x.ClienteId ?? 0)) { _cliente.SelectedIndex = i; break; }
            // The stored path feeds the preview and is later the value Guardar compares against to
            // decide whether to copy.
            _fotoPath = x.Foto;
            MostrarFoto();
        }

        private void CambiarFoto()
        {
            using (var dlg = new OpenFileDialog
            {
                Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.bmp|Todos|*.*",
                Title  = "Foto de la mascota"
            })
            {
                // Cancelling the dialog leaves the current path and preview untouched.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _fotoPath = dlg.FileName;
                    MostrarFoto();
                }
            }
        }

        /// <summary>Muestra la foto seleccionada (o la ya guardada) en el cuadro del alta.</summary>
        private void MostrarFoto()
        {
            // The old image is detached before it is disposed, so the PictureBox never holds a
            // disposed image.
            var anterior = _fotoPreview.Image;
            _fotoPreview.Image = null;
            if (anterior != null) anterior.Dispose();
            try
            {
                if (!string.IsNullOrEmpty(_fotoPath) && System.IO.File.Exists(_fotoPath))
                {
                    // Image.FromFile keeps the file locked while the image lives; drawing it into
                    // a new Bitmap and disposing the original releases the file so it can be
                    // copied later.
                    using (var raw = Image.FromFile(_fotoPath))
                        _fotoPreview.Image = new Bitmap(raw);
                }
            }
            catch { _fotoPreview.Image = null; }
        }

        /// <summary>
        /// Si la foto es de otro archivo (no la ya guardada en imágenes/), la copia a
        /// la carpeta "imagenes" de la app con un nombre único. Así la ruta no se pierde
        /// si el usuario borra el archivo de origen después.
        /// </summary>
        private static string GuardarFotoSiHaceFalta(string origen, string actual)
        {
            // An empty path means no photo or a removed one, so Foto is saved as null.
            if (string.IsNullOrEmpty(origen)) return null;
            // An unchanged path whose file still exists is kept without copying.
            if (string.Equals(origen, actual, StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(origen))
                return actual; // sigue siendo la misma foto
            // Any failure while copying returns the previous stored path, so a failed copy never
            // clears an existing photo.
            try
            {
                string ext = System.IO.Path.GetExtension(origen);
                if (string.IsNullOrEmpty(ext)) ext = ".png";
                string dest = System.IO.Path.Combine(AppPaths.ImagenesDirectory,
                              "mascota_" + Guid.NewGuid().ToString("N") + ext);
                System.IO.File.Copy(origen, dest, true);
                return dest;
            }
            catch { return actual; }
        }

        private void Guardar()
        {
            try
            {
                // When editing, the caller's own Mascota object receives the new values; a new pet
                // gets a fresh instance.
                var m = _item ?? new Mascota();
                var c = _cliente.SelectedItem as ClienteOpcion;
                m.Nombre = _nombre.Text;
                m.Especie = (_especie.Text ?? "").Trim();
                m.Raza = _raza.Text.Trim();
                m.Sexo = _sexo.SelectedIndex == 1 ? "macho" : _sexo.SelectedIndex == 2 ? "hembra" : "";
                m.Color = _color.Text.Trim();
                m.Microchip = _microchip.Text.Trim();
                m.Notas = _notas.Text.Trim();
                m.Esterilizado = _esterilizado.Checked;
                m.Tamano = _tamano.SelectedIndex == 2 ? "grande" : _tamano.SelectedIndex == 1 ? "mediano" : "chico";
                m.FechaNacimiento = _nacimiento.Checked ? (DateTime?)_nacimiento.Value.Date : null;
                // A non-numeric weight throws here, before the photo copy and the service calls,
                // and ends in the message box below.
                m.Peso = ParsePeso(_peso.Text);
                m.ClienteId = (c != null && c.Id > 0) ? (int?)c.Id : null;
                m.Activo = true;
                // The photo is handled after every field has been read, so a file is copied only
                // once the weight has parsed.
                m.Foto = GuardarFotoSiHaceFalta(_fotoPath, m.Foto);

                // For a new pet the id comes from Crear; for an existing one the Id is kept and
                // Actualizar writes the changes.
                MascotaId = _item == null ? _s.Mascotas.Crear(m) : m.Id;
                if (_item != null) _s.Mascotas.Actualizar(m);
                // The OK result is what tells the caller of ShowDialog that the pet was saved.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>Convierte el texto del peso a decimal; "" - null. Acepta la coma decimal regional y el punto.</summary>
        private static decimal? ParsePeso(string s)
        {
            // Null input is treated as empty, which yields a null weight.
            s = (s ?? "").Trim();
            if (s.Length == 0) return null;
            decimal v;
            // The current culture is tried first, so a string valid in both cultures is read with
            // the regional separators. No thousands separator is accepted, so "12.5" under a
            // comma-decimal culture is read by the invariant culture, not as 125.
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out v)) return v;
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out v)) return v;
            // The message reaches the user through the catch in Guardar.
            throw new ArgumentException("El peso debe ser un número (kg).");
        }

        /// <summary>
        /// Each label takes 24 pixels, and the input placed under it starts at the new y.
        /// </summary>
        private static void Etiqueta(Panel c, string e, ref int y) { c.Controls.Add(new Label { Text = e, Left = 20, Top = y, Width = 475 }); y += 24; }
        private static TextBox Campo(Panel c, string e, ref int y)
        {
            Etiqueta(c, e, ref y);
            // 52 pixels leave room for the text box plus the gap before the next label.
            var t = new TextBox { Left = 20, Top = y, Width = 475 }; c.Controls.Add(t); y += 52; return t;
        }
        private static ComboBox Combo(Panel c, string e, ref int y, bool editable, object[] items)
        {
            Etiqueta(c, e, ref y);
            // Editable combos use DropDown, which accepts free text; the others use DropDownList,
            // which allows only listed items.
            var d = new ComboBox { Left = 20, Top = y, Width = 475, DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList };
            if (items != null) d.Items.AddRange(items);
            c.Controls.Add(d); y += 52; return d;
        }

        /// <summary>
        /// Pairs a client id with the name shown in the owner combo.
        /// </summary>
        private class ClienteOpcion { public int Id { get; set; } public string Nombre { get; set; } }
    }
}
