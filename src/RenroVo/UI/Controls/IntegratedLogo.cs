using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RenroVo.UI.Controls
{
    /// <summary>PictureBox for the logo embedded as RenroVo.Logo.png.</summary>
    public class IntegratedLogo : PictureBox
    {
        private Image _own;

        /// <summary>A logo box of the given size showing the embedded logo, zoomed.</summary>
        public static IntegratedLogo Create(int width, int height)
        {
            var logo = new IntegratedLogo
            {
                Name = "LogoRenroVo",
                Size = new Size(width, height),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                AccessibleName = "Mi Carnicería",
                TabStop = false
            };
            using (var s = typeof(IntegratedLogo).Assembly.GetManifestResourceStream("RenroVo.Logo.png"))
            {
                if (s != null)
                {
                    // The image keeps reading its stream, so it gets a copy of its own.
                    var copia = new MemoryStream();
                    s.CopyTo(copia);
                    logo.Image = logo._own = Image.FromStream(copia);
                }
            }
            return logo;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _own?.Dispose();
            base.Dispose(disposing);
        }
    }
}
