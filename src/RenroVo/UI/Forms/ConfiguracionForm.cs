/*
 * A settings dialog that loads string values from `_s.Config` into WinForms controls, lets the
 * user edit them, and writes them back in one batch. The constructor builds every control first
 * (`ConstruirUi`) and only then fills them (`Cargar`), because loading assigns to fields that the
 * builder creates. While the form is open, change events on the scale checkbox and combos call
 * `ActualizarModoBalanza` and `ActualizarPrefijoModo` to enable only the scale controls that
 * apply. `Guardar` validates the numeric fields, maps every control back to a config key, saves,
 * records an audit entry and closes. `ProbarImpresora`, `ProbarBascula` and the logo preview use
 * the current on-screen values, which may not be saved yet.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Printing;

namespace RenroVo.UI.Forms
{
    public class ConfiguracionForm : Form
    {
        /// <summary>
        /// Shared application services; this form reads and writes `Config` and also uses
        /// `Printer`, `Auditoria` and `Session` from it.
        /// </summary>
        private readonly AppServices _s;
        private BusinessLogoEditor _logo = null!;
        /// <summary>
        /// These fields start as `null!` and are assigned in `ConstruirUi`, which the constructor
        /// runs before anything reads them.
        /// </summary>
        private TextBox _txtNombre = null!, _txtSucursal = null!, _txtDireccion = null!, _txtTelefono = null!, _txtRfc = null!, _txtMensaje = null!, _txtMoneda = null!, _txtTasa = null!, _txtCarpeta = null!, _txtBalanzaPrefijos = null!;
        private ComboBox _cboAncho = null!, _cboImpresora = null!;
        private CheckBox _chkCajon = null!, _chkImpActivo = null!, _chkImpIncluido = null!, _chkRespaldoAuto = null!, _chkBalanza = null!;
        private ComboBox _cboBalanzaTipo = null!, _cboBalanzaDecimales = null!, _cboBalanzaPrefijoModo = null!;
        private ComboBox _cboBalanzaModo = null!, _cboBalanzaPuerto = null!, _cboBalanzaBaud = null!, _cboBalanzaUnidadSerial = null!;
        private Label _lblSeccionEtiqueta = null!, _lblSeccionSerial = null!, _lblBalPuerto = null!, _lblBalBaud = null!, _lblBalUnidad = null!;
        private Button _btnBalanzaDefault = null!, _btnBalRefrescar = null!, _btnBalProbar = null!;
        private ComboBox _cboTema = null!;
        private TextBox _txtCaducidad = null!;

        /// <summary>
        /// Construction order matters: the controls must exist before `Cargar` sets their values
        /// and indexes.
        /// </summary>
        public ConfiguracionForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // `Cargar` runs after every event handler is wired, so some of its index assignments
            // also fire `ActualizarModoBalanza` or `ActualizarPrefijoModo` along the way.
            Cargar();
            // Controles de la conexión en línea.
            OnlineSettingsSections.Attach(this, _s);
        }

        /// <summary>
        /// Lays controls out top to bottom in one scrolling panel, using `y` as a running vertical
        /// cursor that `Seccion`, `Campo` and `Check` advance by reference. Inserting a row
        /// therefore shifts everything below it without any other change.
        /// </summary>
        private void ConstruirUi()
        {
            Text = "Configuración";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 620);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16) };
            // `y` is the top coordinate of the next control; each block adds its own height plus
            // spacing.
            int y = 8;
            Seccion(panel, "Apariencia", ref y);
            var lbl = new Label { Text = "Tema de color", Left = 16, Top = y, Width = 250 };
            y += 22;
            _cboTema = new ComboBox { Left = 16, Top = y, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            // The combo lists themes in the order of `UiTheme.Temas`, so a combo index maps
            // directly to an array index in `Cargar` and `Guardar`.
            foreach (var t in UiTheme.Temas) _cboTema.Items.Add(t.Nombre);
            panel.Controls.Add(lbl);
            panel.Controls.Add(_cboTema);
            y += 40;
            Seccion(panel, "Datos del negocio", ref y);
            _txtNombre = Campo(panel, "Nombre del negocio", ref y);
            _txtSucursal = Campo(panel, "Sucursal (opcional)", ref y);
            _txtDireccion = Campo(panel, "Dirección", ref y);
            _txtTelefono = Campo(panel, "Teléfono", ref y);
            _txtRfc = Campo(panel, "RFC", ref y);
            // Logo del negocio.
            _logo = new BusinessLogoEditor(key => _s.Config.Get(key, "")) { Left = 16, Top = y };
            panel.Controls.Add(_logo);
            // This reserves a fixed 225 pixels of vertical space for the logo editor before the
            // next section.
            y += 225;
            // Builds a throwaway ticket for the preview from the unsaved business name and width.
            // Index 0 of the width combo means 58 mm and uses the `r58` raster, and any other
            // index uses 80 mm and `r80`. The dialog is disposed when the lambda ends.
            _logo.PreviewRequested = (png, r58, r80) =>
            {
                var td = new RenroVo.Core.Dtos.TicketData { NegocioNombre = _txtNombre.Text, AnchoMm = _cboAncho.SelectedIndex == 0 ? 58 : 80, LogoPng = png, LogoRaster = _cboAncho.SelectedIndex == 0 ? r58 : r80, Folio = "VISTA PREVIA", Fecha = DateTime.Now, Mensaje = "Prueba del logo. No registra una venta." };
                using var f = new TicketPreviewForm(_s, td, "Vista previa: no registra una venta"); f.ShowDialog(this);
            };
            Seccion(panel, "Ticket y dispositivos (impresora, lector, cajón)", ref y);
            _txtMensaje = Campo(panel, "Mensaje del ticket", ref y);
            var lblAncho = new Label { Text = "Tamaño de ticket", Left = 16, Top = y, Width = 250 };
            y += 22;
            _cboAncho = new ComboBox { Left = 16, Top = y, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboAncho.Items.AddRange(new object[] { "58 mm", "80 mm" });
            panel.Controls.Add(lblAncho);
            panel.Controls.Add(_cboAncho);
            y += 40;

            var lblImp = new Label { Text = "Impresora de tickets", Left = 16, Top = y, Width = 400 };
            y += 22;
            _cboImpresora = new ComboBox { Left = 16, Top = y, Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
            // Item 0 is the "(ninguna)" placeholder, so real printers start at index 1. `Cargar`,
            // `Guardar` and `ProbarImpresora` all rely on index ≤ 0 meaning "no printer".
            _cboImpresora.Items.Add("(ninguna)");
            foreach (var p in _s.Printer.ListarImpresoras()) _cboImpresora.Items.Add(p);
            var btnTest = new Button { Text = "Probar", Left = 386, Top = y - 2, Width = 130, Height = 30 };
            UiTheme.EstiloBoton(btnTest, UiTheme.Acento); btnTest.Height = 30;
            // The test uses whatever printer and drawer option are selected now, without saving
            // them first.
            btnTest.Click += (_, _) => ProbarImpresora();
            panel.Controls.Add(lblImp); panel.Controls.Add(_cboImpresora); panel.Controls.Add(btnTest);
            y += 40;

            _chkCajon = Check(panel, "Abrir cajón de dinero al cobrar en efectivo", ref y);
            // Entered text is parsed and checked in `Guardar`: it must be an integer ≥ 0, and
            // empty text counts as 0.
            _txtCaducidad = Campo(panel, "Días de caducidad para las etiquetas (0 = no imprimir fecha de consumo)", ref y);
            Seccion(panel, "Impuestos y moneda", ref y);
            _txtMoneda = Campo(panel, "Símbolo de moneda", ref y);
            _chkImpActivo = Check(panel, "Cobrar impuesto (IVA)", ref y);
            // The rate is shown as a percentage, for example 16, but stored as a fraction, for
            // example 0.16. The conversion happens in `Cargar` and `Guardar`.
            _txtTasa = Campo(panel, "Tasa de impuesto (%)", ref y);
            _chkImpIncluido = Check(panel, "El precio ya incluye el impuesto", ref y);
            // Conexión de la balanza. Dos formas bien distintas y visualmente separadas.
            Seccion(panel, "Báscula (venta a granel)", ref y);
            panel.Controls.Add(new Label
            {
                Text = "¿Usas báscula? Hay dos formas de conectarla. Si no usas báscula, déjalo apagado.",
                Left = 16, Top = y, Width = 510, Height = 20, ForeColor = UiTheme.TextoSuave
            });
            y += 26;
            _chkBalanza = Check(panel, "Sí, uso báscula", ref y);
            // Turning the scale on or off recomputes which of the two connection blocks is
            // enabled.
            _chkBalanza.CheckedChanged += (_, _) => ActualizarModoBalanza();
            var lblModo = new Label { Text = "Forma de conexión", Left = 16, Top = y, Width = 350 };
            y += 22;
            _cboBalanzaModo = new ComboBox { Left = 16, Top = y, Width = 480, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboBalanzaModo.Items.AddRange(new object[]
            {
                "A) Báscula etiquetadora (imprime etiqueta con código de barras)",
                "B) Conexión directa por cable USB/serie (Torrey, Rhino, universal)"
            });
            // Index 0 is the labelling scale (option A) and index 1 is the direct serial link
            // (option B); `Guardar` stores these as "etiqueta" and "serial".
            _cboBalanzaModo.SelectedIndexChanged += (_, _) => ActualizarModoBalanza();
            panel.Controls.Add(lblModo);
            panel.Controls.Add(_cboBalanzaModo);
            y += 42;

            // Bloque A: etiquetadora. Todo lo de la etiqueta se agrupa aqui.
            _lblSeccionEtiqueta = new Label
            {
                Text = "Opción A · Báscula etiquetadora",
                Left = 16, Top = y, Width = 480, Font = UiTheme.FuenteBase, ForeColor = UiTheme.Primario
            };
            y += 24;
            panel.Controls.Add(_lblSeccionEtiqueta);
            var lblTipo = new Label { Text = "¿Qué trae la etiqueta de la báscula?", Left = 16, Top = y, Width = 350 };
            y += 22;
            _cboBalanzaTipo = new ComboBox { Left = 16, Top = y, Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 1 is saved as "precio" and any other index as "peso".
            _cboBalanzaTipo.Items.AddRange(new object[] { "El peso del producto (kg)", "El precio a pagar ($)" });
            panel.Controls.Add(lblTipo); panel.Controls.Add(_cboBalanzaTipo);
            y += 40;
            var lblDecimales = new Label { Text = "Precisión del valor en la etiqueta", Left = 16, Top = y, Width = 350 };
            y += 22;
            _cboBalanzaDecimales = new ComboBox { Left = 16, Top = y, Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 is saved as divisor "1000" and index 1 as "100". `Cargar` maps back to index
            // 1 only for an exact "100".
            _cboBalanzaDecimales.Items.AddRange(new object[] { "3 decimales — gramos (ej. 1.250 kg)  ·  recomendado", "2 decimales (ej. 1.25)" });
            panel.Controls.Add(lblDecimales); panel.Controls.Add(_cboBalanzaDecimales);
            y += 40;
            var lblPrefijoModo = new Label { Text = "Códigos que vienen de la báscula", Left = 16, Top = y, Width = 350 };
            y += 22;
            _cboBalanzaPrefijoModo = new ComboBox { Left = 16, Top = y, Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboBalanzaPrefijoModo.Items.AddRange(new object[] { "Estándar: empiezan con 20 a 29  ·  recomendado", "Personalizado (avanzado)" });
            // Choosing the standard mode refills and locks the prefix box; the custom mode unlocks
            // it.
            _cboBalanzaPrefijoModo.SelectedIndexChanged += (_, _) => ActualizarPrefijoModo();
            panel.Controls.Add(lblPrefijoModo); panel.Controls.Add(_cboBalanzaPrefijoModo);
            y += 40;
            _txtBalanzaPrefijos = Campo(panel, "Prefijos personalizados (separados por coma)", ref y);
            _btnBalanzaDefault = new Button { Text = "Restaurar valores recomendados", Left = 16, Top = y, Width = 280, Height = 30 };
            UiTheme.EstiloBoton(_btnBalanzaDefault, UiTheme.TextoSuave); _btnBalanzaDefault.Height = 30;
            _btnBalanzaDefault.Click += (_, _) => RestaurarBalanza();
            panel.Controls.Add(_btnBalanzaDefault);
            y += 44;

            // Bloque B: conexión serial. Separado visualmente de la etiquetadora.
            _lblSeccionSerial = new Label
            {
                Text = "Opción B · Conexión directa por cable (USB/serie)",
                Left = 16, Top = y, Width = 480, Font = UiTheme.FuenteBase, ForeColor = UiTheme.Primario
            };
            y += 24;
            panel.Controls.Add(_lblSeccionSerial);
            _lblBalPuerto = new Label { Text = "Puerto donde está conectada la báscula", Left = 16, Top = y, Width = 350 };
            y += 22;
            _cboBalanzaPuerto = new ComboBox { Left = 16, Top = y, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            // The port list is taken once here; `RefrescarPuertos` rebuilds it on demand, and
            // `Cargar` may add a saved port that is not currently present.
            foreach (var p in RenroVo.Services.BasculaSerial.ListarPuertos()) _cboBalanzaPuerto.Items.Add(p);
            _btnBalRefrescar = new Button { Text = "↻ Buscar", Left = 224, Top = y - 1, Width = 100, Height = 28 };
            UiTheme.EstiloBoton(_btnBalRefrescar, UiTheme.TextoSuave); _btnBalRefrescar.Height = 28;
            _btnBalRefrescar.Click += (_, _) => RefrescarPuertos();
            _btnBalProbar = new Button { Text = "Probar lectura", Left = 332, Top = y - 1, Width = 164, Height = 28 };
            UiTheme.EstiloBoton(_btnBalProbar, UiTheme.Acento); _btnBalProbar.Height = 28;
            _btnBalProbar.Click += (_, _) => ProbarBascula();
            panel.Controls.Add(_lblBalPuerto); panel.Controls.Add(_cboBalanzaPuerto); panel.Controls.Add(_btnBalRefrescar); panel.Controls.Add(_btnBalProbar);
            y += 38;
            _lblBalBaud = new Label { Text = "Velocidad (baudios)", Left = 16, Top = y, Width = 230 };
            _lblBalUnidad = new Label { Text = "La báscula envía el peso en", Left = 260, Top = y, Width = 236 };
            y += 22;
            _cboBalanzaBaud = new ComboBox { Left = 16, Top = y, Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };
            // Baud rates are kept as strings so `Cargar` can match the stored config text with
            // `IndexOf`, and `ProbarBascula` parses the selection back to an int.
            _cboBalanzaBaud.Items.AddRange(new object[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
            _cboBalanzaUnidadSerial = new ComboBox { Left = 260, Top = y, Width = 236, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboBalanzaUnidadSerial.Items.AddRange(new object[] { "Kilogramos (kg)", "Gramos (g)" });
            panel.Controls.Add(_lblBalBaud); panel.Controls.Add(_lblBalUnidad); panel.Controls.Add(_cboBalanzaBaud); panel.Controls.Add(_cboBalanzaUnidadSerial);
            y += 38;
            panel.Controls.Add(new Label
            {
                Text = "Si no sabes la velocidad, prueba 9600 (lo más común). Usa \"Probar lectura\" para confirmar.",
                Left = 16, Top = y, Width = 510, Height = 40, ForeColor = UiTheme.TextoSuave
            });
            y += 48;
            Seccion(panel, "Respaldos", ref y);
            _txtCarpeta = Campo(panel, "Carpeta de respaldos", ref y);
            _chkRespaldoAuto = Check(panel, "Respaldo automático al cerrar", ref y);
            Controls.Add(panel);

            // The bottom strip holds only the Save button, docked right.
            var abajo = new Panel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(16, 8, 16, 8) };
            var btnGuardar = new Button { Text = "Guardar", Dock = DockStyle.Right, Width = 160 };
            UiTheme.EstiloBoton(btnGuardar);
            btnGuardar.Click += (_, _) => Guardar();
            abajo.Controls.Add(btnGuardar);
            Controls.Add(abajo);
        }

        /// <summary>
        /// Advances `y` by 6 before the heading and 32 after it, 38 pixels in total.
        /// </summary>
        private void Seccion(Panel p, string titulo, ref int y)
        {
            y += 6;
            p.Controls.Add(new Label { Text = titulo, Left = 16, Top = y, Width = 500, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario });
            y += 32;
        }

        /// <summary>
        /// Adds a caption and a text box, moves `y` by 60 (22 + 38) and returns the box, so the
        /// caller can keep it in a field.
        /// </summary>
        private TextBox Campo(Panel p, string etiqueta, ref int y)
        {
            p.Controls.Add(new Label { Text = etiqueta, Left = 16, Top = y, Width = 500 });
            y += 22;
            var t = new TextBox { Left = 16, Top = y, Width = 500, Height = 28 };
            y += 38;
            p.Controls.Add(t);
            return t;
        }

        /// <summary>
        /// Adds a checkbox, moves `y` by 34 and returns it.
        /// </summary>
        private CheckBox Check(Panel p, string etiqueta, ref int y)
        {
            var c = new CheckBox { Text = etiqueta, Left = 16, Top = y, Width = 500, Height = 26 };
            p.Controls.Add(c);
            y += 34;
            return c;
        }

        /// <summary>
        /// Copies stored settings into the controls, with a default for every missing key, and
        /// normalizes values the controls cannot show. Nothing is written back until `Guardar`
        /// runs.
        /// </summary>
        private void Cargar()
        {
            var c = _s.Config;
            var cfgTema = c.Get("ui.tema", "azul");
            // Selecting index 0 first means a stored theme id with no match in `Temas` falls back
            // to the first theme.
            _cboTema.SelectedIndex = 0;
            for (int i = 0; i < UiTheme.Temas.Length; i++) if (UiTheme.Temas[i].Id == cfgTema) { _cboTema.SelectedIndex = i; break; }
            _txtNombre.Text = c.Get("negocio.nombre", "");
            _txtSucursal.Text = c.Get("negocio.sucursal", "");
            _txtDireccion.Text = c.Get("negocio.direccion", "");
            _txtTelefono.Text = c.Get("negocio.telefono", "");
            _txtRfc.Text = c.Get("negocio.rfc", "");
            _txtMensaje.Text = c.Get("ticket.mensaje", "");
            // Only a width of exactly 58 selects 58 mm; any other stored width shows as 80 mm.
            _cboAncho.SelectedIndex = c.TicketAncho == 58 ? 0 : 1;
            var imp = c.TicketImpresora;
            // A stored printer name that is not in the installed list gives `IndexOf` = -1, so the
            // combo shows "(ninguna)". Saving without changing it then stores "".
            int idx = string.IsNullOrEmpty(imp) ? 0 : _cboImpresora.Items.IndexOf(imp);
            _cboImpresora.SelectedIndex = idx < 0 ? 0 : idx;
            _chkCajon.Checked = c.AbrirCajon;
            _txtCaducidad.Text = c.EtiquetaDiasCaducidad.ToString(CultureInfo.CurrentCulture);
            _txtMoneda.Text = c.MonedaSimbolo;
            _chkImpActivo.Checked = c.ImpuestoActivo;
            // The stored fraction is turned back into a percentage without trailing zeros, for
            // example 0.16 → "16" and 0.085 → "8.5", using the current culture's separator so that
            // `Guardar` can parse it back in the same culture.
            _txtTasa.Text = (c.ImpuestoTasa * 100m).ToString("0.##", CultureInfo.CurrentCulture);
            _chkImpIncluido.Checked = c.ImpuestoIncluido;
            // When no folder is configured, the box shows the default backups directory, and
            // `Guardar` saves that path as if the user had typed it.
            _txtCarpeta.Text = string.IsNullOrEmpty(c.RespaldoCarpeta) ? RenroVo.Data.AppPaths.DefaultBackupsDirectory : c.RespaldoCarpeta;
            _chkRespaldoAuto.Checked = c.GetBool("respaldo.automatico", true);
            _chkBalanza.Checked = c.GetBool("balanza.activa", false);
            _cboBalanzaTipo.SelectedIndex = string.Equals(c.Get("balanza.tipo", "peso"), "precio", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            _cboBalanzaDecimales.SelectedIndex = c.Get("balanza.divisor", "1000") == "100" ? 1 : 0;
            var pref = c.Get("balanza.prefijos", "20,21,22,23,24,25,26,27,28,29");
            _txtBalanzaPrefijos.Text = pref;
            const string prefDefault = "20,21,22,23,24,25,26,27,28,29";
            // Spaces are removed before the comparison, so "20, 21, …, 29" counts as the standard
            // list. `ActualizarPrefijoModo` then overwrites the box with the space-free default.
            bool prefEsDefault = pref.Replace(" ", "") == prefDefault;
            _cboBalanzaPrefijoModo.SelectedIndex = prefEsDefault ? 0 : 1;
            // This sets the prefix box text and its enabled state from the mode alone. The
            // `ActualizarModoBalanza` call at the end of this method recomputes that enabled
            // state, so it must stay last.
            ActualizarPrefijoModo();

            // Modo de la balanza (etiqueta vs serial) y conexión serial.
            _cboBalanzaModo.SelectedIndex = string.Equals(c.Get("balanza.modo", "etiqueta"), "serial", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            var puertoGuardado = c.Get("balanza.puerto", "");
            // A saved port that is not currently detected is added to the list so it stays
            // selected and is saved back unchanged.
            if (!string.IsNullOrEmpty(puertoGuardado) && !_cboBalanzaPuerto.Items.Contains(puertoGuardado))
                _cboBalanzaPuerto.Items.Add(puertoGuardado);
            if (!string.IsNullOrEmpty(puertoGuardado)) _cboBalanzaPuerto.SelectedItem = puertoGuardado;
            var baudGuardado = c.Get("balanza.baud", "9600");
            int idxBaud = _cboBalanzaBaud.Items.IndexOf(baudGuardado);
            // A stored baud rate that is not in the list, for example "14400", falls back to 9600.
            _cboBalanzaBaud.SelectedIndex = idxBaud >= 0 ? idxBaud : _cboBalanzaBaud.Items.IndexOf("9600");
            _cboBalanzaUnidadSerial.SelectedIndex = string.Equals(c.Get("balanza.unidad_serial", "kg"), "g", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // This call is needed because the change events fire only when a value actually
            // changes. If the scale stays unchecked (its initial state), `CheckedChanged` never
            // runs, and the enabled states would otherwise stay as built.
            ActualizarModoBalanza();
        }

        /// <summary>Solo muestra los controles de la forma de balanza que se eligio.</summary>
        private void ActualizarModoBalanza()
        {
            // Option A controls are enabled only when the scale is on and the mode is not serial;
            // option B controls only when it is on and serial. With the scale off, both blocks and
            // the mode combo are disabled and both headings turn grey.
            bool on = _chkBalanza.Checked;
            bool serial = _cboBalanzaModo.SelectedIndex == 1;
            bool etiqueta = on && !serial;
            _cboBalanzaTipo.Enabled = etiqueta;
            _cboBalanzaDecimales.Enabled = etiqueta;
            _cboBalanzaPrefijoModo.Enabled = etiqueta;
            // The prefix box additionally needs the custom prefix mode. This line overrides the
            // mode-only value that `ActualizarPrefijoModo` set.
            _txtBalanzaPrefijos.Enabled = etiqueta && _cboBalanzaPrefijoModo.SelectedIndex == 1;
            _btnBalanzaDefault.Enabled = etiqueta;
            bool serialOn = on && serial;
            _cboBalanzaPuerto.Enabled = serialOn;
            _cboBalanzaBaud.Enabled = serialOn;
            _cboBalanzaUnidadSerial.Enabled = serialOn;
            _btnBalRefrescar.Enabled = serialOn;
            _btnBalProbar.Enabled = serialOn;
            _cboBalanzaModo.Enabled = on;
            // Las secciones en gris cuando no aplican
            _lblSeccionEtiqueta.ForeColor = etiqueta ? UiTheme.Primario : UiTheme.TextoSuave;
            _lblSeccionSerial.ForeColor = serialOn ? UiTheme.Primario : UiTheme.TextoSuave;
        }

        /// <summary>Vuelve a buscar los puertos COM disponibles (si conectas la báscula después de abrir esta ventana).</summary>
        private void RefrescarPuertos()
        {
            // The current selection is remembered because `Items.Clear` drops it. A port that
            // `Cargar` added only from the config will not reappear if it is not detected.
            var actual = _cboBalanzaPuerto.SelectedItem as string;
            _cboBalanzaPuerto.Items.Clear();
            foreach (var p in RenroVo.Services.BasculaSerial.ListarPuertos()) _cboBalanzaPuerto.Items.Add(p);
            // Restaurar lo que estaba seleccionado, o el primero que aparezca
            if (actual != null && _cboBalanzaPuerto.Items.Contains(actual)) _cboBalanzaPuerto.SelectedItem = actual;
            else if (_cboBalanzaPuerto.Items.Count > 0) _cboBalanzaPuerto.SelectedIndex = 0;
        }

        /// <summary>Abre una ventanita con el peso/precio que esta mandando la báscula en vivo, para confirmar que se conectó bien.</summary>
        private void ProbarBascula()
        {
            // A missing port stops the test with a message. An unparsable baud rate falls back to
            // 9600, and the unit is "g" only for index 1.
            var puerto = _cboBalanzaPuerto.SelectedItem as string;
            if (string.IsNullOrEmpty(puerto)) { MessageBox.Show("Selecciona el puerto de la báscula.", "Mi Carnicería"); return; }
            int baud = int.TryParse(_cboBalanzaBaud.SelectedItem as string, out var b) ? b : 9600;
            var unidad = _cboBalanzaUnidadSerial.SelectedIndex == 1 ? "g" : "kg";
            // The test window gets the unsaved port, baud rate and unit, and is disposed when the
            // method returns.
            using var f = new BasculaPruebaForm(puerto, baud, unidad);
            f.ShowDialog(this);
        }

        /// <summary>Si el modo es "estándar", llena el cuadro con los prefijos típicos y lo deshabilita. Si es
        /// "personalizado", lo deja editable para que el cajero pueda ver/cambiar qué códigos detecta.</summary>
        private void ActualizarPrefijoModo()
        {
            // In standard mode, the text is always reset to the fixed list 20–29, discarding
            // anything typed in custom mode.
            bool custom = _cboBalanzaPrefijoModo.SelectedIndex == 1;
            _txtBalanzaPrefijos.Enabled = custom;
            if (!custom) _txtBalanzaPrefijos.Text = "20,21,22,23,24,25,26,27,28,29";
        }

        /// <summary>
        /// This resets only the option A settings. Setting the prefix mode index may already
        /// trigger `ActualizarPrefijoModo` through its event, and the explicit call also covers the
        /// case where the index was already 0.
        /// </summary>
        private void RestaurarBalanza()
        {
            _cboBalanzaTipo.SelectedIndex = 0;
            _cboBalanzaDecimales.SelectedIndex = 0;
            _cboBalanzaPrefijoModo.SelectedIndex = 0;
            ActualizarPrefijoModo();
            MessageBox.Show("Listo. La báscula quedó con los valores recomendados.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        private void Guardar()
        {
            // Any exception raised inside this block, whether from validation, saving or auditing,
            // is shown as a warning and the form stays open. `Close` is reached only after
            // everything succeeds.
            try
            {
                // Tasa de impuesto como porcentaje.
                // Se valida contra el rango 0-100 y se guarda como fracción (16% -> 0.16).
                if (!decimal.TryParse(
                        _txtTasa.Text.Trim(),
                        NumberStyles.Number,
                        CultureInfo.CurrentCulture,
                        out var tasaPorcentaje))
                    throw new ArgumentException("La tasa de impuesto no es un número válido.");
                // Both limits are inclusive, so 0 and 100 are accepted.
                if (tasaPorcentaje < 0m || tasaPorcentaje > 100m)
                    throw new ArgumentException("La tasa de impuesto debe estar entre 0 y 100 por ciento.");
                // Example: "16" → 16 → 0.16, which is stored in invariant form as "0.16"
                // regardless of the user's culture.
                decimal tasaFraccion = tasaPorcentaje / 100m;
                // Caducidad de las etiquetas: entero de 0 en adelante (0 = no imprimir).
                int diasCad = 0;
                var cadTxt = (_txtCaducidad.Text ?? "").Trim();
                // Empty text keeps `diasCad` = 0. Non-numeric text throws. A negative integer such
                // as "-3" parses, then fails the next check.
                if (cadTxt.Length > 0 && !int.TryParse(cadTxt, NumberStyles.Integer, CultureInfo.CurrentCulture, out diasCad))
                    throw new ArgumentException("Los días de caducidad deben ser un número entero (use 0 para no imprimir la fecha).");
                if (diasCad < 0) throw new ArgumentException("Los días de caducidad no pueden ser negativos.");
                // With no theme selected, the first theme is used. `cambioTema` compares the new
                // id with the theme in use now, not with the stored value.
                var temaNuevo = UiTheme.Temas[_cboTema.SelectedIndex < 0 ? 0 : _cboTema.SelectedIndex].Id;
                bool cambioTema = temaNuevo != UiTheme.TemaActual;
                // Every value is stored as a string: flags become "1"/"0", and numbers use the
                // invariant culture so they can be read back the same way on any locale.
                var datos = new Dictionary<string, string>
                {
                    { "ui.tema", temaNuevo },
                    { "negocio.nombre", _txtNombre.Text.Trim() },
                    { "negocio.sucursal", _txtSucursal.Text.Trim() },
                    { "negocio.direccion", _txtDireccion.Text.Trim() },
                    { "negocio.telefono", _txtTelefono.Text.Trim() },
                    { "negocio.rfc", _txtRfc.Text.Trim() },
                    { "ticket.mensaje", _txtMensaje.Text.Trim() },
                    { "ticket.ancho", _cboAncho.SelectedIndex == 0 ? "58" : "80" },
                    { "etiqueta.dias_caducidad", diasCad.ToString(CultureInfo.InvariantCulture) },
                    { "ticket.impresora", _cboImpresora.SelectedIndex <= 0 ? "" : _cboImpresora.SelectedItem!.ToString() },
                    { "ticket.abrir_cajon", _chkCajon.Checked ? "1" : "0" },
                    { "moneda.simbolo", string.IsNullOrWhiteSpace(_txtMoneda.Text) ? "$" : _txtMoneda.Text.Trim() },
                    { "impuesto.activo", _chkImpActivo.Checked ? "1" : "0" },
                    { "impuesto.tasa", tasaFraccion.ToString(CultureInfo.InvariantCulture) },
                    { "impuesto.incluido", _chkImpIncluido.Checked ? "1" : "0" },
                    { "respaldo.carpeta", _txtCarpeta.Text.Trim() },
                    { "respaldo.automatico", _chkRespaldoAuto.Checked ? "1" : "0" },
                    { "balanza.activa", _chkBalanza.Checked ? "1" : "0" },
                    { "balanza.tipo", _cboBalanzaTipo.SelectedIndex == 1 ? "precio" : "peso" },
                    { "balanza.divisor", _cboBalanzaDecimales.SelectedIndex == 1 ? "100" : "1000" },
                    { "balanza.prefijos", string.IsNullOrWhiteSpace(_txtBalanzaPrefijos.Text) ? "20,21,22,23,24,25,26,27,28,29" : _txtBalanzaPrefijos.Text.Trim() },
                    { "balanza.modo", _cboBalanzaModo.SelectedIndex == 1 ? "serial" : "etiqueta" },
                    { "balanza.puerto", _cboBalanzaPuerto.SelectedItem as string ?? "" },
                    { "balanza.baud", _cboBalanzaBaud.SelectedItem as string ?? "9600" },
                    { "balanza.unidad_serial", _cboBalanzaUnidadSerial.SelectedIndex == 1 ? "g" : "kg" }
                };
                // Logo del negocio.
                _logo.Apply(datos);
                // All keys are passed in one call after `_logo.Apply`, so any keys the logo editor
                // writes into `datos` are saved in the same batch.
                _s.Config.GuardarVarios(datos);
                // Requires a logged-in user; their `Id` is recorded with the action name
                // "configuracion.editar".
                _s.Auditoria.Registrar(_s.Session.UsuarioActual!.Id, "configuracion.editar");
                // The theme is not reapplied to open windows; the message tells the user it takes
                // effect on restart.
                if (cambioTema)
                    MessageBox.Show("Configuración guardada.\n\nEl nuevo tema se aplicará al reiniciar el programa.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show("Configuración guardada.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex)
            {
                // Only the exception message is shown. Validation messages come from the
                // `ArgumentException` texts above.
                MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Sends a short raw ESC/POS test ticket straight to the selected printer, bypassing any
        /// ticket layout, and reports success or the exception message.
        /// </summary>
        private void ProbarImpresora()
        {
            // Index ≤ 0 covers both the "(ninguna)" placeholder and no selection.
            if (_cboImpresora.SelectedIndex <= 0) { MessageBox.Show("Seleccione una impresora.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var printer = _cboImpresora.SelectedItem!.ToString()!;
            try
            {
                // Text is encoded with code page 858, the same page selected by
                // `EscPos.CodePage858` below, so the accented letters in the sample lines reach
                // the printer as bytes from the page it expects.
                var enc = System.Text.Encoding.GetEncoding(858);
                var data = new System.Collections.Generic.List<byte>();
                // `Init` goes first so the code page and alignment commands that follow apply to
                // the sample lines.
                data.AddRange(EscPos.Init());
                data.AddRange(EscPos.CodePage858());
                data.AddRange(EscPos.Align(1));
                data.AddRange(enc.GetBytes("MI CARNICERÍA"));
                data.Add(EscPos.LF);
                data.AddRange(enc.GetBytes("Prueba de impresion"));
                data.Add(EscPos.LF);
                data.AddRange(enc.GetBytes("Acentos: áéíóú ñ"));
                data.Add(EscPos.LF);
                // The paper is fed three lines before the cut command. The drawer pulse is added
                // after the cut, only when the unsaved drawer checkbox is ticked.
                data.AddRange(EscPos.Feed(3));
                data.AddRange(EscPos.Cut());
                if (_chkCajon.Checked) data.AddRange(EscPos.AbrirCajon());
                // All commands go to the printer as a single byte array; a failure here shows the
                // "No se pudo imprimir" warning instead of the success message.
                RawPrinterHelper.EnviarBytes(printer, data.ToArray());
                MessageBox.Show("Prueba enviada a la impresora.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo imprimir:\n" + ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
