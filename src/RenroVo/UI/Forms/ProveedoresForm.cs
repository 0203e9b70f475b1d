/*
 * Lists suppliers in a grid and opens an edit dialog to add or change one. ProveedoresForm keeps
 * the loaded list beside the grid and maps the current row back to it by index, which is why
 * sorting is disabled and why every change reloads both. ProveedorEditForm copies its text boxes
 * into the supplier object and calls the service's create or update, closing with OK only when
 * that call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    /// <summary>Catálogo de proveedores activos: alta, edición y baja.</summary>
    public class ProveedoresForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        /// <summary>Grid rows follow this list's order.</summary>
        private List<Proveedor> _datos = new List<Proveedor>();

        public ProveedoresForm(AppServices s)
        {
            _s = s;
            Text = "Proveedores";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(860, 520);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            _grid = new DataGridView { Name = "gridProveedores", Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.Columns.Add("Nombre", "Nombre");
            _grid.Columns.Add("Contacto", "Contacto");
            _grid.Columns.Add("Telefono", "Teléfono");
            _grid.Columns.Add("Direccion", "Dirección");
            _grid.Columns.Add("Notas", "Notas");
            // A header click must not re-sort the rows: each row index is an index into the list behind the grid.
            foreach (DataGridViewColumn col in _grid.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
            // Header double-clicks report row -1 and are ignored.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Editar(); };

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            pie.Controls.Add(Boton("btnNuevo", "Nuevo", UiTheme.Primario, () => Editar(true)));
            pie.Controls.Add(Boton("btnEditar", "Editar", UiTheme.Acento, () => Editar()));
            pie.Controls.Add(Boton("btnEliminar", "Eliminar", UiTheme.Peligro, Eliminar));
            pie.Controls.Add(Boton("btnCerrar", "Cerrar", UiTheme.TextoSuave, Close));

            // The Fill grid is added before the bottom bar, so docking gives the bar its 62 pixels
            // first and the grid the rest.
            Controls.Add(_grid);
            Controls.Add(pie);
            Cargar();
        }

        /// <summary>
        /// Builds a 150×42 footer button in the given color; a click runs the action.
        /// </summary>
        private Button Boton(string nombre, string texto, Color color, Action accion)
        {
            var b = new Button { Name = nombre, Text = texto, Width = 150, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, color);
            b.Click += (a, e) => accion();
            return b;
        }

        private void Cargar()
        {
            // The list is replaced before the rows are rebuilt, so both stay in the same order.
            _datos = _s.Proveedores.Listar(true);
            _grid.Rows.Clear();
            foreach (var p in _datos)
                _grid.Rows.Add(p.Nombre, p.Contacto, p.Telefono, p.Direccion, p.Notas);
        }

        private Proveedor Seleccionado()
        {
            // No current row, or an index outside the list, yields null, which callers treat as
            // nothing selected.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return i >= 0 && i < _datos.Count ? _datos[i] : null;
        }

        private void Editar(bool nuevo = false)
        {
            // With nuevo set, null is passed to the editor, which then creates a new supplier.
            var p = nuevo ? null : Seleccionado();
            if (!nuevo && p == null) { MessageBox.Show("Seleccione un proveedor.", "Mi Carnicería"); return; }
            // The list reloads even after Cancelar: a refused Guardar already wrote into the list's object.
            using (var f = new ProveedorEditForm(_s, p)) f.ShowDialog(this);
            Cargar();
        }

        private void Eliminar()
        {
            var p = Seleccionado();
            if (p == null) { MessageBox.Show("Seleccione un proveedor.", "Mi Carnicería"); return; }
            // Nothing is deleted unless the user answers Yes.
            if (MessageBox.Show("¿Eliminar al proveedor " + p.Nombre + "?\nSus compras anteriores se conservan.", "Mi Carnicería",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The list reloads only after a successful delete; a service error leaves the grid as
            // it was.
            try { _s.Proveedores.Eliminar(p.Id); Cargar(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }

    /// <summary>Alta (proveedor null) o edición de un proveedor.</summary>
    public class ProveedorEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Proveedor _proveedor;
        /// <summary>
        /// _esNuevo decides between Crear and Actualizar in Guardar.
        /// </summary>
        private readonly bool _esNuevo;
        private TextBox _txtNombre, _txtContacto, _txtTelefono, _txtDireccion, _txtNotas;

        public ProveedorEditForm(AppServices s, Proveedor proveedor)
        {
            _s = s;
            _esNuevo = proveedor == null;
            // A new supplier starts active.
            _proveedor = proveedor ?? new Proveedor { Activo = true };
            Text = _esNuevo ? "Nuevo proveedor" : "Editar proveedor";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(400, 392);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            // Each Campo call adds a label and a box and moves y down by 62. Labels land at 16,
            // 78, 140, 202 and 264, the last box at 286, and y ends at 326, just above the buttons
            // at 332.
            int y = 16;
            _txtNombre = Campo("txtNombre", "Nombre *", _proveedor.Nombre, ref y);
            _txtContacto = Campo("txtContacto", "Contacto", _proveedor.Contacto, ref y);
            _txtTelefono = Campo("txtTelefono", "Teléfono", _proveedor.Telefono, ref y);
            _txtDireccion = Campo("txtDireccion", "Dirección", _proveedor.Direccion, ref y);
            _txtNotas = Campo("txtNotas", "Notas", _proveedor.Notas, ref y);

            var btnOk = new Button { Name = "btnGuardar", Text = "Guardar", Left = 24, Top = 332, Width = 180, Height = 44 };
            var btnCan = new Button { Name = "btnCancelar", Text = "Cancelar", Left = 216, Top = 332, Width = 160, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnOk);
            UiTheme.EstiloBoton(btnCan, UiTheme.TextoSuave);
            btnOk.Click += (a, b) => Guardar();
            Controls.Add(btnOk);
            Controls.Add(btnCan);
            AcceptButton = btnOk;
            CancelButton = btnCan;
        }

        /// <summary>
        /// A null value becomes an empty box, so Guardar can read and trim Text without null
        /// checks.
        /// </summary>
        private TextBox Campo(string nombre, string etq, string valor, ref int y)
        {
            Controls.Add(new Label { Text = etq, Left = 24, Top = y, Width = 352 });
            y += 22;
            var txt = new TextBox { Name = nombre, Left = 24, Top = y, Width = 352, Text = valor ?? "" };
            y += 40;
            Controls.Add(txt);
            return txt;
        }

        private void Guardar()
        {
            try
            {
                // The object is written before the service call. On an exception, the message is
                // shown and the dialog stays open with those values already in the object.
                _proveedor.Nombre = _txtNombre.Text;
                _proveedor.Contacto = _txtContacto.Text.Trim();
                _proveedor.Telefono = _txtTelefono.Text.Trim();
                _proveedor.Direccion = _txtDireccion.Text.Trim();
                _proveedor.Notas = _txtNotas.Text.Trim();
                // Crear returns the new Id, which is stored back on the object.
                if (_esNuevo) _proveedor.Id = _s.Proveedores.Crear(_proveedor);
                else _s.Proveedores.Actualizar(_proveedor);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Carnicería"); }
        }
    }
}
