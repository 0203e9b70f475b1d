/*
 * Two WinForms windows for the catalogue: ProductosForm lists products from the Productos service,
 * filtered by search text or a low-stock checkbox, and opens the windows for editing, stock
 * adjustment, CSV import, inventory export, price labels, categories and promotions, while
 * PromocionesForm lists promotions and opens their editor. Both forms keep the loaded entities in
 * a _datos list whose order matches the grid rows, so a grid row index selects the entity
 * directly. Each action first checks a permission through PermisoHelper.Asegurar and, after a
 * confirmed change, reloads the grid with Cargar. Product deletions, stock adjustments, imports
 * and exports also write an entry through the Auditoria service.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Models;
using RenroVo.Services;

namespace RenroVo.UI.Forms
{
    /// <summary>Catálogo de productos + inventario.</summary>
    public class ProductosForm : Form
    {
        private readonly AppServices _s;
        private TextBox? _txtBuscar;
        private DataGridView? _grid;
        private CheckBox? _chkBajoStock;
        /// <summary>
        /// Rows in the grid mirror this list index for index, because Cargar adds one row per item
        /// in list order. Seleccionado and ResaltarBajoStock both read it by row index, and every
        /// Cargar replaces it.
        /// </summary>
        private List<Producto> _datos = new List<Producto>();

        /// <summary>
        /// ConstruirUi has to run before Cargar, because Cargar dereferences _txtBuscar,
        /// _chkBajoStock and _grid with the null-forgiving operator.
        /// </summary>
        public ProductosForm(AppServices s) { _s = s; ConstruirUi(); Cargar(); }

        private void ConstruirUi()
        {
            Text = "Productos e inventario";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1010, 620);
            MinimumSize = new Size(760, 560);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Panel filtros = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(8) };
            _txtBuscar = new TextBox { Dock = DockStyle.Left, Width = 320, Font = new Font("Segoe UI", 12f) };
            // Every keystroke triggers a full reload from the service rather than filtering the
            // rows already loaded.
            _txtBuscar.TextChanged += (a, b) => Cargar();
            Label lb = new Label { Text = "  Buscar: ", Dock = DockStyle.Left, Width = 70, TextAlign = ContentAlignment.MiddleLeft };
            _chkBajoStock = new CheckBox { Text = "Solo bajo stock", Dock = DockStyle.Right, Width = 150, TextAlign = ContentAlignment.MiddleLeft };
            _chkBajoStock.CheckedChanged += (a, b) => Cargar();
            filtros.Controls.Add(_txtBuscar); filtros.Controls.Add(lb); filtros.Controls.Add(_chkBajoStock);

            // Enlace a respaldos, informes y conexiones
            LinkLabel nubeInformesBanner = new LinkLabel
            {
                Name = "InventarioInformesNube",
                Dock = DockStyle.Bottom,
                Height = 38,
                Padding = new Padding(12, 7, 12, 5),
                BackColor = Color.FromArgb(239, 245, 253),
                Text = "Inventario de esta sucursal · Respaldos, informes y conexiones en Cuenta y nube",
                AccessibleName = "Consultar nube, informes y sucursales"
            };
            // This link checks the permission directly through Session.TienePermiso rather than
            // PermisoHelper. A user without "configuracion.editar" only gets a pointer to the
            // settings screen, and AccountCloudForm is not opened.
            nubeInformesBanner.LinkClicked += (a, b) =>
            {
                if (!_s.Session.TienePermiso("configuracion.editar"))
                {
                    MessageBox.Show(this, "El dueño puede consultar el estado desde Configuración → Cuenta y nube.", "Cuenta y nube");
                    return;
                }
                using (AccountCloudForm form = new AccountCloudForm(_s, null, "informes")) form.ShowDialog(this);
            };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Codigo", "Código", 130));
            _grid.Columns.Add(Col("Nombre", "Producto", 280, true));
            _grid.Columns.Add(Col("Categoria", "Categoría", 140));
            _grid.Columns.Add(Col("Precio", "Precio", 100));
            _grid.Columns.Add(Col("Exist", "Exist.", 80));
            _grid.Columns.Add(Col("Min", "Mín.", 70));
            // A double-click on a header cell arrives with RowIndex -1 and is ignored, so only
            // data rows open the editor.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Editar(); };
            // CellFormatting is raised for every cell as the grid paints, which lets the row
            // colouring follow whatever _datos holds at that moment.
            _grid.CellFormatting += ResaltarBajoStock;

            FlowLayoutPanel botones = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 112,
                Padding = new Padding(8),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoScroll = false
            };
            // The "(Ins)" in the caption matches the Insert key handler registered at the end of
            // ConstruirUi.
            botones.Controls.Add(Boton("Nuevo (Ins)", UiTheme.Primario, (a, b) => Nuevo()));
            botones.Controls.Add(Boton("Editar", UiTheme.Acento, (a, b) => Editar()));
            botones.Controls.Add(Boton("Eliminar", UiTheme.Peligro, (a, b) => Eliminar()));
            botones.Controls.Add(Boton("Ajustar stock", UiTheme.Acento, (a, b) => Ajustar()));
            botones.Controls.Add(Boton("Categorías", UiTheme.TextoSuave, (a, b) => AbrirCategorias()));
            botones.Controls.Add(Boton("Promociones", UiTheme.Primario, (a, b) => AbrirPromociones()));
            botones.Controls.Add(Boton("Importar CSV", UiTheme.TextoSuave, (a, b) => Importar()));
            botones.Controls.Add(Boton("Exportar Excel", UiTheme.Primario, (a, b) => Exportar()));
            Button btnEtiquetas = Boton("Etiquetas precio", UiTheme.Primario, (a, b) =>
            {
                Producto? p = Seleccionado();
                if (p == null) { MessageBox.Show(this, "Selecciona un producto para imprimir sus etiquetas de precio."); return; }
                using (EtiquetasForm f = new EtiquetasForm(p)) { f.ShowDialog(this); }
            });
            // Widened beyond the 132 pixels Boton assigns so the longer caption fits.
            btnEtiquetas.Width = 164;
            botones.Controls.Add(btnEtiquetas);

            // WinForms docks from the last-added control backwards. Adding the grid before the
            // banner, the button bar and the filters lets it fill only the space those leave.
            Controls.Add(_grid);
            Controls.Add(nubeInformesBanner);
            Controls.Add(botones);
            Controls.Add(filtros);

            // KeyPreview lets the form receive Insert first even while the search box or the grid
            // has focus.
            KeyPreview = true;
            KeyDown += (a, e) => { if (e.KeyCode == Keys.Insert) Nuevo(); };
        }

        /// <summary>
        /// Creates a 132 by 42 button styled with the given colour, and attaches the handler to
        /// Click.
        /// </summary>
        private Button Boton(string texto, Color color, EventHandler h)
        {
            Button b = new Button { Text = texto, Width = 132, Height = 42, Margin = new Padding(3) };
            UiTheme.EstiloBoton(b, color);
            b.Click += h;
            return b;
        }

        /// <summary>
        /// Builds a fixed-width text column. When fill is true it instead takes the width left over
        /// by the other columns.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            // A header click must not re-sort the rows: each row index is an index into the list behind the grid.
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        /// <summary>
        /// The checkbox takes precedence over the search text. For example, with "res" typed and
        /// "Solo bajo stock" checked, ListarBajoStock returns every low-stock product and the text
        /// is ignored. Text with only blanks trims to empty and lists the whole catalogue through
        /// Listar(true), while any other text searches with a limit of 500 results.
        /// </summary>
        private void Cargar()
        {
            string busqueda = _txtBuscar!.Text.Trim();
            if (_chkBajoStock!.Checked)
                _datos = _s.Productos.ListarBajoStock();
            else if (busqueda.Length > 0)
                _datos = _s.Productos.Buscar(busqueda, 500);
            else
                _datos = _s.Productos.Listar(true);

            // Clearing before re-adding keeps the rows aligned with the new _datos, starting from
            // index 0.
            _grid!.Rows.Clear();

            // Quantities use the "0.###" format, which drops trailing zeros and rounds to three
            // decimals: 3 shows as "3", 2.50 as "2.5" and 1.23456 as "1.235".
            foreach (Producto p in _datos)
                _grid.Rows.Add(p.CodigoBarras, p.Nombre, p.CategoriaNombre, UiTheme.Money(p.PrecioVenta),
                    p.Existencia.ToString("0.###"), p.StockMinimo.ToString("0.###"));
        }

        /// <summary>
        /// Paints the whole row in the danger colour when the product is flagged BajoStock. The
        /// index check skips any row that has no matching entry in _datos. The colour is never
        /// reset, and it does not need to be, because each Cargar replaces every row with rows in
        /// the default style.
        /// </summary>
        private void ResaltarBajoStock(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _datos.Count) return;
            if (_datos[e.RowIndex].BajoStock)
                _grid!.Rows[e.RowIndex].DefaultCellStyle.ForeColor = UiTheme.Peligro;
        }

        /// <summary>
        /// Returns null when there is no current row, or when its index falls outside _datos.
        /// Callers treat null as "nothing selected".
        /// </summary>
        private Producto? Seleccionado()
        {
            if (_grid!.CurrentRow == null) return null;
            int i = _grid.CurrentRow.Index;
            if (i < 0 || i >= _datos.Count) return null;
            return _datos[i];
        }

        /// <summary>
        /// Passing null opens the editor for a new product. The grid reloads only when the editor
        /// closes with OK.
        /// </summary>
        private void Nuevo()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Crear producto")) return;
            using (ProductoEditForm f = new ProductoEditForm(_s, null))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            Producto? p = Seleccionado();
            if (p == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Editar producto")) return;
            using (ProductoEditForm f = new ProductoEditForm(_s, p))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        /// <summary>
        /// Deletion uses its own permission key, "producto.eliminar", and needs a Yes in the
        /// confirmation box. After the service call, the product id and name are written to the
        /// audit log before the grid reloads.
        /// </summary>
        private void Eliminar()
        {
            Producto? p = Seleccionado();
            if (p == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "producto.eliminar", "Eliminar producto")) return;
            if (MessageBox.Show("¿Eliminar (dar de baja) el producto '" + p.Nombre + "'?",
                    "Mi Carnicería", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;
            _s.Productos.Eliminar(p.Id);
            _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "producto.eliminar", "productos", p.Id.ToString(), p.Nombre);
            Cargar();
        }

        /// <summary>
        /// Asks for the target quantity, pre-filled with the cached stock. A null result ends the
        /// method without changes, and so does a blank or whitespace-only reason. The service
        /// receives a difference, while the audit text records the absolute target and the reason.
        /// Any exception from the service or the audit write is shown as a warning and leaves the
        /// grid as it was.
        /// </summary>
        private void Ajustar()
        {
            Producto? p = Seleccionado();
            if (p == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "inventario.ajustar", "Ajustar inventario")) return;
            decimal? nueva = PromptForm.Numero(this, "Ajustar inventario",
                "Existencia actual: " + p.Existencia.ToString("0.###") + "\nNueva existencia para " + p.Nombre + ":", p.Existencia);
            if (!nueva.HasValue) return;
            string? motivo = PromptForm.Texto(this, "Motivo", "Motivo del ajuste (obligatorio):", "", false);
            if (string.IsNullOrWhiteSpace(motivo))
            {
                MessageBox.Show("El motivo es obligatorio.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // The delta is taken against the stock read now, since a sale may have changed it
                // after the last Cargar. For example, if 10 is in stock and 7 is entered,
                // AjustarInventario receives -3.
                decimal delta = nueva.Value - (_s.Productos.ObtenerPorId(p.Id) ?? p).Existencia;
                _s.Productos.AjustarInventario(p.Id, delta, "ajuste", motivo!, _s.Session.UsuarioActual.Id);
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "inventario.ajustar", "productos", p.Id.ToString(), "Ajuste a " + nueva.Value.ToString("0.###") + " - " + motivo);
                Cargar();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Reloads even if the dialog was cancelled, because category names appear in the Categoría
        /// column and may have changed.
        /// </summary>
        private void AbrirCategorias()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Administrar categorías")) return;
            using (CategoriasForm f = new CategoriasForm(_s)) f.ShowDialog(this);
            Cargar();
        }

        /// <summary>
        /// The expected column layout is shown before the file dialog opens, and cancelling the
        /// file dialog ends the method. If ImportarProductos succeeds, the counts are audited and
        /// the grid reloads before the summary appears. The summary uses a warning icon when
        /// Errores is above zero and appends the detail lines from Mensajes.
        /// </summary>
        private void Importar()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Importar productos")) return;
            MessageBox.Show(
                "Selecciona un archivo CSV con estas columnas (en este orden):\n\n" +
                "codigo, nombre, precio, costo, existencia, categoria, clave, mayoreo, minimo\n\n" +
                "• Solo 'nombre' y 'precio' son obligatorios.\n" +
                "• Si el 'codigo' ya existe, el producto se actualiza.\n" +
                "• Puedes exportar tu lista desde Excel como CSV.",
                "Importar productos", MessageBoxButtons.OK, MessageBoxIcon.Information);
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Archivos CSV (*.csv)|*.csv|Texto (*.txt)|*.txt|Todos|*.*" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    ResultadoImport r = _s.Productos.ImportarProductos(dlg.FileName, _s.Session.UsuarioActual.Id);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "producto.importar", null, null,
                        "Creados " + r.Creados.ToString() + ", actualizados " + r.Actualizados.ToString() + ", errores " + r.Errores.ToString());
                    Cargar();
                    string msg = "Importación terminada:\n\n" +
                        "• Creados: " + r.Creados.ToString() + "\n" +
                        "• Actualizados: " + r.Actualizados.ToString() + "\n" +
                        "• Con error: " + r.Errores.ToString();
                    // The detail lines go into the message box one per line, so a long error list
                    // produces a tall dialog.
                    if (r.Mensajes.Count > 0) msg += "\n\nDetalles:\n" + string.Join("\n", r.Mensajes.ToArray());
                    MessageBox.Show(msg, "Importar productos", MessageBoxButtons.OK, r.Errores > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("No se pudo importar:\n" + ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// The grid is not reloaded here, since it shows no promotion data.
        /// </summary>
        private void AbrirPromociones()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Administrar promociones")) return;
            using (PromocionesForm f = new PromocionesForm(_s)) f.ShowDialog(this);
        }

        /// <summary>
        /// Exports the full catalogue from Listar(true), whatever search or low-stock filter the
        /// grid currently shows. An empty or null list stops with a notice before any file dialog
        /// opens.
        /// </summary>
        private void Exportar()
        {
            if (!PermisoHelper.Asegurar(_s, this, "reportes.ver", "Exportar inventario")) return;
            List<Producto> todos = _s.Productos.Listar(true);
            if (todos == null || todos.Count == 0)
            {
                MessageBox.Show("No hay productos para exportar.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog dlg = new SaveFileDialog
            {
                Title = "Exportar inventario",
                Filter = "Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv",
                FileName = "Inventario-" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // FilterIndex is 1-based, so 2 is the CSV filter. A name ending in ".csv" also
                    // selects CSV even when the Excel filter is active, for example "inv.CSV" with
                    // FilterIndex 1. Any other name goes to the Excel exporter.
                    bool csv = dlg.FilterIndex == 2 || dlg.FileName.ToLowerInvariant().EndsWith(".csv");
                    if (csv) _s.Reportes.ExportarInventarioCsv(todos, dlg.FileName);
                    else _s.Reportes.ExportarInventarioExcel(todos, dlg.FileName);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "inventario.exportar", null, null,
                        "Exportó " + todos.Count.ToString() + " productos a " + (csv ? "CSV" : "Excel"));
                    if (MessageBox.Show("Inventario exportado (" + todos.Count.ToString() + " productos).\n\n¿Abrir el archivo ahora?",
                            "Mi Carnicería", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("No se pudo exportar:\n" + ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }

    /// <summary>Lista de promociones.</summary>
    public class PromocionesForm : Form
    {
        private readonly AppServices _s;
        private DataGridView? _grid;
        private List<Promocion> _datos = new List<Promocion>();

        /// <summary>
        /// The constructor builds the layout and then loads the data. Cargar must come after the
        /// grid is created, since it dereferences _grid.
        /// </summary>
        public PromocionesForm(AppServices s)
        {
            _s = s;
            Text = "Promociones"; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(740, 500);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            Panel bar = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            bar.Controls.Add(new Label { Text = "  Promociones", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Promoción", 200, true));
            _grid.Columns.Add(Col("Producto", "Producto", 200));
            // The fifth argument right-aligns the price column so amounts line up.
            _grid.Columns.Add(Col("Precio", "Precio promo", 120, false, true));
            _grid.Columns.Add(Col("Activa", "Activa", 80));
            _grid.Columns.Add(Col("Vigencia", "Vigencia", 130));
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Editar(); };

            FlowLayoutPanel botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            botones.Controls.Add(Boton("Nueva", UiTheme.Primario, () => Nuevo()));
            botones.Controls.Add(Boton("Editar", UiTheme.Acento, () => Editar()));
            botones.Controls.Add(Boton("Eliminar", UiTheme.Peligro, () => Eliminar()));

            // Added in this order, the grid fills only the space left by the button bar at the
            // bottom and the title bar at the top.
            Controls.Add(_grid); Controls.Add(botones); Controls.Add(bar);
            Cargar();
        }

        /// <summary>
        /// Unlike ProductosForm.Boton, this takes a parameterless Action and wraps it for the Click
        /// event. Buttons here are 150 pixels wide.
        /// </summary>
        private Button Boton(string texto, Color color, Action accion)
        {
            Button b = new Button { Text = texto, Width = 150, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, color); b.Click += (s, e) => accion();
            return b;
        }

        /// <summary>
        /// Same as the product form's column builder, with an extra flag that right-aligns the cell
        /// contents.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            // A header click must not re-sort the rows: each row index is an index into the list behind the grid.
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        /// <summary>
        /// Rebuilds _datos and the rows together, keeping one row per promotion in list order.
        /// </summary>
        private void Cargar()
        {
            _datos = _s.Promociones.Listar(false);
            _grid!.Rows.Clear();
            foreach (Promocion p in _datos)
            {
                // A missing start or end date shows as a dash. For example, Desde on 5 March with
                // no Hasta gives "05/03 a —". The format leaves out the year.
                string vigencia = (p.Desde.HasValue ? p.Desde.Value.ToString("dd/MM") : "—") + " a " + (p.Hasta.HasValue ? p.Hasta.Value.ToString("dd/MM") : "—");
                _grid.Rows.Add(p.Nombre, p.ProductoNombre, UiTheme.Money(p.PrecioPromo), p.Activa ? "Sí" : "No", vigencia);
            }
        }

        /// <summary>
        /// Same rule as ProductosForm.Seleccionado: returns null unless the current row maps to an
        /// entry in _datos.
        /// </summary>
        private Promocion? Sel()
        {
            if (_grid!.CurrentRow == null) return null;
            int i = _grid.CurrentRow.Index;
            if (i < 0 || i >= _datos.Count) return null;
            return _datos[i];
        }

        private void Nuevo()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Crear promoción")) return;
            // Null opens the editor for a new promotion, and the list reloads only on OK.
            using (PromocionEditForm f = new PromocionEditForm(_s, null))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            Promocion? p = Sel();
            if (p == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Editar promoción")) return;
            using (PromocionEditForm f = new PromocionEditForm(_s, p))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        /// <summary>
        /// Needs the "productos.administrar" permission and a Yes in the confirmation box, then
        /// deletes through the service and reloads the list.
        /// </summary>
        private void Eliminar()
        {
            Promocion? p = Sel();
            if (p == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Eliminar promoción")) return;
            if (MessageBox.Show("¿Eliminar la promoción '" + p.Nombre + "'?", "Mi Carnicería", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;
            _s.Promociones.Eliminar(p.Id);
            Cargar();
        }
    }
}
