/*
 * Lists active products matching the search box, rerunning s.Productos.Buscar on every text
 * change. Each grid row keeps its Producto in Tag. Enter, a double-click or the button picks the
 * selected row, stores it in Seleccionado and closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    /// <summary>Buscador de productos activos por nombre, código o clave.</summary>
    public class BuscarProductoForm : Form
    {
        private readonly AppServices _s;
        private TextBox _txtBuscar;
        private DataGridView _grid;

        /// <summary>El producto elegido; null si se canceló.</summary>
        public Producto Seleccionado { get; private set; }

        public BuscarProductoForm(AppServices s, string texto = "")
        {
            _s = s;
            ConstruirUi();
            _txtBuscar.Text = texto ?? "";
            // Setting an empty Text raises no TextChanged, so this call fills the initial list;
            // with non-empty text the search runs twice.
            Buscar();
        }

        private void ConstruirUi()
        {
            Text = "Buscar producto";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 520);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            _txtBuscar = new TextBox { Dock = DockStyle.Top, Height = 38, Font = new Font("Segoe UI", 14F) };
            _txtBuscar.TextChanged += (a, b) => Buscar();
            _txtBuscar.KeyDown += (a, e) =>
            {
                // Enter picks from the box without leaving it; Down moves focus into the grid only
                // when there are rows.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Elegir(); }
                else if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0) { e.SuppressKeyPress = true; _grid.Focus(); }
            };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.Columns.Add("Codigo", "Código");
            _grid.Columns.Add("Nombre", "Producto");
            _grid.Columns.Add("Precio", "Precio");
            _grid.Columns.Add("Exist", "Exist.");
            _grid.Columns["Nombre"].FillWeight = 250;
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Elegir(); };
            _grid.KeyDown += (a, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Elegir(); } };

            var abajo = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            var btnOk = new Button { Text = "Elegir (Enter)", Width = 200, Height = 44, Margin = new Padding(4) };
            UiTheme.EstiloBoton(btnOk);
            btnOk.Click += (a, e) => Elegir();
            var btnCancelar = new Button { Text = "Cancelar", Width = 130, Height = 44, Margin = new Padding(4), DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            abajo.Controls.Add(btnOk);
            abajo.Controls.Add(btnCancelar);

            // Docked controls are laid out from the last added to the first, so the box takes the
            // top, the buttons take the bottom and the grid, added first, fills what is left.
            Controls.Add(_grid);
            Controls.Add(abajo);
            Controls.Add(_txtBuscar);
            CancelButton = btnCancelar;
            Shown += (a, e) => { _txtBuscar.Focus(); _txtBuscar.SelectionStart = _txtBuscar.TextLength; };
        }

        private void Buscar()
        {
            _grid.Rows.Clear();
            foreach (var p in _s.Productos.Buscar((_txtBuscar.Text ?? "").Trim()))
            {
                // Price is shown as money per unit; stock uses "0.###", so 2.5 shows as "2.5" and
                // 3 as "3".
                int r = _grid.Rows.Add(p.CodigoBarras, p.Nombre, UiTheme.Money(p.PrecioVenta) + " / " + p.Unidad, p.Existencia.ToString("0.###"));
                _grid.Rows[r].Tag = p;
            }
            // The first row is selected so that Enter picks the top match at once.
            if (_grid.Rows.Count > 0) _grid.Rows[0].Selected = true;
        }

        private void Elegir()
        {
            // With no row selected nothing happens, and Seleccionado keeps its value.
            if (_grid.SelectedRows.Count == 0) return;
            Seleccionado = _grid.SelectedRows[0].Tag as Producto;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
