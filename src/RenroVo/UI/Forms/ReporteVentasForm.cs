/*
 * Builds a sales report for a day or a date range and shows it in a totals strip, three grids and
 * a text summary. Generar reads both pickers, picks either the single-day or the range report from
 * the reports service, and fetches a business summary for the same span. The report it keeps in
 * Reporte is the one the export buttons save. Guardar asks for a file name, and Exportar chooses
 * the export from its extension. The report is generated once for today when the form opens.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Dtos;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Reporte de ventas de un día o de un rango: totales por medio de pago, ventas por cajero,
    /// productos más vendidos y el resumen del negocio. Se exporta a PDF, CSV o Excel.
    /// </summary>
    public class ReporteVentasForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private Label _lblTotales;
        private DataGridView _gridVentas, _gridUsuarios, _gridProductos;
        private TextBox _txtResumen;

        /// <summary>El último reporte generado; es el que se exporta.</summary>
        public ReporteVentas Reporte { get; private set; }

        public ReporteVentasForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // Generar runs right after the controls exist, so the form opens with today's report;
            // both pickers start at today.
            Generar();
        }

        private void ConstruirUi()
        {
            Text = "Reporte de ventas";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1040, 660);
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
            // Hoy resets both pickers and regenerates at once, while Generar alone uses whatever
            // the pickers hold.
            top.Controls.Add(Boton("btnHoy", "Hoy", UiTheme.TextoSuave, 344, 80, () => { _dtDesde.Value = DateTime.Today; _dtHasta.Value = DateTime.Today; Generar(); }));
            top.Controls.Add(Boton("btnGenerar", "Generar", UiTheme.Acento, 432, 100, Generar));
            top.Controls.Add(Boton("btnPdf", "PDF", UiTheme.Primario, 600, 100, () => Guardar("PDF (*.pdf)|*.pdf", ".pdf")));
            top.Controls.Add(Boton("btnCsv", "CSV", UiTheme.Primario, 708, 100, () => Guardar("CSV (*.csv)|*.csv", ".csv")));
            top.Controls.Add(Boton("btnExcel", "Excel", UiTheme.Primario, 816, 100, () => Guardar("Excel (*.xlsx)|*.xlsx", ".xlsx")));

            _lblTotales = new Label { Name = "lblTotales", Dock = DockStyle.Top, Height = 58, Padding = new Padding(12, 6, 12, 6), BackColor = UiTheme.Fondo };

            var tabs = new TabControl { Name = "tabs", Dock = DockStyle.Fill };
            _gridVentas = Grid(tabs, "Ventas", "gridVentas", "Folio", "Fecha", "Cajero", "Conceptos", "Descuento", "Total", "Estado");
            // Columns are named after their headers, so Conceptos can be looked up by name; its
            // FillWeight of 300 against the default 100 gives it the largest share wherever
            // columns fill the width.
            _gridVentas.Columns["Conceptos"].FillWeight = 300;
            _gridUsuarios = Grid(tabs, "Por cajero", "gridUsuarios", "Cajero", "Ventas", "Total");
            _gridProductos = Grid(tabs, "Más vendidos", "gridProductos", "Producto", "Cantidad", "Importe", "Utilidad estimada");
            var pagResumen = new TabPage("Resumen del negocio");
            _txtResumen = new TextBox { Name = "txtResumen", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 10), BackColor = Color.White };
            pagResumen.Controls.Add(_txtResumen);
            tabs.TabPages.Add(pagResumen);

            // Fill is added first and the top bars after it. Docking lays out later-added controls
            // first, so the button panel sits at the very top, the totals label below it, and the
            // tabs take the rest.
            Controls.Add(tabs);
            Controls.Add(_lblTotales);
            Controls.Add(top);
        }

        private Button Boton(string nombre, string texto, Color color, int left, int width, Action accion)
        {
            var b = new Button { Name = nombre, Text = texto, Left = left, Top = 12, Width = width, Height = 34 };
            UiTheme.EstiloBoton(b, color);
            b.Click += (a, e) => accion();
            return b;
        }

        /// <summary>
        /// Adds one tab holding a styled grid whose columns use each given text as both name and
        /// header.
        /// </summary>
        private static DataGridView Grid(TabControl tabs, string titulo, string nombre, params string[] columnas)
        {
            var g = new DataGridView { Name = nombre, Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(g);
            foreach (var c in columnas) g.Columns.Add(c, c);
            var pag = new TabPage(titulo);
            pag.Controls.Add(g);
            tabs.TabPages.Add(pag);
            return g;
        }

        private void Generar()
        {
            try
            {
                // Only the date parts count, so any time of day on the pickers is ignored; equal
                // dates take the single-day report.
                DateTime desde = _dtDesde.Value.Date, hasta = _dtHasta.Value.Date;
                if (hasta < desde) { MessageBox.Show("La fecha final es anterior a la inicial.", "Mi Carnicería"); return; }
                var rep = desde == hasta ? _s.Reportes.VentasDelDia(desde) : _s.Reportes.VentasRango(desde, hasta);
                var resumen = _s.Reportes.ResumenNegocio(desde, hasta);
                // Reporte is set only after both service calls return. If either throws, the
                // previous report stays the export target and the screen keeps its old contents.
                Reporte = rep;

                _lblTotales.Text = "Ventas: " + rep.NumeroVentas + "    Total vendido: " + UiTheme.Money(rep.TotalVendido) +
                    "    Descuentos: " + UiTheme.Money(rep.TotalDescuentos) + "    Utilidad estimada: " + UiTheme.Money(rep.UtilidadEstimada) +
                    "\nEfectivo: " + UiTheme.Money(rep.TotalEfectivo) + "    Tarjeta: " + UiTheme.Money(rep.TotalTarjeta) +
                    "    Transferencia: " + UiTheme.Money(rep.TotalTransferencia);

                _gridVentas.Rows.Clear();
                foreach (var v in rep.Ventas)
                {
                    int r = _gridVentas.Rows.Add(v.Folio, v.Fecha.ToString("dd/MM/yyyy HH:mm"), v.UsuarioNombre, v.Conceptos,
                        UiTheme.Money(v.Descuento), UiTheme.Money(v.Total), v.Estado == "cancelada" ? "Cancelada" : "Finalizada");
                    // Any state other than "cancelada" is shown as Finalizada; cancelled sales are
                    // also painted in the danger color.
                    if (v.Estado == "cancelada") _gridVentas.Rows[r].DefaultCellStyle.ForeColor = UiTheme.Peligro;
                }
                _gridUsuarios.Rows.Clear();
                foreach (var u in rep.PorUsuario)
                    _gridUsuarios.Rows.Add(u.UsuarioNombre, u.NumeroVentas, UiTheme.Money(u.Total));
                _gridProductos.Rows.Clear();
                foreach (var p in rep.MasVendidos)
                    _gridProductos.Rows.Add(p.Nombre, p.CantidadVendida.ToString("0.###"), UiTheme.Money(p.ImporteTotal), UiTheme.Money(p.UtilidadEstimada));

                var sb = new StringBuilder();
                sb.AppendLine("Periodo: " + resumen.Desde.ToString("dd/MM/yyyy") + " al " + resumen.Hasta.ToString("dd/MM/yyyy"));
                sb.AppendLine("Ventas: " + resumen.NumeroVentas + "   Total: " + UiTheme.Money(resumen.TotalVendido));
                sb.AppendLine("Ticket promedio: " + UiTheme.Money(resumen.TicketPromedio));
                // ToString("0.#") keeps at most one decimal, so 18.46 becomes "18.5".
                sb.AppendLine("Utilidad estimada: " + UiTheme.Money(resumen.UtilidadEstimada) + "   Margen: " + resumen.MargenPorcentaje.ToString("0.#") + " %");
                // The star product and best day lines appear only when the summary names them.
                if (!string.IsNullOrEmpty(resumen.ProductoEstrella))
                    sb.AppendLine("Producto estrella: " + resumen.ProductoEstrella + " (" + resumen.ProductoEstrellaCantidad.ToString("0.###") + ", " + UiTheme.Money(resumen.ProductoEstrellaImporte) + ")");
                if (!string.IsNullOrEmpty(resumen.MejorDiaNombre))
                    sb.AppendLine("Mejor día: " + resumen.MejorDiaNombre + " (" + UiTheme.Money(resumen.MejorDiaTotal) + ")");
                sb.AppendLine();
                // Only a positive variation gets a "+"; negative values carry their own minus
                // sign, so 12.34 shows "+12.3 %" and -5 shows "-5 %".
                sb.AppendLine(resumen.MesActualNombre + ": " + UiTheme.Money(resumen.MesActualTotal) + "   " + resumen.MesAnteriorNombre + ": " + UiTheme.Money(resumen.MesAnteriorTotal) +
                    "   Variación: " + (resumen.VariacionPorcentaje > 0 ? "+" : "") + resumen.VariacionPorcentaje.ToString("0.#") + " %");
                sb.AppendLine();
                sb.AppendLine("Venta por día de la semana:");
                // Consolas keeps these columns aligned: each day name is padded to 12 characters
                // and its count right-aligned in 6.
                foreach (var d in resumen.PorDiaSemana)
                    sb.AppendLine("  " + (d.Nombre ?? "").PadRight(12) + d.NumeroVentas.ToString().PadLeft(6) + " ventas  " + UiTheme.Money(d.Total));
                // Line breaks are normalized to Environment.NewLine, so any bare "\n" inside the
                // data also breaks the line in the multiline box.
                _txtResumen.Text = sb.ToString().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Guardar(string filtro, string extension)
        {
            // Exporting needs a generated report; the suggested file name uses Desde as yyyyMMdd,
            // giving names like ventas-yyyyMMdd.csv.
            if (Reporte == null) { MessageBox.Show("Genere primero el reporte.", "Mi Carnicería"); return; }
            using (var sfd = new SaveFileDialog { Filter = filtro, FileName = "ventas-" + Reporte.Desde.ToString("yyyyMMdd") + extension })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // A failed export shows its message and leaves the report as it was.
                    Exportar(sfd.FileName);
                    MessageBox.Show("Reporte exportado.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show("No se pudo exportar:\n" + ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        /// <summary>Exporta el reporte generado; el formato sale de la extensión (.pdf, .csv o .xlsx).</summary>
        public void Exportar(string ruta)
        {
            // The extension is compared in lower case, so ".PDF" also exports a PDF; .csv goes to
            // CSV, and every other extension goes to the Excel export.
            var ext = Path.GetExtension(ruta).ToLowerInvariant();
            if (ext == ".pdf") _s.Reportes.ExportarPdf(Reporte, ruta);
            else if (ext == ".csv") _s.Reportes.ExportarCsv(Reporte, ruta);
            else _s.Reportes.ExportarExcel(Reporte, ruta);
        }
    }
}
