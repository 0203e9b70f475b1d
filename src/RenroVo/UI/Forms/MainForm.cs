/*
 * Main menu window shown after sign-in: a header with the current user, a 3x4 grid of buttons and
 * a status bar with the cash register state and today's date. Each button opens a modal child
 * form, and most first check a permission key with PermisoHelper.Asegurar. Sale, register and cut
 * entries first look at Session.CajaActual and open or refresh it as needed. After a child form
 * closes, the status bar is rebuilt from the session. Logging out, from this menu or from the sale
 * form, sets CerrarSesionSolicitado and closes the window, so the caller can tell a logout apart
 * from a plain close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;

namespace RenroVo.UI.Forms
{
    public class MainForm : Form
    {
        private readonly AppServices _s;
        private Label _lblEstado;
        /// <summary>
        /// Set to true only by CerrarSesion or when the sale form reports a logout request; every
        /// other way of closing leaves it false.
        /// </summary>
        public bool CerrarSesionSolicitado { get; private set; }

        public MainForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // KeyPreview lets F2 reach MainForm_KeyDown even while a menu button has focus.
            KeyPreview = true;
            KeyDown += MainForm_KeyDown;
        }

        private void ConstruirUi()
        {
            Text = "Mi Carnicería - Punto de Venta";
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(900, 600);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;

            // ---- Encabezado ----
            var encabezado = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = UiTheme.Primario };
            var titulo = new Label
            {
                Text = "MI CARNICERÍA", ForeColor = Color.White,
                Font = new Font("Segoe UI", 18F, FontStyle.Bold),
                Left = 24, Top = 16, AutoSize = true
            };
            // The user is read once at construction, so the session must already be started; the
            // header does not change afterwards.
            var u = _s.Session.UsuarioActual;
            var lblUsuario = new Label
            {
                Text = "Usuario: " + (u != null ? u.Nombre + " (" + u.RolNombre + ")" : ""),
                ForeColor = Color.White, Font = new Font("Segoe UI", 10F),
                Top = 24, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            encabezado.Controls.Add(titulo);
            encabezado.Controls.Add(lblUsuario);
            // The label is AutoSize, so its right alignment is recomputed on every resize; for
            // example, a 1366 px header and a 200 px label give Left = 1142.
            encabezado.Resize += (s, e) => lblUsuario.Left = encabezado.Width - lblUsuario.Width - 24;

            // ---- Barra de estado ----
            var pnlEstado = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = UiTheme.PrimarioOscuro };
            _lblEstado = new Label
            {
                ForeColor = Color.White, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0)
            };
            pnlEstado.Controls.Add(_lblEstado);

            // ---- Botones del menú (grid 3 x 4) ----
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(30),
                ColumnCount = 3, RowCount = 4, BackColor = UiTheme.Fondo
            };
            // Three columns at 33.33% add up to 99.99%; the layout spreads the remainder.
            for (int c = 0; c < 3; c++)
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            for (int r = 0; r < 4; r++)
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));

            grid.Controls.Add(BotonMenu("🛒  VENDER (F2)", UiTheme.Primario,
                (s, e) => AbrirVenta()), 0, 0);
            grid.Controls.Add(BotonMenu("📦  Productos", UiTheme.Acento,
                (s, e) => Abrir(new ProductosForm(_s))), 1, 0);
            grid.Controls.Add(BotonMenu("🔪  Despiece", UiTheme.Acento,
                (s, e) => AbrirDespiece()), 2, 0);
            grid.Controls.Add(BotonMenu("💵  Caja", UiTheme.Acento,
                (s, e) => AbrirCaja()), 0, 1);
            grid.Controls.Add(BotonMenu("🧾  Compras", UiTheme.Acento,
                (s, e) => AbrirCompras()), 1, 1);
            grid.Controls.Add(BotonMenu("🚚  Proveedores", UiTheme.Acento,
                (s, e) => AbrirProveedores()), 2, 1);
            grid.Controls.Add(BotonMenu("✂  Corte de Caja", UiTheme.Acento,
                (s, e) => AbrirCorte()), 0, 2);
            grid.Controls.Add(BotonMenu("📊  Reportes", UiTheme.Acento,
                (s, e) => AbrirReportes()), 1, 2);
            grid.Controls.Add(BotonMenu("👤  Usuarios", UiTheme.Acento,
                (s, e) => AbrirUsuarios()), 2, 2);
            grid.Controls.Add(BotonMenu("⚙  Configuración", UiTheme.Acento,
                (s, e) => AbrirConfig()), 0, 3);
            grid.Controls.Add(BotonMenu("💾  Respaldo", UiTheme.Acento,
                (s, e) => AbrirRespaldo()), 1, 3);
            grid.Controls.Add(BotonMenu("🚪  Cerrar sesión", UiTheme.Peligro,
                (s, e) => CerrarSesion()), 2, 3);

            // The order of these calls matters: controls added later are docked first, so the
            // header takes the top, the status bar takes the bottom and the grid fills what is
            // left between them.
            Controls.Add(grid);
            Controls.Add(pnlEstado);
            Controls.Add(encabezado);
            ActualizarEstado();
        }

        private Button BotonMenu(string texto, Color color, EventHandler onClick)
        {
            var b = new Button { Text = texto, Dock = DockStyle.Fill, Margin = new Padding(12) };
            UiTheme.EstiloBotonMenu(b);
            b.BackColor = color;
            b.Click += onClick;
            return b;
        }

        private void ActualizarEstado()
        {
            var caja = _s.Session.CajaActual;
            // Example text: "Caja ABIERTA desde 05/03 08:30 (inicial …)", followed by the weekday
            // name in the current culture and the full date.
            string msg = caja != null
                ? "Caja ABIERTA desde " + caja.FechaApertura.ToString("dd/MM HH:mm") +
                  " (inicial " + UiTheme.Money(caja.MontoInicial) + ")"
                : "Caja CERRADA";
            _lblEstado.Text = msg + "    |    " + DateTime.Now.ToString("dddd dd/MM/yyyy");
        }

        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F2)
            {
                AbrirVenta();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Abrir takes ownership of the form and disposes it after the modal closes, then refreshes
        /// the status bar because the child may have changed the register.
        /// </summary>
        private void Abrir(Form f)
        {
            using (f) f.ShowDialog(this);
            ActualizarEstado();
        }

        /// <summary>
        /// With no open register, the user can open one first; the sale form is shown only if the
        /// opening dialog returns OK.
        /// </summary>
        private void AbrirVenta()
        {
            if (_s.Session.CajaActual == null)
            {
                if (MessageBox.Show("No hay caja abierta. ¿Desea abrir la caja ahora?",
                    "Mi Carnicería", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                if (!AbrirAperturaCaja()) return;
            }
            var venta = new VentaForm(_s);
            Abrir(venta);
            // "Cerrar sesión" en la venta termina la sesión igual que el botón de este menú.
            if (venta.CerrarSesionSolicitado) { CerrarSesionSolicitado = true; Close(); }
        }

        private bool AbrirAperturaCaja()
        {
            using (var f = new AperturaCajaForm(_s))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // The register is reloaded from the service after the opening dialog, because
                    // the dialog does not hand back the register it created.
                    _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id);
                    ActualizarEstado();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Without an open register this button leads to the opening dialog instead of the cash
        /// movement form.
        /// </summary>
        private void AbrirCaja()
        {
            if (_s.Session.CajaActual == null)
            {
                AbrirAperturaCaja();
                return;
            }
            Abrir(new MovimientoCajaForm(_s));
        }

        private void AbrirCorte()
        {
            if (_s.Session.CajaActual == null)
            {
                MessageBox.Show("No hay caja abierta para cortar.", "Mi Carnicería",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The permission check comes after the register check, so a user without the
            // permission still gets the "no register" message first.
            if (!PermisoHelper.Asegurar(_s, this, "caja.corte", "Realizar corte de caja")) return;
            using (var f = new CorteCajaForm(_s))
            {
                f.ShowDialog(this);
                // The register is re-read whatever the dialog result, so a completed cut leaves
                // CajaActual null and the status shows it as closed.
                _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id);
                ActualizarEstado();
            }
        }

        private void AbrirDespiece()
        {
            if (!PermisoHelper.Asegurar(_s, this, "inventario.ajustar", "Despiezar canales")) return;
            Abrir(new DespieceForm(_s));
        }

        private void AbrirCompras()
        {
            if (!PermisoHelper.Asegurar(_s, this, "compras.administrar", "Registrar compras")) return;
            Abrir(new ComprasForm(_s));
        }

        private void AbrirProveedores()
        {
            if (!PermisoHelper.Asegurar(_s, this, "proveedores.administrar", "Administrar proveedores")) return;
            Abrir(new ProveedoresForm(_s));
        }

        private void AbrirReportes()
        {
            if (!PermisoHelper.Asegurar(_s, this, "reportes.ver", "Ver reportes")) return;
            Abrir(new ReporteVentasForm(_s));
        }

        private void AbrirUsuarios()
        {
            if (!PermisoHelper.Asegurar(_s, this, "usuarios.administrar", "Administrar usuarios")) return;
            Abrir(new UsuariosForm(_s));
        }

        private void AbrirConfig()
        {
            if (!PermisoHelper.Asegurar(_s, this, "configuracion.editar", "Editar configuración")) return;
            Abrir(new ConfiguracionForm(_s));
        }

        private void AbrirRespaldo()
        {
            if (!PermisoHelper.Asegurar(_s, this, "respaldo.administrar", "Administrar respaldos")) return;
            Abrir(new RespaldoForm(_s));
        }

        /// <summary>
        /// Asks for confirmation, records a logout audit entry (the user id may be null) and closes
        /// with CerrarSesionSolicitado set.
        /// </summary>
        private void CerrarSesion()
        {
            if (MessageBox.Show("¿Cerrar sesión?", "Mi Carnicería",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            CerrarSesionSolicitado = true;
            _s.Auditoria.Registrar(_s.Session.UsuarioActual?.Id, "logout", null, null, null);
            Close();
        }
    }
}
