/*
 * Lists cash-register shifts in one grid. Every open register comes first, with placeholders for
 * the figures that only exist after closing. Closed cash cuts follow, filtered by the From/To date
 * pickers. Generar rebuilds the grid and a summary line, which count only closed shifts. It runs
 * on construction, from the Today button and from the Generate button, always reading the current
 * picker values.
 */
using System;
using System.Windows.Forms;
using RenroVo.App;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Historial de cortes de caja (turnos) con vista previa e impresión de cada corte.
    /// </summary>
    public class TurnosForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde;
        private DateTimePicker _dtHasta;
        private DataGridView _grid;
        private Label _lblResumen;

        public TurnosForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            Generar();
        }

        private void ConstruirUi()
        {
            Text = "Turnos (cortes de caja)";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(980, 600);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var top = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8) };
            top.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 18, Width = 36 });
            // The range opens on the last 30 days up to today.
            _dtDesde = new DateTimePicker { Left = 48, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            top.Controls.Add(new Label { Text = "Al:", Left = 178, Top = 18, Width = 28 });
            _dtHasta = new DateTimePicker { Left = 210, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            top.Controls.Add(_dtDesde);
            top.Controls.Add(_dtHasta);

            var btnHoy = new Button { Text = "Hoy", Left = 344, Top = 12, Width = 80, Height = 34 };
            UiTheme.EstiloBoton(btnHoy, UiTheme.TextoSuave);
            btnHoy.Height = 34;
            // Today narrows both pickers to the current date and regenerates right away.
            btnHoy.Click += (s, e) => { _dtDesde.Value = DateTime.Today; _dtHasta.Value = DateTime.Today; Generar(); };
            var btnGen = new Button { Text = "Generar", Left = 432, Top = 12, Width = 100, Height = 34 };
            UiTheme.EstiloBoton(btnGen, UiTheme.Acento);
            btnGen.Height = 34;
            btnGen.Click += (s, e) => Generar();
            top.Controls.Add(btnHoy);
            top.Controls.Add(btnGen);

            _lblResumen = new Label
            {
                Dock = DockStyle.Top, Height = 30, Padding = new Padding(12, 6, 12, 6),
                BackColor = UiTheme.Fondo
            };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Cajero", "Cajero", 150, true));
            _grid.Columns.Add(Col("Apertura", "Apertura", 130));
            _grid.Columns.Add(Col("Cierre", "Cierre", 130));
            _grid.Columns.Add(Col("Fondo", "Fondo", 70, false, true));
            _grid.Columns.Add(Col("Ventas", "Ventas", 80, false, true));
            _grid.Columns.Add(Col("Efectivo", "Efectivo", 80, false, true));
            _grid.Columns.Add(Col("Esperado", "Esperado", 80, false, true));
            _grid.Columns.Add(Col("Contado", "Contado", 80, false, true));
            _grid.Columns.Add(Col("Diferencia", "Diferencia", 85, false, true));
            _grid.Columns.Add(Col("Estado", "Estado", 75));

            // Added in reverse docking order: the filter bar added last sits at the top, the
            // summary label goes under it, and the grid fills the rest.
            Controls.Add(_grid);
            Controls.Add(_lblResumen);
            Controls.Add(top);
        }

        /// <summary>
        /// No row here is mapped back to a list by index, so columns keep the default sorting.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        /// <summary>
        /// Clears the grid before querying. If a service call throws, the rows already added stay
        /// visible, and the error is shown as a warning.
        /// </summary>
        private void Generar()
        {
            try
            {
                _grid.Rows.Clear();
                int n = 0; decimal ventasTotal = 0, difTotal = 0;
                // Cajas aún abiertas primero
                foreach (var ab in _s.Caja.ListarAbiertas())
                {
                    int r = _grid.Rows.Add(ab.UsuarioNombre, ab.FechaApertura.ToString("dd/MM/yyyy HH:mm"), "—",
                        UiTheme.Money(ab.MontoInicial), "—", "—", "—", "—", "—", "ABIERTO");
                    _grid.Rows[r].DefaultCellStyle.ForeColor = UiTheme.Primario;
                }
                // Turnos cerrados
                foreach (var c in _s.Caja.ListarCortes(_dtDesde.Value, _dtHasta.Value))
                {
                    // A cut with no recorded opening time (default DateTime) shows "—" instead of
                    // 01/01/0001.
                    int r = _grid.Rows.Add(c.UsuarioNombre,
                        c.FechaApertura == default(DateTime) ? "—" : c.FechaApertura.ToString("dd/MM/yyyy HH:mm"),
                        c.Fecha.ToString("dd/MM/yyyy HH:mm"),
                        UiTheme.Money(c.MontoInicial), UiTheme.Money(c.TotalVentas), UiTheme.Money(c.TotalEfectivo),
                        UiTheme.Money(c.EfectivoEsperado), UiTheme.Money(c.EfectivoReal),
                        UiTheme.Money(c.Diferencia), "Cerrado");
                    // A zero difference keeps the default color. A negative one is drawn in the
                    // Peligro color and a positive one in ExitoOscuro.
                    if (c.Diferencia != 0)
                        _grid.Rows[r].Cells["Diferencia"].Style.ForeColor = c.Diferencia < 0 ? UiTheme.Peligro : UiTheme.ExitoOscuro;
                    // Only closed shifts feed the totals. Open rows add nothing to n or the sums.
                    n++; ventasTotal += c.TotalVentas; difTotal += c.Diferencia;
                }
                // For example, two closed cuts with sales of 100 and 250 and differences of -5 and
                // 0 give "Turnos cerrados: 2", sales of 350 and an accumulated difference of -5,
                // each formatted by UiTheme.Money.
                _lblResumen.Text = "Turnos cerrados: " + n + "    Ventas: " + UiTheme.Money(ventasTotal) +
                                   "    Diferencia acumulada: " + UiTheme.Money(difTotal);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
