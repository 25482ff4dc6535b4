/*
 * A tabbed settings dialog with four pages built by helper methods. Cargar copies the current
 * values from _s.Config into the fields once every page exists. Guardar validates the input and
 * gathers every key into one dictionary, to which the logo editor adds its own keys. It then works
 * out which keys differ from the stored values, saves, reloads the config and applies the theme,
 * and records the changed key names in the audit log. VistaPrevia builds a sample ticket from the
 * unsaved fields and the logo shown in the editor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms
{
    /// <summary>
    /// Business data and logo, ticket, tax, folio, currency, backup folder and theme. Every key is
    /// saved together in one transaction; the cache is reloaded and the theme applied afterwards.
    /// </summary>
    public class ConfiguracionVetForm : Form
    {
        private readonly AppServices _s;
        private TextBox _nombre, _sucursal, _direccion, _telefono, _rfc, _mensaje, _tasa, _folio, _moneda, _carpeta;
        private ComboBox _ancho, _impresora, _tema;
        private CheckBox _cajon, _impuestoActivo, _impuestoIncluido;
        private BusinessLogoEditor _logo;

        public ConfiguracionVetForm(AppServices s)
        {
            _s = s;
            Text = "Configuración";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(600, 680);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(PaginaNegocio());
            tabs.TabPages.Add(PaginaTicket());
            tabs.TabPages.Add(PaginaVentas());
            tabs.TabPages.Add(PaginaSistema());

            // With right-to-left flow, Cancelar, added first, sits at the far right and Guardar to
            // its left.
            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft };
            var cancelar = new Button { Text = "Cancelar", Width = 130, Margin = new Padding(4), DialogResult = DialogResult.Cancel };
            var guardar = new Button { Text = "Guardar", Width = 150, Margin = new Padding(4) };
            UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            UiTheme.EstiloBoton(guardar, null);
            // Guardar has no DialogResult, so a failed validation keeps the dialog open. Guardar
            // sets OK itself only after saving.
            guardar.Click += (o, e) => Guardar();
            pie.Controls.Add(cancelar);
            pie.Controls.Add(guardar);
            CancelButton = cancelar;

            Controls.Add(tabs);
            Controls.Add(pie);
            // Cargar runs after the pages are built because it writes into every field they
            // create.
            Cargar();
        }

        private TabPage PaginaNegocio()
        {
            var p = Pagina("Negocio"); int y = 12;
            _nombre = Campo(p, "Nombre del negocio", ref y);
            _sucursal = Campo(p, "Subtítulo o sucursal (aparece bajo el nombre)", ref y);
            _direccion = Campo(p, "Dirección", ref y);
            _telefono = Campo(p, "Teléfono", ref y);
            _rfc = Campo(p, "RFC / identificación fiscal", ref y);
            // The logo editor reads its stored values through this lookup, with "" for a missing
            // key.
            _logo = new BusinessLogoEditor(k => _s.Config.Get(k, "")) { Left = 20, Top = y };
            _logo.PreviewRequested = VistaPrevia;
            p.Controls.Add(_logo);
            return p;
        }

        private TabPage PaginaTicket()
        {
            var p = Pagina("Ticket"); int y = 12;
            p.Controls.Add(new Label { Text = "Ancho del papel", Left = 20, Top = y, Width = 520 }); y += 24;
            _ancho = new ComboBox { Left = 20, Top = y, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 means 80 mm and index 1 means 58 mm. Cargar, Guardar and VistaPrevia use the
            // same mapping.
            _ancho.Items.AddRange(new object[] { "80 mm", "58 mm" });
            p.Controls.Add(_ancho); y += 48;
            p.Controls.Add(new Label { Text = "Impresora de tickets (vacío = la predeterminada)", Left = 20, Top = y, Width = 520 }); y += 24;
            // DropDown style lets a name be typed even if it isn't in the list. The empty first
            // item stands for the default printer.
            _impresora = new ComboBox { Left = 20, Top = y, Width = 520, DropDownStyle = ComboBoxStyle.DropDown };
            _impresora.Items.Add("");
            // Listing printers can fail where no print system is installed; the name can still be typed.
            try { foreach (string n in System.Drawing.Printing.PrinterSettings.InstalledPrinters) _impresora.Items.Add(n); } catch { }
            p.Controls.Add(_impresora); y += 48;
            _cajon = new CheckBox { Text = "Abrir el cajón de dinero al imprimir", Left = 20, Top = y, Width = 520 };
            p.Controls.Add(_cajon); y += 40;
            p.Controls.Add(new Label { Text = "Mensaje al pie del ticket", Left = 20, Top = y, Width = 520 }); y += 24;
            _mensaje = new TextBox { Left = 20, Top = y, Width = 520, Height = 90, Multiline = true, ScrollBars = ScrollBars.Vertical };
            p.Controls.Add(_mensaje);
            return p;
        }

        private TabPage PaginaVentas()
        {
            var p = Pagina("Impuesto y folio"); int y = 12;
            _impuestoActivo = new CheckBox { Text = "Cobrar impuesto en las ventas", Left = 20, Top = y, Width = 520 };
            p.Controls.Add(_impuestoActivo); y += 36;
            _tasa = Campo(p, "Tasa del impuesto (%)", ref y);
            _tasa.Width = 120;
            _impuestoIncluido = new CheckBox { Text = "Los precios ya incluyen el impuesto", Left = 20, Top = y, Width = 520 };
            p.Controls.Add(_impuestoIncluido); y += 44;
            _folio = Campo(p, "Prefijo del folio de venta", ref y);
            _folio.Width = 200;
            _moneda = Campo(p, "Símbolo de moneda", ref y);
            _moneda.Width = 120;
            return p;
        }

        private TabPage PaginaSistema()
        {
            var p = Pagina("Respaldo y tema"); int y = 12;
            _carpeta = Campo(p, "Carpeta de respaldos (vacío = carpeta de datos del programa)", ref y);
            _carpeta.Width = 420;
            // The button sits to the right of the folder box, 4 pixels higher so it lines up with
            // the box.
            var examinar = new Button { Text = "Examinar...", Left = 450, Top = _carpeta.Top - 4, Width = 90 };
            UiTheme.EstiloBoton(examinar, UiTheme.Acento);
            examinar.Height = 32; examinar.Font = UiTheme.FuenteBase;
            examinar.Click += (o, e) =>
            {
                // The folder dialog opens at the path currently typed.
                using (var d = new FolderBrowserDialog { Description = "Carpeta de respaldos", SelectedPath = _carpeta.Text })
                    if (d.ShowDialog(this) == DialogResult.OK) _carpeta.Text = d.SelectedPath;
            };
            p.Controls.Add(examinar);
            p.Controls.Add(new Label { Text = "Tema de colores", Left = 20, Top = y, Width = 520 }); y += 24;
            _tema = new ComboBox { Left = 20, Top = y, Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
            // Items follow the order of UiTheme.Temas, so SelectedIndex indexes that array
            // directly in Guardar.
            foreach (var t in UiTheme.Temas) _tema.Items.Add(t.nombre);
            p.Controls.Add(_tema);
            return p;
        }

        private void Cargar()
        {
            var c = _s.Config;
            _nombre.Text = c.NegocioNombre;
            _sucursal.Text = c.Get(ConfigKeys.NegocioSucursal, "");
            _direccion.Text = c.Get(ConfigKeys.NegocioDireccion, "");
            _telefono.Text = c.Get(ConfigKeys.NegocioTelefono, "");
            _rfc.Text = c.Get(ConfigKeys.NegocioRfc, "");
            // Any stored width other than 58 is shown as 80 mm.
            _ancho.SelectedIndex = c.TicketAncho == 58 ? 1 : 0;
            // The printer is set as text, so a stored name that isn't installed is still shown.
            _impresora.Text = c.TicketImpresora;
            _cajon.Checked = c.AbrirCajon;
            _mensaje.Text = c.Get(ConfigKeys.TicketMensaje, "");
            _impuestoActivo.Checked = c.ImpuestoActivo;
            // Stored as a fraction (0.16); shown as a percentage (16).
            _tasa.Text = (c.ImpuestoTasa * 100m).ToString("0.####", CultureInfo.CurrentCulture);
            _impuestoIncluido.Checked = c.ImpuestoIncluido;
            _folio.Text = c.Get(ConfigKeys.FolioPrefijo, "");
            _moneda.Text = c.MonedaSimbolo;
            _carpeta.Text = c.RespaldoCarpeta;
            // An unknown stored theme (for instance the old "claro") shows as the blue one, which
            // is what UiTheme.Aplicar falls back to.
            var tema = Array.FindIndex(UiTheme.Temas, t => t.id == c.Get(ConfigKeys.UiTema, "azul"));
            _tema.SelectedIndex = tema < 0 ? 0 : tema;
        }

        private void Guardar()
        {
            try
            {
                // Each validation failure throws an ArgumentException. The catch below shows its
                // message, nothing is saved and the dialog stays open.
                if (string.IsNullOrWhiteSpace(_nombre.Text)) throw new ArgumentException("Escribe el nombre del negocio.");
                decimal tasa;
                // After stripping spaces and a trailing "%", the rate is parsed with the current
                // culture first and then with the invariant culture. "16%" becomes 16.
                if (!decimal.TryParse(_tasa.Text.Trim().TrimEnd('%'), NumberStyles.Number, CultureInfo.CurrentCulture, out tasa) &&
                    !decimal.TryParse(_tasa.Text.Trim().TrimEnd('%'), NumberStyles.Number, CultureInfo.InvariantCulture, out tasa))
                    throw new ArgumentException("Escribe la tasa del impuesto como número, por ejemplo 16.");
                // 0 and 100 are both accepted.
                if (tasa < 0m || tasa > 100m) throw new ArgumentException("La tasa del impuesto debe estar entre 0 y 100 %.");
                if (string.IsNullOrWhiteSpace(_moneda.Text)) throw new ArgumentException("Escribe el símbolo de moneda.");
                var carpeta = _carpeta.Text.Trim();
                // A non-empty backup folder is created, together with any missing parent folders.
                // If creation fails, the exception is reported and nothing is saved.
                if (carpeta.Length > 0) Directory.CreateDirectory(carpeta);
                // With no theme selected (index -1), Math.Max falls back to the first theme.
                var tema = UiTheme.Temas[Math.Max(0, _tema.SelectedIndex)].id;

                // Every key is written, empty strings included. Checkboxes are stored as "1" or
                // "0", and the rate as an invariant fraction, so 16 becomes "0.16" and 7.5 becomes
                // "0.075".
                var valores = new Dictionary<string, string>
                {
                    [ConfigKeys.NegocioNombre] = _nombre.Text.Trim(),
                    [ConfigKeys.NegocioSucursal] = _sucursal.Text.Trim(),
                    [ConfigKeys.NegocioDireccion] = _direccion.Text.Trim(),
                    [ConfigKeys.NegocioTelefono] = _telefono.Text.Trim(),
                    [ConfigKeys.NegocioRfc] = _rfc.Text.Trim(),
                    [ConfigKeys.TicketAncho] = _ancho.SelectedIndex == 1 ? "58" : "80",
                    [ConfigKeys.TicketImpresora] = _impresora.Text.Trim(),
                    [ConfigKeys.TicketAbrirCajon] = _cajon.Checked ? "1" : "0",
                    [ConfigKeys.TicketMensaje] = _mensaje.Text.Trim(),
                    [ConfigKeys.ImpuestoActivo] = _impuestoActivo.Checked ? "1" : "0",
                    [ConfigKeys.ImpuestoTasa] = (tasa / 100m).ToString("0.######", CultureInfo.InvariantCulture),
                    [ConfigKeys.ImpuestoIncluido] = _impuestoIncluido.Checked ? "1" : "0",
                    [ConfigKeys.FolioPrefijo] = _folio.Text.Trim(),
                    [ConfigKeys.Moneda] = _moneda.Text.Trim(),
                    [ConfigKeys.RespaldoCarpeta] = carpeta,
                    [ConfigKeys.UiTema] = tema
                };
                // The logo editor adds its own keys to the same dictionary, so they are saved in
                // the same GuardarVarios call.
                _logo.Apply(valores);
                // The changed keys must be found before saving, because afterwards every value
                // would match what is stored. Get with a null default makes a missing key count as
                // changed.
                var cambios = valores.Where(kv => _s.Config.Get(kv.Key, null) != kv.Value).Select(kv => kv.Key).ToList();
                _s.Config.GuardarVarios(valores);
                // Recargar refreshes the cached values, such as NegocioNombre and ImpuestoTasa,
                // that other screens read.
                _s.Config.Recargar();
                UiTheme.Aplicar(tema);
                if (cambios.Count > 0)
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual?.Id, "configuracion.editar", "configuracion", null, string.Join(", ", cambios));
                MessageBox.Show("Configuración guardada. Los colores del tema se aplican al abrir cada ventana.", "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Veterinaria", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>A sample ticket with the data typed so far and the logo shown in the editor.</summary>
        private void VistaPrevia(string png, string raster58, string raster80)
        {
            // Uses the same mapping as Guardar: index 1 is 58 mm and anything else is 80 mm.
            var ancho = _ancho.SelectedIndex == 1 ? 58 : 80;
            // Fixed sample figures: one 150 line paid with 150 in cash, 200 received, 50 change.
            // The folio is the typed prefix followed by "000001", and the logo raster is picked to
            // match the paper width.
            var t = new TicketData
            {
                NegocioNombre = _nombre.Text.Trim(), LogoPng = png, LogoRaster = ancho == 58 ? raster58 : raster80,
                Sucursal = _sucursal.Text.Trim(), Direccion = _direccion.Text.Trim(), Telefono = _telefono.Text.Trim(),
                Rfc = _rfc.Text.Trim(), Mensaje = _mensaje.Text.Trim(), Folio = _folio.Text.Trim() + "000001",
                Fecha = DateTime.Now, Cajero = _s.Session.UsuarioActual?.Nombre ?? "", Subtotal = 150m, Total = 150m,
                Recibido = 200m, Cambio = 50m, MonedaSimbolo = _moneda.Text.Trim(), AnchoMm = ancho
            };
            t.Lineas.Add(new TicketLinea { Nombre = "Consulta general", Cantidad = 1, PrecioUnitario = 150m, Importe = 150m });
            t.Pagos.Add(new TicketPago { Metodo = "efectivo", Monto = 150m });
            // The preview is modal and disposed when closed. Nothing is saved by previewing.
            using (var f = new TicketPreviewForm(_s, t, "Vista previa del ticket")) f.ShowDialog(this);
        }

        /// <summary>
        /// AutoScroll lets a page scroll when its fields don't fit in the dialog.
        /// </summary>
        private static TabPage Pagina(string titulo) => new TabPage(titulo) { BackColor = UiTheme.Panel, AutoScroll = true };

        /// <summary>A label and a box below it; moves y down 66 pixels for the next field.</summary>
        private static TextBox Campo(Control p, string etiqueta, ref int y)
        {
            p.Controls.Add(new Label { Text = etiqueta, Left = 20, Top = y, Width = 520 });
            y += 24;
            var t = new TextBox { Left = 20, Top = y, Width = 520 };
            p.Controls.Add(t);
            y += 42;
            return t;
        }
    }
}
