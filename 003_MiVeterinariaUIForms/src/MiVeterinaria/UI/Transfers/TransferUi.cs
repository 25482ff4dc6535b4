using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace MiVeterinaria.UI.Transfers
{
    /// <summary>The look of the transfer screens: the form, copy, action rows and read-only grids in UiTheme.</summary>
    public static class TransferUi
    {
        public static void Setup(Form form, string title, int width, int height)
        {
            form.Text = title; form.Icon = UiTheme.AppIcon; form.Font = UiTheme.FuenteBase; form.BackColor = UiTheme.Panel;
            form.StartPosition = FormStartPosition.CenterParent; form.AutoScaleMode = AutoScaleMode.Dpi;
            form.ClientSize = new Size(width, height); form.MinimumSize = new Size(Math.Min(width, 760), Math.Min(height, 520));
            UiTheme.AjustarAlMonitor(form);
        }

        public static Label Copy(string text, int size = 10, bool bold = false) =>
            new Label { Text = text, AutoSize = true, Margin = new Padding(0, 0, 0, 8), ForeColor = bold ? UiTheme.Texto : UiTheme.TextoSuave, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) };

        public static FlowLayoutPanel Row() =>
            new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = new Padding(0, 6, 0, 10) };

        public static Button Action(string text, string name, Action click, int width)
        {
            var b = new Button { Text = text, Name = name, Width = width, Height = 40, Margin = new Padding(0, 0, 10, 0) };
            UiTheme.EstiloBoton(b);
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>Columns are added by hand (Column), so only the bound properties they name are shown.</summary>
        public static DataGridView Grid(string name)
        {
            var g = new DataGridView { Name = name, Dock = DockStyle.Fill, AutoGenerateColumns = false };
            UiTheme.EstiloGrid(g);
            return g;
        }

        /// <summary>The column is named after the property it shows; the width is its share of the fill.</summary>
        public static void Column(DataGridView grid, string property, string header, int width) =>
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = property, DataPropertyName = property, HeaderText = header, MinimumWidth = 80, FillWeight = width, Width = width });

        /// <summary>An ISO UTC timestamp in local time ("dd/MM/yyyy HH:mm"); text that is not a date is shown as it came.</summary>
        public static string Date(string isoUtc)
        {
            DateTime d;
            return DateTime.TryParse(isoUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)
                ? (d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d).ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                : isoUtc;
        }
    }
}
