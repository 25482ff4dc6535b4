using System.Drawing;
using System.Windows.Forms;

namespace MiVeterinaria.UI.Controls
{
    /// <summary>
    /// The product's logo. No artwork ships with the program, so it is a blank placeholder of the
    /// requested size.
    /// </summary>
    public static class IntegratedLogo
    {
        public static Control Create(int width, int height) =>
            new PictureBox { Size = new Size(width, height), Image = new Bitmap(width, height), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, AccessibleName = "Mi Veterinaria" };
    }
}
