/*
 * Holds four Windows Forms pieces. The first is a read-only record of a pet from another branch:
 * its consultation and vaccine grids are filled from the sync service when the form is built, and
 * its photo is downloaded on a background thread once the form is shown. The second is a product
 * search dialog that re-queries sellable products on every keystroke. The third is a logo editor
 * that checks an image and turns it into a PNG plus two printer bitmaps, which it hands over only
 * through Apply after a change. The fourth is a dialog that collects and confirms a new password.
 * The search and password dialogs report through DialogResult plus a public property the caller
 * reads after closing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>Expediente de una mascota de la red en solo lectura.</summary>
    public class ExpedienteRedForm : Form
    {
        private readonly AppServices _s;
        private readonly ExpMascotaRemota _m;
        /// <summary>
        /// Swapped from the background loader through BeginInvoke; its image is disposed when the
        /// form closes.
        /// </summary>
        private PictureBox _foto;

        public ExpedienteRedForm(AppServices s, ExpMascotaRemota m)
        {
            _s = s; _m = m;
            Text = "Expediente de " + (m.Nombre ?? "mascota") + " (solo lectura)";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(880, 600);
            MinimumSize = new Size(760, 520);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;

            // Controls are added in reverse visual order further down, because docking is resolved
            // from the last-added control back to the first; that way each Fill control gets only
            // the space the edge-docked ones leave.
            var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Header };
            header.Controls.Add(new Label
            {
                Text = "  🐾  " + (m.Nombre ?? "Mascota") + "   ·   " + m.SucursalNombre + " (solo lectura)",
                Dock = DockStyle.Fill, ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                TextAlign = ContentAlignment.MiddleLeft
            });

            var izq = new Panel { Dock = DockStyle.Left, Width = 300, Padding = new Padding(12), BackColor = UiTheme.Panel };
            _foto = new PictureBox { Dock = DockStyle.Top, Height = 200, SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(238, 240, 243) };
            var ficha = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft,
                Padding = new Padding(2, 10, 2, 2) };
            ficha.Text = Ficha(m);
            // The Fill label goes in before the Top picture box, so the photo takes the top 200
            // pixels and the details fill the rest.
            izq.Controls.Add(ficha);
            izq.Controls.Add(_foto);

            var tabs = new TabControl { Dock = DockStyle.Fill };

            var tConsultas = new TabPage("Consultas");
            var gCons = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(gCons);
            gCons.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gCons.Columns.Add(ColT("Folio", "Folio"));
            gCons.Columns.Add(ColT("Fecha", "Fecha"));
            gCons.Columns.Add(ColT("Motivo", "Motivo"));
            gCons.Columns.Add(ColT("Dx", "Diagnóstico"));
            gCons.Columns.Add(ColT("Tx", "Tratamiento"));
            gCons.Columns.Add(ColT("Vet", "Veterinario"));
            // Consultations are fetched synchronously while the form is built, using both the
            // branch id and the pet's uid; an empty sequence just leaves the grid with headers
            // only.
            foreach (var c in s.Sync.ExpedienteRemoto.ConsultasDe(m.SucursalId, m.Uid))
                gCons.Rows.Add(c.Folio, FechaCorta(c.Fecha), c.Motivo, c.Diagnostico, c.Tratamiento, c.Veterinario);
            tConsultas.Controls.Add(gCons);

            var tVac = new TabPage("Vacunas");
            var gVac = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(gVac);
            gVac.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gVac.Columns.Add(ColT("Tipo", "Tipo"));
            gVac.Columns.Add(ColT("Nombre", "Vacuna / producto"));
            gVac.Columns.Add(ColT("Fecha", "Aplicación"));
            gVac.Columns.Add(ColT("Prox", "Próxima"));
            gVac.Columns.Add(ColT("Vet", "Veterinario"));
            foreach (var v in s.Sync.ExpedienteRemoto.VacunasDe(m.SucursalId, m.Uid))
                gVac.Rows.Add(v.Tipo, v.Nombre, FechaCorta(v.FechaAplicacion), FechaCorta(v.ProximaDosis), v.Veterinario);
            tVac.Controls.Add(gVac);

            tabs.TabPages.Add(tConsultas);
            tabs.TabPages.Add(tVac);

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(6) };
            pie.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, () => Close()));

            var centro = new Panel { Dock = DockStyle.Fill };
            centro.Controls.Add(tabs);
            centro.Controls.Add(izq);
            Controls.Add(centro);
            Controls.Add(pie);
            Controls.Add(header);

            // Releases the photo bitmap on close; any error while disposing is swallowed so
            // closing cannot fail.
            FormClosed += (_, __) => { try { if (_foto.Image != null) { _foto.Image.Dispose(); _foto.Image = null; } } catch { } };
            // The download starts only after the form is shown and only when there is a photo
            // hash; otherwise the picture box stays on its grey background.
            if (!string.IsNullOrEmpty(m.FotoHash)) Shown += (_, __) => CargarFotoAsync(m.FotoHash);
        }

        /// <summary>
        /// Downloads the photo on a background thread and hands the decoded bitmap to the UI
        /// thread. Any failure, or an empty path from DescargarFoto, leaves the picture box
        /// unchanged.
        /// </summary>
        private void CargarFotoAsync(string hash)
        {
            new Thread(() =>
            {
                var path = _s.Sync.DescargarFoto(hash);
                if (string.IsNullOrEmpty(path)) return;
                try
                {
                    Image img;
                    // The image is copied into a new Bitmap so that the file stream and the
                    // temporary image can be closed at once; the copy does not depend on the file
                    // afterwards.
                    using (var fs = File.OpenRead(path)) using (var tmp = Image.FromStream(fs)) img = new Bitmap(tmp);
                    // BeginInvoke needs a window handle; when there is none, the bitmap nobody
                    // will show is disposed here instead.
                    if (IsHandleCreated) BeginInvoke(new Action(() =>
                    {
                        // The previous image is disposed only after the new one is assigned; if
                        // the assignment throws, the new bitmap is disposed so it is not leaked.
                        try { var prev = _foto.Image; _foto.Image = img; if (prev != null) prev.Dispose(); }
                        catch { img.Dispose(); }
                    }));
                    else img.Dispose();
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Builds the multi-line text of the side panel. Species, breed, sex, sterilized, owner and
        /// branch always appear (a null shows "-"); birth date, weight, colour, microchip and phone
        /// are left out when null or empty. Blank lines separate the owner and branch sections.
        /// </summary>
        private static string Ficha(ExpMascotaRemota m)
        {
            var t = "Especie: " + (m.Especie ?? "-") + "\r\n"
                  + "Raza: " + (m.Raza ?? "-") + "\r\n"
                  + "Sexo: " + (m.Sexo ?? "-");
            if (!string.IsNullOrEmpty(m.FechaNacimiento)) t += "\r\nNacimiento: " + FechaCorta(m.FechaNacimiento);
            if (!string.IsNullOrEmpty(m.Peso)) t += "\r\nPeso: " + m.Peso;
            if (!string.IsNullOrEmpty(m.Color)) t += "\r\nColor: " + m.Color;
            t += "\r\nEsterilizado: " + (m.Esterilizado ? "Sí" : "No");
            if (!string.IsNullOrEmpty(m.Microchip)) t += "\r\nMicrochip: " + m.Microchip;
            t += "\r\n\r\nDueño: " + (m.DuenoNombre ?? "-");
            if (!string.IsNullOrEmpty(m.DuenoTelefono)) t += "\r\nTel: " + m.DuenoTelefono;
            t += "\r\n\r\nSucursal: " + (m.SucursalNombre ?? "-");
            return t;
        }

        /// <summary>
        /// Turns a date string into dd/MM/yyyy when DateTime.TryParse (current culture) accepts it.
        /// Otherwise the first 10 characters are kept, so a string like "pendiente de revisión"
        /// becomes "pendiente "; shorter strings pass through unchanged, and blank ones give "".
        /// </summary>
        private static string FechaCorta(string f)
        {
            if (string.IsNullOrWhiteSpace(f)) return "";
            DateTime dt;
            if (DateTime.TryParse(f, out dt)) return dt.ToString("dd/MM/yyyy");
            return f.Length >= 10 ? f.Substring(0, 10) : f;
        }

        /// <summary>
        /// Columns are not sortable, so rows keep the order the remote store returned.
        /// </summary>
        private static DataGridViewTextBoxColumn ColT(string n, string h)
        {
            return new DataGridViewTextBoxColumn { Name = n, HeaderText = h, SortMode = DataGridViewColumnSortMode.NotSortable };
        }

        private static Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 140, Height = 40, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (_, __) => a();
            return b;
        }
    }

    /// <summary>
    /// Buscador por nombre del catálogo de productos vendibles.
    /// Enter elige el resultado seleccionado.
    /// </summary>
    public class BuscarProductoForm : Form
    {
        private readonly AppServices _s;
        private TextBox _txt;
        private DataGridView _grid;
        public Producto Seleccionado { get; private set; }
        /// <summary>
        /// Kept index-aligned with the grid rows: Buscar rebuilds both together, and Elegir maps a
        /// row index straight into this list.
        /// </summary>
        private System.Collections.Generic.List<Producto> _resultados = new System.Collections.Generic.List<Producto>();

        public BuscarProductoForm(AppServices s, string terminoInicial)
        {
            _s = s;
            Text = "Buscar producto";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(700, 500);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            // Text is set here, before TextChanged is subscribed, so the initial term fires no
            // search; the explicit Buscar call at the end of the constructor covers it.
            _txt = new TextBox
            {
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 14),
                Height = 36,
                Text = terminoInicial ?? ""
            };
            _txt.TextChanged += (_, __) => Buscar();
            _txt.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    // Enter picks the only result directly; with zero or several results it just
                    // moves focus to the grid. SuppressKeyPress keeps the key from reaching the
                    // text box.
                    if (_resultados.Count == 1) Elegir(0);
                    else { _grid.Focus(); }
                }
                else if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0)
                {
                    _grid.Focus();
                    _grid.CurrentCell = _grid.Rows[0].Cells[0];
                }
            };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Codigo", "Código", 130));
            _grid.Columns.Add(Col("Nombre", "Producto", 320, fill: true));
            _grid.Columns.Add(Col("Precio", "Precio", 110));
            _grid.Columns.Add(Col("Exist", "Exist.", 90));
            // Double-clicking the header gives RowIndex -1, which is ignored.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Elegir(e.RowIndex); };
            _grid.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Return && _grid.CurrentRow != null)
                {
                    e.SuppressKeyPress = true;
                    Elegir(_grid.CurrentRow.Index);
                }
            };

            var pie = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8) };
            var botonElegir = new Button { Text = "Elegir (Enter)", Dock = DockStyle.Right, Width = 160 };
            UiTheme.EstiloBoton(botonElegir);
            botonElegir.Click += (_, __) => { if (_grid.CurrentRow != null) Elegir(_grid.CurrentRow.Index); };
            pie.Controls.Add(botonElegir);

            Controls.Add(_grid);
            Controls.Add(pie);
            Controls.Add(_txt);

            // Must run after _grid exists, since Buscar fills it.
            Buscar();
            Shown += (_, __) => _txt.Focus();
        }

        /// <summary>
        /// With the grid's AutoSizeColumnsMode set to None, only the column marked fill stretches,
        /// and the others keep their pixel widths.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w, SortMode = DataGridViewColumnSortMode.NotSortable };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private void Buscar()
        {
            // Runs on every text change and replaces the whole result list, capped at 100 items,
            // with the trimmed term.
            _resultados = _s.Productos.BuscarVendibles(_txt.Text.Trim(), 100);
            _grid.Rows.Clear();
            foreach (var p in _resultados)
                _grid.Rows.Add(p.CodigoBarras, p.Nombre,
                    UiTheme.Money(p.PrecioVenta), p.Existencia.ToString("0.###"));
        }

        private void Elegir(int index)
        {
            // Guards against stale indexes, so nothing is chosen when the index falls outside the
            // current results.
            if (index < 0 || index >= _resultados.Count) return;
            Seleccionado = _resultados[index];
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>Editor opcional del logotipo del negocio para el ticket.</summary>
    public sealed class BusinessLogoEditor : UserControl
    {
        public const string PngKey = "negocio.logo_png";
        public const string Raster58Key = "negocio.logo_raster58";
        public const string Raster80Key = "negocio.logo_raster80";
        /// <summary>
        /// _png, _r58 and _r80 are base64 strings: empty means no logo, and _changed records
        /// whether Apply should write them back.
        /// </summary>
        private string _png, _r58, _r80; private bool _changed;
        private readonly PictureBox _preview; private readonly Label _status;
        /// <summary>
        /// Gets the current values, including unsaved ones, so a preview can show the logo before
        /// it is saved.
        /// </summary>
        public System.Action<string,string,string> PreviewRequested { get; set; }
        /// <summary>
        /// The get callback supplies the stored value for each settings key. Since _changed starts
        /// false, Apply writes nothing unless the user loads or removes a logo.
        /// </summary>
        public BusinessLogoEditor(Func<string,string> get)
        {
            Size = new Size(510, 215);
            Controls.Add(new Label { Text = "Logo del negocio para el ticket", Left = 0, Top = 0, Width = 500, Height = 25,
                Font = new Font(Font, FontStyle.Bold) });
            _preview = new PictureBox { Left = 0, Top = 30, Width = 180, Height = 110, BackColor = System.Drawing.Color.White,
                BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "Vista previa del logo" };
            Controls.Add(_preview);
            var select = new Button { Text = "Cargar logo...", Left = 195, Top = 30, Width = 170, Height = 36 };
            select.Click += (_, __) => Choose(); Controls.Add(select);
            var preview = new Button { Text = "Ver ticket", Left = 375, Top = 30, Width = 130, Height = 36 };
            preview.Click += (_, __) => PreviewRequested?.Invoke(_png, _r58, _r80); Controls.Add(preview);
            var remove = new Button { Text = "Quitar logo", Left = 195, Top = 77, Width = 170, Height = 36 };
            // Removing the logo stores empty strings rather than dropping the keys, and marks the
            // editor as changed.
            remove.Click += (_, __) => { _png = _r58 = _r80 = ""; _changed = true; ShowLogo(); }; Controls.Add(remove);
            _status = new Label { Left = 0, Top = 148, Width = 500, Height = 28 }; Controls.Add(_status);
            Controls.Add(new Label { Text = "PNG, JPG o BMP; hasta 5 MB y 4096 × 4096 píxeles.\nLa impresora térmica imprime el logo en blanco y negro.", Left = 0, Top = 177, Width = 500, Height = 36 });
            _png = get(PngKey); _r58 = get(Raster58Key); _r80 = get(Raster80Key); ShowLogo();
        }
        private void Choose()
        {
            using var d = new OpenFileDialog { Title = "Selecciona el logo de tu negocio",
                Filter = "Imágenes PNG, JPG o BMP|*.png;*.jpg;*.jpeg;*.bmp", CheckFileExists = true };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            try { LoadFile(d.FileName); }
            catch (Exception ex) { MessageBox.Show(this, "No se pudo cargar el logo. " + ex.Message,
                "Logo del negocio", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// Checks size, dimensions and format, then builds the stored PNG and the two printer
        /// bitmaps. The fields are assigned only after every step succeeds, so a thrown
        /// ArgumentException or decode error leaves the previous logo in place.
        /// </summary>
        public void LoadFile(string path)
        {
            // Checking the size on disk rejects files over 5 MB before they are read; the check on
            // the bytes also rejects empty files.
            if (new FileInfo(path).Length > 5 * 1024 * 1024) throw new ArgumentException("El archivo debe pesar como máximo 5 MB.");
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length == 0 || bytes.Length > 5 * 1024 * 1024) throw new ArgumentException("El archivo debe pesar como máximo 5 MB.");
            using var input = new System.IO.MemoryStream(bytes);
            // Decoding here also validates the image data; the format check below goes by the
            // decoded content, not by the file extension.
            using var probe = Image.FromStream(input, true, true);
            if (probe.Width > 4096 || probe.Height > 4096) throw new ArgumentException("La imagen debe medir como máximo 4096 × 4096 píxeles.");
            if (probe.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Png.Guid &&
                probe.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Jpeg.Guid &&
                probe.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Bmp.Guid) throw new ArgumentException("Usa una imagen PNG, JPG o BMP.");
            // Two sizes are produced: a 384×160 bound for the narrow bitmap and a 576×240 bound
            // for the wide bitmap, and the wide one is also saved as the preview PNG.
            using var small = Fit(probe, 384, 160);
            using var full = Fit(probe, 576, 240);
            using var pngStream = new System.IO.MemoryStream(); full.Save(pngStream, System.Drawing.Imaging.ImageFormat.Png);
            var png = Convert.ToBase64String(pngStream.ToArray());
            var r58 = Convert.ToBase64String(Raster(small)); var r80 = Convert.ToBase64String(Raster(full));
            _png = png; _r58 = r58; _r80 = r80; _changed = true; ShowLogo();
        }
        /// <summary>
        /// Scales the image down to fit the box while keeping its aspect ratio, and never scales
        /// up. For example, 1000×500 into 384×160 gives min(0.384, 0.32) = 0.32, which is 320×160.
        /// Each side is at least 1 pixel. The white fill flattens transparent areas to white.
        /// </summary>
        private static Bitmap Fit(Image src, int maxW, int maxH)
        {
            double scale = Math.Min(1, Math.Min((double)maxW / src.Width, (double)maxH / src.Height)); var b = new Bitmap(Math.Max(1, (int)(src.Width * scale)), Math.Max(1, (int)(src.Height * scale)));
            using var g = Graphics.FromImage(b); g.Clear(System.Drawing.Color.White); g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(src, 0,0,b.Width,b.Height); return b;
        }
        /// <summary>
        /// Packs the bitmap one bit per pixel after an 8-byte header: three fixed bytes, a zero
        /// byte, the row width in bytes (low byte first), then the height (low byte first). A width
        /// of 384 gives 48 bytes per row, and a width of 10 gives 2. Within each byte, the leftmost
        /// pixel sets the high bit.
        /// </summary>
        private static byte[] Raster(Bitmap b)
        {
            int rb = (b.Width + 7) / 8; var r = new byte[8 + rb * b.Height]; r[0]=29;r[1]=(byte)'v';r[2]=48;
            r[4]=(byte)rb;r[5]=(byte)(rb>>8);r[6]=(byte)b.Height;r[7]=(byte)(b.Height>>8);
            // Weighted brightness on a 0–255000 scale: a pixel whose value is below 160000 is
            // printed black. For example, grey (100,100,100) gives 100000 and is printed; white
            // gives 255000 and is left blank.
            for (int y=0;y<b.Height;y++) for (int x=0;x<b.Width;x++) { var c=b.GetPixel(x,y); if (c.R*299+c.G*587+c.B*114 < 160000) r[8+y*rb+x/8] |= (byte)(128>>(x%8)); }
            return r;
        }
        private void ShowLogo()
        {
            // Disposes the previous preview before decoding, so a failed decode leaves the preview
            // empty.
            _preview.Image?.Dispose(); _preview.Image = null;
            // Copies into a new Bitmap so that the memory stream can be closed while the preview
            // still holds a valid image.
            try { if(!String.IsNullOrEmpty(_png)) { using var ms=new System.IO.MemoryStream(Convert.FromBase64String(_png)); using var img=Image.FromStream(ms); _preview.Image=new Bitmap(img); } }
            catch { _status.Text = "Logo no legible. Puedes cargarlo de nuevo."; return; }
            // The pending-change message takes priority; otherwise the text depends on whether a
            // logo is present.
            _status.Text = _changed ? "Pulsa Guardar para aplicar el cambio." : _preview.Image == null ? "Sin logo: el ticket conserva el nombre del negocio." : "Logo guardado. Puedes cambiarlo o quitarlo.";
        }
        /// <summary>
        /// Writes all three keys together and only after a change; when the logo was removed, empty
        /// strings are written.
        /// </summary>
        public void Apply(System.Collections.Generic.IDictionary<string,string> values)
        { if (_changed) { values[PngKey]=_png;values[Raster58Key]=_r58;values[Raster80Key]=_r80; } }
        protected override void Dispose(bool disposing) { if(disposing) _preview.Image?.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>Cambio de contraseña inicial.</summary>
    public class CambioPasswordInicialForm : Form
    {
        private readonly TextBox _txtNueva;
        private readonly TextBox _txtConfirmar;
        public string NuevaPassword { get; private set; }

        public CambioPasswordInicialForm()
        {
            Text = "Cambiar contraseña inicial";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(430, 250);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = "Nueva contraseña (mínimo 8 caracteres)", Left = 24, Top = 24, Width = 370 });
            _txtNueva = new TextBox { Left = 24, Top = 50, Width = 380, UseSystemPasswordChar = true };
            Controls.Add(_txtNueva);

            Controls.Add(new Label { Text = "Confirmar contraseña", Left = 24, Top = 92, Width = 370 });
            _txtConfirmar = new TextBox { Left = 24, Top = 118, Width = 380, UseSystemPasswordChar = true };
            Controls.Add(_txtConfirmar);

            var botonGuardar = new Button { Text = "Guardar", Left = 106, Top = 174, Width = 140, Height = 44 };
            var botonCancelar = new Button { Text = "Cancelar", Left = 264, Top = 174, Width = 140, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(botonGuardar);
            UiTheme.EstiloBoton(botonCancelar, UiTheme.TextoSuave);
            botonGuardar.Click += (_, __) => Guardar();

            Controls.Add(botonGuardar);
            Controls.Add(botonCancelar);
            AcceptButton = botonGuardar;
            CancelButton = botonCancelar;
        }

        private void Guardar()
        {
            try
            {
                // Validation is expected to report problems by throwing; its message is what the
                // user sees in the warning box.
                MiVeterinaria.Services.AuthService.ValidarPasswordNueva(_txtNueva.Text);
                // Exact, case-sensitive comparison, so the confirmation must match character for
                // character.
                if (!string.Equals(_txtNueva.Text, _txtConfirmar.Text, StringComparison.Ordinal))
                    throw new ArgumentException("Las contraseñas no coinciden.");
                NuevaPassword = _txtNueva.Text;
                // The form closes only on success: the Save button has no DialogResult of its own,
                // and Cancel leaves NuevaPassword null.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Any failure keeps the dialog open and puts focus back on the new-password box.
                _txtNueva.Focus();
            }
        }
    }
}
