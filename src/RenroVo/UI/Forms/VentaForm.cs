/*
 * Runs the point-of-sale window. It holds several open tickets, one of them active. The search
 * box, grid, action buttons and function keys edit the active ticket's lines, and Cobrar charges
 * it through the sales service. Every edit ends in Refrescar, which rebuilds the grid from the
 * active ticket's list and then updates the total, status bar, product panel, client button and
 * low-stock count. A serial scale is polled by a timer into the weight label, and its live reading
 * is passed as a delegate to the weighing, price-check and label dialogs. The sidebar opens other
 * modules as modal dialogs, some behind a permission check, and refreshes the status when each one
 * closes. On closing, every ticket with lines is saved as pending.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Kodomo.Access.Backups;
using RenroVo.App;
using RenroVo.Core.Dtos;
using RenroVo.Core.Models;
using RenroVo.Data;
using RenroVo.Services;
using RenroVo.UI.Controls;
using RenroVo.UI.Transfers;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// A single instance keeps all open tickets in memory. They reach storage only through the
    /// pending-ticket service, when a ticket is suspended or when the form closes.
    /// </summary>
    public class VentaForm : Form
    {
        /// <summary>
        /// Shared services bundle used for configuration, session, products, sales, promotions,
        /// pending tickets, cash register and audit log.
        /// </summary>
        private readonly AppServices _s;
        /// <summary>
        /// Version last offered by the update notice. The 15-second timer skips a ready manifest
        /// whose version equals this, so each version is offered at most once unless this value
        /// changes.
        /// </summary>
        private string _updateOfferedVersion;
        /// <summary>
        /// Lets outside code mark a version as already seen, so the notice timer will not offer it
        /// again.
        /// </summary>
        internal void UpdateReviewed(string version) { _updateOfferedVersion = version; }
        /// <summary>
        /// Looks at every open ticket, not only the active one. Any ticket with at least one line
        /// counts, and that holds back the update notice.
        /// </summary>
        public bool TieneTicketsSinCobrar => _tickets.Exists(t => t.Lineas.Count > 0);

        /// <summary>
        /// Never empty: the constructor adds the first ticket, and CerrarTicket empties the last
        /// remaining ticket instead of removing it. TicketActivo indexes this list without a bounds
        /// check, so the rule must hold.
        /// </summary>
        private readonly List<TicketEnVenta> _tickets = new List<TicketEnVenta>();
        /// <summary>
        /// Index of the active ticket in _tickets. Every add or remove must keep it in range.
        /// </summary>
        private int _activo = 0;
        /// <summary>
        /// Only grows, so ticket numbers are never reused. Open #1 and #2, close #2, and the next
        /// new ticket is #3.
        /// </summary>
        private int _contador = 0;

        /// <summary>
        /// Re-read on every access, so it follows _activo as soon as the active tab changes.
        /// </summary>
        private TicketEnVenta TicketActivo => _tickets[_activo];
        /// <summary>
        /// Set by CerrarSesion just before Close and reset to false whenever closing is cancelled.
        /// Code that reads it after the form closes can tell a logout from any other close.
        /// </summary>
        public bool CerrarSesionSolicitado { get; private set; }
        /// <summary>
        /// The active ticket's own line list. Grid row i is always Carrito[i], because Refrescar
        /// rebuilds the rows in list order.
        /// </summary>
        private List<VentaLinea> Carrito => TicketActivo.Lineas;

        // Sidebar del módulo POS
        private Panel _sidebar;
        /// <summary>
        /// Holds the navigation buttons stacked top-down. It scrolls when they do not fit.
        /// </summary>
        private FlowLayoutPanel _navFlow;
        /// <summary>
        /// False means expanded. ToggleSidebar flips it and AjustarSidebar applies it.
        /// </summary>
        private bool _colapsado;
        /// <summary>
        /// Sidebar width in pixels when expanded. AjustarSidebar switches between this and the
        /// collapsed width.
        /// </summary>
        private const int SidebarExpandido = 240;
        /// <summary>
        /// Collapsed sidebar width. The bottom bar height and the notification label width reuse
        /// the same number.
        /// </summary>
        private const int SidebarColapsado = 64;

        /// <summary>
        /// Icon and text are kept apart so AjustarSidebar can show the icon alone when collapsed
        /// and rebuild "icon  text" when expanded.
        /// </summary>
        private sealed class NavItem
        {
            /// <summary>
            /// The sidebar button this entry drives. AjustarSidebar resizes it and rewrites its
            /// text.
            /// </summary>
            public Button Boton;
            /// <summary>
            /// Shown alone when the sidebar is collapsed.
            /// </summary>
            public string Icono;
            /// <summary>
            /// Full label. It is also the tooltip and accessible name set in Nav.
            /// </summary>
            public string Texto;
        }
        /// <summary>
        /// Filled in the same order as the buttons in _navFlow. AjustarSidebar walks it to resize
        /// every button.
        /// </summary>
        private readonly List<NavItem> _navItems = new List<NavItem>();
        /// <summary>
        /// One tooltip component serves every nav button, and it is disposed in FormClosed. The
        /// tooltip still shows the full name when only the icon is visible.
        /// </summary>
        private readonly ToolTip _navToolTip = new ToolTip();
        /// <summary>
        /// Nav button width when expanded: 220 px inside the 240 px sidebar.
        /// </summary>
        private const int BotonNavExpandido = 220;
        /// <summary>
        /// Nav button width when collapsed: 44 px inside the 64 px sidebar.
        /// </summary>
        private const int BotonNavColapsado = 44;

        // Controles
        private TextBox _txtBusqueda;
        /// <summary>
        /// Rows are rebuilt from Carrito on every Refrescar. The row index is the only link between
        /// a row and its VentaLinea.
        /// </summary>
        private DataGridView _grid;
        /// <summary>
        /// Labels updated by Refrescar and its helpers: user name, current weight, ticket total,
        /// selected product name, the no-photo placeholder and the low-stock count.
        /// </summary>
        private Label _lblUsuario, _lblPeso, _lblTotal, _lblFotoNombre, _lblSinFoto, _lblNotif;
        /// <summary>
        /// Its text shows the active ticket's client name, or the F8 hint when none is set.
        /// </summary>
        private Button _btnCliente;
        /// <summary>
        /// Holds two buttons per ticket, a number button and a close button, rebuilt by
        /// RefrescarTabs.
        /// </summary>
        private FlowLayoutPanel _panelTabs;
        /// <summary>One font for every tab button, so rebuilding the tabs makes no new fonts.</summary>
        private readonly Font _fuenteTab = new Font("Segoe UI", 10, FontStyle.Bold);
        /// <summary>
        /// Owns its Image. MostrarFoto disposes the previous image each time it sets a new one.
        /// </summary>
        private PictureBox _foto;
        /// <summary>
        /// Shows ticket number, item count, cash register state and whole-ticket discount.
        /// </summary>
        private Label _lblStatusIzq;
        /// <summary>
        /// Rewritten by the one-second timer.
        /// </summary>
        private Label _lblReloj;
        /// <summary>
        /// Clock timer, disposed in FormClosed.
        /// </summary>
        private Timer _reloj;


        /// <summary>
        /// The first ticket is created before ConstruirUi, because ConstruirUi ends with Refrescar,
        /// which reads TicketActivo and would fail on an empty list.
        /// </summary>
        public VentaForm(AppServices s)
        {
            _s = s;
            _tickets.Add(new TicketEnVenta { Numero = ++_contador });
            ConstruirUi();
            // KeyPreview lets the form see F3–F8, F12 and Escape first, even while the search box
            // or grid has focus.
            KeyPreview = true;
            KeyDown += VentaForm_KeyDown;
        }

        private void ConstruirUi()
        {
            // Builds the whole window: layout panels, timers, scale connection and event wiring.
            // It then draws the first ticket.
            Text = "Mi Carnicería - Punto de Venta";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1180, 720);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;

            // Centro (Fill) → derecha → sidebar izquierda → barra inferior → header; orden = precedencia del dock.
            Controls.Add(ConstruirCentro());
            Controls.Add(ConstruirPanelDerecho());
            Controls.Add(ConstruirSidebar());
            Controls.Add(ConstruirBarraInferior());
            Controls.Add(ConstruirHeader());

            // Ticks on the UI thread, so it can write the label directly.
            _reloj = new Timer { Interval = 1000 };
            // The null check only guards a tick arriving before the bottom bar exists.
            _reloj.Tick += delegate { if (_lblReloj != null) _lblReloj.Text = HoraDePantalla(); };
            _reloj.Start();
            // Called after the panels are built, because IniciarBascula writes _lblPeso.
            IniciarBascula();
            // On close, stops the clock and the scale polling, releases the scale, and disposes
            // the shared tooltip.
            FormClosed += delegate
            {
                if (_reloj != null) _reloj.Dispose();
                DetenerBascula();
                _navToolTip.Dispose();
            };
            // Before the window closes, offers to save unpaid tickets as pending, and can cancel
            // the close.
            FormClosing += VentaForm_FormClosing;
            // Every 15 seconds, checks whether a downloaded update should be offered.
            var updateNoticeTimer = new Timer { Interval = 15000 };
            updateNoticeTimer.Tick += (a, b) =>
            {
                // Offers the update only when all of these hold: a manifest is ready, its version
                // was not offered before, the form has focus, no dialog it owns is open, no ticket
                // has lines, the install is not portable, and the user has configuracion.editar.
                var manifest = UpdateCoordinator.Client.Ready; if (manifest == null || manifest.Version == _updateOfferedVersion || !ContainsFocus || OwnedForms.Length != 0 || TieneTicketsSinCobrar || AppPaths.EsPortable || !_s.Session.TienePermiso("configuracion.editar")) return;
                // The version is recorded before the dialog opens, so dismissing it does not bring
                // the same offer back 15 seconds later.
                _updateOfferedVersion = manifest.Version; UpdateCoordinator.Show(this, _s);
            }; updateNoticeTimer.Start(); FormClosed += delegate { updateNoticeTimer.Dispose(); };
            // Six hours is 21,600,000 ms, which fits in an int.
            var updateTimer = new Timer { Interval = (int)TimeSpan.FromHours(6).TotalMilliseconds };
            updateTimer.Tick += async (a, b) => await UpdateCoordinator.BackgroundCheck(); FormClosed += delegate { updateTimer.Dispose(); };
            // The sidebar is sized here because _navFlow only has its real height once the
            // maximized window is shown. The six-hour timer starts now, and one check runs right
            // away.
            Shown += async delegate { AjustarSidebar(); _txtBusqueda.Focus(); updateTimer.Start(); await UpdateCoordinator.BackgroundCheck(); };
            // Re-spreads the nav button heights whenever the window height changes.
            Resize += delegate { AjustarSidebar(); };

            // Draws the first ticket's tab and empty grid. Both need the right panel and center
            // built above.
            RefrescarTabs();
            Refrescar();
        }

        // ---------------- Encabezado ----------------
        private Control ConstruirHeader()
        {
            // Dock order is reversed from Add order. The logo is added last, so it takes the left
            // edge before the business name. The logout button then takes the right edge, and the
            // title fills what is left.
            var h = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Header };

            var lblNeg = new Label
            {
                Text = "  " + _s.Config.NegocioNombre,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 15, FontStyle.Bold),
                Dock = DockStyle.Left,
                Width = 360,
                TextAlign = ContentAlignment.MiddleLeft
            };
            var lblPv = new Label
            {
                Text = "PUNTO DE VENTA",
                ForeColor = Color.FromArgb(220, 235, 250),
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Logs the user out through CerrarSesion, which audits the logout and closes the form.
            var btnCerrar = new Button
            {
                Text = "\u23FB Cerrar sesi\u00f3n",
                Dock = DockStyle.Right,
                Width = 160,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = UiTheme.PrimarioOscuro,
                Cursor = Cursors.Hand
            };
            btnCerrar.FlatAppearance.BorderSize = 0;
            btnCerrar.Click += delegate { CerrarSesion(); };

            h.Controls.Add(lblPv);
            h.Controls.Add(btnCerrar);
            h.Controls.Add(lblNeg);
            // Sized 168 × 54 to match the header's 54 px height.
            var logo = IntegratedLogo.Create(168, 54);
            logo.Dock = DockStyle.Left;
            h.Controls.Add(logo);
            return h;
        }

        // ---------------- Barra inferior ----------------
        private Control ConstruirBarraInferior()
        {
            // Bottom bar: the status label and clock on the left, the finish-sale button on the
            // right.
            var barra = new Panel { Dock = DockStyle.Bottom, Height = SidebarColapsado, BackColor = Color.FromArgb(27, 31, 36) };

            // Same action as F12 in VentaForm_KeyDown.
            var btnFinalizar = new Button
            {
                Text = "\uD83D\uDCB2  FINALIZAR VENTA  (F12)",
                Dock = DockStyle.Right,
                Width = 340,
                Font = new Font("Segoe UI", 15, FontStyle.Bold)
            };
            UiTheme.EstiloBoton(btnFinalizar, UiTheme.Exito);
            btnFinalizar.Click += delegate { Cobrar(); };

            // Fills the bar left of the finish-sale button and holds the status label and clock.
            var izquierda = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(27, 31, 36) };
            // The 520 px width keeps the status text clear of the clock, which fills the remaining
            // space right-aligned.
            _lblStatusIzq = new Label
            {
                Dock = DockStyle.Left,
                Width = 520,
                ForeColor = UiTheme.SidebarTexto,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(16, 0, 0, 0),
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };

            _lblReloj = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(150, 200, 250),
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 16, 0),
                Text = HoraDePantalla()
            };
            // The clock (Fill) is added before the status label (Left), so the status docks first
            // and the clock fills the rest.
            izquierda.Controls.Add(_lblReloj);
            izquierda.Controls.Add(_lblStatusIzq);

            // The finish-sale button is added last, so it docks right first and this panel fills
            // what remains.
            barra.Controls.Add(izquierda);
            barra.Controls.Add(btnFinalizar);
            return barra;
        }

        // ---------------- Sidebar izquierdo ----------------
        private Control ConstruirSidebar()
        {
            // Starts at the expanded width. AjustarSidebar sets the final width once the form is
            // shown.
            _sidebar = new Panel
            {
                Dock = DockStyle.Left,
                Width = SidebarExpandido,
                BackColor = UiTheme.Sidebar
            };

            var encabezado = new Panel
            {
                Dock = DockStyle.Top,
                Height = 46,
                BackColor = UiTheme.Sidebar
            };
            // Flips between the collapsed and expanded sidebar.
            var btnToggle = new Button
            {
                Text = "\u2630",
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnToggle.FlatAppearance.BorderSize = 0;
            btnToggle.Click += delegate { ToggleSidebar(); };
            encabezado.Controls.Add(btnToggle);

            // Without wrapping, buttons stay in one column. AutoScroll adds a scrollbar when even
            // the 38 px minimum height does not fit.
            _navFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = UiTheme.Sidebar
            };

            // PesoBasculaVivo goes in as a delegate, so the dialog reads the scale each time it
            // asks, not only once when it opens.
            Nav("\uD83D\uDD0D", "Verificador de precios", () => AbrirOverlay(new VerificadorPreciosForm(_s, PesoBasculaVivo)));
            // Entries that pass a method directly run it without opening a dialog here.
            // AbrirOverlay entries open with no permission check at this level.
            Nav("\u2795", "Nuevo Ticket", NuevoTicket);
            Nav("\u23F8", "Tickets pendientes", AbrirPendientes);
            Nav("\uD83C\uDFF7", "Producto común", ProductoComun);
            Nav("\uD83D\uDD0E", "Consultar Ticket", () => AbrirOverlay(new ConsultarTicketForm(_s)));
            Nav("↩", "Devoluciones", () => AbrirOverlay(new DevolucionesForm(_s)));

            // Gated entries check a permission code before the form is even built. The second
            // argument is the action name the permission prompt uses.
            Nav("\uD83D\uDCE6", "Productos", () => Gated("productos.administrar", "Administrar productos", () => new ProductosForm(_s)));
            Nav("\uD83D\uDCCB", "Kardex", () => Gated("reportes.ver", "Kardex de inventario", () => new KardexForm(_s)));
            Nav("\uD83D\uDD2A", "Despiece", () => Gated("inventario.ajustar", "Despiezar canales", () => new DespieceForm(_s)));
            Nav("\uD83D\uDCC8", "Historial despiece", () => Gated("reportes.ver", "Historial de despieces", () => new HistorialDespiecesForm(_s)));

            Nav("\uD83D\uDDA8", "Etiquetas", () => AbrirOverlay(new EtiquetaForm(_s, PesoBasculaVivo)));
            Nav("\uD83D\uDC65", "Clientes", () => AbrirOverlay(new ClientesForm(_s)));
            Nav("\uD83D\uDCD2", "Fiado", () => AbrirOverlay(new CuentasForm(_s)));
            Nav("\uD83D\uDCB5", "Caja", AbrirCaja);
            Nav("\u2702", "Corte de caja", AbrirCorte);
            Nav("\uD83D\uDD52", "Turnos", () => Gated("reportes.ver", "Turnos", () => new TurnosForm(_s)));
            Nav("\uD83E\uDDFE", "Compras", () => Gated("compras.administrar", "Compras", () => new ComprasForm(_s)));
            Nav("\uD83D\uDE9A", "Proveedores", () => Gated("proveedores.administrar", "Proveedores", () => new ProveedoresForm(_s)));
            Nav("\uD83D\uDCCA", "Reportes", () => Gated("reportes.ver", "Reportes", () => new ReporteVentasForm(_s)));
            Nav("\uD83D\uDC64", "Usuarios", () => Gated("usuarios.administrar", "Usuarios", () => new UsuariosForm(_s)));
            Nav("\u2699", "Configuración", () => Gated("configuracion.editar", "Configuración", () => new ConfiguracionForm(_s)));
            // Opened with two null arguments, as in the callback on the next entry.
            Nav("⌂", "Cuenta y sucursales", () => Gated("configuracion.editar", "Configurar cuenta y sucursales", () => new AccountCloudForm(_s, null, null)));
            // The callback opens the account form modally over whatever owner the branches form
            // passes in.
            Nav("⌂", "Mis sucursales", () => Gated("traspasos.ver", "Consultar sucursales", () => new MisSucursalesForm(new TransferWorkspaceAdapter(_s), owner => { using (var account = new AccountCloudForm(_s, null, null)) account.ShowDialog(owner); }, false, true)));
            // The callback returns the verified account only when the backup dialog ends with OK,
            // and null otherwise.
            Nav("⇄", "Traspasos entre sucursales", () => Gated("traspasos.ver", "Traspasos", () => new TraspasosForm(new TransferWorkspaceAdapter(_s), owner => { using (var accountBackup = new CloudBackupForm(_s, null, null, true, true, null)) return accountBackup.ShowDialog(owner) == DialogResult.OK ? accountBackup.VerifiedAccount : null; }, true)));
            Nav("\uD83D\uDCBE", "Respaldo", () => Gated("respaldo.administrar", "Respaldo", () => new RespaldoForm(_s)));
            // Builds its own LicenseService instead of taking one from _s.
            Nav("\uD83D\uDD12", "Licencia", () => AbrirOverlay(new ActivacionForm(new Services.LicenseService())));
            // Shown directly rather than through AbrirOverlay, so notifications and status are not
            // refreshed when it closes.
            Nav("💬", "Centro de soporte", () => { using (var soporte = new CentroSoporteForm(_s)) soporte.ShowDialog(this); });
            // Opens the update dialog on demand, with none of the conditions the notice timer
            // checks.
            Nav("↓", "Actualizaciones", () => UpdateCoordinator.Show(this, _s));
            // The nav list (Fill) is added first and the header (Top) second, so the toggle header
            // docks at the top.
            _sidebar.Controls.Add(_navFlow);
            _sidebar.Controls.Add(encabezado);
            return _sidebar;
        }

        /// <summary>
        /// Day and month names come from the current culture, for example "lunes, 05 feb 2024
        /// 3:07:09 p. m." under a Spanish culture.
        /// </summary>
        private static string HoraDePantalla() { return DateTime.Now.ToString("dddd, dd MMM yyyy  h:mm:ss tt"); }

        /// <summary>
        /// Call order sets button order. The button starts at full width, and AjustarSidebar later
        /// fixes its height and collapsed state.
        /// </summary>
        private void Nav(string icono, string texto, Action accion)
        {
            // AccessibleName keeps the full text even when the visible text is reduced to the
            // icon.
            var btn = new Button
            {
                Width = BotonNavExpandido,
                Text = icono + "  " + texto,
                AccessibleName = texto
            };
            UiTheme.EstiloBotonSidebar(btn);
            btn.Click += delegate { accion(); };
            _navToolTip.SetToolTip(btn, texto);
            _navFlow.Controls.Add(btn);
            _navItems.Add(new NavItem { Boton = btn, Icono = icono, Texto = texto });
        }

        /// <summary>
        /// Only flips the flag. AjustarSidebar does the resizing.
        /// </summary>
        private void ToggleSidebar()
        {
            _colapsado = !_colapsado;
            AjustarSidebar();
        }

        /// El espacio vertical se reparte entre todos los accesos; si falta, el
        /// área scrolleable conserva el ratón y el teclado como alternativa completa.
        private void AjustarSidebar()
        {
            // Returns quietly if called before the sidebar and list are built.
            if (_sidebar == null || _navFlow == null) return;
            _sidebar.Width = _colapsado ? SidebarColapsado : SidebarExpandido;
            // Math.Max(1, …) keeps the division positive while the list has no height yet.
            int disponible = Math.Max(1, _navFlow.ClientSize.Height);
            // Height per button is the space split evenly, clamped to 38–46 px. With 20 buttons
            // and 900 px each gets 45. With 20 buttons and 600 px, 30 rises to 38 and the list
            // scrolls.
            int altura = _navItems.Count == 0
                ? 46
                : Math.Max(38, Math.Min(46, disponible / _navItems.Count));
            // Layout is suspended so the panel re-flows once, not once per button change.
            _navFlow.SuspendLayout();
            foreach (var item in _navItems)
            {
                item.Boton.Width = _colapsado ? BotonNavColapsado : BotonNavExpandido;
                item.Boton.Height = altura;
                item.Boton.Padding = _colapsado ? Padding.Empty : new Padding(14, 0, 0, 0);
                item.Boton.TextAlign = _colapsado ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft;
                item.Boton.Text = _colapsado ? item.Icono : item.Icono + "  " + item.Texto;
            }
            _navFlow.ResumeLayout(true);
            // AutoScrollPosition reads back as a negative offset but is set with a positive one.
            // Negating and writing it back keeps the list at the same scroll spot after the
            // re-layout.
            int y = -_navFlow.AutoScrollPosition.Y;
            _navFlow.AutoScrollPosition = new Point(0, y);
        }

        // ---------------- Panel derecho ----------------
        private Control ConstruirPanelDerecho()
        {
            // Right panel: user and alerts, weight, photo, product name, client, ticket tabs, then
            // the new-ticket button and the total at the bottom.
            var derecha = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = UiTheme.Panel, Padding = new Padding(10) };

            // Usuario + icono notificaciones
            var superior = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(244, 247, 250) };
            // Set once at build time from the session's current user.
            _lblUsuario = new Label
            {
                Dock = DockStyle.Fill,
                Text = "\uD83D\uDC64 " + _s.Session.UsuarioActual.Nombre,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };
            // The count comes from ActualizarNotificaciones. A click lists the products through
            // MostrarNotificaciones.
            _lblNotif = new Label
            {
                Dock = DockStyle.Right,
                Width = SidebarColapsado,
                Text = "\uD83D\uDD14 0",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = UiTheme.Peligro,
                Cursor = Cursors.Hand
            };
            _lblNotif.Click += delegate { MostrarNotificaciones(); };
            superior.Controls.Add(_lblUsuario);
            superior.Controls.Add(_lblNotif);

            // Peso
            var panelPeso = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.FromArgb(27, 31, 36) };
            // Written by the scale timer, by scale labels scanned in ProcesarBusqueda, and by
            // IniciarBascula.
            _lblPeso = new Label
            {
                Dock = DockStyle.Fill,
                Text = "\u2696  0.000 kg",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            panelPeso.Controls.Add(_lblPeso);

            // Foto
            var panelFoto = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = Color.FromArgb(248, 250, 252), Padding = new Padding(4) };
            // Zoom keeps the photo's aspect ratio inside the 150 px panel.
            _foto = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
            _lblSinFoto = new Label
            {
                Dock = DockStyle.Fill,
                Text = "\uD83D\uDED2\nSin imagen",
                ForeColor = UiTheme.TextoSuave,
                Font = new Font("Segoe UI", 11),
                TextAlign = ContentAlignment.MiddleCenter
            };
            panelFoto.Controls.Add(_foto);
            panelFoto.Controls.Add(_lblSinFoto);
            // Both fill the panel: the label goes on top, and MostrarFoto hides it when there is a photo.
            _lblSinFoto.BringToFront();

            // Producto seleccionado
            _lblFotoNombre = new Label
            {
                Dock = DockStyle.Top,
                Height = 30,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = UiTheme.Texto
            };

            // Cliente de esta venta
            _btnCliente = new Button
            {
                Dock = DockStyle.Top,
                Height = 38,
                Text = "\uD83D\uDC64  Cliente (F8)"
            };
            // EstiloBoton runs before the font is set, so the font chosen here is the one that
            // stays.
            UiTheme.EstiloBoton(_btnCliente, UiTheme.Acento);
            _btnCliente.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            // Same action as F8.
            _btnCliente.Click += delegate { ElegirClienteDelTicket(); };

            // Tickets pendientes (pestañas múltiples)
            var lblPend = new Label
            {
                Dock = DockStyle.Top,
                Height = 22,
                Text = "Tickets en venta",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = UiTheme.TextoSuave,
                Padding = new Padding(4, 2, 0, 0)
            };
            // Fixed at 80 px. Once the tab buttons outgrow it, they scroll.
            _panelTabs = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 80,
                AutoScroll = true,
                BackColor = UiTheme.Panel
            };

            // Total
            var panelTotal = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 110,
                BackColor = Color.FromArgb(238, 248, 241)
            };
            var lblTot = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                Text = "TOTAL",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = UiTheme.ExitoOscuro
            };
            // Shows the total from CalcularTotales, which includes the whole-ticket discount.
            _lblTotal = new Label
            {
                Dock = DockStyle.Fill,
                Text = "$0.00",
                Font = UiTheme.FuenteTotal,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = UiTheme.ExitoOscuro
            };
            panelTotal.Controls.Add(_lblTotal);
            panelTotal.Controls.Add(lblTot);

            // Same as the sidebar's Nuevo Ticket entry: adds an empty ticket and makes it active.
            var btnNuevo = new Button { Dock = DockStyle.Bottom, Height = 40, Text = "\u2795 Nuevo ticket" };
            UiTheme.EstiloBoton(btnNuevo, UiTheme.Primario);
            btnNuevo.Click += delegate { NuevoTicket(); };

            // Panels dock in reverse Add order. The total (Bottom, added last) sits lowest with
            // the new-ticket button above it. The Top panels stack from superior at the top down
            // to the tabs.
            derecha.Controls.Add(_panelTabs);
            derecha.Controls.Add(lblPend);
            derecha.Controls.Add(_btnCliente);
            derecha.Controls.Add(_lblFotoNombre);
            derecha.Controls.Add(panelFoto);
            derecha.Controls.Add(panelPeso);
            derecha.Controls.Add(superior);
            derecha.Controls.Add(btnNuevo);
            derecha.Controls.Add(panelTotal);
            return derecha;
        }

        // ---------------- Centro ----------------
        private Control ConstruirCentro()
        {
            // Center area: the search panel on top, the action buttons below it, and the grid
            // filling the rest.
            var centro = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fondo, Padding = new Padding(10) };

            var panelBusqueda = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = UiTheme.Panel, Padding = new Padding(12, 8, 12, 8) };
            var lblBus = new Label
            {
                Text = "Producto / Código  (escanea o teclea y Enter):",
                Dock = DockStyle.Top,
                Height = 22,
                ForeColor = UiTheme.TextoSuave
            };
            // Takes barcode-scanner input or typed text. ProcesarBusqueda runs on Enter.
            _txtBusqueda = new TextBox
            {
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 17),
                Height = 42
            };
            // SuppressKeyPress keeps Enter from reaching the text box, which would otherwise treat
            // it as a key press.
            _txtBusqueda.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    ProcesarBusqueda();
                }
            };
            panelBusqueda.Controls.Add(_txtBusqueda);
            panelBusqueda.Controls.Add(lblBus);

            // Acciones sobre la línea
            var barra = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 52,
                BackColor = UiTheme.Fondo,
                ColumnCount = 6,
                RowCount = 1,
                Padding = new Padding(0, 6, 0, 6)
            };
            // Six equal columns of 100/6 percent each.
            for (int i = 0; i < 6; i++) barra.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 6));
            // Each button calls the same method as its function key in VentaForm_KeyDown.
            barra.Controls.Add(Accion("Restar F6", UiTheme.Advertencia, RestarCantidad), 0, 0);
            barra.Controls.Add(Accion("Sumar F7", UiTheme.Exito, SumarCantidad), 1, 0);
            barra.Controls.Add(Accion("Cant. F3", UiTheme.Primario, CambiarCantidad), 2, 0);
            barra.Controls.Add(Accion("Desc. F5", UiTheme.Acento, AplicarDescuento), 3, 0);
            barra.Controls.Add(Accion("Eliminar F4", UiTheme.Peligro, QuitarLinea), 4, 0);
            barra.Controls.Add(Accion("Cancelar Esc", Color.FromArgb(108, 117, 125), CancelarTicket), 5, 0);

            // Grilla de la venta: la columna "Mayoreo" elige el precio de cada línea y su título
            // lo aplica a toda la venta.
            _grid = new DataGridView { Dock = DockStyle.Fill, BackColor = UiTheme.Panel };
            // ReadOnly is turned off after the styling, so the Mayoreo checkbox can be edited. The
            // text columns are made read-only one by one.
            UiTheme.EstiloGrid(_grid);
            _grid.ReadOnly = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // Column order must match the object array in Refrescar: Código, Producto, Cant.,
            // Precio, Importe, Mayoreo, Desc.
            _grid.Columns.Add(Col("Codigo", "Código", 100, false, true));
            _grid.Columns.Add(Col("Producto", "Producto", 300, true, true));
            _grid.Columns.Add(Col("Cantidad", "Cant.", 55, false, true, true));
            _grid.Columns.Add(Col("Precio", "Precio", 75, false, true, true));
            _grid.Columns.Add(Col("Importe", "Importe", 85, false, true, true));
            // The only editable column. Its value is a bool taken from the line's Mayoreo flag.
            var colMayoreo = new DataGridViewCheckBoxColumn { Name = "Mayoreo", HeaderText = "Mayoreo ⇅", Width = 75, ReadOnly = false };
            colMayoreo.ToolTipText = "Clic en el título 'Mayoreo' para aplicar/quitar el precio de mayoreo a TODA la venta.";
            _grid.Columns.Add(colMayoreo);
            // A click on the Mayoreo header switches the whole ticket. Other headers do nothing,
            // since no column can be sorted.
            _grid.ColumnHeaderMouseClick += delegate (object sender, DataGridViewCellMouseEventArgs e)
            {
                if (_grid.Columns[e.ColumnIndex].Name == "Mayoreo") MayoreoTodaLaVenta();
            };
            // Added after Mayoreo, so it is the seventh column and matches the last item of each
            // row in Refrescar.
            _grid.Columns.Add(Col("Descuento", "Desc.", 65, false, true, true));
            // Also fires while Refrescar rebuilds rows, so the photo panel follows the current
            // row.
            _grid.SelectionChanged += delegate { ActualizarPanelProducto(); };
            // A checkbox edit stays pending until the cell loses focus. Committing at once makes
            // CellValueChanged fire as soon as the box is clicked.
            _grid.CurrentCellDirtyStateChanged += delegate
            {
                if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // Refrescar unhooks this handler while it rebuilds rows and hooks it back afterwards.
            _grid.CellValueChanged += Grid_CellValueChanged;

            // The grid (Fill) is added first, so the search panel and action bar dock at the top
            // above it.
            centro.Controls.Add(_grid);
            centro.Controls.Add(barra);
            centro.Controls.Add(panelBusqueda);
            return centro;
        }

        /// <summary>
        /// Builds one action-bar button that fills its table cell and runs the given action when
        /// clicked.
        /// </summary>
        private Button Accion(string texto, Color color, Action accion)
        {
            var b = new Button { Text = texto, Dock = DockStyle.Fill, Margin = new Padding(4, 0, 4, 0) };
            UiTheme.EstiloBoton(b, color);
            b.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            b.Click += delegate { accion(); };
            return b;
        }

        /// <summary>
        /// right = true right-aligns numbers. fill = true lets the column take the width the fixed
        /// columns leave.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int width, bool fill, bool readOnly, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = readOnly };
            // A header click must not re-sort the rows: each row index is an index into the list behind the grid.
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        /// <summary>
        /// The dialog is disposed when it closes. PostOverlay then refreshes the alert count and
        /// status and gives focus back to the search box.
        /// </summary>
        private void AbrirOverlay(Form f) { using (f) f.ShowDialog(this); PostOverlay(); }

        /// <summary>Abre un módulo protegido por permiso: puede pedir autorización con otro
        /// usuario y deja registro de quién autorizó.</summary>
        private void Gated(string permiso, string accion, Func<Form> crear)
        {
            // When the permission check fails, nothing is created or shown and the status is not
            // refreshed.
            if (!PermisoHelper.Asegurar(_s, this, permiso, accion)) return;
            using (var f = crear())
            {
                // The scale is stopped while the configuration form is open and restarted
                // afterwards. IniciarBascula re-reads the scale settings, so saved changes apply
                // when the dialog closes, even if it throws.
                bool esConfiguracion = f is ConfiguracionForm;
                if (esConfiguracion) DetenerBascula();
                try { f.ShowDialog(this); } finally { if (esConfiguracion) IniciarBascula(); }
            }
            PostOverlay();
        }

        /// <summary>
        /// Run after each module dialog, since stock or the cash register may have changed inside
        /// it.
        /// </summary>
        private void PostOverlay() { ActualizarNotificaciones(); ActualizarStatus(); _txtBusqueda.Focus(); }

        /// <summary>
        /// With no open cash register it opens the opening dialog instead. Otherwise it opens the
        /// cash movements dialog.
        /// </summary>
        private void AbrirCaja()
        {
            if (_s.Session.CajaActual == null)
            {
                AbrirAperturaCaja();
                return;
            }
            AbrirOverlay(new MovimientoCajaForm(_s));
        }

        /// <summary>Abre el dialogo de apertura y recarga la caja. Devuelve True si quedo abierta.</summary>
        private bool AbrirAperturaCaja()
        {
            // Returns true only when the dialog ends with OK.
            using (var f = new AperturaCajaForm(_s))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // The open register is reloaded from the service, not taken from the dialog.
                    _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id);
                    ActualizarStatus();
                    return true;
                }
            }
            return false;
        }

        private void AbrirCorte()
        {
            // The register check comes before the permission check, so a closed register shows its
            // message without asking for authorization.
            if (_s.Session.CajaActual == null)
            {
                MessageBox.Show("No hay caja abierta.", "Mi Carnicería");
                return;
            }
            // May ask another user for authorization, as Gated does.
            if (!PermisoHelper.Asegurar(_s, this, "caja.corte", "Corte de caja")) return;
            using (var f = new CorteCajaForm(_s)) f.ShowDialog(this);
            // Tras cerrar la caja hay que refrescar el status
            _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id);
            // Shows "Caja CERRADA" once the cut has closed the register.
            ActualizarStatus();
        }

        // ---------------- Tickets / pestañas ----------------
        private void NuevoTicket()
        {
            // The new ticket becomes active and takes the next number from _contador.
            _tickets.Add(new TicketEnVenta { Numero = ++_contador });
            _activo = _tickets.Count - 1;
            RefrescarTabs();
            Refrescar();
            _txtBusqueda.Focus();
        }

        /// <summary>
        /// Out-of-range indexes are ignored, which covers a stale tab button.
        /// </summary>
        private void CambiarTicket(int index)
        {
            // Clicks on old tab buttons are handled here. Indexes are rebuilt after every change,
            // so normally they are current.
            if (index < 0 || index >= _tickets.Count) return;
            _activo = index;
            RefrescarTabs();
            Refrescar();
            _txtBusqueda.Focus();
        }

        private void CerrarTicket(int index)
        {
            if (index < 0 || index >= _tickets.Count) return;
            var t = _tickets[index];

            // Nunca se cierra (ni borra) un ticket sin pedir confirmación primero
            bool tieneContenido = t.Lineas.Count > 0 || t.PendienteId.HasValue;
            // An empty ticket with no saved pending record closes without a prompt.
            if (tieneContenido)
            {
                string msg = t.PendienteId.HasValue
                    ? "\u00bfCerrar el ticket #" + t.Numero + " y eliminar el pendiente guardado?"
                    : "\u00bfCerrar el ticket #" + t.Numero + " y descartar sus productos?";
                if (MessageBox.Show(msg, "Mi Carnicería", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }

            // The stored pending record is deleted before the ticket leaves the list.
            if (t.PendienteId.HasValue) _s.Pendientes.Eliminar(t.PendienteId.Value);

            // The last ticket is emptied and kept, so _tickets never becomes empty. It keeps its
            // number.
            if (_tickets.Count == 1)
            {
                t.Lineas.Clear();
                t.LimpiarDescuentos();
                t.PendienteId = null;
            }
            else
            {
                // The active index follows the same ticket. With [A,B,C] and C active (2), closing
                // A makes _activo 1, still C. Closing the active last ticket moves to the new last
                // one. Closing an active ticket in the middle makes the next ticket active.
                _tickets.RemoveAt(index);
                if (_activo > index) _activo--;
                else if (_activo >= _tickets.Count) _activo = _tickets.Count - 1;
            }
            RefrescarTabs();
            Refrescar();
        }

        private void RefrescarTabs()
        {
            // The removed buttons are disposed once the click that may have called this returns.
            var viejos = _panelTabs.Controls.Cast<Control>().ToArray();
            // Removed from the panel now. The old buttons are disposed by the queued action on the
            // next line.
            _panelTabs.Controls.Clear();
            if (viejos.Length > 0 && IsHandleCreated) BeginInvoke(new Action(() => { foreach (var c in viejos) c.Dispose(); }));
            for (int i = 0; i < _tickets.Count; i++)
            {
                // Each handler needs its own copy of the index. A C# for-loop variable is shared
                // across iterations, so capturing i would give every button the final value.
                int idx = i;
                // Only the active ticket's tab is drawn in the success colour with white text.
                bool activo = i == _activo;

                var btn = new Button
                {
                    Text = "#" + _tickets[i].Numero,
                    Width = 70,
                    Height = 34,
                    Margin = new Padding(3),
                    FlatStyle = FlatStyle.Flat,
                    Cursor = Cursors.Hand,
                    BackColor = activo ? UiTheme.Exito : Color.FromArgb(230, 233, 237),
                    ForeColor = activo ? Color.White : UiTheme.Texto,
                    Font = _fuenteTab
                };
                btn.FlatAppearance.BorderSize = 0;
                // Each tab button switches to the ticket at its own index.
                btn.Click += delegate { CambiarTicket(idx); };

                var btnX = new Button
                {
                    Text = "✕",
                    Width = 26,
                    Height = 34,
                    Margin = new Padding(0, 3, 3, 3),
                    FlatStyle = FlatStyle.Flat,
                    Cursor = Cursors.Hand,
                    BackColor = Color.FromArgb(230, 233, 237),
                    ForeColor = UiTheme.Peligro
                };
                btnX.FlatAppearance.BorderSize = 0;
                // Each close button closes the ticket at its own index, asking first if it has
                // content.
                btnX.Click += delegate { CerrarTicket(idx); };

                // The number button and its close button are added as a pair, so they sit side by
                // side in the flow.
                _panelTabs.Controls.Add(btn);
                _panelTabs.Controls.Add(btnX);
            }
        }

        /// <summary>
        /// Runs on every Refrescar, so each cart change queries low stock. Any error is swallowed
        /// and the label keeps its last value.
        /// </summary>
        private void ActualizarNotificaciones()
        {
            try
            {
                int n = _s.Productos.ListarBajoStock().Count;
                _lblNotif.Text = "\uD83D\uDD14 " + n;
                // Red when some product is low, the muted colour when none are.
                _lblNotif.ForeColor = n > 0 ? UiTheme.Peligro : UiTheme.TextoSuave;
            }
            catch { /* sin conexión */ }
        }

        /// <summary>
        /// Unlike ActualizarNotificaciones, this has no try/catch, so a failing query reaches the
        /// caller.
        /// </summary>
        private void MostrarNotificaciones()
        {
            var lista = _s.Productos.ListarBajoStock();
            if (lista.Count == 0) { MessageBox.Show("No hay productos con inventario bajo.", "Notificaciones"); return; }
            var sb = new System.Text.StringBuilder("Productos con inventario bajo:\n\n");
            // Stock uses up to three decimals, for example 2.5 shows as "2.5" and 3 as "3".
            foreach (var pr in lista) sb.AppendLine("\u2022 " + pr.Nombre + "  (existencia " + pr.Existencia.ToString("0.###") + ")");
            MessageBox.Show(sb.ToString(), "Notificaciones", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // ---------------- Báscula ----------------
        private BasculaSerial _bascula;
        /// <summary>
        /// Polls the scale every 300 ms while it is connected. Null when the scale is off.
        /// </summary>
        private Timer _basculaTimer;
        /// <summary>
        /// Last weight read, from the scale timer or from a scanned scale label. DetenerBascula
        /// resets it to 0.
        /// </summary>
        private decimal _ultimoPeso;

        /// <summary>
        /// Can be called repeatedly. Fields are nulled so PesoBasculaVivo and the next
        /// IniciarBascula see the scale as off.
        /// </summary>
        private void DetenerBascula()
        {
            if (_basculaTimer != null) { _basculaTimer.Dispose(); _basculaTimer = null; }
            if (_bascula != null) { _bascula.Dispose(); _bascula = null; }
            _ultimoPeso = 0;
        }

        /// <summary>
        /// Always stops any previous connection first, so calling it again reconnects with the
        /// current settings.
        /// </summary>
        private void IniciarBascula()
        {
            DetenerBascula();
            _lblPeso.Text = "\u2696  0.000 kg";
            try
            {
                // Returns with the scale off unless it is active, in serial mode, and has a port
                // name. The label stays at 0.000 kg.
                if (!_s.Config.GetBool("balanza.activa", false)) return;
                string modo = _s.Config.Get("balanza.modo", "etiqueta");
                if (!string.Equals(modo, "serial", StringComparison.OrdinalIgnoreCase)) return;
                string puerto = _s.Config.Get("balanza.puerto", "");
                if (string.IsNullOrWhiteSpace(puerto)) return;
                // A baud setting that is not a number falls back to 9600.
                int baud; if (!int.TryParse(_s.Config.Get("balanza.baud", "9600"), out baud)) baud = 9600;
                string unidad = _s.Config.Get("balanza.unidad_serial", "kg");

                _bascula = new BasculaSerial();
                _bascula.Conectar(puerto, baud, unidad);

                // The 300 ms tick runs on the UI thread, so the label can be written directly.
                _basculaTimer = new Timer { Interval = 300 };
                _basculaTimer.Tick += delegate
                {
                    // If the connection drops, ticks stop updating, and the label keeps the last
                    // weight shown.
                    if (_bascula == null || !_bascula.Conectada) return;
                    _ultimoPeso = _bascula.PesoActual;
                    _lblPeso.Text = "\u2696  " + _ultimoPeso.ToString("0.000") + " kg";
                };
                _basculaTimer.Start();
            }
            catch (Exception ex)
            {
                // Any failure while connecting turns the scale off again, shows "Sin conexión" and
                // explains why.
                DetenerBascula();
                _lblPeso.Text = "\u2696  Sin conexión";
                MessageBox.Show(this,
                    "No se pudo conectar la báscula para ventas.\n\n" + ex.Message +
                    "\n\nRevisa el puerto en Configuración y cierra cualquier otra aplicación que use la báscula.",
                    "Conexión de báscula", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns 0 when no scale is connected. Dialogs get this method as a delegate so they read
        /// the current weight whenever they need it.
        /// </summary>
        private decimal PesoBasculaVivo()
        {
            if (_bascula == null || !_bascula.Conectada) return 0;
            return _bascula.PesoActual;
        }

        // ---------------- Teclado / lógica ----------------
        private void VentaForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Only these keys are handled. Every other key passes on to the focused control.
            switch (e.KeyCode)
            {
                case Keys.F12: Cobrar(); e.Handled = true; break;
                case Keys.F3: CambiarCantidad(); e.Handled = true; break;
                case Keys.F4: QuitarLinea(); e.Handled = true; break;
                case Keys.F5: AplicarDescuento(); e.Handled = true; break;
                case Keys.F6: RestarCantidad(); e.Handled = true; break;
                case Keys.F7: SumarCantidad(); e.Handled = true; break;
                case Keys.F8: ElegirClienteDelTicket(); e.Handled = true; break;
                // With KeyPreview on, Escape from any control here offers to empty the ticket.
                case Keys.Escape: CancelarTicket(); e.Handled = true; break;
            }
        }

        private void ProcesarBusqueda()
        {
            // Empty or blank input does nothing.
            var texto = _txtBusqueda.Text.Trim();
            if (texto.Length == 0) return;
            // Cleared before the lookup, so the next scan starts empty even if a dialog opens
            // below.
            _txtBusqueda.Clear();

            // The result gives the product, whether the code came from a scale label, and the
            // quantity printed on that label.
            EscaneoResultado res = _s.Productos.InterpretarEscaneo(texto);
            Producto p = res.Producto;

            // A scale label's weight is shown as the current weight.
            if (res.EsBalanza && res.Cantidad.HasValue)
            {
                _ultimoPeso = res.Cantidad.Value;
                _lblPeso.Text = "\u2696  " + _ultimoPeso.ToString("0.000") + " kg";
            }

            // Si no se reconoce, abre buscador
            if (p == null)
            {
                // Unrecognised text opens the product search with that text filled in. Cancelling
                // leaves the ticket unchanged.
                using (var f = new BuscarProductoForm(_s, texto))
                    if (f.ShowDialog(this) == DialogResult.OK && f.Seleccionado != null)
                        p = f.Seleccionado;
            }

            // Only a scale label passes its quantity. Otherwise null is passed, and
            // AgregarProducto weighs or counts.
            if (p != null)
                AgregarProducto(p, res.EsBalanza ? res.Cantidad : (decimal?)null);

            _txtBusqueda.Focus();
        }

        /// cantidadFija: cantidad ya indicada por otro camino (etiqueta de balanza) que no se vuelve
        /// a preguntar y se suma a la línea existente. Si es null, se pesa o se cuenta una pieza.
        private void AgregarProducto(Producto p, decimal? cantidadFija = null)
        {
            // Sold-by-weight products open the weighing dialog unless a fixed quantity was given.
            bool porPeso = Core.Unidades.EsPorPeso(p.Unidad);
            decimal cantidad = 1;

            if (cantidadFija.HasValue)
            {
                if (cantidadFija.Value <= 0) return;  // canceló el paso anterior
                cantidad = cantidadFija.Value;
            }
            else if (porPeso)
            {
                // The weighing dialog shows the current promotion price if there is one, otherwise
                // the normal price.
                decimal? pv = _s.Promociones.PrecioVigente(p.Id);
                decimal precio = pv ?? p.PrecioVenta;
                // Gets the current weight once for the opening value and a delegate for live
                // readings. Cancelling adds nothing.
                using (var f = new PesoGranelForm(p.Nombre, precio, PesoBasculaVivo(),
                                                 () => PesoBasculaVivo()))
                {
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    cantidad = f.Kilos;
                }
            }

            // Weighed and fixed quantities add their amount to an existing line, while counted
            // pieces add one. A 0.5 kg line plus 0.75 kg weighed becomes 1.25, and a 3-piece line
            // becomes 4.
            bool sumar = cantidadFija.HasValue || porPeso;
            // One line per product. An existing line keeps the price and promotion flag it got
            // when first added.
            var existente = Carrito.Find(x => x.ProductoId == p.Id);
            if (existente != null)
                existente.Cantidad += sumar ? cantidad : 1;
            else
            {
                // Price is fixed when the line is created: promotion price if one is current,
                // otherwise the sale price.
                decimal? pv = _s.Promociones.PrecioVigente(p.Id);
                decimal precio = pv ?? p.PrecioVenta;
                Carrito.Add(new VentaLinea
                {
                    ProductoId = p.Id,
                    CodigoBarras = p.CodigoBarras,
                    Nombre = p.Nombre,
                    Unidad = p.Unidad,
                    PrecioNormal = precio,
                    PrecioUnitario = precio,
                    PrecioMayoreo = p.PrecioMayoreo,
                    EsPromocion = pv.HasValue,
                    ImagenPath = p.ImagenPath,
                    Cantidad = cantidad,
                    Descuento = 0,
                    ExistenciaDisponible = p.Existencia,
                    ProductoFechaModificacion = p.FechaModificacion
                });
            }
            // Selects the last row. That is the new line when one was created, and still the last
            // row when an existing line grew.
            Refrescar(Carrito.Count - 1);
        }

        /// <summary>
        /// Manual lines have product id 0, no barcode and no wholesale price. Every call adds a
        /// separate line. The large available stock value stands in for stock.
        /// </summary>
        public void AgregarLineaManual(string descripcion, decimal precio, decimal cantidad)
        {
            Carrito.Add(new VentaLinea
            {
                ProductoId = 0,
                Nombre = descripcion,
                Unidad = "pieza",
                PrecioNormal = precio,
                PrecioUnitario = precio,
                Cantidad = cantidad,
                ExistenciaDisponible = 999999m
            });
            Refrescar(Carrito.Count - 1);
        }

        /// <summary>
        /// Adds a manual line only when the dialog ends with OK. Focus always goes back to the
        /// search box.
        /// </summary>
        private void ProductoComun()
        {
            using (var f = new ProductoComunForm())
                if (f.ShowDialog(this) == DialogResult.OK)
                    AgregarLineaManual(f.Descripcion, f.Precio, f.Cantidad);
            _txtBusqueda.Focus();
        }

        /// <summary>
        /// Row index and list index match because Refrescar adds rows in list order and columns
        /// cannot be sorted. Returns null with no current row or an index past the list.
        /// </summary>
        private VentaLinea LineaSeleccionada()
        {
            if (_grid.CurrentRow == null) return null;
            int i = _grid.CurrentRow.Index;
            if (i < 0 || i >= Carrito.Count) return null;
            return Carrito[i];
        }

        /// <summary>
        /// Adds one unit even to weighed lines, so 0.4 kg becomes 1.4.
        /// </summary>
        private void SumarCantidad()
        {
            var l = LineaSeleccionada(); if (l == null) return;
            l.Cantidad += 1; Refrescar(_grid.CurrentRow.Index);
        }

        private void RestarCantidad()
        {
            var l = LineaSeleccionada(); if (l == null) return;
            // A quantity of 1 or less removes the line instead of going to zero or below. A 0.8 kg
            // line is removed, not set to -0.2.
            if (l.Cantidad <= 1) { QuitarLinea(); return; }
            l.Cantidad -= 1; Refrescar(_grid.CurrentRow.Index);
        }

        private void CambiarCantidad()
        {
            // Does nothing when no line is selected.
            var l = LineaSeleccionada(); if (l == null) return;
            // The prompt starts at the current quantity.
            decimal? v = PromptForm.Numero(this, "Cambiar cantidad", "Nueva cantidad para " + l.Nombre + ":", l.Cantidad);
            if (v == null) return;
            // Cancel (null) keeps the quantity. Zero or negative removes the line.
            if (v <= 0) { QuitarLinea(); return; }
            l.Cantidad = v.Value; Refrescar(_grid.CurrentRow.Index);
        }

        /// <summary>
        /// Removes without confirmation. The refresh selects no row.
        /// </summary>
        private void QuitarLinea()
        {
            var l = LineaSeleccionada(); if (l == null) return;
            Carrito.Remove(l); Refrescar();
        }

        private void AplicarDescuento()
        {
            // Does nothing on an empty ticket. The discount permission is checked each time, so it
            // may ask another user to authorize.
            if (Carrito.Count == 0) return;
            if (!PermisoHelper.Asegurar(_s, this, "venta.descuento", "Aplicar descuento")) return;

            var sel = LineaSeleccionada();
            // With no selected line the dialog is told so and gets no product name.
            using (var f = new DescuentoForm(sel != null, sel != null ? sel.Nombre : null))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;

                // A percentage is stored as such and the fixed amount is set to 0. A fixed amount
                // is rounded to two decimals and the percentage cleared. Math.Round on a decimal
                // rounds halves to even, so 12.345 becomes 12.34.
                if (f.AToda)
                {
                    TicketActivo.DescuentoGeneralPorcentaje = f.EsPorcentaje ? f.Valor : (decimal?)null;
                    TicketActivo.DescuentoGeneral = f.EsPorcentaje ? 0 : Math.Round(f.Valor, 2);
                }
                else if (sel != null)
                {
                    sel.DescuentoPorcentaje = f.EsPorcentaje ? f.Valor : (decimal?)null;
                    sel.Descuento = f.EsPorcentaje ? 0 : Math.Round(f.Valor, 2);
                }
            }
            // Keeps the current row selected after the redraw, or selects nothing if there was
            // none.
            Refrescar(_grid.CurrentRow != null ? _grid.CurrentRow.Index : -1);
        }

        /// <summary>
        /// Clears only the lines and discounts. The pending link and the client stay on the ticket.
        /// </summary>
        private void CancelarTicket()
        {
            if (Carrito.Count == 0) return;
            // Asks before emptying. An empty ticket returns earlier with no prompt.
            if (MessageBox.Show("¿Vaciar el ticket actual?", "Mi Carnicería", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                Carrito.Clear();
                TicketActivo.LimpiarDescuentos();
                Refrescar();
                _txtBusqueda.Focus();
            }
        }

        /// "Modo mayoreo" por venta: conmuta TODOS los productos del ticket de una sola vez
        /// (si todos ya pidieron mayoreo pasa a normal, si no pasa todos a mayoreo).
        private void MayoreoTodaLaVenta()
        {
            // Only lines with a wholesale price count. With three such lines and two already on
            // wholesale, all three switch to wholesale. With all three on it, all three go back to
            // normal.
            int aplicables = 0, pidiendoMayoreo = 0;
            foreach (var l in Carrito)
                if (l.TieneMayoreo) { aplicables++; if (l.Mayoreo) pidiendoMayoreo++; }
            if (aplicables == 0)
            {
                MessageBox.Show("Ningún producto del ticket tiene precio de mayoreo.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            bool aplicar = pidiendoMayoreo < aplicables; // si ya están todos, los regresa a normal
            foreach (var l in Carrito)
                if (l.TieneMayoreo) l.AplicarMayoreo(aplicar);
            Refrescar();
        }

        /// El usuario palomea/despalomea la columna "Mayoreo" directamente en la grilla para elegir precio.
        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Ignores header and out-of-range rows and every column except Mayoreo.
            if (e.RowIndex < 0 || e.RowIndex >= Carrito.Count) return;
            if (_grid.Columns[e.ColumnIndex].Name != "Mayoreo") return;

            // A cell value may be null, which reads as unchecked.
            bool quiero = Convert.ToBoolean(_grid.Rows[e.RowIndex].Cells["Mayoreo"].Value ?? false);
            var l = Carrito[e.RowIndex];
            if (quiero && !l.TieneMayoreo)
            {
                MessageBox.Show("Este producto no tiene precio de mayoreo.", "Mi Carnicería");
                Refrescar(e.RowIndex);  // revierte la paloma
                return;
            }
            // The line sets its own price from the flag. Refrescar then shows the new price and
            // amount.
            l.AplicarMayoreo(quiero);
            Refrescar(e.RowIndex);
        }

        /// <summary>
        /// Rebuilds the grid and every dependent label from the active ticket. Pass a row index to
        /// select it afterwards, or -1 to leave selection to the grid.
        /// </summary>
        private void Refrescar(int seleccion = -1)
        {
            // Discounts are recalculated before any amount is drawn or totalled.
            TicketActivo.RecalcularDescuentos();
            _grid.CellValueChanged -= Grid_CellValueChanged; // evita eventos fantasma al repintar
            _grid.Rows.Clear();
            foreach (var l in Carrito)
            {
                // Item order must match the column order set in ConstruirCentro.
                int r = _grid.Rows.Add(new object[] {
                    l.CodigoBarras,
                    l.Nombre,
                    FormatCant(l.Cantidad),
                    UiTheme.Money(l.PrecioUnitario),
                    UiTheme.Money(l.Importe),
                    l.Mayoreo,
                    l.Descuento > 0 ? UiTheme.Money(l.Descuento) : ""
                });
                // The wholesale colour wins over the promotion colour on the price cell.
                if (l.Mayoreo) _grid.Rows[r].Cells["Precio"].Style.ForeColor = UiTheme.Exito;
                else if (l.EsPromocion) _grid.Rows[r].Cells["Precio"].Style.ForeColor = UiTheme.Advertencia;
            }
            _grid.CellValueChanged += Grid_CellValueChanged;

            // The same calculation Cobrar uses, so the screen total matches the amount charged.
            var totales = _s.Ventas.CalcularTotales(Carrito, TicketActivo.DescuentoGeneral);
            _lblTotal.Text = UiTheme.Money(totales.Total);

            // An out-of-range index is ignored, as happens after a line is removed.
            if (seleccion >= 0 && seleccion < _grid.Rows.Count)
            {
                _grid.ClearSelection();
                _grid.Rows[seleccion].Selected = true;
                _grid.CurrentCell = _grid.Rows[seleccion].Cells["Producto"];
            }
            ActualizarPanelProducto();
            ActualizarStatus();
            RefrescarBotonCliente();
            // Queries low stock on every refresh.
            ActualizarNotificaciones();
        }

        /// <summary>
        /// Pieces and kilograms are simply added together, so 2 pieces plus 1.5 kg shows 3.5.
        /// </summary>
        private void ActualizarStatus()
        {
            // “Cant. Productos” = suma de cantidades (unidades vendidas)
            decimal cantTotal = 0;
            foreach (var l in Carrito) cantTotal += l.Cantidad;
            // Reflects the session's cash register, which AbrirAperturaCaja and AbrirCorte reload.
            string caja = _s.Session.CajaActual != null ? "Caja ABIERTA" : "Caja CERRADA";
            string extra = TicketActivo.DescuentoGeneral > 0 ? "   ·   Desc. venta: " + UiTheme.Money(TicketActivo.DescuentoGeneral) : "";
            _lblStatusIzq.Text = "Ticket #" + TicketActivo.Numero +
                "   \u00b7   Cant. Productos: " + FormatCant(cantTotal) + "   \u00b7   " + caja + extra;
        }

        /// <summary>
        /// With no selected line, clears the name and shows the no-image placeholder.
        /// </summary>
        private void ActualizarPanelProducto()
        {
            var l = LineaSeleccionada();
            if (l == null)
            {
                _lblFotoNombre.Text = "";
                MostrarFoto(null);
                return;
            }
            _lblFotoNombre.Text = l.Nombre + "   " + UiTheme.Money(l.PrecioUnitario);
            MostrarFoto(l.ImagenPath);
        }

        /// <summary>
        /// The new image is set before the old one is disposed, so the picture box never points at
        /// a disposed image. A null path also frees the old one.
        /// </summary>
        private void MostrarFoto(string path)
        {
            var actual = _foto.Image;
            _foto.Image = CargarImagenSegura(path);
            _lblSinFoto.Visible = _foto.Image == null;
            if (actual != null) actual.Dispose();
        }

        /// <summary>
        /// Returns null for an empty path, a missing file, or any read or decode failure, and the
        /// placeholder is shown instead.
        /// </summary>
        private static Image CargarImagenSegura(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            // FromFile deja el archivo bloqueado y puede fallar/tardar; se copia a memoria y se libera.
            try
            {
                // The whole file is read at once, so the file is not held open while the image
                // lives.
                byte[] bytes = File.ReadAllBytes(path);
                // Image.FromStream needs its stream for the image's whole lifetime, so a copy that
                // does not is returned.
                using (var ms = new MemoryStream(bytes))
                using (var img = Image.FromStream(ms)) return new Bitmap(img);
            }
            catch { return null; }
        }

        /// <summary>
        /// Whole numbers print without decimals and others with up to three: 3 gives "3", 1.25
        /// gives "1.25", 0.3333 gives "0.333".
        /// </summary>
        private static string FormatCant(decimal c)
        {
            return c == Math.Truncate(c) ? ((long)c).ToString() : c.ToString("0.###");
        }

        /// <summary>Abre el buscador de clientes: con resultado asigna el cliente al ticket (cobro a crédito),
        /// con "quitar" lo despega; sin resultado, no cambia nada.</summary>
        private void ElegirClienteDelTicket()
        {
            // Cancel leaves the client as it was. OK with no selection removes the ticket's
            // client.
            using (var f = new ElegirClienteForm(_s))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                if (f.Seleccionado == null) TicketActivo.OlvidarCliente();
                else { TicketActivo.ClienteId = f.Seleccionado.Id; TicketActivo.ClienteNombre = f.Seleccionado.Nombre; }
            }
            RefrescarBotonCliente();
        }

        private void RefrescarBotonCliente()
        {
            // Null check for calls made before the right panel exists.
            if (_btnCliente == null) return;
            _btnCliente.Text = string.IsNullOrEmpty(TicketActivo.ClienteNombre)
                ? "\uD83D\uDC64  Cliente (F8)"
                : "\uD83D\uDC64  " + TicketActivo.ClienteNombre;
        }

        // ---------------- Cobro ----------------
        private void Cobrar()
        {
            // An empty ticket is refused before any register or payment step.
            if (Carrito.Count == 0) { MessageBox.Show("El ticket está vacío.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // With no open register, the user may open one now. The sale goes on only if it opens.
            if (_s.Session.CajaActual == null)
            {
                if (MessageBox.Show("No hay caja abierta. ¿Abrir caja ahora?", "Mi Carnicería", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                if (!AbrirAperturaCaja()) return;
            }
            // The total passed to the payment dialog.
            var totales = _s.Ventas.CalcularTotales(Carrito, TicketActivo.DescuentoGeneral);

            // Crédito de la cuenta del cliente (deuda y crédito autorizado en el módulo Clientes).
            decimal credito = 0;
            // Credit is looked up only for a ticket with a client and a user with venta.credito. A
            // failed lookup counts as no credit.
            if (TicketActivo.ClienteId.HasValue && _s.Session.TienePermiso("venta.credito"))
            {
                try { credito = _s.Cuentas.CreditoDisponible(TicketActivo.ClienteId.Value); }
                catch { credito = 0; }
            }

            List<PagoInput> pagos;
            decimal efectivo;
            // Cancelling the payment dialog leaves the ticket as it was.
            using (var f = new CobroForm(totales.Total, TicketActivo.ClienteNombre, credito))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                pagos = f.Pagos;
                efectivo = f.EfectivoRecibido;
            }

            try
            {
                decimal cambio;
                // Records the sale, its payments and the pending ticket it came from, and returns
                // the change through cambio.
                var venta = _s.Ventas.RegistrarVenta(Carrito, pagos, TicketActivo.DescuentoGeneral,
                    _s.Session.UsuarioActual.Id, _s.Session.CajaActual.Id, TicketActivo.PendienteId,
                    TicketActivo.ClienteId, out cambio);
                try
                {
                    // Audits the sale with its folio and total.
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "venta", "ventas", venta.Id.ToString(),
                        "Folio " + venta.Folio + " total " + UiTheme.Money(venta.Total));

                    // Si la venta fue a crédito o parcial, el ticket registra a quién se le cargó.
                    venta.ClienteNombre = TicketActivo.ClienteNombre;
                    // The ticket is built with the cash received and the change, for printing or
                    // preview.
                    var ticket = _s.Ventas.ConstruirTicket(venta, _s.Session.UsuarioActual.Nombre, efectivo, cambio);
                    ImprimirOPrevia(ticket, cambio);
                }
                finally
                {
                    // The ticket is emptied once the sale has been registered, even if the audit,
                    // the ticket or its printing fails after it. If RegistrarVenta throws, the lines
                    // stay so the sale can be retried.
                    CerrarTicketSilencioso(_activo);
                    _txtBusqueda.Focus();
                }
            }
            catch (Exception ex)
            {
                // Also receives errors raised after the sale was saved, once the finally block has
                // already emptied the ticket.
                MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Cierra un ticket ya cobrado sin volver a preguntar (se cobró con éxito).</summary>
        private void CerrarTicketSilencioso(int index)
        {
            // Keeps the ticket in the list with its number, unlike CerrarTicket with several
            // tickets, and also clears the client.
            _tickets[index].Lineas.Clear();
            _tickets[index].LimpiarDescuentos();
            _tickets[index].PendienteId = null;
            _tickets[index].OlvidarCliente();
            RefrescarTabs();
            Refrescar();
        }

        /// <summary>Imprime el ticket si hay impresora configurada; si no o falla, abre la vista previa.</summary>
        private void ImprimirOPrevia(TicketData ticket, decimal cambio)
        {
            // Becomes the preview text or the confirmation message.
            string mensaje = "Venta registrada. Cambio: " + UiTheme.Money(cambio);
            string impresora = _s.Config.TicketImpresora;
            bool impreso = false;
            // With no printer set, the preview opens.
            if (!string.IsNullOrWhiteSpace(impresora))
            {
                // A print failure does not fail the sale. The error is added to the message and
                // the preview opens instead.
                try { _s.Ventas.ImprimirTicket(ticket); impreso = true; }
                catch (Exception pe) { mensaje += "\n\nNo se pudo imprimir: " + pe.Message; }
            }
            if (!impreso)
            {
                using (var prev = new TicketPreviewForm(_s, ticket, mensaje))
                    prev.ShowDialog(this);
            }
            else MessageBox.Show(mensaje, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ---------------- Pendientes ----------------
        private void AbrirPendientes()
        {
            // The dialog is told how many lines the current ticket has.
            using (var f = new TicketsPendientesForm(_s, Carrito.Count))
            {
                if (f.ShowDialog(this) != DialogResult.OK)
                {
                    _txtBusqueda.Focus(); return;
                }
                // The dialog either asks to suspend the current ticket or returns a pending ticket
                // to load.
                if (f.SuspenderSolicitado)
                {
                    SuspenderTicketActual();
                }
                else if (f.PendienteSeleccionado != null)
                {
                    RecuperarPendiente(f.PendienteSeleccionado);
                }
            }
            _txtBusqueda.Focus();
        }

        private void SuspenderTicketActual()
        {
            // An empty ticket is not saved.
            if (Carrito.Count == 0) return;
            // Saved before clearing, so if saving throws the lines stay on screen.
            SuspenderTicket(TicketActivo);
            Carrito.Clear();
            TicketActivo.LimpiarDescuentos();
            // The ticket is unlinked from the saved record, so what is added next does not
            // overwrite it.
            TicketActivo.PendienteId = null;
            Refrescar();
            MessageBox.Show("Ticket suspendido. Puedes recuperarlo desde 'Tickets pendientes'.", "Mi Carnicería");
        }

        private void RecuperarPendiente(Pendiente p)
        {
            // A pending ticket already open in a tab is switched to rather than loaded again.
            int existente = _tickets.FindIndex(x => x.PendienteId == p.Id);
            if (existente >= 0)
            {
                CambiarTicket(existente);
                return;
            }
            // Loaded into a new tab with a new number. Lines and the whole-ticket discount come
            // from the record, and the record id is kept so charging or saving it again refers to
            // the same record.
            var t = new TicketEnVenta { Numero = ++_contador, PendienteId = p.Id, DescuentoGeneral = p.DescuentoGeneral };
            t.Lineas.AddRange(p.Lineas);
            _tickets.Add(t);
            _activo = _tickets.Count - 1;
            RefrescarTabs();
            Refrescar();
        }

        /// <summary>Guarda el contenido del ticket como pendiente (reusa/actualiza su pendiente existente).</summary>
        private int SuspenderTicket(TicketEnVenta ticket)
        {
            // An id of 0 means a new record, and an existing id means that record is updated.
            // Returns the id Guardar gives back.
            var p = new Pendiente
            {
                Id = ticket.PendienteId ?? 0,
                Numero = ticket.Numero,
                UsuarioId = _s.Session.UsuarioActual.Id,
                DescuentoGeneral = ticket.DescuentoGeneral
            };
            p.Lineas.AddRange(ticket.Lineas);
            return _s.Pendientes.Guardar(p);
        }

        /// <summary>
        /// Only tickets with lines are saved. A ticket with a pending id but no lines is not.
        /// </summary>
        private void VentaForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Tickets con productos sin cobrar se guardan como pendientes antes de cerrar.
            var conContenido = _tickets.FindAll(t => t.Lineas.Count > 0);
            if (conContenido.Count == 0) return;

            // Answering no cancels the close and clears the logout flag.
            if (MessageBox.Show("Hay tickets con productos sin cobrar. Se guardarán automáticamente como pendientes antes de salir.\n\n¿Continuar?",
                "Mi Carnicería", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            { e.Cancel = true; CerrarSesionSolicitado = false; return; }
            try
            {
                // Each ticket is emptied right after it is saved. If a later save throws, a second
                // close attempt only saves the tickets still holding lines.
                foreach (var t in conContenido)
                {
                    SuspenderTicket(t);
                    t.Lineas.Clear();
                    t.LimpiarDescuentos();
                    t.PendienteId = null;
                }
            }
            catch (Exception ex)
            { e.Cancel = true; CerrarSesionSolicitado = false; MessageBox.Show("No se pudieron guardar los tickets pendientes:\n" + ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// The flag is set before Close, because FormClosing may reset it. The logout is audited
        /// before closing, even if the close is then cancelled.
        /// </summary>
        private void CerrarSesion()
        {
            CerrarSesionSolicitado = true;
            _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "logout", null, null, null);
            Close();
        }
    }
}
