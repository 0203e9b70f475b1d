/*
 * Takes a scanned or typed code and shows the product, its effective price, any promotion, and,
 * for weighed products, the weight and the amount to pay. Verificar resolves the code through
 * InterpretarEscaneo, falls back to BuscarProductoForm, and stores the product, the price and any
 * label weight in fields. MostrarPeso reads those fields right after Verificar and on every timer
 * tick, so a live scale reading keeps the amount current. The timer is stopped and disposed when
 * the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Verificador de precios: se escanea o escribe un código (etiquetas de báscula incluidas) y
    /// muestra el precio, la promoción vigente y, en productos a granel, el importe del peso.
    /// </summary>
    public class VerificadorPreciosForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// Optional scale reader. When it is null there is no live weight, and only label weights
        /// are shown.
        /// </summary>
        private readonly Func<decimal> _leerBascula;
        /// <summary>
        /// This is the WinForms Timer, whose Tick runs on the UI thread, so MostrarPeso can write
        /// to the labels directly.
        /// </summary>
        private readonly Timer _timer;
        private TextBox _txtCodigo;
        private Label _lblProducto, _lblPrecio, _lblPromocion, _lblPeso, _lblImporte;
        /// <summary>
        /// _producto and _precio are set by Verificar and read by MostrarPeso on every tick.
        /// </summary>
        private Producto _producto;
        private decimal _precio;
        /// <summary>Peso que trae una etiqueta de báscula; null = se lee la báscula en vivo.</summary>
        private decimal? _pesoEtiqueta;

        public VerificadorPreciosForm(AppServices s, Func<decimal> leerBascula = null)
        {
            _s = s;
            _leerBascula = leerBascula;
            ConstruirUi();
            // The live weight is only read while a weighed product is shown.
            _timer = new Timer { Interval = 400 };
            _timer.Tick += (a, b) => MostrarPeso();
            _timer.Start();
            FormClosed += (a, b) => { _timer.Stop(); _timer.Dispose(); };
        }

        private void ConstruirUi()
        {
            Text = "Verificador de precios";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 460);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;
            KeyPreview = true;

            var cabecera = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Primario };
            cabecera.Controls.Add(new Label { Text = "  Verificador de precios", ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            Controls.Add(cabecera);

            Controls.Add(new Label { Text = "Escanee o escriba el código y presione Enter:", Left = 24, Top = 72, Width = 592 });
            _txtCodigo = new TextBox { Name = "txtCodigo", Left = 24, Top = 96, Width = 592, Font = UiTheme.FuenteGrande };
            // SuppressKeyPress keeps the Enter key from also being passed on to the TextBox after
            // the lookup runs.
            _txtCodigo.KeyDown += (a, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Verificar(); } };
            Controls.Add(_txtCodigo);

            _lblProducto = Etiqueta("lblProducto", 144, 40, UiTheme.FuenteTitulo, UiTheme.Texto);
            _lblPrecio = Etiqueta("lblPrecio", 190, 56, UiTheme.FuenteTotal, UiTheme.Primario);
            _lblPromocion = Etiqueta("lblPromocion", 252, 30, UiTheme.FuenteGrande, UiTheme.ExitoOscuro);
            _lblPeso = Etiqueta("lblPeso", 296, 30, UiTheme.FuenteGrande, UiTheme.TextoSuave);
            _lblImporte = Etiqueta("lblImporte", 330, 44, UiTheme.FuenteTitulo, UiTheme.Texto);

            var btnCerrar = new Button { Name = "btnCerrar", Text = "Cerrar", Left = 476, Top = 398, Width = 140, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            Controls.Add(btnCerrar);
            // With the button's DialogResult set to Cancel, Esc closes the form.
            CancelButton = btnCerrar;
            // Focus is set once the form is shown, so the first scan lands in the code box.
            Shown += (a, b) => _txtCodigo.Focus();
        }

        /// <summary>
        /// Every result label shares the same left edge and width. Only the vertical position,
        /// height, font and colour vary.
        /// </summary>
        private Label Etiqueta(string nombre, int top, int alto, Font fuente, Color color)
        {
            var l = new Label { Name = nombre, Left = 24, Top = top, Width = 592, Height = alto, Font = fuente, ForeColor = color };
            Controls.Add(l);
            return l;
        }

        private void Verificar()
        {
            var texto = _txtCodigo.Text.Trim();
            if (texto.Length == 0) return;
            // Cleared so the next scan starts fresh, as in the sale screen.
            _txtCodigo.Clear();
            // The result carries the product, whether the code was a scale label (EsBalanza) and
            // the quantity encoded in it (Cantidad).
            var res = _s.Productos.InterpretarEscaneo(texto);
            var p = res.Producto;
            if (p == null)
            {
                // The search form opens with the scanned text. Cancelling it leaves p null.
                using (var f = new BuscarProductoForm(_s, texto))
                    if (f.ShowDialog(this) == DialogResult.OK && f.Seleccionado != null) p = f.Seleccionado;
            }
            _producto = p;
            // The label weight is kept only when a product was found. Otherwise it is null, and
            // MostrarPeso falls back to the live scale.
            _pesoEtiqueta = p != null && res.EsBalanza ? res.Cantidad : null;
            // Cleared before either branch, so a previous product's promotion or weight does not
            // stay on screen.
            _lblPromocion.Text = _lblPeso.Text = _lblImporte.Text = "";
            if (p == null)
            {
                _lblProducto.Text = "Producto no encontrado";
                _lblPrecio.Text = "";
                _txtCodigo.Focus();
                return;
            }
            decimal? promo = _s.Promociones.PrecioVigente(p.Id);
            // The promotion price wins when present. For example, a promotion of 89.90 over a
            // normal price of 98.50 shows 89.90, and the 98.50 appears in the promotion line.
            _precio = promo ?? p.PrecioVenta;
            // Weighed products show the weight unit from ParaPeso. Other products show their raw
            // unit, or nothing when it is empty.
            string unidad = Unidades.EsPorPeso(p.Unidad) ? " / " + Unidades.ParaPeso(p.Unidad) : (string.IsNullOrEmpty(p.Unidad) ? "" : " / " + p.Unidad);
            _lblProducto.Text = p.Nombre;
            _lblPrecio.Text = UiTheme.Money(_precio) + unidad;
            if (promo.HasValue)
                _lblPromocion.Text = "¡En promoción! Precio normal " + UiTheme.Money(p.PrecioVenta) + unidad;
            MostrarPeso();
            _txtCodigo.Focus();
        }

        private void MostrarPeso()
        {
            // Non-weighed products return at once, so the timer ticks do nothing while they are
            // shown.
            if (_producto == null || !Unidades.EsPorPeso(_producto.Unidad)) return;
            decimal peso = 0;
            // A label weight takes precedence over the scale. With neither, peso stays 0.
            if (_pesoEtiqueta.HasValue) peso = _pesoEtiqueta.Value;
            else if (_leerBascula != null)
            {
                // A failed read leaves the labels as they were.
                try { peso = _leerBascula(); } catch { return; }
            }
            if (peso <= 0)
            {
                // Without a scale nothing is shown. With a scale, the user is asked to place the
                // product.
                _lblPeso.Text = _leerBascula == null ? "" : "Coloque el producto en la báscula";
                _lblImporte.Text = "";
                return;
            }
            _lblPeso.Text = (_pesoEtiqueta.HasValue ? "Peso de la etiqueta: " : "Peso: ") + peso.ToString("0.000") + " " + Unidades.ParaPeso(_producto.Unidad);
            // Math.Round on a decimal rounds half to even. For example, 1.250 × 98.50 = 123.125
            // becomes 123.12.
            _lblImporte.Text = "Importe: " + UiTheme.Money(Math.Round(peso * _precio, 2));
        }
    }
}
