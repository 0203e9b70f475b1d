/*
 * Shows customers' credit balances in one grid and the running ledger of the selected customer in
 * another, and lets the user record a payment or preview and print an account statement. Refrescar
 * reloads the customer list from _s.Cuentas, restores the earlier selection by id and then calls
 * MostrarDetalle. MostrarDetalle rebuilds the ledger and enables the two action buttons from the
 * balance and the movement count. Each customer row keeps its Cliente in Tag, which is how the
 * selection is read back. Abonar and ImprimirEstado both start from the selected customer, and
 * Abonar ends with a full Refrescar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Dtos;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Cuentas por cobrar (fiado): quiénes deben, cuánto, sus movimientos y el registro de los pagos.
    /// </summary>
    public class CuentasForm : Form
    {
        /// <summary>
        /// Shared services: accounts, the current session user and cash register, audit,
        /// configuration and printing.
        /// </summary>
        private readonly AppServices _s;
        private DataGridView _gClientes;
        private DataGridView _gMovs;
        private Label _lblTotal;
        private Label _lblDetalle;
        private Label _lblSaldo;
        private CheckBox _chkSoloDeudores;
        private Button _btnAbonar;
        private Button _btnEstado;

        public CuentasForm(AppServices s)
        {
            _s = s;
            // The UI must exist before Refrescar, which reads the checkbox and fills both grids
            // and labels.
            ConstruirUi();
            Refrescar();
        }

        private void ConstruirUi()
        {
            Text = "Fiado - cuentas por cobrar";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1080, 640);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            // --- Encabezado con el total por cobrar ---
            var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Primario };
            header.Controls.Add(new Label
            {
                Text = "  Fiado",
                ForeColor = Color.White,
                Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Left,
                Width = 220,
                TextAlign = ContentAlignment.MiddleLeft
            });
            _lblTotal = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                Font = UiTheme.FuenteGrande,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 16, 0)
            };
            header.Controls.Add(_lblTotal);
            // Docking is laid out from the back of the z-order, so without BringToFront the Fill
            // label would be placed before the left title and take the whole header.
            _lblTotal.BringToFront();

            // --- Lista de clientes (los que deben) ---
            _gClientes = Grid();
            _gClientes.Columns.Add(Col("Cliente", "Cliente", 200));
            _gClientes.Columns.Add(Col("Saldo", "Debe", 100));
            _gClientes.Columns.Add(Col("Limite", "Límite", 100));
            _gClientes.Columns.Add(Col("Disponible", "Le queda", 100));
            // Mono also raises SelectionChanged while the form is being disposed.
            _gClientes.SelectionChanged += (_, __) => { if (!Disposing && !IsDisposed) MostrarDetalle(); };

            // --- Movimientos del cliente elegido ---
            _gMovs = Grid();
            _gMovs.Columns.Add(Col("Fecha", "Fecha", 130));
            _gMovs.Columns.Add(Col("Concepto", "Concepto", 210));
            _gMovs.Columns.Add(Col("Cargo", "Fiado", 90));
            _gMovs.Columns.Add(Col("Abono", "Pagó", 90));
            _gMovs.Columns.Add(Col("Saldo", "Saldo", 90));

            // --- Panel izquierdo: la lista ---
            var pLista = new Panel { Dock = DockStyle.Left, Width = 520, Padding = new Padding(8) };
            _chkSoloDeudores = new CheckBox
            {
                Text = "Solo los que deben",
                Dock = DockStyle.Top,
                Height = 30,
                Checked = true
            };
            // Switching between debtors only and all customers reloads the list and keeps the same
            // customer selected if it is still listed.
            _chkSoloDeudores.CheckedChanged += (_, __) => Refrescar();
            // The grid is added before the checkbox so the Top checkbox docks first and the Fill
            // grid takes the space below it.
            pLista.Controls.Add(_gClientes);
            pLista.Controls.Add(_chkSoloDeudores);

            // --- Panel derecho: el detalle y los botones ---
            var pDetalle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            _lblDetalle = new Label { Dock = DockStyle.Top, Height = 26, Font = UiTheme.FuenteGrande };
            _lblSaldo = new Label { Dock = DockStyle.Top, Height = 26, ForeColor = UiTheme.TextoSuave };
            pDetalle.Controls.Add(_gMovs);
            pDetalle.Controls.Add(_lblSaldo);
            // Added last so it docks first and sits above the balance line, with the movements
            // grid filling the rest.
            pDetalle.Controls.Add(_lblDetalle);

            var pBtns = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(8) };
            _btnAbonar = Boton("Registrar pago", UiTheme.Exito, Abonar);
            _btnEstado = Boton("Estado de cuenta", UiTheme.Primario, ImprimirEstado);
            pBtns.Controls.Add(_btnAbonar);
            pBtns.Controls.Add(_btnEstado);
            pBtns.Controls.Add(Boton("Actualizar", UiTheme.Acento, Refrescar));
            pBtns.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, Close));

            Controls.Add(pDetalle);
            Controls.Add(pLista);
            Controls.Add(pBtns);
            // The header, added last, docks first across the full width, then the button bar at
            // the bottom, then the list on the left, and the detail fills what remains.
            Controls.Add(header);
        }

        /// <summary>
        /// The action is wrapped in the click handler, which lets method groups such as Abonar,
        /// Refrescar and Close be passed directly.
        /// </summary>
        private Button Boton(string texto, Color color, Action accion)
        {
            var b = new Button { Text = texto, Width = 200, Height = 44, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, color);
            b.Click += (_, __) => accion();
            return b;
        }

        /// <summary>
        /// Read-only grids with one full-row selection, so ClienteSeleccionado only ever has
        /// SelectedRows[0] to look at.
        /// </summary>
        private static DataGridView Grid()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
        }

        private static DataGridViewTextBoxColumn Col(string nombre, string titulo, int ancho)
        {
            return new DataGridViewTextBoxColumn { Name = nombre, HeaderText = titulo, Width = ancho };
        }

        private void Refrescar()
        {
            // The id is read before Rows.Clear, because clearing removes the selected row and its
            // Tag.
            int idAnterior = ClienteSeleccionadoId();
            _gClientes.Rows.Clear();

            List<Cliente> clientes = _chkSoloDeudores.Checked
                ? _s.Cuentas.Deudores()
                : _s.Cuentas.TodosConSaldo();

            foreach (var c in clientes)
            {
                // Customers whose LimiteCredito is zero or less show "no se le fía" and a dash
                // instead of an amount for the limit and the available credit.
                int i = _gClientes.Rows.Add(
                    c.Nombre,
                    UiTheme.Money(c.Saldo),
                    c.LimiteCredito > 0 ? UiTheme.Money(c.LimiteCredito) : "no se le fía",
                    c.LimiteCredito > 0 ? UiTheme.Money(c.CreditoDisponible) : "—");
                _gClientes.Rows[i].Tag = c;
                // Ya se le llegó al tope: se pinta para que no se le siga fiando sin darse cuenta.
                if (c.LimiteCredito > 0 && c.Saldo >= c.LimiteCredito)
                {
                    // For example, a limit of 500 and a balance of 500 turns the row red, and a
                    // balance of 499 does not.
                    _gClientes.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Peligro;
                }
            }

            // The total comes from the service, not from the visible rows, so it does not change
            // with the "Solo los que deben" filter.
            _lblTotal.Text = "Por cobrar: " + UiTheme.Money(_s.Cuentas.TotalPorCobrar());

            // Si ya había uno seleccionado, se conserva su selección.
            if (idAnterior > 0) Seleccionar(idAnterior);
            // Called directly so the ledger and buttons match the reloaded list even when no
            // SelectionChanged event fires.
            MostrarDetalle();
        }

        /// <summary>
        /// Linear scan by the Cliente in each row's Tag; the first match is selected and nothing
        /// changes if none matches.
        /// </summary>
        private void Seleccionar(int clienteId)
        {
            foreach (DataGridViewRow fila in _gClientes.Rows)
            {
                var c = fila.Tag as Cliente;
                if (c != null && c.Id == clienteId)
                {
                    fila.Selected = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Zero stands for "no selection", which Refrescar relies on by only restoring ids above
        /// zero.
        /// </summary>
        private int ClienteSeleccionadoId()
        {
            var c = ClienteSeleccionado();
            return c == null ? 0 : c.Id;
        }

        private Cliente ClienteSeleccionado()
        {
            if (_gClientes.SelectedRows.Count == 0) return null;
            var fila = _gClientes.SelectedRows[0];
            return fila.Tag as Cliente;
        }

        private void MostrarDetalle()
        {
            _gMovs.Rows.Clear();
            var cliente = ClienteSeleccionado();
            if (cliente == null)
            {
                _lblDetalle.Text = "Elija un cliente";
                _lblSaldo.Text = "";
                // With nothing selected there is no account to pay into or print, so both actions
                // are disabled.
                _btnAbonar.Enabled = false;
                _btnEstado.Enabled = false;
                return;
            }

            EstadoCuenta estado;
            try
            {
                estado = _s.Cuentas.ObtenerEstado(cliente.Id);
            }
            catch (Exception ex)
            {
                // On failure the message replaces the customer name and the ledger stays empty.
                _lblDetalle.Text = ex.Message;
                return;
            }

            _lblDetalle.Text = estado.ClienteNombre;
            _lblSaldo.Text = "Debe " + UiTheme.Money(estado.Saldo) +
                (estado.LimiteCredito > 0
                    ? "   ·   límite " + UiTheme.Money(estado.LimiteCredito) + "   ·   le queda " + UiTheme.Money(estado.CreditoDisponible)
                    : "   ·   sin línea de crédito");

            // Each movement's Efecto is added in the order the service returns them, and the Saldo
            // column shows the running total after that row; for example, Efecto values 300 and
            // then -100 show 300 and then 200.
            decimal acumulado = 0;
            foreach (var m in estado.Movimientos)
            {
                acumulado += m.Efecto;
                // Only "cargo" goes to the Fiado column; cancellations and payments both go to the
                // Pagó column.
                bool esCargo = m.Tipo == "cargo";
                string concepto = esCargo
                    ? (string.IsNullOrEmpty(m.Folio) ? "Venta fiada" : "Venta " + m.Folio)
                    : (m.Tipo == "cancelacion"
                        ? "Cancelación de " + (m.Folio ?? "venta")
                        : "Pago" + (string.IsNullOrEmpty(m.Metodo) ? "" : " en " + m.Metodo));
                // Notes are added to the concept of payments and cancellations only, never to
                // charges.
                if (!string.IsNullOrWhiteSpace(m.Nota) && !esCargo) concepto += " · " + m.Nota;

                _gMovs.Rows.Add(
                    m.Fecha.ToString("dd/MM/yyyy h:mm tt", System.Globalization.CultureInfo.CurrentCulture),
                    concepto,
                    esCargo ? UiTheme.Money(m.Monto) : "",
                    esCargo ? "" : UiTheme.Money(m.Monto),
                    UiTheme.Money(acumulado));
            }

            // A payment needs a positive balance, and a statement needs at least one movement.
            _btnAbonar.Enabled = estado.Saldo > 0;
            _btnEstado.Enabled = estado.Movimientos.Count > 0;
        }

        private void Abonar()
        {
            var cliente = ClienteSeleccionado();
            if (cliente == null) return;
            // The balance is read again from the service rather than from the row's Cliente, so
            // the dialog gets the current amount.
            decimal saldo = _s.Cuentas.Saldo(cliente.Id);
            if (saldo <= 0)
            {
                // Nothing is owed, so the list is reloaded to show that state instead of opening
                // the dialog.
                Refrescar();
                return;
            }

            using (var dlg = new AbonoForm(cliente.Nombre, saldo))
            {
                // Cancelling the dialog returns before the final Refrescar.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The movement is tied to a cash register only when one is open; otherwise it
                    // is stored with null.
                    int? cajaId = _s.Session.CajaActual == null ? (int?)null : _s.Session.CajaActual.Id;
                    CuentaMovimiento mov = _s.Cuentas.RegistrarAbono(
                        cliente.Id, dlg.Monto, dlg.Metodo, _s.Session.UsuarioActual.Id, cajaId, dlg.Nota);
                    // The audit entry uses the id of the movement that RegistrarAbono returns, so
                    // it runs only after the payment is stored.
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "abono", "cuenta_movimientos",
                        mov.Id.ToString(), cliente.Nombre + " abonó " + UiTheme.Money(dlg.Monto));
                    // Worked from the balance read before the dialog: a balance of 500 and a
                    // payment of 200 leaves 300, and a payment of 500 reports the customer as up
                    // to date.
                    var quedaDebiendo = saldo - dlg.Monto;
                    MessageBox.Show("Pago registrado.\n\n" + cliente.Nombre +
                        (quedaDebiendo > 0 ? " queda debiendo " + UiTheme.Money(quedaDebiendo) + "." : " queda al corriente."),
                        "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            // Runs after both a stored payment and a failed one, so the list, the total and the
            // ledger show what the service now holds.
            Refrescar();
        }

        private void ImprimirEstado()
        {
            var cliente = ClienteSeleccionado();
            if (cliente == null) return;
            try
            {
                // The statement is fetched fresh instead of reusing what MostrarDetalle showed;
                // the preview text is shown in TextoForm, which receives the print action for the
                // configured ticket printer.
                EstadoCuenta estado = _s.Cuentas.ObtenerEstado(cliente.Id);
                string negocio = _s.Config.NegocioNombre;
                string vista = _s.Printer.VistaPreviaEstadoCuenta(estado, negocio);
                using (var dlg = new TextoForm("Estado de cuenta - " + estado.ClienteNombre, vista,
                    () => _s.Printer.ImprimirEstadoCuenta(estado, negocio, _s.Config.TicketImpresora)))
                {
                    dlg.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
