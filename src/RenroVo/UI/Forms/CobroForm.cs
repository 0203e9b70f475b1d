/*
 * Collects how a sale total is paid, split among cash, card, transfer and, only when the customer
 * has credit, an amount charged to their account. Every edit to an amount box runs Recalcular,
 * which parses all boxes, shows the amount paid and the change or shortfall, and enables Aceptar
 * only for a valid mix. Aceptar repeats the same checks with message boxes, then fills Pagos and
 * EfectivoRecibido and closes with OK. Leaving every box blank counts as paying the exact total in
 * cash. The constructor must build the controls before calling Recalcular, because Recalcular
 * writes to the labels and the button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.Core.Dtos;
using RenroVo.Core.Enums;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Captura del cobro. Permite pago parcial o mixto: varios metodos (efectivo, tarjeta,
    /// transferencia) con <b>posibilidad de cubrir el total entre varios</b> metodos. Si queda un
    /// faltante, se puede <b>fiar a la cuenta</b> del cliente.
    /// </summary>
    public class CobroForm : Form
    {
        private readonly decimal _total;
        /// <summary>
        /// Never negative once the constructor runs; zero means the fiado box and its hint label
        /// are not created.
        /// </summary>
        private readonly decimal _creditoDisponible;
        private readonly string _clienteNombre;

        private TextBox _txtEfectivo;
        private TextBox _txtTarjeta;
        private TextBox _txtTransfer;
        private TextBox _txtFiado;     // existe solo si el cliente tiene credito disponible.
        private Label _lblPagado;      // "Pagado: $X"
        private Label _lblCambio;      // "Cambio: $X" o "Falta: $X"
        private Button _btnAceptar;

        /// <summary>Pagos parciales capturados (uno o varios metodos). Solo util cuando el formulario aceptó.</summary>
        public List<PagoInput> Pagos { get; private set; }

        /// <summary>Efectivo que entregó el cliente (para el recibo). 0 si pagó con tarjeta/transferencia/fiado.</summary>
        public decimal EfectivoRecibido { get; private set; }

        /// <summary>
        /// Walk-in customer: no name and zero credit, so the form has no fiado option.
        /// </summary>
        public CobroForm(decimal total) : this(total, null, 0m) { }

        /// <param name="total">Lo que se debe.</param>
        /// <param name="clienteNombre">Nombre del cliente (aparece junto al credito disponible). Null si es publico.</param>
        /// <param name="creditoDisponible">Lo mas que se le puede fiar. 0 o menos oculta la opcion de fiado.</param>
        public CobroForm(decimal total, string clienteNombre, decimal creditoDisponible)
        {
            _total = total;
            _clienteNombre = clienteNombre;
            // Clamping negatives to 0 lets HayCredito, and the credit-limit checks in Recalcular
            // and Aceptar, compare against a non-negative limit.
            _creditoDisponible = creditoDisponible > 0 ? creditoDisponible : 0m;
            ConstruirUi();
            Recalcular();
        }

        private bool HayCredito => _creditoDisponible > 0m;
        /// <summary>
        /// Returns the second coordinate when the fiado row exists, which pushes the controls below
        /// it down by 48 px (e.g. height 548 becomes 596).
        /// </summary>
        private int Y(int normal, int conFiado) => HayCredito ? conFiado : normal;

        private void ConstruirUi()
        {
            Text = "Cobro";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(440, Y(548, 596));
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var lblTotalTit = new Label { Text = "TOTAL A PAGAR", Left = 20, Top = 16, Width = 400, Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
            var lblTotal = new Label { Text = UiTheme.Money(_total), Left = 20, Top = 38, Width = 400, Height = 56, Font = UiTheme.FuenteTotal, ForeColor = UiTheme.Exito };

            _txtEfectivo = Campo("Efectivo", 108, "");
            _txtTarjeta  = Campo("Tarjeta", 158, "");
            _txtTransfer = Campo("Transferencia", 208, "");
            if (HayCredito)
            {
                // The fiado box sits at 258 and the credit hint label at 292 just under it, which
                // is why Y adds 48 to everything lower.
                _txtFiado = Campo("Fiar a cuenta", 258, "");
                Controls.Add(new Label
                {
                    Left = 150, Top = 292, Width = 270, Height = 18, ForeColor = UiTheme.TextoSuave,
                    Font = new Font("Segoe UI", 8f),
                    Text = _clienteNombre + ": hasta " + UiTheme.Money(_creditoDisponible)
                });
            }

            // Botones de monto rapido (acumulables para efectivo: +50, +100, ...).
            var flow = new FlowLayoutPanel { Left = 150, Top = Y(270, 318), Width = 270, Height = 40 };
            // Exacto replaces the cash amount with the total; the +N buttons below add to whatever
            // cash is already typed.
            AgregarRapido(flow, "Exacto", () => SetEfectivo(_total), 58);
            foreach (var extra in new decimal[] { 50m, 100m, 200m, 500m })
            {
                // Each iteration captures its own extra, so the four buttons add 50, 100, 200 and
                // 500 respectively.
                AgregarRapido(flow, "+" + extra.ToString("0"), () => SumarEfectivo(extra), 48);
            }

            _lblPagado = new Label { Left = 20, Top = Y(332, 380), Width = 400, Height = 26, Font = UiTheme.FuenteGrande };
            _lblCambio = new Label { Left = 20, Top = Y(362, 410), Width = 400, Height = 40, Font = new Font("Segoe UI", 18f, FontStyle.Bold), ForeColor = UiTheme.Exito };

            _btnAceptar = new Button { Text = "Aceptar (Enter)", Left = 20, Top = Y(446, 494), Width = 250, Height = 54 };
            var btnCancelar = new Button { Text = "Cancelar", Left = 286, Top = Y(446, 494), Width = 134, Height = 54, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(_btnAceptar);
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            _btnAceptar.Click += (_, __) => Aceptar();

            Controls.Add(lblTotalTit);
            Controls.Add(lblTotal);
            Controls.Add(flow);
            Controls.Add(_lblPagado);
            Controls.Add(_lblCambio);
            Controls.Add(_btnAceptar);
            Controls.Add(btnCancelar);
            // Enter goes through Aceptar; Cancel closes with DialogResult.Cancel and leaves Pagos
            // null.
            AcceptButton = _btnAceptar;
            CancelButton = btnCancelar;

            Shown += (_, __) => { _txtEfectivo.Focus(); _txtEfectivo.SelectAll(); };
        }

        private TextBox Campo(string etiqueta, int top, string valor)
        {
            Controls.Add(new Label { Text = etiqueta, Left = 20, Top = top + 4, Width = 120 });
            var txt = new TextBox { Left = 150, Top = top, Width = 270, Height = 30, Font = UiTheme.FuenteGrande, Text = valor };
            // The initial Text is set in the initializer before this handler is attached, so
            // Recalcular does not run while _lblPagado and the other controls created later are
            // still null.
            txt.TextChanged += (_, __) => Recalcular();
            Controls.Add(txt);
            return txt;
        }

        private void AgregarRapido(FlowLayoutPanel panel, string texto, Action accion, int ancho)
        {
            var b = new Button { Text = texto, Width = ancho, Height = 34, Margin = new Padding(2) };
            UiTheme.EstiloBoton(b, UiTheme.Acento);
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            b.Click += (_, __) => accion();
            panel.Controls.Add(b);
        }

        /// <summary>
        /// Writes two decimals in the current culture, the same culture TryParseMonto reads with;
        /// the explicit Recalcular also covers the case where the text is unchanged and TextChanged
        /// does not fire.
        /// </summary>
        private void SetEfectivo(decimal v) { _txtEfectivo.Text = v.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture); Recalcular(); }
        private void SumarEfectivo(decimal v)
        {
            // Unreadable cash text counts as 0, so "abc" followed by +50 gives 50.00.
            if (!TryParseMonto(_txtEfectivo.Text, out var actual)) actual = 0m;
            SetEfectivo(actual + v);
        }

        /// <summary>
        /// Blank input counts as a valid 0; "$" and spaces are removed and thousands separators are
        /// accepted, so in en-US "$ 1,250.50" reads as 1250.50, while negative values make it
        /// return false.
        /// </summary>
        private static bool TryParseMonto(string s, out decimal monto)
        {
            monto = 0m;
            if (string.IsNullOrWhiteSpace(s)) return true;   // vacio = 0
            s = s.Replace("$", "").Replace(" ", "").Trim();
            return decimal.TryParse(s, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out monto) && monto >= 0;
        }

        /// <summary>
        /// A missing fiado box counts as empty.
        /// </summary>
        private bool TodoVacio()
            => string.IsNullOrWhiteSpace(_txtEfectivo.Text) && string.IsNullOrWhiteSpace(_txtTarjeta.Text)
               && string.IsNullOrWhiteSpace(_txtTransfer.Text)
               && (_txtFiado == null || string.IsNullOrWhiteSpace(_txtFiado.Text));

        private bool TryFiado(out decimal fiado)
        {
            fiado = 0m;
            // Without a fiado box the amount is always 0 and valid.
            return _txtFiado == null || TryParseMonto(_txtFiado.Text, out fiado);
        }

        private void Recalcular()
        {
            // Sin capturar nada = pago exacto en efectivo: no mostramos "Falta" en rojo
            // hasta que el cajero haya escrito algún importe.
            if (TodoVacio())
            {
                _lblPagado.Text = "Pago exacto en efectivo";
                _lblCambio.Text = "Cambio: " + UiTheme.Money(0);
                _lblCambio.ForeColor = UiTheme.Acento;
                // The only condition left here is that the total is not negative.
                _btnAceptar.Enabled = _total >= 0;
                return;
            }

            // Any single unreadable or negative box invalidates the whole mix and disables
            // Aceptar.
            if (!TryParseMonto(_txtEfectivo.Text, out var efectivo)
                || !TryParseMonto(_txtTarjeta.Text, out var tarjeta)
                || !TryParseMonto(_txtTransfer.Text, out var transferencia)
                || !TryFiado(out var fiado))
            {
                _lblPagado.Text = "Revise los importes capturados";
                _lblCambio.Text = "Use números válidos y no negativos";
                _lblCambio.ForeColor = UiTheme.Peligro;
                _btnAceptar.Enabled = false;
                return;
            }

            var noEfectivo = tarjeta + transferencia + fiado;
            var pagado = efectivo + noEfectivo;                            // total entregado por todos los metodos
            // Change comes only out of cash: total 300, card 100, cash 500 gives noEfectivo 100,
            // cash needed 200, cambio 300; cash 150 gives -50, shown as "Falta".
            var cambio = efectivo - Math.Max(0m, _total - noEfectivo);     // efectivo sobrante (positivo) o faltante (negativo)

            _lblPagado.Text = fiado > 0m
                ? "Pagado: " + UiTheme.Money(pagado) + "   ·   fiado " + UiTheme.Money(fiado)
                : "Pagado: " + UiTheme.Money(pagado);

            // The 0.0001 tolerance keeps an amount equal to the limit from failing on a tiny
            // decimal difference.
            if (fiado > _creditoDisponible + 0.0001m)
            {
                _lblCambio.Text = "Se pasa del credito: maximo " + UiTheme.Money(_creditoDisponible);
                _lblCambio.ForeColor = UiTheme.Peligro;
                _btnAceptar.Enabled = false;
                return;
            }
            // Non-cash methods may not exceed the total, since change is only given back from
            // cash.
            if (noEfectivo > _total + 0.0001m)
            {
                _lblCambio.Text = "Tarjeta, transferencia o fiado exceden el total";
                _lblCambio.ForeColor = UiTheme.Peligro;
                _btnAceptar.Enabled = false;
                return;
            }

            _lblCambio.Text = cambio >= 0 ? "Cambio: " + UiTheme.Money(cambio) : "Falta: " + UiTheme.Money(-cambio);
            _lblCambio.ForeColor = cambio >= 0 ? UiTheme.Acento : UiTheme.Peligro;
            // A shortfall therefore both shows in red and disables Aceptar.
            _btnAceptar.Enabled = (pagado + 0.0001m) >= _total && _total >= 0;
        }

        /// <summary>
        /// Re-parses and re-checks every rule on its own instead of relying on the button state
        /// left by Recalcular.
        /// </summary>
        private void Aceptar()
        {
            if (!TryParseMonto(_txtEfectivo.Text, out var efectivo)
                || !TryParseMonto(_txtTarjeta.Text, out var tarjeta)
                || !TryParseMonto(_txtTransfer.Text, out var transferencia)
                || !TryFiado(out var fiado))
            {
                MessageBox.Show("Capture importes numéricos válidos y no negativos.", "Mi Carnicería",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // All blank means one cash payment equal to the total; with a total of 0 the loop
            // below adds no entries and Pagos ends up empty.
            if (TodoVacio()) efectivo = _total;   // sin escribir nada = pago exacto en efectivo

            if (fiado > _creditoDisponible + 0.0001m)
            {
                MessageBox.Show("A este cliente solo se le puede fiar " + UiTheme.Money(_creditoDisponible) + ".",
                    "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (tarjeta + transferencia + fiado > _total + 0.0001m)
            {
                MessageBox.Show("Los pagos con tarjeta, transferencia o fiado no pueden superar el total.", "Mi Carnicería",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Same tolerance as the other checks: paid 299.99995 against 300 still passes.
            if (efectivo + tarjeta + transferencia + fiado + 0.0001m < _total)
            {
                MessageBox.Show("El pago es menor al total.", "Mi Carnicería",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Methods with a zero amount are left out, and the fiado amount is stored as
            // MetodoPago.Credito.
            Pagos = new List<PagoInput>();
            if (efectivo > 0)      Pagos.Add(new PagoInput(MetodoPago.Efectivo, efectivo));
            if (tarjeta > 0)       Pagos.Add(new PagoInput(MetodoPago.Tarjeta, tarjeta));
            if (transferencia > 0) Pagos.Add(new PagoInput(MetodoPago.Transferencia, transferencia));
            if (fiado > 0)         Pagos.Add(new PagoInput(MetodoPago.Credito, fiado));
            // The full cash handed over, change included: total 300, card 100, cash 500 stores
            // 500, not 200.
            EfectivoRecibido = efectivo;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
