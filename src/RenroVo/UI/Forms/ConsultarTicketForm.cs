/*
 * Searches past sales by date range, filters them by folio text and shows the chosen sale's lines
 * and payments, with a preview or a reprint of its receipt. Buscar loads _tickets from the sales
 * service, and Filtrar narrows that list into _visibles and refills the grid. A change of
 * selection calls CargarDetalle, which fetches the full sale into _venta. Ticket, VistaPrevia and
 * Reimprimir all work on _venta, which is null whenever no row is current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Dtos;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Consulta de tickets pasados por fecha y folio: detalle de la venta, vista previa y
    /// reimpresión del ticket.
    /// </summary>
    public class ConsultarTicketForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private TextBox _txtFolio;
        private DataGridView _gridTickets, _gridDetalle;
        private Label _lblTotal;
        /// <summary>
        /// Every sale in the last searched range; the folio box filters this list without querying
        /// again.
        /// </summary>
        private List<VentaResumen> _tickets = new List<VentaResumen>();
        /// <summary>Rows shown after the folio filter, in grid order.</summary>
        private List<VentaResumen> _visibles = new List<VentaResumen>();
        /// <summary>
        /// The full sale behind the current row, or null; it is reset at the start of every
        /// CargarDetalle.
        /// </summary>
        private Venta _venta;

        public ConsultarTicketForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // The first search runs with today as both dates, the values the pickers start with.
            Buscar();
        }

        private void ConstruirUi()
        {
            Text = "Consultar ticket";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1000, 600);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var top = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8) };
            top.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 18, Width = 36 });
            _dtDesde = new DateTimePicker { Name = "dtDesde", Left = 48, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            top.Controls.Add(new Label { Text = "Al:", Left = 178, Top = 18, Width = 28 });
            _dtHasta = new DateTimePicker { Name = "dtHasta", Left = 210, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            top.Controls.Add(_dtDesde);
            top.Controls.Add(_dtHasta);
            top.Controls.Add(new Label { Text = "Folio:", Left = 344, Top = 18, Width = 46 });
            _txtFolio = new TextBox { Name = "txtFolio", Left = 392, Top = 14, Width = 150 };
            // Typing filters the loaded list at once; only Buscar queries the service again.
            _txtFolio.TextChanged += (a, b) => Filtrar();
            top.Controls.Add(_txtFolio);
            var btnBuscar = new Button { Name = "btnBuscar", Text = "Buscar", Left = 556, Top = 12, Width = 100, Height = 34 };
            UiTheme.EstiloBoton(btnBuscar, UiTheme.Acento);
            btnBuscar.Click += (a, b) => Buscar();
            top.Controls.Add(btnBuscar);

            _gridTickets = new DataGridView { Name = "gridTickets", Dock = DockStyle.Left, Width = 480 };
            UiTheme.EstiloGrid(_gridTickets);
            foreach (var c in new[] { "Folio", "Fecha", "Cajero", "Total", "Estado" }) _gridTickets.Columns.Add(c, c);
            // A header click must not re-sort the rows: each row index is an index into the list behind the grid.
            foreach (DataGridViewColumn col in _gridTickets.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
            // Mono also raises SelectionChanged while the form is being disposed.
            _gridTickets.SelectionChanged += (a, b) => { if (!Disposing && !IsDisposed) CargarDetalle(); };

            _gridDetalle = new DataGridView { Name = "gridDetalle", Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_gridDetalle);
            foreach (var c in new[] { "Cantidad", "Descripción", "Precio", "Importe" }) _gridDetalle.Columns.Add(c, c);
            _gridDetalle.Columns["Descripción"].FillWeight = 250;
            _lblTotal = new Label { Name = "lblTotal", Dock = DockStyle.Bottom, Height = 60, Font = UiTheme.FuenteGrande,
                TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(8) };
            var derecha = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 0, 0) };
            derecha.Controls.Add(_gridDetalle);
            derecha.Controls.Add(_lblTotal);

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            pie.Controls.Add(Boton("btnVistaPrevia", "Vista previa", UiTheme.Acento, VistaPrevia));
            pie.Controls.Add(Boton("btnReimprimir", "Reimprimir", UiTheme.Primario, Reimprimir));
            pie.Controls.Add(Boton("btnCerrar", "Cerrar", UiTheme.TextoSuave, Close));

            // Docked controls are laid out in reverse order of adding, so top and pie take their
            // edges first, the tickets grid then takes the left side, and derecha fills what
            // remains.
            Controls.Add(derecha);
            Controls.Add(_gridTickets);
            Controls.Add(pie);
            Controls.Add(top);
        }

        private Button Boton(string nombre, string texto, Color color, Action accion)
        {
            var b = new Button { Name = nombre, Text = texto, Width = 170, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, color);
            b.Click += (a, e) => accion();
            return b;
        }

        private void Buscar()
        {
            // On failure, the previous list stays and the grid is not refreshed.
            try { _tickets = _s.Ventas.ListarTickets(_dtDesde.Value, _dtHasta.Value); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            Filtrar();
        }

        private void Filtrar()
        {
            // Case-insensitive part of the folio, as in DevolucionesForm.
            var fol = _txtFolio.Text.Trim().ToLowerInvariant();
            // An empty box keeps every sale, and a null folio is matched as empty text. For
            // example, typing ab2 keeps the folios AB20 and XAB2.
            _visibles = _tickets.FindAll(t => fol.Length == 0 || (t.Folio ?? "").ToLowerInvariant().Contains(fol));
            _gridTickets.Rows.Clear();
            // Any state other than cancelada is shown as Finalizada.
            foreach (var t in _visibles)
                _gridTickets.Rows.Add(t.Folio, t.Fecha.ToString("dd/MM/yyyy HH:mm"), t.UsuarioNombre, UiTheme.Money(t.Total),
                    t.Estado == "cancelada" ? "Cancelada" : "Finalizada");
            // Reloads the detail for whichever row is current after the refill, and clears it when
            // the grid is empty.
            CargarDetalle();
        }

        private void CargarDetalle()
        {
            _gridDetalle.Rows.Clear();
            _lblTotal.Text = "";
            _venta = null;
            // The row index maps into _visibles, not _tickets, because the grid shows the filtered
            // list.
            int i = _gridTickets.CurrentRow == null ? -1 : _gridTickets.CurrentRow.Index;
            if (i < 0 || i >= _visibles.Count) return;
            // The summary row carries only the Id, so the full sale with its lines and payments is
            // fetched again on each change of selection.
            _venta = _s.Ventas.ObtenerPorId(_visibles[i].Id);
            if (_venta == null) return;
            // Quantities show up to three decimals: 1.250 shows as 1.25, and 2 shows as 2.
            foreach (var d in _venta.Detalles)
                _gridDetalle.Rows.Add(d.Cantidad.ToString("0.###"), d.Descripcion, UiTheme.Money(d.PrecioUnitario), UiTheme.Money(d.Subtotal));
            var pagos = "";
            // Payments are joined as method and amount, separated by commas, and go on a second
            // line under the total.
            foreach (var p in _venta.Pagos) pagos += (pagos.Length > 0 ? ", " : "") + p.Metodo + " " + UiTheme.Money(p.Monto);
            _lblTotal.Text = "Total: " + UiTheme.Money(_venta.Total) + (_venta.Estado == "cancelada" ? "  (CANCELADA)" : "") +
                (pagos.Length > 0 ? "\n" + pagos : "");
        }

        /// <summary>
        /// The ticket is rebuilt from the stored sale. The cash handed over is not stored, so the
        /// cash paid stands for it and the change is zero.
        /// </summary>
        private TicketData Ticket()
        {
            if (_venta == null) { MessageBox.Show("Seleccione un ticket.", "Mi Carnicería"); return null; }
            decimal efectivo = 0;
            // Only payments whose method is exactly efectivo are summed. For 100 in cash plus 50
            // by card, the ticket gets 100 as the cash received and 0 as the change.
            foreach (var p in _venta.Pagos) if (p.Metodo == "efectivo") efectivo += p.Monto;
            return _s.Ventas.ConstruirTicket(_venta, _venta.UsuarioNombre, efectivo, 0m);
        }

        private void VistaPrevia()
        {
            var t = Ticket();
            if (t == null) return;
            // The title uses the folio of the same sale the ticket was built from.
            using (var f = new TicketPreviewForm(_s, t, "Ticket " + _venta.Folio))
                f.ShowDialog(this);
        }

        private void Reimprimir()
        {
            var t = Ticket();
            if (t == null) return;
            try
            {
                // A printer failure shows its message with a hint to configure the printer; the
                // selection and the detail are left as they were.
                _s.Ventas.ImprimirTicket(t);
                MessageBox.Show("Ticket enviado a la impresora.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo imprimir:\n" + ex.Message + "\n\nConfigure la impresora en Configuración.",
                    "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
