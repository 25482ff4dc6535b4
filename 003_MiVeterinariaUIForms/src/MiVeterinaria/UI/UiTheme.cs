/*
 * Holds the application's shared look. It keeps a mutable static colour palette switched by theme,
 * fixed fonts, the executable icon, and helpers that style buttons and grids or shrink a form to
 * the screen. The styling helpers read the palette fields when they are called. A control styled
 * before Aplicar runs keeps the old colours until it is styled again. Aplicar changes only the
 * primary, accent, header and sidebar colours. Background, panel, text and status colours stay the
 * same in every theme.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiVeterinaria.UI
{
    public static class UiTheme
    {
        // Paleta activa (se puede alternar entre temas)
        public static Color Fondo = Color.FromArgb(236, 239, 243);
        public static Color Panel = Color.White;
        public static Color Primario = Color.FromArgb(45, 125, 210);
        public static Color PrimarioOscuro = Color.FromArgb(31, 92, 158);
        public static Color Acento = Color.FromArgb(59, 139, 217);
        public static Color Header = Color.FromArgb(45, 125, 210);
        public static Color Sidebar = Color.FromArgb(27, 31, 36);
        public static Color SidebarHover = Color.FromArgb(45, 125, 210);
        public static Color SidebarActivo = Color.FromArgb(39, 174, 96);
        public static Color SidebarTexto = Color.FromArgb(228, 231, 235);
        public static Color Exito = Color.FromArgb(39, 174, 96);
        public static Color ExitoOscuro = Color.FromArgb(30, 142, 80);
        public static Color Peligro = Color.FromArgb(231, 76, 60);
        public static Color Advertencia = Color.FromArgb(243, 156, 18);
        public static Color Texto = Color.FromArgb(33, 37, 41);
        public static Color TextoSuave = Color.FromArgb(108, 117, 125);

        /// <summary>
        /// Holds whatever id was last passed to Aplicar, lowercased, even one that matched no case
        /// and so got the blue colours.
        /// </summary>
        public static string TemaActual { get; private set; } = "azul";

        /// <summary>
        /// Lists each theme id Aplicar recognises with its display name. Any other id falls back to
        /// blue.
        /// </summary>
        public static readonly (string id, string nombre)[] Temas = {
            ("azul", "Azul (claro)"),
            ("oscuro", "Azul noche (oscuro)"),
            ("verde", "Verde"),
            ("gris", "Gris")
        };

        /// <summary>
        /// Null or empty selects "azul". Other input is lowercased first, so "Verde" and "VERDE"
        /// both choose the green palette.
        /// </summary>
        public static void Aplicar(string tema)
        {
            TemaActual = string.IsNullOrEmpty(tema) ? "azul" : tema.ToLowerInvariant();
            switch (TemaActual)
            {
                case "oscuro":
                    Primario = Color.FromArgb(23, 55, 94);
                    PrimarioOscuro = Color.FromArgb(13, 32, 56);
                    Acento = Color.FromArgb(33, 80, 130);
                    Header = Color.FromArgb(17, 34, 58);
                    Sidebar = Color.FromArgb(9, 14, 22);
                    SidebarHover = Color.FromArgb(23, 55, 94);
                    break;
                case "verde":
                    Primario = Color.FromArgb(33, 140, 90);
                    PrimarioOscuro = Color.FromArgb(25, 110, 70);
                    Acento = Color.FromArgb(46, 160, 100);
                    Header = Color.FromArgb(33, 140, 90);
                    Sidebar = Color.FromArgb(24, 34, 29);
                    SidebarHover = Color.FromArgb(33, 140, 90);
                    break;
                case "gris":
                    Primario = Color.FromArgb(84, 92, 104);
                    PrimarioOscuro = Color.FromArgb(64, 71, 82);
                    Acento = Color.FromArgb(110, 118, 130);
                    Header = Color.FromArgb(74, 82, 94);
                    Sidebar = Color.FromArgb(40, 43, 48);
                    SidebarHover = Color.FromArgb(90, 98, 110);
                    break;
                default: // azul
                    Primario = Color.FromArgb(45, 125, 210);
                    PrimarioOscuro = Color.FromArgb(31, 92, 158);
                    Acento = Color.FromArgb(59, 139, 217);
                    Header = Color.FromArgb(45, 125, 210);
                    Sidebar = Color.FromArgb(27, 31, 36);
                    SidebarHover = Color.FromArgb(45, 125, 210);
                    break;
            }
        }

        public static readonly Font FuenteBase = new Font("Segoe UI", 10f, FontStyle.Regular);
        public static readonly Font FuenteTitulo = new Font("Segoe UI", 16f, FontStyle.Bold);
        public static readonly Font FuenteGrande = new Font("Segoe UI", 13f, FontStyle.Bold);
        public static readonly Font FuenteTotal = new Font("Segoe UI", 30f, FontStyle.Bold);

        /// <summary>
        /// The flag records that extraction was attempted, so a failed attempt leaves a cached null
        /// instead of being retried.
        /// </summary>
        private static Icon _appIcon;
        private static bool _appIconCargado;

        /// <summary>Icono del ejecutable (el mismo del .exe), reutilizable en las ventanas.</summary>
        public static Icon AppIcon
        {
            get
            {
                if (!_appIconCargado)
                {
                    // The flag is set before the attempt, so an exception still counts as loaded
                    // and later reads return null at once.
                    _appIconCargado = true;
                    try { _appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                    catch { _appIcon = null; }
                }
                return _appIcon;
            }
        }

        /// <summary>
        /// With no colour given, the current Primario is used. The hover and pressed colours come
        /// from whichever background was chosen: 15% lighter and 10% darker.
        /// </summary>
        public static void EstiloBoton(Button b, Color? color = null)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = color ?? Primario;
            b.ForeColor = Color.White;
            b.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.Height = 44;
            b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(b.BackColor, 0.15f);
            b.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(b.BackColor, 0.10f);
        }

        /// <summary>
        /// Applies the normal button style first, then replaces its height and font with larger
        /// ones. The order matters, because calling EstiloBoton afterwards would reset both.
        /// </summary>
        public static void EstiloBotonMenu(Button b)
        {
            EstiloBoton(b);
            b.Height = 90;
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
        }

        /// <summary>Botón del panel lateral de navegación.</summary>
        public static void EstiloBotonSidebar(Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            // The sidebar colours are read at call time, so buttons pick up the theme only if
            // styled after Aplicar.
            b.BackColor = Sidebar;
            b.ForeColor = SidebarTexto;
            b.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);
            b.TextAlign = ContentAlignment.MiddleLeft;
            b.TextImageRelation = TextImageRelation.ImageBeforeText;
            b.Padding = new Padding(16, 0, 0, 0);
            b.Height = 46;
            b.Margin = new Padding(0);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.MouseOverBackColor = SidebarHover;
            b.FlatAppearance.MouseDownBackColor = PrimarioOscuro;
        }

        /// <summary>
        /// Makes the grid read-only with single full-row selection and no add row. Columns fill the
        /// width, and headers use the current Primario.
        /// </summary>
        public static void EstiloGrid(DataGridView g)
        {
            g.BackgroundColor = Panel;
            g.BorderStyle = BorderStyle.None;
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = Primario;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Primario;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.ColumnHeadersHeight = 38;
            g.RowTemplate.Height = 34;
            g.DefaultCellStyle.Font = FuenteBase;
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(208, 228, 248);
            g.DefaultCellStyle.SelectionForeColor = Texto;
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(244, 247, 250);
            g.RowHeadersVisible = false;
            g.AllowUserToAddRows = false;
            g.AllowUserToResizeRows = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            g.ReadOnly = true;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.GridColor = Color.FromArgb(224, 228, 232);
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        }

        /// <summary>
        /// N2 follows the current culture's separators. For example, 1234.5 gives "$1,234.50" under
        /// an en-US culture.
        /// </summary>
        public static string Money(decimal valor) => "$" + valor.ToString("N2");

        /// <summary>Evita ventanas más grandes que la pantalla en equipos de 1366x768.</summary>
        public static void AjustarAlMonitor(Form form)
        {
            // The minimum size is lowered first because a form cannot be sized below its
            // MinimumSize. With a 1366x728 working area, a 1080x760 form becomes 1080x704.
            var area = Screen.FromControl(form).WorkingArea;
            form.MinimumSize = new Size(
                Math.Min(form.MinimumSize.Width, area.Width - 24),
                Math.Min(form.MinimumSize.Height, area.Height - 24));
            form.Size = new Size(
                Math.Min(form.Width, area.Width - 24),
                Math.Min(form.Height, area.Height - 24));
        }
    }
}
