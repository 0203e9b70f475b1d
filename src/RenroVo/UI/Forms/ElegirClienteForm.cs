/*
 * Loads every client with its balance once, then redraws the grid from that list on each keystroke
 * and returns the pick through Seleccionado. Each row's Tag carries its Cliente, so choosing reads
 * the object straight from the selected row. Both Cancel and Sin cliente leave Seleccionado null,
 * so callers tell them apart only by DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    // Selector de cliente para anotar un ticket a cuenta. Filtra por nombre o teléfono.
    public class ElegirClienteForm : Form
    {
        private readonly AppServices _s;
        private TextBox _txtBuscar;
        private DataGridView _grid;
        private List<Cliente> _todos;

        public Cliente Seleccionado { get; private set; }   // null = sin cliente (mostrador)

        public ElegirClienteForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Cliente del ticket";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(720, 520);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            _txtBuscar = new TextBox { Dock = DockStyle.Top, Height = 38, Font = new System.Drawing.Font("Segoe UI", 14F) };
            _txtBuscar.TextChanged += (a, b) => Pintar();
            // Enter picks the highlighted row without leaving the search box. Down moves focus
            // into the grid only when it has a row to land on.
            _txtBuscar.KeyDown += (a, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Elegir(); }
                else if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0) { e.SuppressKeyPress = true; _grid.Focus(); }
            };

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                BackgroundColor = System.Drawing.Color.White,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Nombre", HeaderText = "Cliente" });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Telefono", HeaderText = "Teléfono" });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Debe", HeaderText = "Debe" });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Puede", HeaderText = "Puede fiar" });
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Elegir(); };
            _grid.KeyDown += (a, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Elegir(); } };

            var panelBot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            var btnOk = new Button { Text = "Elegir (Enter)", Width = 200, Height = 44, Margin = new Padding(4) };
            UiTheme.EstiloBoton(btnOk);
            btnOk.Click += (a, e) => Elegir();
            var btnSinCliente = new Button { Text = "Sin cliente (mostrador)", Width = 220, Height = 44, Margin = new Padding(4) };
            UiTheme.EstiloBoton(btnSinCliente, UiTheme.TextoSuave);
            // A deliberate counter sale: OK with a null Seleccionado.
            btnSinCliente.Click += (a, e) => { Seleccionado = null; DialogResult = DialogResult.OK; Close(); };
            var btnCancelar = new Button { Text = "Cancelar", Width = 130, Height = 44, Margin = new Padding(4), DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            panelBot.Controls.Add(btnOk);
            panelBot.Controls.Add(btnSinCliente);
            panelBot.Controls.Add(btnCancelar);

            // The grid is added first, so it fills the space left between the search box and the
            // button bar.
            Controls.Add(_grid);
            Controls.Add(panelBot);
            Controls.Add(_txtBuscar);
            CancelButton = btnCancelar;
            Shown += (a, e) => _txtBuscar.Focus();
        }

        private void Cargar()
        {
            // Fetched once per opening; typing never queries again.
            _todos = _s.Cuentas.TodosConSaldo();
            Pintar();
        }

        private void Pintar()
        {
            string q = (_txtBuscar.Text ?? "").Trim();
            _grid.Rows.Clear();
            foreach (var c in _todos)
            {
                // A client stays when the trimmed text occurs in the name or phone, ignoring case;
                // null fields count as empty, and blank text keeps everyone.
                if (q.Length > 0
                    && (c.Nombre ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0
                    && (c.Telefono ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;

                // Debe shows a dash for a zero or negative balance. Puede shows available credit
                // only when a limit exists; a limit of 0 shows no se le fía.
                var idx = _grid.Rows.Add(c.Nombre, c.Telefono,
                    c.Saldo > 0m ? UiTheme.Money(c.Saldo) : "—",
                    c.LimiteCredito > 0m ? UiTheme.Money(c.CreditoDisponible) : "no se le fía");
                _grid.Rows[idx].Tag = c;
                // Marks a client red when there is a limit but no credit left, e.g. limit 500 and
                // available 0. Clients without a limit are never red.
                if (c.LimiteCredito > 0m && c.CreditoDisponible <= 0m)
                    _grid.Rows[idx].DefaultCellStyle.ForeColor = UiTheme.Peligro;   // ya está en su tope
            }
            // Preselecting the top match lets Enter in the search box pick it at once.
            if (_grid.Rows.Count > 0) _grid.Rows[0].Selected = true;
        }

        private void Elegir()
        {
            // With no rows, such as when the filter matches nothing, Enter or the button does
            // nothing and the form stays open.
            if (_grid.SelectedRows.Count == 0) return;
            Seleccionado = _grid.SelectedRows[0].Tag as Cliente;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
