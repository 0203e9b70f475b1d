/*
 * Edits the ticket logo through four setting values loaded with leer. Choosing an image builds, in
 * memory, a PNG preview and two printer rasters, remembers the file and marks a change. Removing
 * the logo blanks all four values. Apply writes them into the caller's dictionary only after a
 * change, first copying a newly chosen file into the logos folder. The preview button passes the
 * in-memory values, so a logo can be previewed before it is saved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using RenroVo.Data;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Logo del negocio para el ticket. Guarda una copia del archivo (negocio.logo_path), el logo
    /// como PNG en Base64 para la vista previa y dos rasters ESC/POS (GS v 0) en Base64, uno por
    /// ancho de papel, para imprimirlo.
    /// </summary>
    public class BusinessLogoEditor : UserControl
    {
        public const string ClaveRuta = "negocio.logo_path";
        public const string ClavePng = "ticket.logo_png";
        public const string ClaveRaster58 = "ticket.logo_raster58";
        public const string ClaveRaster80 = "ticket.logo_raster80";

        private readonly PictureBox _pic;
        private readonly Label _lblSinLogo;
        /// <summary>
        /// _archivoNuevo holds the chosen file until Apply copies it; _cambio is set by choosing or
        /// removing a logo and cleared by Apply.
        /// </summary>
        private string _ruta, _png, _r58, _r80, _archivoNuevo;
        private bool _cambio;

        /// <summary>Pide una vista previa del ticket con (png, raster 58 mm, raster 80 mm).</summary>
        public Action<string, string, string> PreviewRequested { get; set; }

        public BusinessLogoEditor(Func<string, string> leer)
        {
            Size = new Size(510, 215);
            _ruta = leer(ClaveRuta);
            _png = leer(ClavePng);
            _r58 = leer(ClaveRaster58);
            _r80 = leer(ClaveRaster80);

            Controls.Add(new Label { Text = "Logo del ticket (opcional)", Left = 0, Top = 0, Width = 400 });
            _pic = new PictureBox { Left = 0, Top = 24, Width = 240, Height = 150, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, SizeMode = PictureBoxSizeMode.Zoom };
            _lblSinLogo = new Label { Text = "Sin logo", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = UiTheme.TextoSuave };
            _pic.Controls.Add(_lblSinLogo);
            // The displayed bitmap is this control's own copy, so it is disposed together with the
            // PictureBox.
            _pic.Disposed += (a, b) => _pic.Image?.Dispose();
            Controls.Add(_pic);
            Controls.Add(Boton("Elegir imagen…", UiTheme.Acento, 24, Elegir));
            Controls.Add(Boton("Quitar logo", UiTheme.TextoSuave, 66, Quitar));
            Controls.Add(Boton("Vista previa en ticket", UiTheme.Primario, 108, () => PreviewRequested?.Invoke(_png, _r58, _r80)));
            Controls.Add(new Label { Text = "Se imprime en blanco y negro arriba del nombre del negocio.", Left = 0, Top = 182, Width = 500, ForeColor = UiTheme.TextoSuave });
            MostrarPng();
        }

        private Button Boton(string texto, Color color, int top, Action accion)
        {
            var b = new Button { Text = texto, Left = 256, Top = top, Width = 220, Height = 34 };
            UiTheme.EstiloBoton(b, color);
            b.Click += (a, e) => accion();
            return b;
        }

        /// <summary>Agrega las claves del logo a lo que se va a guardar, solo si cambió.</summary>
        public void Apply(IDictionary<string, string> datos)
        {
            // Without a change the dictionary is left untouched, so the stored values stay as they
            // were.
            if (!_cambio) return;
            if (_archivoNuevo != null)
            {
                // Nombre nuevo cada vez, así nunca se copia un archivo sobre sí mismo.
                var destino = Path.Combine(AppPaths.LogosDirectory, "logo-" + DateTime.Now.ToString("yyyyMMddHHmmss") + Path.GetExtension(_archivoNuevo));
                // Overwrites a file of the same name if one exists.
                File.Copy(_archivoNuevo, destino, true);
                _ruta = destino;
                _archivoNuevo = null;
            }
            // Null values become "", so missing settings and a removed logo are stored as empty
            // strings.
            datos[ClaveRuta] = _ruta ?? "";
            datos[ClavePng] = _png ?? "";
            datos[ClaveRaster58] = _r58 ?? "";
            datos[ClaveRaster80] = _r80 ?? "";
            _cambio = false;
        }

        private void Elegir()
        {
            using (var dlg = new OpenFileDialog { Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Se lee a memoria para no dejar el archivo bloqueado.
                    using (var ms = new MemoryStream(File.ReadAllBytes(dlg.FileName)))
                    using (var img = new Bitmap(ms))
                    {
                        // The preview PNG is fitted into 576×240; each raster is scaled separately
                        // from the original image.
                        using (var chico = Escalar(img, 576, 240))
                        using (var salida = new MemoryStream())
                        {
                            chico.Save(salida, ImageFormat.Png);
                            _png = Convert.ToBase64String(salida.ToArray());
                        }
                        // 384 dots wide for the 58 mm raster and 576 for 80 mm, both at most 240
                        // tall.
                        _r58 = Raster(img, 384);
                        _r80 = Raster(img, 576);
                    }
                    // The change is recorded only after the image was read and converted without
                    // an exception.
                    _archivoNuevo = dlg.FileName;
                    _cambio = true;
                    MostrarPng();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "No se pudo leer la imagen:\n" + ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void Quitar()
        {
            _ruta = _png = _r58 = _r80 = "";
            _archivoNuevo = null;
            _cambio = true;
            MostrarPng();
        }

        private void MostrarPng()
        {
            // The old image is disposed only after it is detached and replaced, so the PictureBox
            // never holds a disposed image.
            var anterior = _pic.Image;
            _pic.Image = null;
            if (!string.IsNullOrEmpty(_png))
            {
                // Image.FromStream needs its stream kept open, so a Bitmap copy is taken and the
                // stream is closed; a bad Base64 or image string leaves the box empty with "Sin
                // logo".
                try { using (var ms = new MemoryStream(Convert.FromBase64String(_png))) using (var img = Image.FromStream(ms)) _pic.Image = new Bitmap(img); }
                catch (Exception) { }
            }
            _lblSinLogo.Visible = _pic.Image == null;
            anterior?.Dispose();
        }

        /// <summary>Reduce la imagen para que quepa en ancho x alto, sin agrandarla.</summary>
        private static Bitmap Escalar(Image img, int maxAncho, int maxAlto)
        {
            // The factor is capped at 1 so the image is never enlarged: 1152×480 into 576×240
            // gives 0.5 (576×240), and 800×200 into 384×240 gives min(0.48, 1.2) = 0.48 (384×96).
            double f = Math.Min(1.0, Math.Min((double)maxAncho / img.Width, (double)maxAlto / img.Height));
            // Max(1, …) keeps each side at least one pixel after truncation.
            var bmp = new Bitmap(Math.Max(1, (int)(img.Width * f)), Math.Max(1, (int)(img.Height * f)));
            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, 0, 0, bmp.Width, bmp.Height);
            }
            return bmp;
        }

        /// <summary>
        /// Raster GS v 0: 1D 76 30 00, ancho en bytes y alto en puntos (little-endian), luego un bit
        /// por punto, 1 = negro. Lo transparente y lo claro quedan en blanco.
        /// </summary>
        private static string Raster(Image img, int maxAncho)
        {
            using (var bmp = Escalar(img, maxAncho, 240))
            {
                // Width rounds up to whole bytes: 384 dots give 48 bytes, and 100 dots give 13,
                // with the last 4 bits left white.
                int anchoBytes = (bmp.Width + 7) / 8, h = bmp.Height;
                var r = new byte[8 + anchoBytes * h];
                r[0] = 0x1D; r[1] = 0x76; r[2] = 0x30; r[3] = 0x00;
                // Low byte, then high byte: 48 bytes wide gives r[4]=48 and r[5]=0, and 240 rows
                // give r[6]=240 and r[7]=0.
                r[4] = (byte)(anchoBytes % 256); r[5] = (byte)(anchoBytes / 256); r[6] = (byte)(h % 256); r[7] = (byte)(h / 256);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        var c = bmp.GetPixel(x, y);
                        // Black needs alpha of at least 128 and a weighted brightness under 128:
                        // pure red (255,0,0) gives 255*299/1000 = 76 and prints black, while white
                        // gives 255 and stays blank.
                        if (c.A >= 128 && (c.R * 299 + c.G * 587 + c.B * 114) / 1000 < 128)
                            r[8 + y * anchoBytes + x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                return Convert.ToBase64String(r);
            }
        }
    }
}
