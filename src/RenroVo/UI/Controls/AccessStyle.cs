/*
 * Shared colours, a font factory and an accent-coloured action button used by the access screens.
 * AccessFormLayout builds its dialogs from these.
 */
using System.Drawing;
using System.Windows.Forms;
using RenroVo.UI.Forms;

namespace RenroVo.UI.Controls
{
    /// <summary>Look shared by the sign-in and first-run screens.</summary>
    public static class AccessStyle
    {
        public static readonly Color Ink = Color.FromArgb(29, 33, 49);
        public static readonly Color Muted = Color.FromArgb(79, 82, 105);
        public static readonly Color Accent = Color.FromArgb(190, 39, 52);

        /// <summary>
        /// Every call creates a new Segoe UI Font object.
        /// </summary>
        public static Font Font(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Segoe UI", size, style);
        }

        /// <summary>Flat accent button with the given text.</summary>
        public static Button Action(string text)
        {
            // The height of 38 is a default. AccessFormLayout.Button overrides it to 40.
            var b = new Button { Text = text, Height = 38, Font = Font(10F, FontStyle.Bold) };
            UiTheme.EstiloBoton(b, Accent);
            return b;
        }
    }
}
