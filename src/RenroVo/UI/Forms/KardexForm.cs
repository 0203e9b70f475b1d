/*
 * Lists inventory movements for a date range, filtered by movement kind and optionally by one
 * product, in a read-only grid with a totals label. Every filter change, and the Actualizar
 * button, runs Refrescar, which reloads `_datos` from `_s.Productos.Kardex` and repaints the grid
 * and summary. Exportar writes that same `_datos` list to CSV, so the file matches the last
 * successful load rather than a fresh query. The constructor has to build all controls before the
 * first Refrescar, because Refrescar reads the pickers, the combo and the grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    // Kardex: por cada producto, todo lo que le movió su existencia en un periodo —ventas, compras, despieces, ajustes—
    // con la existencia resultante y quién lo hizo.
    public class KardexForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _desde, _hasta;
        private ComboBox _cboTipo;
        private TextBox _txtProducto;
        private Producto _producto;            // null = todos los productos
        private DataGridView _grid;
        private Label _lblResumen;
        /// <summary>
        /// Holds the last successful load. It starts empty, so if the first load fails, Exportar
        /// reports nothing to export.
        /// </summary>
        private List<InventarioMovimiento> _datos = new List<InventarioMovimiento>();

        public KardexForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // Runs only after ConstruirUi, since Refrescar dereferences `_grid` and the filter
            // controls.
            Refrescar();
        }

        private void ConstruirUi()
        {
            Text = "Kardex - movimientos de inventario";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1080, 640);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var cabecera = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Primario };
            cabecera.Controls.Add(new Label { Text = "  Kardex de inventario", ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            var filtros = new Panel { Dock = DockStyle.Top, Height = 92, Padding = new Padding(10, 8, 10, 8) };
            filtros.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 14, Width = 34 });
            // Defaults to the last 30 days ending today. The handler is attached after Value is
            // set, so construction does not trigger a reload.
            _desde = new DateTimePicker { Left = 44, Top = 10, Width = 130, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            _desde.ValueChanged += (a, b) => Refrescar();
            filtros.Controls.Add(_desde);
            filtros.Controls.Add(new Label { Text = "Al:", Left = 186, Top = 14, Width = 26 });
            _hasta = new DateTimePicker { Left = 214, Top = 10, Width = 130, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            _hasta.ValueChanged += (a, b) => Refrescar();
            filtros.Controls.Add(_hasta);

            filtros.Controls.Add(new Label { Text = "Movimiento:", Left = 360, Top = 14, Width = 84 });
            _cboTipo = new ComboBox { Left = 446, Top = 10, Width = 190, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboTipo.Items.AddRange(new object[]
            {
                new ItemTipo(null, "Todos"),
                new ItemTipo("venta", "Ventas"),
                new ItemTipo("compra", "Compras"),
                new ItemTipo("ajuste", "Ajustes manuales"),
                new ItemTipo("despiece_origen", "Se fue a despiece"),
                new ItemTipo("despiece_corte", "Salió del despiece"),
                new ItemTipo("entrada", "Entradas"),
                new ItemTipo("salida", "Salidas")
            });
            // The index is set before the handler is attached. Otherwise Refrescar would run while
            // `_grid` is still null, and `_grid.Rows.Clear()` sits outside the try.
            _cboTipo.SelectedIndex = 0;
            _cboTipo.SelectedIndexChanged += (a, b) => Refrescar();
            filtros.Controls.Add(_cboTipo);

            filtros.Controls.Add(new Label { Text = "Producto:", Left = 8, Top = 54, Width = 70 });
            _txtProducto = new TextBox { Left = 80, Top = 50, Width = 264, ReadOnly = true, Text = "(todos)" };
            filtros.Controls.Add(_txtProducto);
            var btnElegir = new Button { Text = "Elegir…", Left = 352, Top = 48, Width = 100, Height = 28 };
            UiTheme.EstiloBoton(btnElegir, UiTheme.Acento);
            btnElegir.Click += (a, b) => ElegirProducto();
            filtros.Controls.Add(btnElegir);
            var btnTodos = new Button { Text = "Todos", Left = 460, Top = 48, Width = 90, Height = 28 };
            UiTheme.EstiloBoton(btnTodos, UiTheme.TextoSuave);
            btnTodos.Click += (a, b) => { _producto = null; _txtProducto.Text = "(todos)"; Refrescar(); };
            filtros.Controls.Add(btnTodos);
            _lblResumen = new Label { Left = 660, Top = 50, Width = 400, Height = 26, Font = UiTheme.FuenteGrande,
                TextAlign = ContentAlignment.MiddleRight };
            filtros.Controls.Add(_lblResumen);

            _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false,
                BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            // Column order must match the argument order of `_grid.Rows.Add` in Refrescar. The
            // weights are relative in Fill mode: Producto at 115 gets a bit over twice the width
            // of Cantidad at 50.
            Col("Fecha", "Fecha", 85);
            Col("Producto", "Producto", 115);
            Col("Tipo", "Movimiento", 85);
            Col("Cantidad", "Cantidad", 50);
            Col("Resultante", "Quedaron", 50);
            Col("Motivo", "Motivo", 95);
            Col("Referencia", "Referencia", 65);
            Col("Usuario", "Quién", 55);

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            pie.Controls.Add(Boton("Exportar CSV", UiTheme.Primario, () => Exportar()));
            pie.Controls.Add(Boton("Actualizar", UiTheme.Acento, () => Refrescar()));
            pie.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, () => Close()));

            // WinForms docks the last-added control first. Adding the header last puts it at the
            // very top, above the filters, and the grid fills whatever space remains.
            Controls.Add(_grid);
            Controls.Add(pie);
            Controls.Add(filtros);
            Controls.Add(cabecera);
        }

        private void Col(string nombre, string titulo, int peso)
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = nombre, HeaderText = titulo, FillWeight = peso });
        }

        private Button Boton(string texto, Color color, Action accion)
        {
            var b = new Button { Text = texto, Width = 170, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, color);
            b.Click += (a, e) => accion();
            return b;
        }

        private void ElegirProducto()
        {
            using (var f = new BuscarProductoForm(_s, ""))
            {
                // Cancelling, or closing the dialog without a selection, leaves the current
                // product filter and the grid unchanged.
                if (f.ShowDialog(this) == DialogResult.OK && f.Seleccionado != null)
                {
                    _producto = f.Seleccionado;
                    _txtProducto.Text = _producto.Nombre;
                    Refrescar();
                }
            }
        }

        private void Refrescar()
        {
            var tipo = _cboTipo.SelectedItem as ItemTipo;
            try
            {
                // Loads at most 2000 rows. On an exception it shows the message and returns before
                // clearing the grid, so both the grid and `_datos` keep their previous contents.
                _datos = _s.Productos.Kardex(_desde.Value, _hasta.Value, _producto == null ? (int?)null : _producto.Id, tipo == null ? null : tipo.Clave, 2000);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            _grid.Rows.Clear();
            decimal entro = 0, salio = 0;
            foreach (var m in _datos)
            {
                // Positive quantities add to `entro`; zero or negative ones add their absolute
                // value to `salio`. For example, -2.5 adds 2.5 to `salio`.
                if (m.Cantidad > 0) entro += m.Cantidad; else salio += -m.Cantidad;
                // Only positive quantities get an explicit "+", because negatives already format
                // with "-". The "0.###" format trims trailing zeros: 1.250 shows as "1.25" and 3
                // shows as "3".
                int i = _grid.Rows.Add(m.Fecha.ToString("dd/MM/yy h:mm tt", CultureInfo.CurrentCulture), m.ProductoNombre, m.TipoLegible,
                    (m.Cantidad > 0 ? "+" : "") + m.Cantidad.ToString("0.###"), m.ExistenciaResultante.ToString("0.###"), m.Motivo, m.Referencia, m.UsuarioNombre);
                // Positive rows use ExitoOscuro; zero and negative rows use Peligro, matching how
                // the totals split them.
                _grid.Rows[i].DefaultCellStyle.ForeColor = m.Cantidad > 0 ? UiTheme.ExitoOscuro : UiTheme.Peligro;
            }
            // Example: rows of +10 and -4 produce "Entró 10 · salió 4 · 2 movimientos".
            _lblResumen.Text = _datos.Count == 0 ? "Sin movimientos en el periodo"
                : "Entró " + entro.ToString("0.###") + "   ·   salió " + salio.ToString("0.###") + "   ·   " + _datos.Count + " movimientos";
        }

        private void Exportar()
        {
            if (_datos.Count == 0) { MessageBox.Show("No hay movimientos que exportar.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The suggested file name stamps the current date, e.g. kardex-20240115.csv.
            using (var sfd = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "kardex-" + DateTime.Now.ToString("yyyyMMdd") + ".csv" })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("Fecha,Producto,Movimiento,Cantidad,Existencia resultante,Motivo,Referencia,Usuario");
                    // Numbers use the invariant culture so the decimal separator is always "." and
                    // never a comma, which would split a number across CSV columns. Dates use a
                    // 24-hour format here, unlike the grid's 12-hour format.
                    foreach (var m in _datos)
                        sb.AppendLine(string.Join(",", Csv(m.Fecha.ToString("dd/MM/yyyy HH:mm")), Csv(m.ProductoNombre), Csv(m.TipoLegible), m.Cantidad.ToString("0.###", CultureInfo.InvariantCulture), m.ExistenciaResultante.ToString("0.###", CultureInfo.InvariantCulture), Csv(m.Motivo), Csv(m.Referencia), Csv(m.UsuarioNombre)));
                    // UTF8Encoding(true) writes a byte-order mark, which helps spreadsheet
                    // programs detect UTF-8 and show accented names correctly.
                    System.IO.File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true));
                    MessageBox.Show("Kardex exportado.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show("No se pudo exportar:\n" + ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        /// <summary>
        /// Quotes a field only if it contains a comma, a quote or a line break, and doubles any
        /// inner quotes. For example, `a"b,c` becomes `"a""b,c"`. Null becomes an empty field.
        /// </summary>
        private static string Csv(string s)
        {
            s = s ?? "";
            return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }

        /// <summary>
        /// A combo entry: ToString supplies the display text, and Clave is the movement-kind key
        /// sent to Kardex.
        /// </summary>
        private class ItemTipo
        {
            private readonly string _texto;
            public string Clave { get; private set; }
            public ItemTipo(string clave, string texto) { Clave = clave; _texto = texto; }
            public override string ToString() { return _texto; }
        }
    }
}
