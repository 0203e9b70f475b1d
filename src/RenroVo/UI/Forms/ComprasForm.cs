/*
 * Lists stock purchases filtered by a date range and by supplier. Cargar queries _s.Compras.Listar
 * with the two picker dates and the selected supplier Id (null for all), keeps the result in
 * _datos and adds one grid row per item in the same order. A double-click maps the row index back
 * into _datos and fetches that purchase again to show its lines in a message box. Nueva opens
 * NuevaCompraForm and, on OK, reloads both the supplier list and the purchases. The constructor
 * builds the UI, which also fills the supplier combo, before the first Cargar reads the selection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    /// <summary>Listado de compras (entradas de mercancia) con filtro por rango y proveedor.</summary>
    public class ComprasForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde;
        private DateTimePicker _dtHasta;
        private ComboBox _cboProveedor;
        private DataGridView _grid;
        /// <summary>
        /// Kept in step with the grid: row i shows _datos[i], which VerDetalle relies on.
        /// </summary>
        private List<Compra> _datos = new List<Compra>();

        public ComprasForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Compras";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(820, 560);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var top = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8) };

            top.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 18, Width = 32 });
            // The default range is the last 30 days up to today.
            _dtDesde = new DateTimePicker { Left = 44, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            top.Controls.Add(new Label { Text = "Al:", Left = 174, Top = 18, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 202, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            top.Controls.Add(_dtDesde);
            top.Controls.Add(_dtHasta);

            _cboProveedor = new ComboBox { Left = 336, Top = 14, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            top.Controls.Add(_cboProveedor);

            var btnBuscar = new Button { Text = "Filtrar", Left = 566, Top = 12, Width = 90, Height = 32 };
            UiTheme.EstiloBoton(btnBuscar, UiTheme.Acento);
            // Set again after EstiloBoton so the button stays 32 px high within the 56 px top bar.
            btnBuscar.Height = 32;
            btnBuscar.Click += (_, __) => Cargar();

            var btnNueva = new Button { Text = "Nueva compra", Left = 664, Top = 12, Width = 140, Height = 32 };
            UiTheme.EstiloBoton(btnNueva);
            btnNueva.Height = 32;
            btnNueva.Click += (_, __) => Nueva();

            top.Controls.Add(btnBuscar);
            top.Controls.Add(btnNueva);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Fixed column widths; only the column created with fill gets the leftover space.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Id", "#", 60));
            _grid.Columns.Add(Col("Fecha", "Fecha", 160));
            _grid.Columns.Add(Col("Proveedor", "Proveedor", 240, fill: true));
            _grid.Columns.Add(Col("Usuario", "Registró", 160));
            _grid.Columns.Add(Col("Total", "Total", 140));
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) VerDetalle(); };

            // The Fill grid is added before the Top panel so the grid takes the space left below
            // the panel.
            Controls.Add(_grid);
            Controls.Add(top);

            // Runs before the constructor's Cargar so item 0 is already selected.
            CargarProveedores();
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            // A header click must not re-sort the rows: each row index is an index into the list behind the grid.
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (name == "Total") c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void CargarProveedores()
        {
            _cboProveedor.Items.Clear();
            // The null-Id first item means no supplier filter.
            _cboProveedor.Items.Add(new ItemProveedor(null, "(Todos los proveedores)"));
            var lista = _s.Proveedores.Listar(true);
            foreach (var p in lista)
                _cboProveedor.Items.Add(new ItemProveedor(p.Id, p.Nombre));
            // Every reload resets the filter to all suppliers.
            _cboProveedor.SelectedIndex = 0;
        }

        private void Cargar()
        {
            // No selection or the first item both give null, so no supplier filter is applied.
            int? provId = (_cboProveedor.SelectedItem as ItemProveedor)?.Id;
            _datos = _s.Compras.Listar(_dtDesde.Value, _dtHasta.Value, provId);
            // Rows are rebuilt in _datos order, so the index mapping stays valid after each
            // filter.
            _grid.Rows.Clear();
            foreach (var c in _datos)
                _grid.Rows.Add(c.Id, c.Fecha.ToString("dd/MM/yyyy HH:mm"),
                    string.IsNullOrEmpty(c.ProveedorNombre) ? "(sin proveedor)" : c.ProveedorNombre,
                    c.UsuarioNombre, UiTheme.Money(c.Total));
        }

        private void Nueva()
        {
            using (var f = new NuevaCompraForm(_s))
            if (f.ShowDialog(this) == DialogResult.OK)
            {
                // This also puts the filter back on all suppliers, since CargarProveedores selects
                // item 0.
                CargarProveedores(); // por si se creó uno nuevo
                Cargar();
            }
        }

        private void VerDetalle()
        {
            // The double-clicked row is the current row; the bounds check protects the lookup into
            // _datos.
            int i = _grid.CurrentRow.Index;
            if (i < 0 || i >= _datos.Count) return;
            // The purchase is fetched again by Id to get its detail lines; if nothing comes back,
            // no message is shown.
            var c = _s.Compras.ObtenerPorId(_datos[i].Id);
            if (c == null) return;
            var txt = new System.Text.StringBuilder();
            txt.AppendLine("Compra #" + c.Id + "   " + c.Fecha.ToString("dd/MM/yyyy HH:mm"));
            txt.AppendLine("Proveedor: " + (string.IsNullOrEmpty(c.ProveedorNombre) ? "(sin proveedor)" : c.ProveedorNombre));
            if (!string.IsNullOrWhiteSpace(c.Nota)) txt.AppendLine("Nota: " + c.Nota);
            txt.AppendLine();
            // The quantity is shown with up to three decimals and no trailing zeros: 1.5 shows as
            // "1.5", 2 as "2".
            foreach (var d in c.Detalles)
                txt.AppendLine(d.ProductoNombre + "  x" + d.Cantidad.ToString("0.###")
                    + "  @ " + UiTheme.Money(d.CostoUnitario)
                    + "  = " + UiTheme.Money(d.Subtotal));
            txt.AppendLine();
            txt.AppendLine("TOTAL: " + UiTheme.Money(c.Total));
            MessageBox.Show(txt.ToString(), "Detalle de compra", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Combo entry: ToString supplies the text shown in the list, and a null Id stands for all
        /// suppliers.
        /// </summary>
        private class ItemProveedor
        {
            public int? Id { get; private set; }
            public string Nombre { get; private set; }
            public ItemProveedor(int? id, string nombre) { Id = id; Nombre = nombre; }
            public override string ToString() => Nombre;
        }
    }
}
