/*
 * Lets a user pick a product, enter or read a weight, and print scale labels for it. Choosing a
 * product or editing the weight text calls Refrescar, which calls Construir to build an
 * EtiquetaData and shows the amount and a printer preview. Imprimir builds the data again and
 * sends the requested copies to the printer. An optional scale reader is polled every 400 ms, but
 * that reading is only displayed. Labels use only the weight in the text box, filled by hand or by
 * TomarPeso. Construir also writes _lblAviso, which Imprimir then reads to explain why nothing was
 * printed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core;
using RenroVo.Core.Dtos;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Etiquetas de báscula: elige el producto, toma el peso y lo imprime.
    /// El código que lleva la etiqueta (con peso o con precio) lo arma el
    /// servicio EtiquetaBalanza con la configuración de la báscula.
    /// </summary>
    public class EtiquetaForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// Null means no scale is connected; the polling, the live label text and TomarPeso all
        /// check for this.
        /// </summary>
        private readonly Func<decimal> _leerBascula;
        /// <summary>
        /// Created only when a scale reader is given, so it stays null otherwise.
        /// </summary>
        private readonly Timer _timerBascula;

        /// <summary>
        /// Stays null until a product is chosen in the search dialog; Construir returns no label
        /// while it is null.
        /// </summary>
        private Producto _producto;

        private Label _lblProducto;
        private Label _lblPesoVivo;
        private Label _lblImporte;
        private Label _lblAviso;
        private TextBox _txtPeso;
        private TextBox _txtCopias;
        private TextBox _txtVista;

        public EtiquetaForm(AppServices s, Func<decimal> leerBascula = null)
        {
            _s = s;
            _leerBascula = leerBascula;
            ConstruirUi();

            if (_leerBascula != null)
            {
                // This is the Windows Forms timer, so Tick runs on the UI thread and
                // MostrarPesoVivo can set the label directly.
                _timerBascula = new Timer { Interval = 400 };
                _timerBascula.Tick += (a, b) => MostrarPesoVivo();
                _timerBascula.Start();
                // The timer is stopped and disposed when the form closes, so no more scale reads
                // happen after that.
                FormClosed += (a, b) => { _timerBascula.Stop(); _timerBascula.Dispose(); };
            }

            // The first refresh, with no product yet, shows the "Elija un producto" prompt.
            Refrescar();
        }

        private void ConstruirUi()
        {
            Text = "Etiquetas de báscula";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 560);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var arriba = new Panel { Dock = DockStyle.Top, Height = 172, Padding = new Padding(12) };

            var btnElegir = new Button { Text = "Elegir producto…", Left = 12, Top = 10, Width = 170, Height = 32 };
            UiTheme.EstiloBoton(btnElegir, UiTheme.Acento);
            btnElegir.Click += (a, b) => ElegirProducto();
            arriba.Controls.Add(btnElegir);

            _lblProducto = new Label
            {
                Left = 194, Top = 16, Width = 540, Height = 24, AutoEllipsis = true,
                Text = "(ningún producto seleccionado)", ForeColor = UiTheme.TextoSuave
            };
            arriba.Controls.Add(_lblProducto);

            arriba.Controls.Add(new Label { Text = "Peso:", Left = 12, Top = 60, Width = 50 });
            _txtPeso = new TextBox { Left = 66, Top = 56, Width = 100 };
            // Every keystroke rebuilds the label and its preview, so warnings and the amount
            // follow the typed weight.
            _txtPeso.TextChanged += (a, b) => Refrescar();
            arriba.Controls.Add(_txtPeso);

            var btnPeso = new Button { Text = "Tomar de la báscula", Left = 178, Top = 54, Width = 180, Height = 30 };
            UiTheme.EstiloBoton(btnPeso, UiTheme.Primario);
            btnPeso.Click += (a, b) => TomarPeso();
            arriba.Controls.Add(btnPeso);

            _lblPesoVivo = new Label
            {
                Left = 370, Top = 58, Width = 200, Height = 24, ForeColor = UiTheme.TextoSuave,
                Text = _leerBascula == null ? "Báscula no disponible" : "Báscula: —"
            };
            arriba.Controls.Add(_lblPesoVivo);

            arriba.Controls.Add(new Label { Text = "Copias:", Left = 596, Top = 60, Width = 60 });
            _txtCopias = new TextBox { Left = 660, Top = 56, Width = 60, Text = "1" };
            arriba.Controls.Add(_txtCopias);

            _lblImporte = new Label
            {
                Left = 12, Top = 96, Width = 722, Height = 34,
                Font = UiTheme.FuenteGrande, TextAlign = ContentAlignment.MiddleLeft
            };
            arriba.Controls.Add(_lblImporte);

            _lblAviso = new Label { Left = 12, Top = 134, Width = 722, Height = 32, ForeColor = UiTheme.Peligro };
            arriba.Controls.Add(_lblAviso);

            _txtVista = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 10f), BackColor = Color.White, TabStop = false
            };

            var abajo = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(12) };

            var btnImprimir = new Button { Text = "Imprimir etiqueta (F2)", Left = 12, Top = 8, Width = 220, Height = 44 };
            UiTheme.EstiloBoton(btnImprimir);
            btnImprimir.Click += (a, b) => Imprimir();
            abajo.Controls.Add(btnImprimir);

            var btnCerrar = new Button { Text = "Cerrar", Left = 244, Top = 8, Width = 120, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            abajo.Controls.Add(btnCerrar);

            // Fill primero para que el panel de arriba y el de abajo mantengan su fila.
            Controls.Add(_txtVista);
            Controls.Add(abajo);
            Controls.Add(arriba);

            CancelButton = btnCerrar;
            // KeyPreview lets F2 reach the form's KeyDown even while a text box has the focus.
            KeyPreview = true;
            KeyDown += (a, e) =>
            {
                if (e.KeyCode == Keys.F2) Imprimir();
            };
        }

        private void MostrarPesoVivo()
        {
            if (_leerBascula == null) return;
            decimal peso;
            // A failed poll is ignored: the label keeps its last text and the next tick tries
            // again.
            try { peso = _leerBascula(); } catch { return; }
            // A zero or negative reading shows a dash; 1.25 is shown as "Báscula: 1.250 kg".
            _lblPesoVivo.Text = peso > 0m ? "Báscula: " + peso.ToString("0.000") + " kg" : "Báscula: —";
        }

        private void TomarPeso()
        {
            if (_leerBascula == null)
            {
                MessageBox.Show("No hay báscula conectada.\n\n" +
                    "Configure el puerto en Configuración → Báscula, o escriba el peso a mano.",
                    "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            decimal peso;
            try { peso = _leerBascula(); }
            catch (Exception ex)
            {
                // A failed read, e.g. a disconnected scale, is shown here instead of escaping the click.
                MessageBox.Show("No se pudo leer la báscula: " + ex.Message, "Mi Carnicería",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A zero or negative reading is refused, so the text box only receives positive
            // weights from here.
            if (peso <= 0m)
            {
                MessageBox.Show("La báscula no está marcando peso. Coloque el producto e intente de nuevo.",
                    "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Setting the text fires TextChanged, which rebuilds the preview with the new weight.
            _txtPeso.Text = peso.ToString("0.000");
        }

        private void ElegirProducto()
        {
            Producto elegido = null;
            // The dialog is disposed by the using block; a cancel leaves elegido null and keeps
            // the current product.
            using (var f = new BuscarProductoForm(_s, ""))
                if (f.ShowDialog(this) == DialogResult.OK) elegido = f.Seleccionado;

            if (elegido == null) return;

            _producto = elegido;
            _lblProducto.Text = elegido.Nombre + "   ·   " + UiTheme.Money(elegido.PrecioVenta)
                                + " / " + elegido.Unidad + "   ·   clave "
                                + (string.IsNullOrWhiteSpace(elegido.Clave) ? "(sin clave)" : elegido.Clave);
            _lblProducto.ForeColor = UiTheme.Texto;
            Refrescar();
        }

        private decimal PesoCapturado()
        {
            decimal peso;
            // Empty or unparseable text counts as 0, which Construir treats as a missing weight.
            // The parse uses the current culture, the same one ToString uses in TomarPeso.
            return decimal.TryParse(_txtPeso.Text.Trim(), out peso) ? peso : 0m;
        }

        /// <summary>
        /// Arma la etiqueta con lo capturado. Devuelve null si faltan datos
        /// (producto, peso o un producto sin precio).
        /// </summary>
        private EtiquetaData Construir()
        {
            // The warning is cleared on each call, so after Construir it only holds a reason from
            // this call; Imprimir depends on that.
            _lblAviso.Text = "";
            if (_producto == null) return null;

            decimal peso = PesoCapturado();
            // A missing product or weight sets no warning; RefrescarInterno shows a prompt for
            // those cases instead.
            if (peso <= 0m) return null;

            if (_producto.PrecioVenta <= 0m)
            {
                _lblAviso.Text = "«" + _producto.Nombre + "» no tiene precio de venta. " +
                                 "Las piezas que solo entran a despiece no se etiquetan.";
                return null;
            }

            // The amount is rounded to cents with midpoint away from zero: 1.235 kg × 189.90 =
            // 234.5265, which gives 234.53.
            decimal importe = Math.Round(peso * _producto.PrecioVenta, 2, MidpointRounding.AwayFromZero);

            var bal = _s.Productos.LeerBalanzaConfig();
            string codigo;
            try
            {
                // A scale type of "precio", in any letter case, puts the amount in the code; any
                // other type puts the weight.
                bool pesoEnPrecio = string.Equals(bal.Tipo, "precio", StringComparison.OrdinalIgnoreCase);
                codigo = EtiquetaBalanza.ConstruirCodigo(
                    _producto.Clave,
                    pesoEnPrecio ? importe : peso,
                    bal);
            }
            catch (Exception ex)
            {
                // An error from building the code, for example a key the format can't hold,
                // becomes the warning and no label is built.
                _lblAviso.Text = ex.Message;
                return null;
            }

            // This is only a warning: the label is still returned and can be printed.
            if (!bal.Activa)
                _lblAviso.Text = "La lectura de códigos de báscula está apagada en Configuración: la etiqueta se " +
                                 "imprimirá, pero la caja no sabrá interpretarla.";

            var ahora = DateTime.Now;
            // A product's own shelf-life days override the configured default; when both are 0 or
            // less the label gets no expiry date.
            int diasCad = _producto.DiasCaducidad > 0
                ? _producto.DiasCaducidad
                : _s.Config.EtiquetaDiasCaducidad;

            return new EtiquetaData
            {
                NegocioNombre = _s.Config.NegocioNombre,
                Producto = _producto.Nombre,
                Peso = peso,
                Unidad = _producto.Unidad,
                PrecioUnitario = _producto.PrecioVenta,
                Importe = importe,
                CodigoBarras = codigo,
                Fecha = ahora,
                FechaEmpaque = ahora.Date,
                FechaCaducidad = diasCad > 0 ? ahora.Date.AddDays(diasCad) : (DateTime?)null,
                AnchoMm = _s.Config.TicketAncho
            };
        }

        private void Refrescar()
        {
            // Any exception from building or previewing is shown in the warning line, and the
            // amount and preview are cleared so no stale label stays visible.
            try { RefrescarInterno(); }
            catch (Exception ex)
            {
                _lblAviso.Text = ex.Message;
                _lblImporte.Text = "";
                _txtVista.Text = "";
            }
        }

        private void RefrescarInterno()
        {
            EtiquetaData etiqueta = Construir();
            if (etiqueta == null)
            {
                // When a product and weight are present but Construir still failed, the amount
                // line is left empty because _lblAviso already holds the reason.
                _lblImporte.Text = _producto == null ? "Elija un producto"
                    : (PesoCapturado() <= 0m ? "Capture o tome el peso" : "");
                _txtVista.Text = "";
                return;
            }

            _lblImporte.Text = "Importe: " + UiTheme.Money(etiqueta.Importe) + "   ·   " +
                               etiqueta.Peso.ToString("0.###") + " " + etiqueta.Unidad + " × " + UiTheme.Money(etiqueta.PrecioUnitario);
            // A multiline TextBox breaks lines only on Environment.NewLine, so bare "\n" from the
            // preview is converted.
            _txtVista.Text = _s.Printer.VistaPreviaEtiqueta(etiqueta).Replace("\n", Environment.NewLine);
            // The caret is put at the start with nothing selected, so the preview opens at its
            // top.
            _txtVista.SelectionStart = 0;
            _txtVista.SelectionLength = 0;
        }

        private void Imprimir()
        {
            // The label is rebuilt instead of reusing the preview, so the print uses the current
            // fields and the current time.
            EtiquetaData etiqueta = Construir();
            if (etiqueta == null)
            {
                // The warning set by Construir is shown when there is one; otherwise a generic
                // message asks for the product and weight.
                MessageBox.Show(_lblAviso.Text.Length > 0 ? _lblAviso.Text
                        : "Elija el producto y capture el peso antes de imprimir.",
                    "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int copias;
            // Text that isn't a number, or any count below 1, becomes 1 copy. A count above 20,
            // such as "25", cancels the whole print.
            if (!int.TryParse(_txtCopias.Text.Trim(), out copias) || copias < 1) copias = 1;
            if (copias > 20)
            {
                MessageBox.Show("Máximo 20 copias por vez.", "Mi Carnicería",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                string imp = _s.Config.TicketImpresora;
                // Each copy is a separate print call with the same data. If one call throws, the
                // remaining copies are skipped and the weight is kept, so the user can retry.
                for (int i = 0; i < copias; i++)
                    _s.Printer.ImprimirEtiqueta(etiqueta, imp);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Listo para la siguiente pieza: se limpia el peso y se queda el foco ahí.
            _txtPeso.Clear();
            // Focus returns to the weight box so the next piece can be typed or taken from the
            // scale.
            _txtPeso.Focus();
            Refrescar();
        }
    }
}
