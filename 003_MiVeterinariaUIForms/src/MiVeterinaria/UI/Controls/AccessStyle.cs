/*
 * Builds the pieces of the access screens: a fixed palette, fonts made on request, a bold accent
 * button styled through UiTheme, and a scrolling one-column TableLayoutPanel. A screen calls Stack
 * once and then Add for each control, in top-to-bottom order.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MiVeterinaria.UI.Controls
{
    /// <summary>
    /// The look of the access screens (first start, support, account): colours, fonts, and a
    /// one-column page where each control takes a full-width row.
    /// </summary>
    public static class AccessStyle
    {
        public static readonly Color Ink = Color.FromArgb(28, 37, 54);
        public static readonly Color Muted = Color.FromArgb(96, 108, 124);
        public static readonly Color Soft = Color.FromArgb(244, 247, 250);
        public static readonly Color Accent = Color.FromArgb(31, 111, 194);

        /// <summary>
        /// Every call returns a new Font, so no font object is shared between controls.
        /// </summary>
        public static Font Font(float size, FontStyle style = FontStyle.Regular) => new Font("Segoe UI", size, style);

        public static Button Action(string text)
        {
            var b = new Button { Text = text, Height = 40, AutoSize = false, Font = Font(10, FontStyle.Bold) };
            UiTheme.EstiloBoton(b, Accent);
            return b;
        }

        public static TableLayoutPanel Stack()
        {
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true, Padding = new Padding(24), BackColor = Color.White };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return t;
        }

        public static void Add(TableLayoutPanel page, Control control)
        {
            control.Dock = DockStyle.Fill;
            // RowCount is raised first so the control lands in the new last row, index RowCount -
            // 1. On an empty Stack the first control goes to row 0.
            page.RowCount++;
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.Controls.Add(control, 0, page.RowCount - 1);
        }

        /// <summary>
        /// A maximum width of 680 with height 0 makes the label wrap at 680 pixels and grow as tall
        /// as its text.
        /// </summary>
        public static Label Copy(string text, int size, bool bold = false) =>
            new Label { Text = text, AutoSize = true, MaximumSize = new Size(680, 0), Margin = new Padding(0, 0, 0, 10), ForeColor = bold ? Ink : Muted, Font = Font(size, bold ? FontStyle.Bold : FontStyle.Regular) };
    }
}
