/*
 * Lists the despieces recorded between two dates, shows the cuts each one produced, and sums their
 * yield per piece and supplier. Refrescar is the single entry point: it reloads _datos from the
 * despiece service, refills the history grid and header totals, then calls CalcularRendimiento and
 * MostrarCortes, which read from _datos or from the row tags it sets. Selecting a history row
 * drives the cuts panel and the cancel button. Cancelling goes through a permission check, a
 * confirmation and a required reason before the service call, then reloads everything. Cancelled
 * despieces stay visible, struck through, but count in neither the kilo and money totals nor the
 * yield tab.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using RenroVo.App;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms {
    /// <summary>
    /// Lo que hay que ver DESPUÉS de despiezar.
    ///
    /// El despiece registraba todo, pero nadie lo podía mirar: si una pierna iba a
    /// dar el 10% de merma y terminó en 18%, ese hueso nunca se veía. Esta pantalla
    /// pone en pantalla cada despiece — qué entró, cuánto se fue a merma, qué salió
    /// de cada corte y en cuánto se vendió —, y suma el rendimiento por tipo de
    /// pieza y por proveedor, para saber de dónde conviene seguir apostándole
    /// y a quién no.
    /// </summary>
    public class HistorialDespiecesForm : Form
    {
        /// <summary>
        /// Service hub used to list and cancel despieces, check the session's permissions and write
        /// the audit entry.
        /// </summary>
        private readonly AppServices _s;
        private DateTimePicker _desde;
        private DateTimePicker _hasta;
        private DataGridView _gLista;
        private DataGridView _gCortes;
        private DataGridView _gRendimiento;
        private Label _lblResumen;
        private Label _lblDetalle;
        private Button _btnCancelar;
        /// <summary>
        /// Holds the despieces of the period last loaded by Refrescar; if a load fails it keeps its
        /// previous contents, and before any successful load it is an empty list rather than null.
        /// </summary>
        private List<Despiece> _datos = new List<Despiece>();
        /// <summary>One struck-through font for every cancelled row, made on first use.</summary>
        private Font _fuenteCancelado;

        public HistorialDespiecesForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // Runs after ConstruirUi because it writes into the grids and labels built there.
            Refrescar();
        }

        private void ConstruirUi()
        {
            Text = "Despieces - historial y rendimiento";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1120, 660);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var top = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Primario };
            top.Controls.Add(new Label {
                Text = "  Despieces", ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Left, Width = 240, TextAlign = ContentAlignment.MiddleLeft
            });
            _lblResumen = new Label {
                Dock = DockStyle.Fill, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 16, 0), Font = new Font("Segoe UI", 10F)
            };
            top.Controls.Add(_lblResumen);
            // Bringing the Fill label to the front of the z-order makes it dock last, so it takes
            // the width left over by the left-docked title.
            _lblResumen.BringToFront();

            // Periodo: por defecto el último mes.
            var filtros = new Panel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(10, 8, 10, 8) };
            filtros.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 12, Width = 34 });
            _desde = new DateTimePicker {
                Left = 44, Top = 8, Width = 130,
                Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30)
            };
            // Every date change reloads at once; the handler is attached after the initial Value
            // is set, so building the picker does not trigger a load before _hasta and the grids
            // exist.
            _desde.ValueChanged += (s, e) => Refrescar();
            filtros.Controls.Add(_desde);
            filtros.Controls.Add(new Label { Text = "Al:", Left = 186, Top = 12, Width = 26 });
            _hasta = new DateTimePicker {
                Left = 214, Top = 8, Width = 130,
                Format = DateTimePickerFormat.Short, Value = DateTime.Today
            };
            _hasta.ValueChanged += (s, e) => Refrescar();
            filtros.Controls.Add(_hasta);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(PestanaHistorial());
            tabs.TabPages.Add(PestanaRendimiento());

            var pie = new FlowLayoutPanel {
                Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8)
            };
            // Kept in a field so MostrarCortes can enable it only while the selected despiece is
            // not cancelled.
            _btnCancelar = Boton("Cancelar despiece", UiTheme.Peligro, CancelarDespiece);
            pie.Controls.Add(_btnCancelar);
            pie.Controls.Add(Boton("Actualizar", UiTheme.Acento, Refrescar));
            pie.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, Close));

            // Orden importa con WinForms Fill: primero el Fill central,
            // después Bottom y al final los paneles de arriba.
            Controls.Add(tabs);
            Controls.Add(pie);
            Controls.Add(filtros);
            Controls.Add(top);
        }

        private TabPage PestanaHistorial()
        {
            var p = new TabPage("Historial") { BackColor = UiTheme.Panel, Padding = new Padding(6) };

            _gLista = Grid();
            ColDe(_gLista, "Fecha", "Fecha", 70);
            ColDe(_gLista, "Pieza", "Pieza despiezada", 130);
            ColDe(_gLista, "Proveedor", "Proveedor", 100);
            ColDe(_gLista, "Entran", "Entraron", 55);
            ColDe(_gLista, "Salen", "Salieron", 55);
            ColDe(_gLista, "Merma", "Merma", 55);
            ColDe(_gLista, "MermaPct", "% merma", 55);
            ColDe(_gLista, "Costo", "Costó", 70);
            ColDe(_gLista, "Valor", "Vale", 70);
            ColDe(_gLista, "Utilidad", "Utilidad", 70);
            ColDe(_gLista, "Usuario", "Quién", 70);
            ColDe(_gLista, "Estado", "Estado", 60);
            // A new selection rebuilds the cuts panel; Rows.Clear during a refresh also changes
            // the selection, so MostrarCortes has to handle having no row selected.
            _gLista.SelectionChanged += (s, e) => MostrarCortes();

            _gCortes = Grid();
            ColDe(_gCortes, "Corte", "Corte", 160);
            ColDe(_gCortes, "Kilos", "Kilos", 60);
            ColDe(_gCortes, "Precio", "Precio venta", 80);
            ColDe(_gCortes, "Costo", "Costo asignado", 90);
            ColDe(_gCortes, "CostoKg", "Costo por kilo", 90);
            ColDe(_gCortes, "Margen", "Margen por kilo", 90);

            // The cuts area docks to the bottom of the tab at a fixed 230 px, and the list grid,
            // added first with Fill, takes the remaining space.
            var detalle = new Panel { Dock = DockStyle.Bottom, Height = 230, Padding = new Padding(0, 6, 0, 0) };
            _lblDetalle = new Label { Dock = DockStyle.Top, Height = 24, Font = UiTheme.FuenteGrande };
            detalle.Controls.Add(_gCortes);
            detalle.Controls.Add(_lblDetalle);

            p.Controls.Add(_gLista);
            p.Controls.Add(detalle);
            return p;
        }

        private TabPage PestanaRendimiento()
        {
            var p = new TabPage("Rendimiento") { BackColor = UiTheme.Panel, Padding = new Padding(6) };

            _gRendimiento = Grid();
            // Each row is one piece-and-supplier pair, so the same piece bought from two suppliers
            // appears as two rows.
            ColDe(_gRendimiento, "Grupo", "Pieza · proveedor", 170);
            ColDe(_gRendimiento, "Veces", "Despieces", 60);
            ColDe(_gRendimiento, "Entran", "Kilos entrados", 75);
            ColDe(_gRendimiento, "Merma", "Merma", 60);
            ColDe(_gRendimiento, "MermaPct", "% merma", 65);
            ColDe(_gRendimiento, "Costo", "Costo", 75);
            ColDe(_gRendimiento, "Valor", "Valor de venta", 85);
            ColDe(_gRendimiento, "Utilidad", "Utilidad", 75);
            ColDe(_gRendimiento, "Margen", "Margen", 60);

            var ayuda = new Label {
                Dock = DockStyle.Bottom, Height = 46, ForeColor = UiTheme.TextoSuave,
                Text = "Ordenado de mayor a menor merma: hasta arriba está lo que menos rinde. " +
                       "Compare la misma pieza entre proveedores — si uno deja 4 kg más de hueso por canal, " +
                       "su carne sale más cara aunque el kilo se vea más barato."
            };

            p.Controls.Add(_gRendimiento);
            p.Controls.Add(ayuda);
            return p;
        }

        /// <summary>
        /// Every grid is read-only, selects whole rows and allows a single selection, so
        /// SelectedRows[0] in the handlers is the one row the user picked.
        /// </summary>
        private static DataGridView Grid()
        {
            return new DataGridView {
                Dock = DockStyle.Fill, ReadOnly = true,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false,
                BackgroundColor = Color.White, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
        }

        /// <summary>
        /// With Fill auto-sizing, peso is a relative FillWeight rather than pixels: a column
        /// weighted 160 gets about twice the width of one weighted 80 in the same grid.
        /// </summary>
        private static void ColDe(DataGridView g, string nombre, string titulo, int peso)
        {
            g.Columns.Add(new DataGridViewTextBoxColumn {
                Name = nombre, HeaderText = titulo, FillWeight = peso
            });
        }

        /// <summary>
        /// Takes a parameterless Action so methods such as Refrescar, CancelarDespiece and Close
        /// can be wired straight to Click.
        /// </summary>
        private Button Boton(string texto, Color color, Action accion)
        {
            var b = new Button { Text = texto, Width = 160, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, color);
            b.Click += (s, e) => accion();
            return b;
        }

        private void Refrescar()
        {
            try {
                // On failure the warning is shown and the method returns before clearing anything,
                // so the grids keep the rows of the previous load.
                _datos = _s.Despieces.Listar(_desde.Value, _hasta.Value);
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _gLista.Rows.Clear();
            // Header totals skip cancelled despieces, while every despiece, cancelled or not,
            // still gets a row below.
            decimal entradas = 0, mermas = 0, costo = 0, utilidad = 0;
            foreach (var d in _datos)
            {
                if (!d.Cancelado) {
                    entradas += d.CantidadOrigen;
                    mermas += d.Merma;
                    costo += d.CostoOrigen;
                    utilidad += d.UtilidadEsperada;
                }
                int i = _gLista.Rows.Add(
                    d.Fecha.ToString("dd/MM/yy"),
                    d.ProductoOrigen,
                    string.IsNullOrEmpty(d.ProveedorNombre) ? "—" : d.ProveedorNombre,
                    d.CantidadOrigen.ToString("0.###"),
                    d.CantidadSalida.ToString("0.###"),
                    d.Merma.ToString("0.###"),
                    d.MermaPorcentaje.ToString("0.#") + "%",
                    UiTheme.Money(d.CostoOrigen),
                    UiTheme.Money(d.ValorVenta),
                    UiTheme.Money(d.UtilidadEsperada),
                    d.UsuarioNombre,
                    d.Cancelado ? "CANCELADO" : "");
                // The row keeps its Despiece so MostrarCortes and CancelarDespiece can read it
                // back from the selection instead of searching _datos.
                _gLista.Rows[i].Tag = d;
                if (d.Cancelado) {
                    _gLista.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextoSuave;
                    // The font is created once and then reused for every cancelled row on every
                    // refresh, instead of a new font per row.
                    _gLista.Rows[i].DefaultCellStyle.Font = _fuenteCancelado ?? (_fuenteCancelado = new Font(_gLista.Font, FontStyle.Strikeout));
                } else if (d.UtilidadEsperada <= 0) {
                    // A non-cancelled despiece whose expected profit is zero or negative is shown
                    // in the danger colour.
                    _gLista.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Peligro;
                }
            }

            // The percentage covers non-cancelled kilos only and is rounded to one decimal: 36 kg
            // of merma over 200 kg entered gives 18.0%. With no kilos entered it stays 0 instead
            // of dividing by zero.
            decimal pct = entradas > 0 ? decimal.Round(mermas * 100m / entradas, 1) : 0;
            // The count uses _datos.Count, so cancelled despieces are included in the number even
            // though their kilos and money are not.
            _lblResumen.Text = _datos.Count == 0
                ? "Sin despieces en el periodo"
                : _datos.Count + " despieces   ·   " + entradas.ToString("0.###") + " kg entrados   ·   " +
                  "merma " + mermas.ToString("0.###") + " kg (" + pct.ToString("0.#") + "%)   ·   " +
                  "costo " + UiTheme.Money(costo) + "   ·   utilidad " + UiTheme.Money(utilidad);

            CalcularRendimiento();
            // Called last so the cuts panel and the cancel button match whichever row is selected
            // after the grid was refilled.
            MostrarCortes();
        }

        private void MostrarCortes()
        {
            _gCortes.Rows.Clear();
            // Also covers a selected row with no Despiece tag; either case clears the detail and
            // disables cancelling.
            if (_gLista.SelectedRows.Count == 0 || !(_gLista.SelectedRows[0].Tag is Despiece d)) {
                _lblDetalle.Text = "Elija un despiece para ver en qué se convirtió";
                // The guard is needed because the history grid and its SelectionChanged handler
                // are built before the footer creates _btnCancelar.
                if (_btnCancelar != null) _btnCancelar.Enabled = false;
                return;
            }
            _lblDetalle.Text = "Despiece #" + d.Id + "   ·   " + d.ProductoOrigen +
                               (string.IsNullOrWhiteSpace(d.Nota) ? "" : "   ·   " + d.Nota) +
                               (d.Cancelado ? "   ·   CANCELADO: " + d.MotivoCancelacion : "");
            if (_btnCancelar != null) _btnCancelar.Enabled = !d.Cancelado;

            foreach (var corte in d.Salidas)
            {
                // Per-kilo margin is the sale price minus the cost assigned to each kilo: 150 −
                // 120 leaves 30. Zero or less paints the row in the danger colour.
                decimal margenPorKilo = corte.PrecioVenta - corte.CostoUnitario;
                int i = _gCortes.Rows.Add(
                    corte.ProductoNombre,
                    corte.Cantidad.ToString("0.###"),
                    UiTheme.Money(corte.PrecioVenta),
                    UiTheme.Money(corte.CostoAsignado),
                    UiTheme.Money(corte.CostoUnitario),
                    UiTheme.Money(margenPorKilo));
                if (margenPorKilo <= 0) _gCortes.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Peligro;
            }
        }

        private void CancelarDespiece()
        {
            // Reads the despiece from the selected row's tag and does nothing without one or when
            // it is already cancelled.
            if (_gLista.SelectedRows.Count == 0 || !(_gLista.SelectedRows[0].Tag is Despiece d)) return;
            if (d.Cancelado) return;
            // Cancelling moves stock back, so it needs the inventory adjustment permission, which
            // is checked before anything is asked.
            if (!_s.Session.TienePermiso("inventario.ajustar")) {
                MessageBox.Show("No tiene permiso para mover inventario.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The confirmation spells out the kilos returning to the origin product and leaving
            // the cuts; any answer other than Yes stops here.
            if (MessageBox.Show(
                    "Se va a deshacer el despiece #" + d.Id + " de " + d.ProductoOrigen + ".\n\n" +
                    "Volverán " + d.CantidadOrigen.ToString("0.###") + " kg a «" + d.ProductoOrigen + "» y saldrán " +
                    d.CantidadSalida.ToString("0.###") + " kg de los " + d.Salidas.Count + " cortes, que recuperarán el costo que tenían antes.\n\n" +
                    "Si ya vendió parte de esos cortes, no se podrá cancelar.\n\n¿Continuar?",
                    "Cancelar despiece", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            string motivo = PromptForm.Texto(this, "Cancelar despiece",
                "¿Por qué se cancela? (error de captura, carne echada a perder…)");
            // A null reply ends without a message; a reply that is blank after trimming is refused
            // with one, so every cancellation carries a reason.
            if (motivo == null) return;
            string razon = motivo.Trim();
            if (razon.Length == 0) {
                MessageBox.Show("Hay que decir por qué se cancela.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try {
                _s.Despieces.Cancelar(d.Id, _s.Session.UsuarioActual.Id, razon);
                // The audit entry is written only after Cancelar returns without throwing, and it
                // records the user, the despiece id and the trimmed reason.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "despiece.cancelar", "despieces", d.Id.ToString(),
                    "Cancelado: " + razon);
                MessageBox.Show("Despiece cancelado. El inventario quedó como antes.",
                    "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Reloads after success and after an error alike, so the list shows the stored state
            // either way.
            Refrescar();
        }

        private void CalcularRendimiento()
        {
            // Groups are keyed by piece name plus supplier name; orden records keys in first-seen
            // order, and the list to sort is built from it.
            var grupos = new Dictionary<string, Resumen>();
            var orden = new List<string>();
            foreach (var d in _datos)
            {
                // Cancelled despieces add nothing to any group.
                if (d.Cancelado) continue;
                // For each piece, despieces without a supplier are pooled together under one
                // label.
                string prov = string.IsNullOrEmpty(d.ProveedorNombre) ? "sin proveedor" : d.ProveedorNombre;
                string clave = d.ProductoOrigen + "  ·  " + prov;
                if (!grupos.TryGetValue(clave, out var r)) {
                    r = new Resumen { Nombre = clave };
                    grupos[clave] = r;
                    orden.Add(clave);
                }
                r.Veces++;
                r.Entran += d.CantidadOrigen;
                r.Merma += d.Merma;
                r.Costo += d.CostoOrigen;
                r.Valor += d.ValorVenta;
            }

            var lista = new List<Resumen>();
            foreach (string c in orden) lista.Add(grupos[c]);
            // Comparing b to a sorts in descending order of merma percentage, so a group losing
            // 18% is listed above one losing 10%.
            lista.Sort((a, b) => b.MermaPorcentaje.CompareTo(a.MermaPorcentaje));

            _gRendimiento.Rows.Clear();
            foreach (var r in lista)
            {
                int i = _gRendimiento.Rows.Add(
                    r.Nombre,
                    r.Veces.ToString(),
                    r.Entran.ToString("0.###"),
                    r.Merma.ToString("0.###"),
                    r.MermaPorcentaje.ToString("0.#") + "%",
                    UiTheme.Money(r.Costo),
                    UiTheme.Money(r.Valor),
                    UiTheme.Money(r.Utilidad),
                    r.MargenPorcentaje.ToString("0.#") + "%");
                // A group whose total sale value does not exceed its total cost is shown in the
                // danger colour.
                if (r.Utilidad <= 0) _gRendimiento.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Peligro;
            }
        }

        /// <summary>
        /// Running totals for one piece-and-supplier group; the derived values are recomputed from
        /// the summed fields on every read.
        /// </summary>
        private class Resumen
        {
            public string Nombre;
            public int Veces;
            public decimal Entran, Merma, Costo, Valor;
            public decimal Utilidad { get => Valor - Costo; }
            public decimal MermaPorcentaje {
                // Rounded to two decimals and shown with one: 9 kg of merma over 50 kg entered
                // gives 18.00, displayed as 18%. Zero kilos entered gives 0 instead of a division
                // error.
                get => Entran > 0 ? decimal.Round(Merma * 100m / Entran, 2) : 0m;
            }
            public decimal MargenPorcentaje {
                // Profit is measured as a share of sale value, not of cost: a value of 1000 and a
                // cost of 800 give 200 profit and 20.00%.
                get => Valor > 0 ? decimal.Round(Utilidad * 100m / Valor, 2) : 0m;
            }
        }
    }
}
