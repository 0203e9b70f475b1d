/*
 * Lists sales tickets for a date range, lets the user narrow them by folio, shows the lines of the
 * chosen ticket and cancels it as a return. Cargar queries the sales service for the range into
 * _tickets. FiltrarLista rebuilds the upper grid from that cached list and then calls
 * CargarDetalle, which maps the selected row back to its summary through Sel and loads the full
 * sale into _ventaActual. Devolver acts only on _ventaActual, so the detail grid, the total label
 * and the sale being returned are the same one. After a completed return Cargar runs again, so the
 * list reflects the new state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Dtos;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    public class DevolucionesForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private TextBox _txtFolio;
        private DataGridView _gridLista, _gridDetalle;
        private Label _lblTotal;

        /// <summary>
        /// Full sale for the selected row, reloaded by CargarDetalle on each selection change. It
        /// is null when nothing is selected or the lookup fails, and Devolver treats null as no
        /// ticket chosen.
        /// </summary>
        private Venta _ventaActual;
        /// <summary>
        /// Summaries from the last date-range query. The folio box filters this cached list in
        /// memory; only the constructor, Buscar and a completed return refresh it.
        /// </summary>
        private System.Collections.Generic.List<VentaResumen> _tickets = new System.Collections.Generic.List<VentaResumen>();

        public DevolucionesForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // Cargar reads the date pickers and fills the grids, so ConstruirUi must run first.
            Cargar();
        }

        // ---------- construcción de la pantalla ----------
        private void ConstruirUi()
        {
            Text = "Devoluciones";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 640);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var cabecera = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            cabecera.Controls.Add(new Label
            {
                Text = "  Devoluciones",
                ForeColor = Color.White,
                Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            });

            var filtros = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10, 8, 10, 8) };
            filtros.Controls.Add(new Label { Text = "Del:", Left = 6, Top = 16, Width = 32 });
            // The default range runs from seven days before today to today, so the first load
            // shows the last week of tickets.
            _dtDesde = new DateTimePicker { Left = 40, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-7) };
            filtros.Controls.Add(new Label { Text = "Al:", Left = 170, Top = 16, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 198, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            filtros.Controls.Add(_dtDesde);
            filtros.Controls.Add(_dtHasta);
            filtros.Controls.Add(new Label { Text = "# Ticket:", Left = 332, Top = 16, Width = 60 });
            _txtFolio = new TextBox { Left = 396, Top = 12, Width = 140 };
            // Each keystroke only reruns FiltrarLista over _tickets; tickets added in the range
            // appear only after Buscar.
            _txtFolio.TextChanged += (a, b) => FiltrarLista();
            filtros.Controls.Add(_txtFolio);
            var btnBuscar = new Button { Text = "Buscar", Left = 548, Top = 10, Width = 100, Height = 30 };
            UiTheme.EstiloBoton(btnBuscar, UiTheme.Acento);
            btnBuscar.Height = 30;
            btnBuscar.Click += (a, b) => Cargar();
            filtros.Controls.Add(btnBuscar);

            _gridLista = new DataGridView
            {
                Dock = DockStyle.Top,
                Height = 210
            };
            UiTheme.EstiloGrid(_gridLista);
            _gridLista.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gridLista.Columns.Add(Col("Folio", "Ticket", 140));
            _gridLista.Columns.Add(Col("Importe", "Importe", 130, false, true));
            _gridLista.Columns.Add(Col("Atendio", "Atendió", 220, true));
            _gridLista.Columns.Add(Col("Fecha", "Fecha", 190));
            _gridLista.Columns.Add(Col("Estado", "Estado", 120));
            // Each selection change fetches the full sale again, so the detail grid and
            // _ventaActual always match the current row. Mono also raises it while the form is being disposed.
            _gridLista.SelectionChanged += (a, b) => { if (!Disposing && !IsDisposed) CargarDetalle(); };

            var lblDet = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                Text = "  Detalle del Ticket",
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = UiTheme.Primario
            };

            _gridDetalle = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_gridDetalle);
            _gridDetalle.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gridDetalle.Columns.Add(Col("Cant", "Cantidad", 90, false, true));
            _gridDetalle.Columns.Add(Col("Prod", "Producto", 360, true));
            _gridDetalle.Columns.Add(Col("Precio", "Precio", 120, false, true));
            _gridDetalle.Columns.Add(Col("Imp", "Importe", 130, false, true));

            var bot = new Panel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(10, 8, 10, 8) };
            _lblTotal = new Label
            {
                Dock = DockStyle.Left,
                Width = 320,
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                ForeColor = UiTheme.Peligro,
                TextAlign = ContentAlignment.MiddleLeft
            };
            var btnDev = new Button { Dock = DockStyle.Right, Width = 220, Text = "↩ Devolver ticket" };
            UiTheme.EstiloBoton(btnDev, UiTheme.Peligro);
            btnDev.Click += (a, b) => Devolver();
            var btnCerrar = new Button { Dock = DockStyle.Right, Width = 120, Text = "Cerrar", DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            bot.Controls.Add(btnDev);
            bot.Controls.Add(new Label { Dock = DockStyle.Right, Width = 10 });
            bot.Controls.Add(btnCerrar);
            bot.Controls.Add(_lblTotal);

            // Docked controls added later are laid out first. The header goes on top, then the
            // filter bar, then the bottom bar, the list and its label. The detail grid, added
            // first, fills what is left.
            Controls.Add(_gridDetalle);
            Controls.Add(lblDet);
            Controls.Add(_gridLista);
            Controls.Add(bot);
            Controls.Add(filtros);
            Controls.Add(cabecera);
            // Esc triggers btnCerrar, whose Cancel DialogResult closes the form when it is shown
            // modally.
            CancelButton = btnCerrar;
        }

        /// <summary>
        /// Builds a text column of width w. With fill, the column takes the leftover width even
        /// though the grid's AutoSizeColumnsMode is None. With right, cell text is right-aligned,
        /// as used for quantities and amounts.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var col = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return col;
        }

        // ---------- datos ----------
        private void Cargar()
        {
            // Replaces the cached list, then rebuilds the grid with the current folio filter still
            // applied.
            _tickets = _s.Ventas.ListarTickets(_dtDesde.Value, _dtHasta.Value);
            FiltrarLista();
        }

        private void FiltrarLista()
        {
            // Matching is a lower-cased substring test, so typing "a1" keeps folio "A102". A blank
            // box keeps every ticket.
            var fol = _txtFolio.Text.Trim().ToLowerInvariant();
            _gridLista.Rows.Clear();
            foreach (var t in _tickets)
            {
                // A null folio counts as empty, so it is hidden whenever filter text is present.
                if (fol.Length > 0 && (t.Folio ?? "").ToLowerInvariant().IndexOf(fol) < 0) continue;
                // Any state other than "cancelada" is shown as Finalizada.
                _gridLista.Rows.Add(t.Folio, UiTheme.Money(t.Total), t.UsuarioNombre,
                    t.Fecha.ToString("dd/MM/yyyy HH:mm"),
                    t.Estado == "cancelada" ? "Cancelada" : "Finalizada");
            }
            // Detail is refreshed after the rebuild so it follows whichever row is now current,
            // and is cleared when the filter leaves no rows.
            CargarDetalle();
        }

        /// <summary>
        /// Maps the current row back to its summary by folio text. Returns null with no current
        /// row; if two tickets share a folio, Find returns the first one in the list.
        /// </summary>
        private VentaResumen Sel()
        {
            if (_gridLista.CurrentRow == null) return null;
            var folio = _gridLista.CurrentRow.Cells["Folio"].Value as string;
            return _tickets.Find(t => t.Folio == folio);
        }

        private void CargarDetalle()
        {
            // Clearing comes before the lookup so every early return leaves an empty detail, a
            // blank total and a null _ventaActual, never the previous row's data.
            _gridDetalle.Rows.Clear();
            _lblTotal.Text = "";
            _ventaActual = null;
            var t = Sel();
            if (t == null) return;
            // Loads the full sale by id because the detail lines are read from the full sale; a
            // null result leaves the detail empty.
            _ventaActual = _s.Ventas.ObtenerPorId(t.Id);
            if (_ventaActual == null) return;
            // Quantities use format 0.###, so 2.500 shows as 2.5 and 3 shows as 3.
            foreach (var d in _ventaActual.Detalles)
                _gridDetalle.Rows.Add(d.Cantidad.ToString("0.###"), d.Descripcion,
                    UiTheme.Money(d.PrecioUnitario), UiTheme.Money(d.Subtotal));
            _lblTotal.Text = "Total a devolver:  " + UiTheme.Money(_ventaActual.Total);
        }

        // ---------- acción: anular el ticket ----------
        private void Devolver()
        {
            // Checks run in this order: selection, already-cancelled state, permission, then user
            // confirmation. Any failure stops before data is touched.
            if (_ventaActual == null) { MessageBox.Show("Seleccione un ticket.", "Mi Carnicería"); return; }
            if (_ventaActual.Estado == "cancelada") { MessageBox.Show("El ticket ya está cancelado.", "Mi Carnicería"); return; }
            if (!PermisoHelper.Asegurar(_s, this, "venta.cancelar", "Devolver ticket")) return;
            if (MessageBox.Show("¿Devolver el ticket " + _ventaActual.Folio + " por " + UiTheme.Money(_ventaActual.Total) +
                "?\nSe reintegrarán las existencias y únicamente el efectivo cobrado saldrá de la caja.",
                "Mi Carnicería", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // An exception from Cancelar shows only its message and skips the reload.
            try
            {
                var usuarioId = _s.Session.UsuarioActual.Id;
                // With no cash session open, cajaId is passed to Cancelar as null.
                int? cajaId = _s.Session.CajaActual != null ? _s.Session.CajaActual.Id : (int?)null;
                // Cancelar returns the refund split by payment method, which feeds both the audit
                // text and the result message.
                var reembolso = _s.Ventas.Cancelar(_ventaActual.Id, usuarioId, "Devolución " + _ventaActual.Folio, true, cajaId);
                var avisoAuditoria = "";
                // The audit write has its own try, so a failure there only appends a notice. The
                // cancellation is still reported and the list still reloads.
                try
                {
                    _s.Auditoria.Registrar(usuarioId, "devolucion", "ventas", _ventaActual.Id.ToString(),
                        "Devolución " + _ventaActual.Folio + " por " + UiTheme.Money(reembolso.Total));
                }
                catch (Exception auditEx) { avisoAuditoria = "\nAviso: no se pudo agregar la auditoría secundaria: " + auditEx.Message; }
                MessageBox.Show(MensajeResultado(reembolso) + avisoAuditoria, "Mi Carnicería");
                // Reloading makes the returned ticket show as Cancelada and refreshes its detail.
                Cargar();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Carnicería"); }
        }

        /// <summary>
        /// Adds one line per payment method only when its amount is above zero. Efectivo 100 and
        /// Tarjeta 50 give the cash-out and terminal lines and no transfer line.
        /// </summary>
        private static string MensajeResultado(DevolucionResultado r)
        {
            var m = "Devolución registrada y existencias reintegradas.";
            if (r.Efectivo > 0) m += "\nSalida de efectivo: " + UiTheme.Money(r.Efectivo) + ".";
            if (r.Tarjeta > 0) m += "\nReembolsa en la terminal: " + UiTheme.Money(r.Tarjeta) + ".";
            if (r.Transferencia > 0) m += "\nReembolsa por transferencia: " + UiTheme.Money(r.Transferencia) + ".";
            return m;
        }
    }
}
