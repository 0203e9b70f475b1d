/*
 * Lists the customers returned by Listar(true) in a grid and opens ClienteEditForm to add or edit
 * one, or asks the customer service to remove one. Cargar refills _datos and the grid together,
 * and Seleccionado maps the current row back through _datos, so both must stay in the same order.
 * Edits always reload the list, and a removal reloads it only when it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    /// <summary>Catálogo de clientes activos: alta y edición con ClienteEditForm, y baja.</summary>
    public class ClientesForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        /// <summary>Grid rows follow this list's order.</summary>
        private List<Cliente> _datos = new List<Cliente>();

        public ClientesForm(AppServices s)
        {
            _s = s;
            Text = "Clientes";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(820, 520);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            _grid = new DataGridView { Name = "gridClientes", Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.Columns.Add("Nombre", "Nombre");
            _grid.Columns.Add("Telefono", "Teléfono");
            _grid.Columns.Add("Correo", "Correo");
            _grid.Columns.Add("Limite", "Límite de crédito");
            _grid.Columns.Add("Notas", "Notas");
            // A header click must not re-sort the rows: each row index is an index into the list behind the grid.
            foreach (DataGridViewColumn col in _grid.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
            _grid.Columns["Limite"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // Double-clicking a header gives RowIndex -1, which is ignored.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Editar(); };

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            // Editar(true) opens the editor with a null customer, which is a new record.
            pie.Controls.Add(Boton("btnNuevo", "Nuevo", UiTheme.Primario, () => Editar(true)));
            pie.Controls.Add(Boton("btnEditar", "Editar", UiTheme.Acento, () => Editar()));
            pie.Controls.Add(Boton("btnEliminar", "Eliminar", UiTheme.Peligro, Eliminar));
            pie.Controls.Add(Boton("btnCerrar", "Cerrar", UiTheme.TextoSuave, Close));

            Controls.Add(_grid);
            Controls.Add(pie);
            Cargar();
        }

        private Button Boton(string nombre, string texto, Color color, Action accion)
        {
            var b = new Button { Name = nombre, Text = texto, Width = 150, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, color);
            b.Click += (a, e) => accion();
            return b;
        }

        private void Cargar()
        {
            _datos = _s.Clientes.Listar(true);
            _grid.Rows.Clear();
            // A limit of zero or less shows the no-credit text instead of an amount.
            foreach (var c in _datos)
                _grid.Rows.Add(c.Nombre, c.Telefono, c.Correo, c.LimiteCredito > 0 ? UiTheme.Money(c.LimiteCredito) : "No se le fía", c.Notas);
        }

        private Cliente Seleccionado()
        {
            // CurrentRow is null when the grid is empty; the bounds check also guards against a
            // row index past the end of _datos.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return i >= 0 && i < _datos.Count ? _datos[i] : null;
        }

        private void Editar(bool nuevo = false)
        {
            var c = nuevo ? null : Seleccionado();
            // Only editing needs a selection; a new customer needs none.
            if (!nuevo && c == null) { MessageBox.Show("Seleccione un cliente.", "Mi Carnicería"); return; }
            // The list reloads even after Cancelar: a refused Guardar already wrote into the list's object.
            using (var f = new ClienteEditForm(_s, c)) f.ShowDialog(this);
            Cargar();
        }

        private void Eliminar()
        {
            var c = Seleccionado();
            if (c == null) { MessageBox.Show("Seleccione un cliente.", "Mi Carnicería"); return; }
            if (MessageBox.Show("¿Dar de baja al cliente " + c.Nombre + "?\nSus compras y pagos anteriores se conservan.", "Mi Carnicería",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The repository refuses a customer who still owes; its message is shown as is.
            try { _s.Clientes.Eliminar(c.Id); Cargar(); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
