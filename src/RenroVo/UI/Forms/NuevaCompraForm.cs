/*
 * Builds a purchase in memory and saves it in one call. _lineas holds the purchase lines, and
 * Refrescar rebuilds the grid and the total from it after every change, so grid row i always shows
 * _lineas[i]. Agregar picks a product through BuscarProductoForm and asks for quantity and cost
 * with PromptForm. Quitar removes the line under the current row. Guardar sends the supplier,
 * lines, note, update-cost flag and current user to _s.Compras.RegistrarCompra, records an audit
 * entry and closes with OK. On any exception the dialog stays open and shows a message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    /// <summary>Captura de una compra: proveedor, productos con cantidad y costo, y nota.</summary>
    public class NuevaCompraForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// The list is the purchase itself, and the grid only displays it.
        /// </summary>
        private readonly List<CompraLinea> _lineas = new List<CompraLinea>();
        private ComboBox _cboProveedor;
        private DataGridView _grid;
        private TextBox _txtNota;
        private CheckBox _chkCosto;
        private Label _lblTotal;

        public NuevaCompraForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // Passing null preselects nothing, so the combo starts on "(sin proveedor)".
            CargarProveedores(null);
            Refrescar();
        }

        private void ConstruirUi()
        {
            Text = "Nueva compra";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 540);
            MinimumSize = new Size(640, 420);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var arriba = new Panel { Dock = DockStyle.Top, Height = 100 };
            arriba.Controls.Add(new Label { Text = "Proveedor:", Left = 12, Top = 16, Width = 84 });
            _cboProveedor = new ComboBox { Left = 100, Top = 12, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
            var btnProv = new Button { Text = "Nuevo proveedor", Left = 410, Top = 10, Width = 150, Height = 30 };
            UiTheme.EstiloBoton(btnProv, UiTheme.TextoSuave);
            btnProv.Click += (a, b) => NuevoProveedor();
            var btnAgregar = new Button { Text = "Agregar producto…", Left = 12, Top = 54, Width = 180, Height = 36 };
            UiTheme.EstiloBoton(btnAgregar, UiTheme.Acento);
            btnAgregar.Click += (a, b) => Agregar();
            var btnQuitar = new Button { Text = "Quitar", Left = 200, Top = 54, Width = 110, Height = 36 };
            UiTheme.EstiloBoton(btnQuitar, UiTheme.Peligro);
            btnQuitar.Click += (a, b) => Quitar();
            arriba.Controls.AddRange(new Control[] { _cboProveedor, btnProv, btnAgregar, btnQuitar });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.Columns.Add("Producto", "Producto");
            _grid.Columns.Add("Cantidad", "Cantidad");
            _grid.Columns.Add("Costo", "Costo unitario");
            _grid.Columns.Add("Subtotal", "Subtotal");
            // A header click must not re-sort the rows: each row index is an index into the list behind the grid.
            foreach (DataGridViewColumn col in _grid.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
            _grid.Columns["Producto"].FillWeight = 250;

            var abajo = new Panel { Dock = DockStyle.Bottom, Height = 132 };
            abajo.Controls.Add(new Label { Text = "Nota:", Left = 12, Top = 14, Width = 50 });
            _txtNota = new TextBox { Left = 66, Top = 10, Width = 420 };
            // Marcado: el costo de cada producto pasa a ser el de esta compra.
            _chkCosto = new CheckBox { Text = "Actualizar costo de los productos", Left = 12, Top = 44, Width = 300, Checked = true };
            _lblTotal = new Label { Left = 400, Top = 40, Width = 340, Height = 32, Font = UiTheme.FuenteGrande, TextAlign = ContentAlignment.MiddleRight };
            var ok = new Button { Text = "Guardar compra", Left = 12, Top = 78, Width = 200, Height = 44 };
            var cancelar = new Button { Text = "Cancelar", Left = 222, Top = 78, Width = 130, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok);
            UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            ok.Click += (a, b) => Guardar();
            abajo.Controls.AddRange(new Control[] { _txtNota, _chkCosto, _lblTotal, ok, cancelar });

            // Docking runs from the last control added to the first: the top panel docks first,
            // then the bottom panel, and the grid fills what is left.
            Controls.Add(_grid);
            Controls.Add(abajo);
            Controls.Add(arriba);
            CancelButton = cancelar;
        }

        private void CargarProveedores(int? elegir)
        {
            _cboProveedor.Items.Clear();
            // The placeholder is a plain string, not an ItemProveedor, so Guardar turns it into a
            // null supplier id.
            _cboProveedor.Items.Add("(sin proveedor)");
            _cboProveedor.SelectedIndex = 0;
            foreach (var p in _s.Proveedores.Listar())
            {
                int i = _cboProveedor.Items.Add(new ItemProveedor(p.Id, p.Nombre));
                // A null elegir never equals an int id, so the placeholder stays selected. An id
                // that is not in the list also leaves the placeholder selected.
                if (p.Id == elegir) _cboProveedor.SelectedIndex = i;
            }
        }

        private void NuevoProveedor()
        {
            var nombre = PromptForm.Texto(this, "Nuevo proveedor", "Nombre del proveedor:", "", false);
            if (string.IsNullOrWhiteSpace(nombre)) return;
            // Whatever Crear returns is passed as the id to select, so the new supplier is chosen
            // after the list is reloaded.
            try { CargarProveedores(_s.Proveedores.Crear(new Proveedor { Nombre = nombre.Trim() })); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void Agregar()
        {
            Producto p = null;
            using (var f = new BuscarProductoForm(_s))
                if (f.ShowDialog(this) == DialogResult.OK) p = f.Seleccionado;
            if (p == null) return;
            decimal? cantidad = PromptForm.Numero(this, "Cantidad", "Cantidad comprada de " + p.Nombre + " (" + p.Unidad + "):", 1);
            // Cancelling either prompt abandons the whole line, so half-filled lines are never
            // added.
            if (cantidad == null) return;
            // Se propone el costo actual del producto.
            decimal? costo = PromptForm.Numero(this, "Costo", "Costo unitario por " + p.Unidad + ":", p.Costo);
            if (costo == null) return;
            // The line keeps a copy of the name for display. Refrescar reads each line's Subtotal
            // for the grid and the total.
            _lineas.Add(new CompraLinea { ProductoId = p.Id, Nombre = p.Nombre, Cantidad = cantidad.Value, CostoUnitario = costo.Value });
            Refrescar();
        }

        private void Quitar()
        {
            // The guard covers having no current row and a row index past the end of _lineas.
            if (_grid.CurrentRow == null || _grid.CurrentRow.Index >= _lineas.Count) return;
            // The row index can be used on the list because rows are rebuilt in list order and
            // header sorting is disabled.
            _lineas.RemoveAt(_grid.CurrentRow.Index);
            Refrescar();
        }

        private void Refrescar()
        {
            _grid.Rows.Clear();
            decimal total = 0;
            foreach (var l in _lineas)
            {
                // Quantities show up to three decimals without trailing zeros: 2 → "2", 1.5 →
                // "1.5", 0.1234 → "0.123".
                _grid.Rows.Add(l.Nombre, l.Cantidad.ToString("0.###"), UiTheme.Money(l.CostoUnitario), UiTheme.Money(l.Subtotal));
                total += l.Subtotal;
            }
            // With no lines the total shown is zero.
            _lblTotal.Text = "Total: " + UiTheme.Money(total);
        }

        private void Guardar()
        {
            try
            {
                // Anything that is not an ItemProveedor, meaning the placeholder, gives a null
                // supplier id.
                int? provId = (_cboProveedor.SelectedItem as ItemProveedor)?.Id;
                // A blank note is stored as null. Otherwise the note is trimmed.
                var nota = string.IsNullOrWhiteSpace(_txtNota.Text) ? null : _txtNota.Text.Trim();
                int usuarioId = _s.Session.UsuarioActual.Id;
                // The checkbox's flag goes to RegistrarCompra, which receives the list as it
                // stands.
                var compra = _s.Compras.RegistrarCompra(provId, _lineas, nota, _chkCosto.Checked, usuarioId);
                // The audit entry records the action, the table, the new purchase's id and its
                // formatted total.
                _s.Auditoria.Registrar(usuarioId, "compra", "compras", compra.Id.ToString(), "Total " + UiTheme.Money(compra.Total));
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// A combo item that pairs a supplier's id with its name. The ComboBox displays ToString,
        /// so only the name shows.
        /// </summary>
        private sealed class ItemProveedor
        {
            public readonly int Id;
            private readonly string _nombre;
            public ItemProveedor(int id, string nombre) { Id = id; _nombre = nombre; }
            public override string ToString() => _nombre;
        }
    }
}
