/*
 * Shows the session's open cash drawer and its movement history, and records cash going in or out
 * of it. The constructor builds the controls first and then fills them from _s.Session.CajaActual
 * and _s.Caja.ListarMovimientos. Registrar checks that a drawer is open and parses the amount.
 * Withdrawals also need the caja.salida permission through PermisoHelper. Registrar then calls the
 * cash service and reloads the list. A closed drawer leaves the grid empty and says so in the
 * header.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Entradas y salidas de efectivo de la caja abierta de la sesión, con la lista de sus
    /// movimientos. La salida pide el permiso caja.salida.
    /// </summary>
    public class MovimientoCajaForm : Form
    {
        private readonly AppServices _s;
        private TextBox _txtMonto, _txtMotivo;
        private DataGridView _grid;
        private Label _lblCaja;

        public MovimientoCajaForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // Cargar writes into _grid and _lblCaja, so it must run after ConstruirUi has created
            // them.
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Caja - entradas y salidas de efectivo";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 540);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var cabecera = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.Primario };
            _lblCaja = new Label { Name = "lblCaja", ForeColor = Color.White, Font = UiTheme.FuenteGrande, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0) };
            cabecera.Controls.Add(_lblCaja);

            var captura = new Panel { Dock = DockStyle.Top, Height = 110, Padding = new Padding(10) };
            captura.Controls.Add(new Label { Text = "Monto:", Left = 12, Top = 16, Width = 70 });
            _txtMonto = new TextBox { Name = "txtMonto", Left = 90, Top = 12, Width = 140, Font = UiTheme.FuenteGrande };
            captura.Controls.Add(_txtMonto);
            captura.Controls.Add(new Label { Text = "Motivo:", Left = 244, Top = 16, Width = 60 });
            _txtMotivo = new TextBox { Name = "txtMotivo", Left = 306, Top = 12, Width = 436, Font = UiTheme.FuenteGrande };
            captura.Controls.Add(_txtMotivo);
            var btnEntrada = new Button { Name = "btnEntrada", Text = "Registrar entrada", Left = 90, Top = 56, Width = 200, Height = 40 };
            UiTheme.EstiloBoton(btnEntrada, UiTheme.Exito);
            btnEntrada.Click += (a, b) => Registrar(false);
            var btnSalida = new Button { Name = "btnSalida", Text = "Registrar salida", Left = 300, Top = 56, Width = 200, Height = 40 };
            UiTheme.EstiloBoton(btnSalida, UiTheme.Peligro);
            btnSalida.Click += (a, b) => Registrar(true);
            var btnCerrar = new Button { Name = "btnCerrar", Text = "Cerrar", Left = 602, Top = 56, Width = 140, Height = 40, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            captura.Controls.Add(btnEntrada);
            captura.Controls.Add(btnSalida);
            captura.Controls.Add(btnCerrar);
            CancelButton = btnCerrar;

            _grid = new DataGridView { Name = "gridMovimientos", Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.Columns.Add("Fecha", "Fecha");
            _grid.Columns.Add("Tipo", "Tipo");
            _grid.Columns.Add("Monto", "Monto");
            _grid.Columns.Add("Motivo", "Motivo");
            // Amounts are right-aligned so their digits line up.
            _grid.Columns["Monto"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // A FillWeight of 200, against the default 100, gives the reason column the widest
            // share when columns fill the grid.
            _grid.Columns["Motivo"].FillWeight = 200;

            // Added last to first in docking order: header on top, capture below it, grid fills.
            Controls.Add(_grid);
            Controls.Add(captura);
            Controls.Add(cabecera);
        }

        private void Cargar()
        {
            var caja = _s.Session.CajaActual;
            // Rows are cleared before the closed-drawer check, so a reload after the drawer closes
            // shows nothing stale.
            _grid.Rows.Clear();
            if (caja == null) { _lblCaja.Text = "Caja CERRADA"; return; }
            _lblCaja.Text = "Caja de " + caja.UsuarioNombre + " abierta desde " + caja.FechaApertura.ToString("dd/MM HH:mm") +
                "  (fondo " + UiTheme.Money(caja.MontoInicial) + ")";
            foreach (var m in _s.Caja.ListarMovimientos(caja.Id))
            {
                int r = _grid.Rows.Add(m.Fecha.ToString("dd/MM/yyyy HH:mm"), m.Tipo, UiTheme.Money(m.Monto), m.Motivo);
                // Rows are coloured by their Tipo text. A type other than "salida" or "entrada"
                // keeps the grid's default colour.
                if (m.Tipo == "salida") _grid.Rows[r].DefaultCellStyle.ForeColor = UiTheme.Peligro;
                else if (m.Tipo == "entrada") _grid.Rows[r].DefaultCellStyle.ForeColor = UiTheme.ExitoOscuro;
            }
        }

        private void Registrar(bool salida)
        {
            var caja = _s.Session.CajaActual;
            // The drawer is read again on each click because the session's drawer can change while
            // the window is open.
            if (caja == null) { MessageBox.Show("No hay caja abierta.", "Mi Carnicería"); return; }
            decimal monto;
            // A leading "$" and surrounding spaces are removed before parsing in the current
            // culture. In en-US, "$1,250.50" becomes 1250.50. No sign or range check is made here.
            if (!decimal.TryParse(_txtMonto.Text.Replace("$", "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out monto))
            {
                MessageBox.Show("Escriba un monto válido.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The permission prompt comes after the amount is validated, so a bad amount never
            // asks for authorisation. Entries need no permission.
            if (salida && !PermisoHelper.Asegurar(_s, this, Permisos.CajaSalida, "Registrar salida de efectivo")) return;
            try
            {
                // The movement is recorded against the signed-in user's id.
                if (salida) _s.Caja.RegistrarSalida(caja.Id, monto, _txtMotivo.Text, _s.Session.UsuarioActual.Id);
                else _s.Caja.RegistrarEntrada(caja.Id, monto, _txtMotivo.Text, _s.Session.UsuarioActual.Id);
                _txtMonto.Clear();
                _txtMotivo.Clear();
                // Inputs are cleared and the list reloaded only on success. On an error the typed
                // values stay for correction.
                Cargar();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
