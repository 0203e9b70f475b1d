/*
 * Shows the summary of the session's open register, works out the difference between counted and
 * expected cash as the user types, and closes the register through the cash service. The summary
 * is computed once in the constructor, so its figures do not change while the form is open.
 * MostrarDiferencia and Cerrar both read the same box through LeerContado. With no open register,
 * an empty summary is shown and closing is disabled; a successful close ends the dialog with OK.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Dtos;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Corte de la caja abierta de la sesión: resumen del turno, efectivo contado, diferencia y
    /// cierre. Quien llama recarga la caja de la sesión al volver.
    /// </summary>
    public class CorteCajaForm : Form
    {
        private readonly AppServices _s;
        private ResumenCorte _resumen;
        private TextBox _txtContado;
        private Label _lblDiferencia;

        public CorteCajaForm(AppServices s)
        {
            _s = s;
            Text = "Corte de caja";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(460, 560);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var caja = _s.Session.CajaActual;
            // With no open register, an empty ResumenCorte shows zeros, and the close button is
            // disabled further down.
            _resumen = caja != null ? _s.Caja.CalcularResumen(caja.Id) : new ResumenCorte();

            // y is the running top for each row; Fila moves it down 30 pixels per row.
            int y = 16;
            // The cashier name from the summary is preferred, then the register's own name, and
            // then empty text.
            Fila("Cajero", _resumen.CajeroNombre ?? (caja != null ? caja.UsuarioNombre : ""), ref y);
            // An unset opening date shows a dash instead of 01/01/0001.
            Fila("Apertura", _resumen.FechaApertura == default(DateTime) ? "—" : _resumen.FechaApertura.ToString("dd/MM/yyyy HH:mm"), ref y);
            Fila("Fondo inicial", UiTheme.Money(_resumen.MontoInicial), ref y);
            Fila("Ventas (" + _resumen.NumeroVentas + ")", UiTheme.Money(_resumen.TotalVentas), ref y);
            Fila("   Efectivo", UiTheme.Money(_resumen.TotalEfectivo), ref y);
            Fila("   Tarjeta", UiTheme.Money(_resumen.TotalTarjeta), ref y);
            Fila("   Transferencia", UiTheme.Money(_resumen.TotalTransferencia), ref y);
            Fila("Entradas de efectivo", UiTheme.Money(_resumen.TotalEntradas), ref y);
            Fila("Salidas de efectivo", UiTheme.Money(_resumen.TotalSalidas), ref y);
            var esperado = Fila("Efectivo esperado", UiTheme.Money(_resumen.EfectivoEsperado), ref y);
            esperado.Name = "lblEsperado";
            esperado.Font = UiTheme.FuenteGrande;

            y += 10;
            Controls.Add(new Label { Text = "Efectivo contado:", Left = 24, Top = y + 6, Width = 200, Font = UiTheme.FuenteGrande });
            _txtContado = new TextBox { Name = "txtEfectivoContado", Left = 236, Top = y, Width = 200, Font = UiTheme.FuenteGrande, TextAlign = HorizontalAlignment.Right };
            _txtContado.TextChanged += (a, b) => MostrarDiferencia();
            Controls.Add(_txtContado);
            y += 44;
            _lblDiferencia = new Label { Name = "lblDiferencia", Left = 24, Top = y, Width = 412, Height = 28, Font = UiTheme.FuenteGrande, TextAlign = ContentAlignment.MiddleRight };
            Controls.Add(_lblDiferencia);

            // Placed 60 pixels above the bottom of the fixed client size set above.
            var btnCerrarCaja = new Button { Name = "btnCerrarCaja", Text = "Cerrar caja", Left = 24, Top = ClientSize.Height - 60, Width = 200, Height = 44 };
            // DialogResult.Cancel lets this button close the dialog without a handler.
            var btnCancelar = new Button { Name = "btnCancelar", Text = "Cancelar", Left = 236, Top = ClientSize.Height - 60, Width = 200, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrarCaja, UiTheme.Peligro);
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            btnCerrarCaja.Enabled = caja != null;
            btnCerrarCaja.Click += (a, b) => Cerrar();
            Controls.Add(btnCerrarCaja);
            Controls.Add(btnCancelar);
            CancelButton = btnCancelar;
            Shown += (a, b) => _txtContado.Focus();
        }

        private Label Fila(string etiqueta, string valor, ref int y)
        {
            Controls.Add(new Label { Text = etiqueta, Left = 24, Top = y, Width = 220 });
            var v = new Label { Text = valor, Left = 236, Top = y, Width = 200, TextAlign = ContentAlignment.TopRight };
            Controls.Add(v);
            y += 30;
            return v;
        }

        private bool LeerContado(out decimal contado)
        {
            // A dollar sign is removed, and the rest is parsed in the current culture with group
            // separators allowed. For example, $1,250.50 reads as 1250.50 in a culture with comma
            // groups and a point for decimals.
            return decimal.TryParse(_txtContado.Text.Replace("$", "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out contado);
        }

        private void MostrarDiferencia()
        {
            decimal contado;
            // Unreadable input clears the label instead of leaving a stale difference.
            if (!LeerContado(out contado)) { _lblDiferencia.Text = ""; return; }
            // Positive is a surplus and negative a shortfall, as TurnosForm shows them.
            decimal dif = contado - _resumen.EfectivoEsperado;
            _lblDiferencia.Text = "Diferencia: " + UiTheme.Money(dif);
            // With 1000 expected, a count of 950 gives -50 in the danger colour, a count of 1020
            // gives 20 in the dark success colour, and an exact count uses the normal text colour.
            _lblDiferencia.ForeColor = dif < 0 ? UiTheme.Peligro : dif > 0 ? UiTheme.ExitoOscuro : UiTheme.Texto;
        }

        private void Cerrar()
        {
            decimal contado;
            if (!LeerContado(out contado))
            {
                MessageBox.Show("Escriba el efectivo contado.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The confirmation shows only the counted amount; the difference stays in the label.
            if (MessageBox.Show("¿Cerrar la caja con " + UiTheme.Money(contado) + " de efectivo contado?", "Mi Carnicería",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // The difference was already shown; the stored cut is listed in TurnosForm.
                _s.Caja.CerrarCaja(_s.Session.CajaActual.Id, contado, _s.Session.UsuarioActual.Id);
                // OK tells the caller that the register was closed; on an exception, the dialog
                // stays open and shows the message.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
