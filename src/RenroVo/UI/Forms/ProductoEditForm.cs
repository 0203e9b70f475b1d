/*
 * A modal dialog that creates a catalog product when given null, or edits the given Producto in
 * place. The constructor builds the controls and then copies the product's values into them.
 * Guardar parses every field, writes the values back onto the same object, and saves through
 * _s.Productos with an audit entry. It then closes with OK. On creation, a barcode that matches a
 * deleted product triggers a prompt to reactivate it. Stock can only be entered when creating, and
 * a chosen image is copied into the app's image folder before its path is stored on the product.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core;
using RenroVo.Core.Models;
using RenroVo.Data;

namespace RenroVo.UI.Forms
{
    public class ProductoEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Producto _producto;
        private readonly bool _esNuevo;

        private TextBox _txtCodigo, _txtClave, _txtNombre, _txtCosto, _txtPrecio, _txtMayoreo, _txtExistencia, _txtMinimo, _txtCaducidad;
        private ComboBox _cboCategoria, _cboUnidad;
        private Label _lblUnidadAyuda;
        private PictureBox _foto;

        public ProductoEditForm(AppServices s, Producto producto)
        {
            _s = s; _esNuevo = producto == null;
            // A new product starts active with unit "pieza", so Cargar selects the per-piece
            // option for it.
            _producto = producto ?? new Producto { Activo = true, Unidad = "pieza" };
            // ConstruirUi must run first, because Cargar writes into the controls it creates.
            ConstruirUi(); Cargar();
        }

        private void ConstruirUi()
        {
            Text = _esNuevo ? "Nuevo producto" : "Editar producto";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new System.Drawing.Size(680, 634);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            int y = 16;
            _txtNombre = Campo("Nombre *", ref y);
            _txtCodigo = Campo("Código de barras", ref y);
            _txtClave = Campo("Clave / SKU", ref y);
            // Dropping CR/LF characters here works together with ProcessDialogKey, which stops the
            // scanner's Enter from reaching the Guardar button.
            _txtCodigo.KeyPress += ConsumirTerminadorCodigo;
            _txtClave.KeyPress += ConsumirTerminadorCodigo;

            // Categoría con botón para crear una nueva al vuelo
            var lblCat = new Label { Text = "Categoría", Left = 24, Top = y, Width = 412 };
            y += 22;
            // DropDownList restricts the choice to loaded categories; NuevaCategoria is the only
            // way to add one from this form.
            _cboCategoria = new ComboBox { Left = 24, Top = y, Width = 320, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
            var btnNuevaCat = new Button { Text = "+", Left = 352, Top = y, Width = 84, Height = 28 };
            // Height is reassigned after styling so the button keeps the combo's 28-pixel height.
            UiTheme.EstiloBoton(btnNuevaCat, UiTheme.Acento); btnNuevaCat.Height = 28;
            btnNuevaCat.Click += (s, e) => NuevaCategoria();
            Controls.Add(lblCat); Controls.Add(_cboCategoria); Controls.Add(btnNuevaCat);
            y += 36;

            // ¿Se vende por pieza o por kilo (báscula)?
            var lblUnidad = new Label { Text = "¿Cómo se vende este producto?", Left = 24, Top = y, Width = 412 };
            y += 22;
            _cboUnidad = new ComboBox { Left = 24, Top = y, Width = 412, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboUnidad.Items.AddRange(new object[] { "Por pieza", "Por kilo (báscula)" });
            _cboUnidad.SelectedIndexChanged += (s, e) => ActualizarAyudaUnidad();
            Controls.Add(lblUnidad); Controls.Add(_cboUnidad);
            y += 32;
            _lblUnidadAyuda = new Label { Left = 24, Top = y, Width = 412, Height = 34, ForeColor = UiTheme.TextoSuave };
            Controls.Add(_lblUnidadAyuda);
            y += 38;

            // Half-width fields pair up in rows: Costo/Precio, Mayoreo/Existencia and
            // Minimo/Caducidad. Only the right-hand call, with a non-zero columnaX, moves y down.
            _txtCosto = Campo("Costo", ref y, true);
            _txtPrecio = Campo("Precio de venta *", ref y, true, 210);
            _txtMayoreo = Campo("Precio mayoreo", ref y, true);
            _txtExistencia = Campo("Existencia", ref y, true, 210);
            _txtMinimo = Campo("Stock mínimo", ref y, true);
            _txtCaducidad = Campo("Días de caducidad (0 = usa el valor general)", ref y, true, 210);

            // Existencia inicial: solo al crear. Una vez dado de alta, la existencia no se edita aquí.
            if (!_esNuevo) { _txtExistencia.Enabled = false; _txtExistencia.BackColor = UiTheme.Fondo; }

            // Imagen del producto
            var lblFoto = new Label { Text = "Imagen del producto", Left = 470, Top = 16, Width = 190 };
            _foto = new PictureBox { Left = 470, Top = 40, Width = 190, Height = 190, BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom, BackColor = UiTheme.Fondo };
            var btnFoto = new Button { Left = 470, Top = 238, Width = 190, Height = 36, Text = "Elegir imagen..." };
            UiTheme.EstiloBoton(btnFoto, UiTheme.Acento); btnFoto.Height = 36;
            btnFoto.Click += (s, e) => ElegirImagen();
            var btnQuitarFoto = new Button { Left = 470, Top = 280, Width = 190, Height = 32, Text = "Quitar imagen" };
            UiTheme.EstiloBoton(btnQuitarFoto, UiTheme.TextoSuave); btnQuitarFoto.Height = 32;
            // Clearing only changes the in-memory product; storage is updated when Guardar saves.
            btnQuitarFoto.Click += (s, e) => { _producto.ImagenPath = null; MostrarFoto(null); };
            Controls.Add(lblFoto); Controls.Add(_foto); Controls.Add(btnFoto); Controls.Add(btnQuitarFoto);

            var guardar = new Button { Text = "Guardar", Left = 24, Top = 574, Width = 200, Height = 44 };
            var cancelar = new Button { Text = "Cancelar", Left = 236, Top = 574, Width = 200, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(guardar); UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            guardar.Click += (s, e) => Guardar();
            Controls.Add(guardar); Controls.Add(cancelar);
            AcceptButton = guardar; CancelButton = cancelar;
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Las lectoras de código de barras simulan un Enter al final. Como el formulario tiene
            // un AcceptButton ("Guardar"), eso dispararía el guardado a medio captura. Se evita
            // que el Enter de la lectora llegue al botón desde los campos de código y clave.
            if ((keyData & Keys.KeyCode) == Keys.Return &&
                ((_txtCodigo != null && _txtCodigo.ContainsFocus) ||
                 (_txtClave != null && _txtClave.ContainsFocus)))
                return true;
            // Enter from any other field still reaches the AcceptButton, so Enter in Nombre saves.
            // The null checks cover keys processed before ConstruirUi assigns the fields.
            return base.ProcessDialogKey(keyData);
        }

        private static void ConsumirTerminadorCodigo(object sender, KeyPressEventArgs e)
        {
            // Marking the key handled keeps the terminator character out of the text.
            if (e.KeyChar == '\r' || e.KeyChar == '\n') e.Handled = true;
        }

        /// <summary>
        /// A full-width field advances y by 58 (a 22-pixel label and 36 for the box). A half-width
        /// field puts its label at y and its box at y+22, using x 24 when columnaX is 0 and 236 for
        /// any other value. It advances y by 58 only for the right column.
        /// </summary>
        private TextBox Campo(string etiqueta, ref int y, bool medio = false, int columnaX = 0)
        {
            if (!medio)
            {
                var lbl = new Label { Text = etiqueta, Left = 24, Top = y, Width = 412 }; y += 22;
                var tb = new TextBox { Left = 24, Top = y, Width = 412, Height = 28 }; y += 36;
                Controls.Add(lbl); Controls.Add(tb);
                return tb;
            }
            int x = columnaX == 0 ? 24 : 236;
            var l = new Label { Text = etiqueta, Left = x, Top = y, Width = 200 };
            var t = new TextBox { Left = x, Top = y + 22, Width = 190, Height = 28 };
            Controls.Add(l); Controls.Add(t);
            if (columnaX != 0) y += 58;
            return t;
        }

        private void ActualizarAyudaUnidad()
        {
            // Index 1 matches the "Por kilo (báscula)" entry in the Items order.
            bool kilo = _cboUnidad.SelectedIndex == 1;
            _lblUnidadAyuda.Text = kilo
                ? "El «Precio de venta» se cobra POR KILO. En caja, la báscula pesa y multiplica en vivo."
                : "Se vende por pieza (cantidad entera).";
        }

        private void Cargar()
        {
            CargarCategorias();
            // The stored unit string is mapped through Unidades.EsPorPeso to the combo index. The
            // explicit refresh below keeps the help label in sync with that selection.
            _cboUnidad.SelectedIndex = Unidades.EsPorPeso(_producto.Unidad) ? 1 : 0;
            ActualizarAyudaUnidad();
            _txtNombre.Text = _producto.Nombre;
            _txtCodigo.Text = _producto.CodigoBarras;
            _txtClave.Text = _producto.Clave;
            // Prices use "0.00", so 12.5 shows as "12.50". Quantities use "0.###", so 1.250 shows
            // as "1.25" and 3 shows as "3". The current culture matches the one ParseDec reads
            // back.
            _txtCosto.Text = _producto.Costo.ToString("0.00", CultureInfo.CurrentCulture);
            _txtPrecio.Text = _producto.PrecioVenta.ToString("0.00", CultureInfo.CurrentCulture);
            // A null wholesale price shows as blank, and Guardar turns a blank back into null.
            _txtMayoreo.Text = _producto.PrecioMayoreo.HasValue ? _producto.PrecioMayoreo.Value.ToString("0.00", CultureInfo.CurrentCulture) : "";
            _txtExistencia.Text = _producto.Existencia.ToString("0.###", CultureInfo.CurrentCulture);
            _txtMinimo.Text = _producto.StockMinimo.ToString("0.###", CultureInfo.CurrentCulture);
            _txtCaducidad.Text = _producto.DiasCaducidad.ToString(CultureInfo.CurrentCulture);
            MostrarFoto(_producto.ImagenPath);
        }

        private void ElegirImagen()
        {
            using (var dlg = new OpenFileDialog { Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // copia a la carpeta de datos para que la ruta no dependa de donde esté el original
                    string ext = Path.GetExtension(dlg.FileName);
                    // The new name is "prod_" plus the first 10 hex digits of a new GUID and the
                    // original extension, e.g. "prod_" + 10 digits + ".png".
                    string destino = Path.Combine(AppPaths.ImagenesDirectory, "prod_" + Guid.NewGuid().ToString("N").Substring(0, 10) + ext);
                    File.Copy(dlg.FileName, destino, true);
                    // The path is only set on the in-memory product and persists when Guardar
                    // saves.
                    _producto.ImagenPath = destino;
                    MostrarFoto(destino);
                }
                catch (Exception ex)
                {
                    // If the copy fails, the product's path and the shown picture stay as they
                    // were.
                    MessageBox.Show("No se pudo cargar la imagen:\n" + ex.Message, "Mi Carnicería");
                }
            }
        }

        /// <summary>Pinta la imagen liberando la anterior. El archivo se lee completo a memoria
        /// para no dejarlo bloqueado.</summary>
        private void MostrarFoto(string path)
        {
            // The new image is swapped in before the old one is disposed, so the PictureBox never
            // holds a disposed image.
            var anterior = _foto.Image;
            _foto.Image = CargarImagenSegura(path);
            if (anterior != null) anterior.Dispose();
        }

        private static Image CargarImagenSegura(string path)
        {
            // An empty or missing path returns null, which clears the picture. Any decoding error
            // in the try block also returns null.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                // Image.FromStream needs its stream for the image's whole lifetime, so a copy that
                // does not is returned.
                using (var ms = new MemoryStream(File.ReadAllBytes(path)))
                using (var img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch { return null; }
        }

        private void CargarCategorias()
        {
            _cboCategoria.Items.Clear();
            // The first entry has a null Id and stands for "no category". Comparing int? values
            // makes a null CategoriaId match it, and any id not found in the list also falls back
            // to index 0.
            _cboCategoria.Items.Add(new ItemCombo(null, "(Sin categoría)"));
            foreach (var c in _s.Productos.ListarCategorias(true))
                _cboCategoria.Items.Add(new ItemCombo(c.Id, c.Nombre));
            // DisplayMember and ToString both yield Texto, so the name shows either way.
            _cboCategoria.DisplayMember = "Texto";
            int sel = 0;
            for (int i = 0; i < _cboCategoria.Items.Count; i++)
                if (((ItemCombo)_cboCategoria.Items[i]).Id == _producto.CategoriaId) { sel = i; break; }
            _cboCategoria.SelectedIndex = sel;
        }

        private void NuevaCategoria()
        {
            string nombre = PromptForm.Texto(this, "Nueva categoría", "Nombre de la categoría:", "", false);
            // An empty or whitespace result stops without creating anything.
            if (string.IsNullOrWhiteSpace(nombre)) return;
            try
            {
                // The returned id is used to reselect the new category after the list is rebuilt.
                // A thrown error leaves the combo as it was and shows a warning.
                int id = _s.Productos.CrearCategoria(nombre);
                CargarCategorias();
                for (int i = 0; i < _cboCategoria.Items.Count; i++)
                    if (((ItemCombo)_cboCategoria.Items[i]).Id == id) { _cboCategoria.SelectedIndex = i; break; }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Guardar()
        {
            try
            {
                // All parsing and validation runs before any property of _producto is assigned. A
                // bad value throws, is shown as a warning below, and leaves the dialog open.
                decimal costo = ParseDec(_txtCosto.Text, "costo");
                decimal precio = ParseDec(_txtPrecio.Text, "precio de venta", obligatorio: true);
                // A blank wholesale price is stored as null rather than 0.
                decimal? mayoreo = string.IsNullOrWhiteSpace(_txtMayoreo.Text) ? null : (decimal?)ParseDec(_txtMayoreo.Text, "precio de mayoreo");
                decimal minimo = ParseDec(_txtMinimo.Text, "stock mínimo");
                int diasCad = 0;   // 0 = sin caducidad por producto (usa el valor general)
                string cadTxt = (_txtCaducidad.Text ?? "").Trim();
                // Blank means 0. For example, "7" gives 7, while "7.5" fails the integer parse and
                // throws.
                if (cadTxt.Length > 0 && !int.TryParse(cadTxt, NumberStyles.Integer, CultureInfo.CurrentCulture, out diasCad))
                    throw new InvalidOperationException("Los días de caducidad deben ser un número entero (use 0 si no aplica).");
                if (diasCad < 0) throw new InvalidOperationException("Los días de caducidad no pueden ser negativos.");
                // La existencia inicial solo se captura al crear; al editar se conserva la actual,
                // de modo que un campo en blanco no la vacíe.
                decimal existenciaIni = _esNuevo ? ParseDec(_txtExistencia.Text, "existencia") : _producto.Existencia;

                _producto.Nombre = _txtNombre.Text;
                _producto.CodigoBarras = _txtCodigo.Text;
                _producto.Clave = _txtClave.Text;
                // The cast is non-null because CargarCategorias always selects an index.
                _producto.CategoriaId = ((ItemCombo)_cboCategoria.SelectedItem).Id;
                // Per-weight passes the product's current unit string through Unidades.ParaPeso;
                // per-piece always stores "pieza".
                _producto.Unidad = _cboUnidad.SelectedIndex == 1 ? Unidades.ParaPeso(_producto.Unidad) : "pieza";
                _producto.Costo = costo;
                _producto.PrecioVenta = precio;
                _producto.PrecioMayoreo = mayoreo;
                _producto.StockMinimo = minimo;
                _producto.DiasCaducidad = diasCad;

                if (_esNuevo)
                {
                    _producto.Existencia = existenciaIni;
                    // Si el código corresponde a uno ELIMINADO, se ofrece reactivarlo conservando
                    // su historial de ventas.
                    var eliminado = _s.Productos.BuscarEliminadoPorCodigo(_producto.CodigoBarras);
                    // If the user declines reactivation, the method returns without calling Crear
                    // and the dialog stays open.
                    if (eliminado != null)
                    {
                        if (MessageBox.Show("Ese código de barras pertenece al producto «" + eliminado.Nombre +
                                "», que fue eliminado.\n\n¿Desea reactivarlo con los datos que acaba de capturar?\n\nSe conservará su historial de ventas.",
                                "Producto eliminado", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                            return;
                    }
                    // Crear receives the current user's id, and its returned id keys the audit
                    // entry. The action is "producto.reactivar" when a deleted match was found,
                    // and "producto.crear" otherwise.
                    int id = _s.Productos.Crear(_producto, _s.Session.UsuarioActual.Id);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, eliminado != null ? "producto.reactivar" : "producto.crear", "productos", id.ToString(), _producto.Nombre);
                }
                else
                {
                    // Actualiza solo los datos del catálogo; la existencia no se toca aquí.
                    _s.Productos.Actualizar(_producto);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "producto.editar", "productos", _producto.Id.ToString(), _producto.Nombre);
                }
                // The dialog closes with OK only after the save and audit calls return without
                // throwing.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Whitespace is trimmed before parsing with the current culture. NumberStyles.Number
        /// accepts a leading sign and thousands separators, so "-5" and "1,250.5" (in a culture
        /// using those symbols) both parse.
        /// </summary>
        private static decimal ParseDec(string s, string campo, bool obligatorio = false)
        {
            s = (s ?? "").Trim();
            // A blank value returns 0 unless it is required. A blank cost gives 0, while a blank
            // sale price throws "El precio de venta es obligatorio."
            if (s.Length == 0) { if (obligatorio) throw new ArgumentException("El " + campo + " es obligatorio."); return 0m; }
            if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out var v))
                throw new ArgumentException("El " + campo + " no es un número válido.");
            return v;
        }

        /// <summary>
        /// Pairs a nullable category id with its display text. A null Id is the "(Sin categoría)"
        /// entry.
        /// </summary>
        private class ItemCombo
        {
            public int? Id { get; private set; }
            public string Texto { get; private set; }
            public ItemCombo(int? id, string texto) { Id = id; Texto = texto; }
            public override string ToString() { return Texto; }
        }
    }
}
