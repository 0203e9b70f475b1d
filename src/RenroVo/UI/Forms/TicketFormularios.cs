/*
 * Contains two sale-ticket dialogs that both go through AppServices. TicketPreviewForm asks the
 * sales service for a text rendering of one ticket and shows it, with an optional logo decoded
 * from base64 above it and a button that sends the ticket to the printer. TicketsPendientesForm
 * lists suspended tickets in a grid kept parallel to a list. From there the cashier can ask to
 * suspend the current ticket, recover a pending one or delete one. After an OK result, the caller
 * reads SuspenderSolicitado or PendienteSeleccionado to tell these outcomes apart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Dtos;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    public class TicketPreviewForm : Form
    {
        private readonly AppServices _s;
        private readonly TicketData _ticket;

        public TicketPreviewForm(AppServices s, TicketData ticket, string mensaje)
        {
            _s = s;
            _ticket = ticket;
            Text = "Ticket";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(380, 560);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var lbl = new Label
            {
                Text = mensaje, Dock = DockStyle.Top, Height = 50,
                ForeColor = UiTheme.Primario, Font = UiTheme.FuenteGrande, Padding = new Padding(8)
            };
            // The preview text is computed once, here. The dialog shows a fixed snapshot of the
            // ticket and never re-renders it.
            var txt = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 9.5f),
                Text = _s.Ventas.VistaPreviaTicket(_ticket),
                BackColor = Color.White
            };
            var botonera = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8) };
            var btnImp = new Button { Text = "Imprimir", Dock = DockStyle.Left, Width = 160 };
            UiTheme.EstiloBoton(btnImp, null);
            btnImp.Click += (s, e) => Imprimir();
            // Closing returns OK, whether or not the ticket was printed.
            var btnCerrar = new Button { Text = "Cerrar", Dock = DockStyle.Right, Width = 120, DialogResult = DialogResult.OK };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            botonera.Controls.Add(btnImp);
            botonera.Controls.Add(btnCerrar);
            Controls.Add(txt);
            Controls.Add(botonera);
            // Logo de la empresa (si se configuró) arriba del ticket
            if (!string.IsNullOrEmpty(ticket.LogoPng))
            {
                try
                {
                    // The logo is optional. Bad base64 or unreadable image data throws, the empty
                    // catch below takes it, and the form simply shows no logo.
                    byte[] logo = Convert.FromBase64String(ticket.LogoPng);
                    using (var ms = new MemoryStream(logo))
                    using (var img = Image.FromStream(ms))
                    {
                        // The image is copied into a new Bitmap because the stream and the decoded
                        // image are disposed when these using blocks end. GDI+ images loaded from
                        // a stream need that stream to stay open.
                        var pb = new PictureBox { Image = new Bitmap(img), Dock = DockStyle.Top, Height = 105,
                            SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
                        // A PictureBox does not dispose its Image, so the copied bitmap is
                        // released together with the control.
                        pb.Disposed += (sender, args) => pb.Image?.Dispose();
                        Controls.Add(pb);
                    }
                }
                catch (Exception) { }
            }
            Controls.Add(botonera);
            // The label is added last, so docking places it at the very top, above the logo.
            Controls.Add(lbl);
        }

        /// <summary>
        /// On both success and failure the dialog stays open, so the user can retry after fixing
        /// the printer settings.
        /// </summary>
        private void Imprimir()
        {
            try
            {
                _s.Ventas.ImprimirTicket(_ticket);
                MessageBox.Show("Ticket enviado a la impresora.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo imprimir:\n" + ex.Message +
                    "\n\nConfigure la impresora en Configuración.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    public class TicketsPendientesForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        /// <summary>
        /// This list and the grid rows share order and count: grid row i shows _datos[i]. Sel
        /// depends on that.
        /// </summary>
        private List<Pendiente> _datos = new List<Pendiente>();
        /// <summary>
        /// Set only by the Suspend button, which also closes the dialog with OK.
        /// </summary>
        public bool SuspenderSolicitado { get; private set; }
        /// <summary>
        /// Set only by Recuperar, from a fresh lookup by Id rather than from the list row.
        /// </summary>
        public Pendiente PendienteSeleccionado { get; private set; }

        /// <summary>
        /// partidasActuales is the number of lines on the ticket being edited. Suspending is
        /// allowed only when it is above zero, so an empty ticket cannot be parked.
        /// </summary>
        public TicketsPendientesForm(AppServices s, int partidasActuales)
        {
            _s = s;
            Text = "Tickets pendientes";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(700, 460);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label
            {
                Text = "  Tickets pendientes", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Num", "Ticket", 90));
            _grid.Columns.Add(Col("Part", "Partidas", 100, false, true));
            _grid.Columns.Add(Col("Total", "Total", 130, false, true));
            _grid.Columns.Add(Col("Atendio", "Atendió", 170, true));
            _grid.Columns.Add(Col("Fecha", "Fecha", 150));
            // RowIndex is -1 for the header row, so a double-click on a header is ignored.
            _grid.CellDoubleClick += (s2, e) => { if (e.RowIndex >= 0) Recuperar(); };

            var botonera = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8), FlowDirection = FlowDirection.LeftToRight };
            var btnSusp = Boton("⏸ Suspender ticket actual", UiTheme.Advertencia, () =>
            {
                SuspenderSolicitado = true;
                DialogResult = DialogResult.OK;
                Close();
            });
            btnSusp.Enabled = partidasActuales > 0;
            btnSusp.Width = 220;
            botonera.Controls.Add(btnSusp);
            botonera.Controls.Add(Boton("↥ Recuperar", UiTheme.Exito, () => Recuperar()));
            botonera.Controls.Add(Boton("🗑 Eliminar", UiTheme.Peligro, () => Eliminar()));
            // Cancel leaves both result properties at their defaults.
            botonera.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, () => { DialogResult = DialogResult.Cancel; Close(); }));

            Controls.Add(_grid);
            Controls.Add(botonera);
            Controls.Add(header);
            Cargar();
        }

        private Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 130, Height = 44, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (s, e) => a();
            return b;
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            // A header click must not re-sort the rows: each row index is an index into the list behind the grid.
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        /// <summary>
        /// Replaces the list and rebuilds every row in the same order, which keeps the row-to-list
        /// mapping aligned after deletions.
        /// </summary>
        private void Cargar()
        {
            _datos = _s.Pendientes.Listar();
            _grid.Rows.Clear();
            foreach (var p in _datos)
                _grid.Rows.Add("#" + p.Numero, p.Partidas.ToString(), UiTheme.Money(p.Total), p.UsuarioNombre, p.Fecha.ToString("dd/MM HH:mm"));
        }

        /// <summary>
        /// Returns null when there is no current row or its index falls outside the list. Callers
        /// then do nothing.
        /// </summary>
        private Pendiente Sel()
        {
            if (_grid.CurrentRow == null) return null;
            int i = _grid.CurrentRow.Index;
            return i >= 0 && i < _datos.Count ? _datos[i] : null;
        }

        private void Recuperar()
        {
            var p = Sel();
            if (p == null) return;
            PendienteSeleccionado = _s.Pendientes.ObtenerPorId(p.Id);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Asks for confirmation first and deletes only on Yes. It then reloads from the service so
        /// the grid and list match again.
        /// </summary>
        private void Eliminar()
        {
            var p = Sel();
            if (p == null) return;
            if (MessageBox.Show("¿Eliminar el ticket pendiente #" + p.Numero + "?", "Mi Carnicería",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            _s.Pendientes.Eliminar(p.Id);
            Cargar();
        }
    }
}
