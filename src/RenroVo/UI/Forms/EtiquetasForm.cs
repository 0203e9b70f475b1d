/*
 * Builds a price-label dialog in which the user picks an installed printer, the label's width and
 * height in millimetres, a copy count and whether to add a barcode, with a preview that redraws
 * whenever an input changes. The preview and the printout share one renderer, Dibujar, which draws
 * the whole label into a bitmap at a given dpi. The preview renders at 203 dpi and shrinks the
 * bitmap to fit the panel. Imprimir renders once at the printer's resolution, sets a custom paper
 * size with zero margins, and draws that same bitmap on every page until the copy count runs out.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Windows.Forms;
using RenroVo.Core.Models;
using RenroVo.Printing;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Etiquetas de precio de un producto (anaquel o exhibidor): nombre, precio y, si se pide, su
    /// código de barras Code 128. Se imprimen en cualquier impresora instalada, con la medida de
    /// la etiqueta en milímetros.
    /// </summary>
    public class EtiquetasForm : Form
    {
        /// <summary>
        /// Margin in millimetres. It is taken off each side of the label for the usable width and
        /// used above the text and below the text area when laying out the barcode.
        /// </summary>
        private const float Margen = 2f;
        private readonly Producto _producto;
        private readonly ComboBox _cboImpresora;
        private readonly TextBox _txtAncho, _txtAlto, _txtCopias;
        private readonly CheckBox _chkBarras;
        private readonly Panel _vista;
        private readonly Label _lblAviso;

        public EtiquetasForm(Producto producto)
        {
            _producto = producto;
            Text = "Etiquetas de precio";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(560, 470);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = _producto.Nombre, Left = 20, Top = 14, Width = 520, Height = 26, Font = UiTheme.FuenteGrande, AutoEllipsis = true });
            Controls.Add(new Label { Text = "Impresora", Left = 20, Top = 52, Width = 120 });
            _cboImpresora = new ComboBox { Left = 150, Top = 48, Width = 390, DropDownStyle = ComboBoxStyle.DropDownList };
            // If listing printers throws, the exception is swallowed and the combo keeps whatever
            // was added before the failure, possibly nothing.
            try
            {
                // A fresh PrinterSettings names the system's default printer, which is preselected
                // when it appears in the list.
                var predeterminada = new PrinterSettings().PrinterName;
                foreach (string imp in PrinterSettings.InstalledPrinters)
                {
                    int i = _cboImpresora.Items.Add(imp);
                    if (imp == predeterminada) _cboImpresora.SelectedIndex = i;
                }
            }
            catch (Exception) { }
            // Falls back to the first printer when the default is not listed. With no printers the
            // index stays at -1, and Imprimir then reports that none are installed.
            if (_cboImpresora.SelectedIndex < 0 && _cboImpresora.Items.Count > 0) _cboImpresora.SelectedIndex = 0;
            Controls.Add(_cboImpresora);

            _txtAncho = Campo("Ancho (mm)", 88, "50");
            _txtAlto = Campo("Alto (mm)", 124, "30");
            _txtCopias = Campo("Copias", 160, "1");
            // Starts checked only when the product has a non-blank barcode.
            _chkBarras = new CheckBox { Text = "Código de barras", Left = 150, Top = 194, Width = 250, Checked = !string.IsNullOrWhiteSpace(_producto.CodigoBarras) };
            _chkBarras.CheckedChanged += (a, b) => _vista.Invalidate();
            Controls.Add(_chkBarras);

            // Vista previa a escala de pantalla (4 px por mm).
            _vista = new Panel { Left = 20, Top = 226, Width = 520, Height = 150, BackColor = UiTheme.Fondo };
            // The panel repaints by calling Vista, which reads the inputs again on every repaint,
            // so Invalidate is all a change needs.
            _vista.Paint += (a, e) => Vista(e.Graphics);
            Controls.Add(_vista);
            _lblAviso = new Label { Left = 20, Top = 380, Width = 520, Height = 22, ForeColor = UiTheme.Peligro };
            Controls.Add(_lblAviso);

            var imprimir = new Button { Text = "Imprimir", Left = 20, Top = 408, Width = 200, Height = 44 };
            var cerrar = new Button { Text = "Cerrar", Left = 230, Top = 408, Width = 130, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(imprimir);
            UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
            imprimir.Click += (a, b) => Imprimir();
            Controls.Add(imprimir); Controls.Add(cerrar);
            // Esc triggers the Cerrar button, whose Cancel result closes the modal dialog.
            CancelButton = cerrar;
        }

        private TextBox Campo(string etiqueta, int top, string valor)
        {
            Controls.Add(new Label { Text = etiqueta, Left = 20, Top = top + 4, Width = 120 });
            var txt = new TextBox { Left = 150, Top = top, Width = 100, Text = valor };
            // _vista is created only after the three fields, so the handler uses a
            // null-conditional call.
            txt.TextChanged += (a, b) => _vista?.Invalidate();
            Controls.Add(txt);
            return txt;
        }

        /// <summary>
        /// Parses the trimmed text in the current culture and allows thousands separators and a
        /// sign. Empty or unparsable text yields 0, which Vista rejects as a size and Imprimir
        /// rejects as a copy count.
        /// </summary>
        private static decimal Leer(TextBox t)
            => decimal.TryParse((t.Text ?? "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var v) ? v : 0m;

        private void Vista(Graphics g)
        {
            _lblAviso.Text = "";
            // Clearing the warning first means a stale error disappears as soon as the inputs
            // become valid again.
            float ancho = (float)Leer(_txtAncho), alto = (float)Leer(_txtAlto);
            // Sizes outside the range from just above 0 up to 500 mm draw nothing, leaving the
            // panel blank.
            if (ancho <= 0 || alto <= 0 || ancho > 500 || alto > 500) return;
            // La vista se reduce si la etiqueta no cabe en el panel (4 px por mm como máximo).
            float escala = Math.Min(4f, Math.Min((_vista.Width - 8) / ancho, (_vista.Height - 8) / alto));
            // Example: a 50×30 mm label gives min(4, 512/50 = 10.24, 142/30 ≈ 4.73) = 4, so it is
            // drawn at 200×120 px. A 200×60 mm label gives min(2.56, 2.37), so about 2.37 px per
            // mm.
            try
            {
                // The bitmap is built at 203 dpi and then scaled down by DrawImage, so the preview
                // shows the same layout that is printed.
                using (var bmp = Dibujar(ancho, alto, 203f))
                    g.DrawImage(bmp, 4, 4, ancho * escala, alto * escala);
                // The gray rectangle marks the label's edge, since the label's white background
                // may not stand out against the panel.
                g.DrawRectangle(Pens.Gray, 4, 4, ancho * escala, alto * escala);
            }
            catch (ArgumentException ex) { _lblAviso.Text = ex.Message; }
        }

        /// <summary>
        /// Dibuja la etiqueta en una imagen a la resolución de la impresora, así las barras caen en
        /// puntos enteros y la imagen sirve igual para la vista y para imprimir.
        /// </summary>
        private Bitmap Dibujar(float ancho, float alto, float dpi)
        {
            // At 203 dpi this is about 7.99 dots per mm. Every millimetre value below is
            // multiplied by k to get bitmap pixels.
            float k = dpi / 25.4f;   // puntos por mm
            // Example: a 50 mm label leaves 46 mm between the side margins.
            float util = ancho - 2 * Margen;
            bool barras = _chkBarras.Checked;
            bool[] modulos = barras ? ProductLabel.Encode(_producto.CodigoBarras) : null;
            // The module width comes from ProductLabel, given the module count, the usable width
            // and the dpi. The bars below are drawn at that width.
            float modulo = barras ? ProductLabel.ModuleWidth(modulos.Length, util, dpi) : 0f;
            // Sin código, el texto usa todo el alto de la etiqueta.
            float altoTexto = barras ? alto * 0.55f : alto - 2 * Margen;
            // The bars get what remains after the top margin, the text area, the bottom margin and
            // a 3 mm strip for the digits. For 30 mm: text 16.5 mm, bars 30 − 2 − 16.5 − 2 − 3 =
            // 6.5 mm. For 15 mm: text 8.25 mm, bars −0.25 mm, which throws. The bars need a label
            // taller than about 15.6 mm.
            float altoBarras = alto - Margen - altoTexto - Margen - 3f;
            if (barras && altoBarras <= 0) throw new ArgumentException("La etiqueta es muy baja para el código de barras.");

            // The bitmap size is in printer dots, at least 1×1. At 203 dpi a 50×30 mm label
            // becomes 400×240.
            var bmp = new Bitmap(Math.Max(1, (int)Math.Round(ancho * k)), Math.Max(1, (int)Math.Round(alto * k)));
            // Stamping the dpi keeps the bitmap's physical size equal to the label's millimetres.
            bmp.SetResolution(dpi, dpi);
            using (var g = Graphics.FromImage(bmp))
            using (var centro = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
            {
                g.Clear(Color.White);
                // Products sold by weight get " / kg" after the price.
                string precio = UiTheme.Money(_producto.PrecioVenta) + (Core.Unidades.EsPorPeso(_producto.Unidad) ? " / kg" : "");
                // The name aims at 26% of the text height and the price at 42%. Fuente shrinks
                // either one until it fits the usable width.
                using (var fNombre = Fuente(g, _producto.Nombre, altoTexto * 0.26f * k, util * k))
                using (var fPrecio = Fuente(g, precio, altoTexto * 0.42f * k, util * k))
                {
                    g.DrawString(_producto.Nombre, fNombre, Brushes.Black, new RectangleF(Margen * k, Margen * k, util * k, altoTexto * 0.4f * k), centro);
                    // The name box covers the top 40% of the text area and the price box starts at
                    // 38%, so the two overlap slightly and the price sits close under the name.
                    g.DrawString(precio, fPrecio, Brushes.Black, new RectangleF(Margen * k, (Margen + altoTexto * 0.38f) * k, util * k, altoTexto * 0.62f * k), centro);
                }
                if (barras)
                {
                    // x centres the run of bars across the full label width in mm. y starts right
                    // where the text area ends.
                    float x = (ancho - modulos.Length * modulo) / 2f, y = Margen + altoTexto;
                    for (int i = 0; i < modulos.Length; i++)
                        if (modulos[i]) g.FillRectangle(Brushes.Black, (x + i * modulo) * k, y * k, modulo * k, altoBarras * k);
                    using (var fCodigo = new Font("Segoe UI", 2.2f * k, GraphicsUnit.Pixel))
                        g.DrawString(_producto.CodigoBarras, fCodigo, Brushes.Black, new RectangleF(Margen * k, (y + altoBarras) * k, util * k, 3f * k), centro);
                }
            }
            // The caller owns the bitmap and must dispose it. Both callers wrap it in using.
            return bmp;
        }

        /// <summary>Negrita del tamaño pedido, reducida si el texto no cabe a lo ancho.</summary>
        private static Font Fuente(Graphics g, string texto, float pixeles, float ancho)
        {
            // Bold Segoe UI sized in pixels, never below 1.
            var f = new Font("Segoe UI", Math.Max(1f, pixeles), FontStyle.Bold, GraphicsUnit.Pixel);
            float medido = g.MeasureString(texto ?? "", f).Width;
            if (medido <= ancho) return f;
            f.Dispose();
            // The font is scaled by the width ratio. Example: text measuring 500 px in a 368 px
            // box at 100 px becomes about 73.6 px. The oversized font is disposed first. The
            // caller disposes the returned font.
            return new Font("Segoe UI", Math.Max(1f, pixeles * ancho / medido), FontStyle.Bold, GraphicsUnit.Pixel);
        }

        private void Imprimir()
        {
            try
            {
                if (_cboImpresora.SelectedItem == null) throw new ArgumentException("No hay impresoras instaladas.");
                decimal ancho = Leer(_txtAncho), alto = Leer(_txtAlto);
                // The cast truncates a decimal copy count, so "2.7" becomes 2 copies. Values below
                // 1 or above 500 are rejected.
                int copias = (int)Leer(_txtCopias);
                if (copias < 1 || copias > 500) throw new ArgumentException("Las copias deben ser de 1 a 500.");
                using (var doc = new PrintDocument())
                {
                    doc.DocumentName = "Etiqueta " + _producto.Nombre;
                    doc.PrinterSettings.PrinterName = (string)_cboImpresora.SelectedItem;
                    // PaperSize expects hundredths of an inch, which is the unit
                    // ProductLabel.PaperUnits is given millimetres to produce.
                    doc.DefaultPageSettings.PaperSize = new PaperSize("Etiqueta", ProductLabel.PaperUnits(ancho), ProductLabel.PaperUnits(alto));
                    doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                    // With zero margins and the origin at the margins, drawing at 0,0 lands on the
                    // label's corner.
                    doc.OriginAtMargins = true;
                    // A resolution X that is not positive falls back to 203 dpi.
                    int dpi = doc.DefaultPageSettings.PrinterResolution.X > 0 ? doc.DefaultPageSettings.PrinterResolution.X : 203;
                    // Se arma antes de mandar nada a la impresora, así un error no deja un trabajo a medias.
                    using (var etiqueta = Dibujar((float)ancho, (float)alto, dpi))
                    {
                        // Example: with 3 copies, the handler runs three times, and restantes goes
                        // 2, 1, 0. The last run sets HasMorePages to false.
                        int restantes = copias;
                        doc.PrintPage += (a, e) =>
                        {
                            // Unidades de página: centésimas de pulgada.
                            e.Graphics.DrawImage(etiqueta, 0, 0, (float)ancho / 25.4f * 100f, (float)alto / 25.4f * 100f);
                            e.HasMorePages = --restantes > 0;
                        };
                        // Print runs the PrintPage handler for every page before it returns, so
                        // the bitmap is still alive inside its using block.
                        doc.Print();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, from validation to the print spooler, appears as a warning and the
                // dialog stays open.
                MessageBox.Show(this, ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
