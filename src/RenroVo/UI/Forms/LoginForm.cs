/*
 * Builds and runs the sign-in dialog: a two-column layout with an image panel on the left and a
 * card on the right holding the user and password fields, a Caps Lock hint, links to password
 * recovery and support, and an exit button. Entrar passes the typed credentials to `_s.Auth.Login`
 * and forces a password change when the account requires one. It then starts the session, loads
 * the user's open cash register, writes an audit entry and closes with DialogResult.OK, which
 * tells the caller whether sign-in succeeded. The embedded logo stream and image live as long as
 * the form and are released in Dispose.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.UI.Controls;

namespace RenroVo.UI.Forms
{
    public class LoginForm : Form
    {
        /// <summary>
        /// Service container used by Entrar, RecuperarPassword and the support dialog; it is not
        /// checked for null, so a null value only fails when one of those actions runs.
        /// </summary>
        private readonly AppServices _s;
        private TextBox _txtUsuario;
        private TextBox _txtPassword;
        private Label _lblError;
        /// <summary>
        /// Kept open for the form's whole lifetime because GDI+ needs the source stream of an Image
        /// created with Image.FromStream to stay open while the image is drawn; Dispose releases
        /// the image first, then this stream.
        /// </summary>
        private Stream _logoStream;
        private Image _logoImage;

        public LoginForm(AppServices app)
        {
            _s = app;
            ConstruirUI();
        }

        private void ConstruirUI()
        {
            Text = "Mi Carnicería — Iniciar sesión";
            Icon = UiTheme.AppIcon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(900, 610);
            BackColor = Color.White;
            Font = AccessStyle.Font(10F);

            // AutoScroll on the root, together with the 780x590 MinimumSize of the inner table,
            // shows scroll bars when the client area gets smaller than that, instead of squeezing
            // the card's fixed-height rows.
            var root = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
            var contenido = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                MinimumSize = new Size(780, 590),
                ColumnCount = 2,
                RowCount = 1,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            // With the 900 px client width this gives the left panel about 405 px and the card
            // about 495 px.
            contenido.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            contenido.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            contenido.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.Controls.Add(contenido);
            Controls.Add(root);

            var pnlIzq = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = Color.FromArgb(255, 243, 244),
                Margin = Padding.Empty,
                Padding = new Padding(30, 30, 30, 24)
            };
            pnlIzq.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Row heights: 184 px for the logo, all remaining height for the headline, 84 px for
            // the two-line tagline and 44 px for the bottom label.
            pnlIzq.RowStyles.Add(new RowStyle(SizeType.Absolute, 184F));
            pnlIzq.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            pnlIzq.RowStyles.Add(new RowStyle(SizeType.Absolute, 84F));
            pnlIzq.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            // The name must match the embedded resource exactly; if it is missing, the constructor
            // throws and the form is never created.
            _logoStream = typeof(LoginForm).Assembly.GetManifestResourceStream("RenroVo.Logo.png")
                ?? throw new InvalidOperationException("No se encontró el logo incluido en la aplicación.");
            _logoImage = Image.FromStream(_logoStream);
            var logo = new IntegratedLogo
            {
                Name = "LogoRenroVo",
                Image = _logoImage,
                SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Fill,
                BackColor = pnlIzq.BackColor,
                Margin = Padding.Empty,
                AccessibleName = "Mi Carnicería",
                TabStop = false
            };
            pnlIzq.Controls.Add(logo, 0, 0);
            pnlIzq.Controls.Add(new Label
            {
                Text = "Todo listo para\ntu jornada.",
                Dock = DockStyle.Fill,
                Font = AccessStyle.Font(25F, FontStyle.Bold),
                ForeColor = AccessStyle.Ink,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 16, 0, 0)
            }, 0, 1);
            pnlIzq.Controls.Add(new Label
            {
                Text = "Ventas, productos y cuentas.\nTu negocio en un solo lugar.",
                Dock = DockStyle.Fill,
                Font = AccessStyle.Font(11F, FontStyle.Regular),
                ForeColor = AccessStyle.Muted,
                Margin = Padding.Empty
            }, 0, 2);
            pnlIzq.Controls.Add(new Label
            {
                Text = "DALRAREL SISTEMAS",
                Dock = DockStyle.Fill,
                Font = AccessStyle.Font(9F, FontStyle.Bold),
                ForeColor = AccessStyle.Accent,
                TextAlign = ContentAlignment.BottomLeft,
                Margin = Padding.Empty
            }, 0, 3);
            contenido.Controls.Add(pnlIzq, 0, 0);

            var card = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 14,
                Padding = new Padding(40, 30, 40, 20),
                Margin = Padding.Empty,
                BackColor = Color.White
            };
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // There are 13 fixed heights for rows 0–12 (title, subtitle, user label, user box,
            // password label, password box, show checkbox, Caps hint, error, button, recover link,
            // help link, exit), and row 13 (version) takes whatever is left. The fixed rows add up
            // to 482 px, plus 50 px of vertical padding, so at the 590 px minimum height about 58
            // px remain for the version. Adding a row means changing RowCount, this list and the
            // row indexes below.
            foreach (var altura in new[] { 46, 42, 24, 46, 24, 42, 34, 22, 64, 46, 32, 32, 28 })
                card.RowStyles.Add(new RowStyle(SizeType.Absolute, altura));
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            card.Controls.Add(new Label
            {
                Text = "Bienvenido",
                Dock = DockStyle.Fill,
                Font = AccessStyle.Font(24F, FontStyle.Bold),
                ForeColor = AccessStyle.Ink,
                Margin = Padding.Empty
            }, 0, 0);
            card.Controls.Add(new Label
            {
                Text = "Ingresa con tu cuenta para continuar.",
                Dock = DockStyle.Fill,
                Font = AccessStyle.Font(10F, FontStyle.Regular),
                ForeColor = UiTheme.TextoSuave,
                Margin = Padding.Empty
            }, 0, 1);
            card.Controls.Add(Etiqueta("Usuario"), 0, 2);
            // Tab order runs user 0, password 1, show checkbox 2, sign-in button 3, recover 4,
            // help 5, exit 6.
            _txtUsuario = Campo("Usuario");
            _txtUsuario.TabIndex = 0;
            card.Controls.Add(_txtUsuario, 0, 3);
            card.Controls.Add(Etiqueta("Contraseña"), 0, 4);
            _txtPassword = Campo("Contraseña");
            _txtPassword.TabIndex = 1;
            _txtPassword.UseSystemPasswordChar = true;
            card.Controls.Add(_txtPassword, 0, 5);
            var mostrar = new CheckBox
            {
                Name = "MostrarPassword",
                Text = "Mostrar contraseña",
                AutoSize = true,
                ForeColor = AccessStyle.Muted,
                Font = AccessStyle.Font(9F, FontStyle.Regular),
                TabIndex = 2,
                Margin = new Padding(0, 2, 0, 0)
            };
            // Checked shows plain text and unchecked masks it again, because the flag is the
            // inverse of the checkbox.
            mostrar.CheckedChanged += (s, e) => _txtPassword.UseSystemPasswordChar = !mostrar.Checked;
            card.Controls.Add(mostrar, 0, 6);
            var caps = new Label
            {
                Name = "AvisoMayusculas",
                Dock = DockStyle.Fill,
                Font = AccessStyle.Font(9F, FontStyle.Regular),
                ForeColor = Color.FromArgb(132, 76, 10),
                Margin = Padding.Empty
            };
            // IsKeyLocked reads the current toggle state. The hint is refreshed on key-up in the
            // password box, when that box gets focus and when the window is activated, since Caps
            // Lock may have been toggled while another window had focus. An empty string clears
            // the hint.
            Action avisoMayusculas = () =>
                caps.Text = Control.IsKeyLocked(Keys.Capital) ? "Bloq Mayús está activado" : "";
            _txtPassword.KeyUp += (s, e) => avisoMayusculas();
            _txtPassword.Enter += (s, e) => avisoMayusculas();
            Activated += (s, e) => avisoMayusculas();
            card.Controls.Add(caps, 0, 7);
            _lblError = new Label
            {
                Name = "ErrorAcceso",
                ForeColor = UiTheme.Peligro,
                Dock = DockStyle.Fill,
                Font = AccessStyle.Font(9F, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 0, 0, 4),
                AccessibleName = "Resultado del inicio de sesión"
            };
            card.Controls.Add(_lblError, 0, 8);
            var entrar = new Button
            {
                Name = "Entrar",
                Text = "Iniciar sesión",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 4),
                TabIndex = 3
            };
            UiTheme.EstiloBoton(entrar, AccessStyle.Accent);
            entrar.Click += (s, e) => Entrar();
            card.Controls.Add(entrar, 0, 9);
            // The password is cleared and refocused even when the recovery dialog is cancelled;
            // RecuperarPassword only does this on OK.
            var recuperar = Enlace("Recuperar mi acceso", 4);
            recuperar.Click += (s, e) =>
            {
                RecuperarPassword();
                _txtPassword.Clear();
                _txtPassword.Focus();
            };
            card.Controls.Add(recuperar, 0, 10);
            var ayuda = Enlace("Necesito ayuda · Centro de soporte", 5);
            ayuda.Click += (s, e) =>
            {
                // The support dialog is modal and is disposed as soon as it closes.
                using (var soporte = new CentroSoporteForm(_s))
                {
                    soporte.ShowDialog(this);
                }
            };
            card.Controls.Add(ayuda, 0, 11);
            // DialogResult.Cancel plus CancelButton lets Esc close the dialog with Cancel, so the
            // caller sees no sign-in.
            var salir = new Button
            {
                Name = "Salir",
                Text = "Salir",
                AutoSize = true,
                Anchor = AnchorStyles.None,
                FlatStyle = FlatStyle.Flat,
                ForeColor = UiTheme.TextoSuave,
                Font = AccessStyle.Font(9F, FontStyle.Regular),
                Margin = Padding.Empty,
                TabIndex = 6,
                DialogResult = DialogResult.Cancel
            };
            salir.FlatAppearance.BorderSize = 0;
            salir.Click += (s, e) => Close();
            card.Controls.Add(salir, 0, 12);
            var version = typeof(LoginForm).Assembly.GetName().Version;
            card.Controls.Add(new Label
            {
                Text = "Versión " + version?.Major + "." + version?.Minor + "." + version?.Build,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.BottomCenter,
                Font = AccessStyle.Font(8.5F),
                ForeColor = UiTheme.TextoSuave,
                Margin = Padding.Empty
            }, 0, 13);
            contenido.Controls.Add(card, 1, 0);
            // Enter anywhere in the form triggers the sign-in button, and therefore Entrar; Esc
            // triggers the exit button.
            AcceptButton = entrar;
            CancelButton = salir;
            // Focus is set on Shown rather than in the constructor because the window handle does
            // not exist yet while the form is being built.
            Shown += (s, e) => _txtUsuario.Focus();
        }

        private Label Etiqueta(string texto)
        {
            return new Label
            {
                Text = texto,
                Dock = DockStyle.Fill,
                Font = AccessStyle.Font(10F, FontStyle.Bold),
                ForeColor = AccessStyle.Ink,
                Margin = Padding.Empty
            };
        }

        /// <summary>
        /// Any caption other than "Usuario" gets the control name "Password", while AccessibleName
        /// keeps the caption as given.
        /// </summary>
        private TextBox Campo(string nombre)
        {
            return new TextBox
            {
                Name = nombre == "Usuario" ? "Usuario" : "Password",
                AccessibleName = nombre,
                Dock = DockStyle.Top,
                Font = AccessStyle.Font(13F),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(250, 250, 253),
                ForeColor = AccessStyle.Ink,
                Margin = new Padding(0, 0, 0, 10)
            };
        }

        private LinkLabel Enlace(string texto, int tab)
        {
            return new LinkLabel
            {
                Text = texto,
                AutoSize = true,
                Anchor = AnchorStyles.None,
                LinkColor = AccessStyle.Accent,
                ActiveLinkColor = Color.FromArgb(150, 29, 40),
                LinkBehavior = LinkBehavior.HoverUnderline,
                Font = AccessStyle.Font(9F, FontStyle.Regular),
                TabIndex = tab,
                Margin = new Padding(0, 6, 0, 0)
            };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _logoImage?.Dispose();
                _logoStream?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The recovery dialog starts with the user name typed here. On OK the user name is
        /// replaced only when the dialog returns a non-empty one, and the password is cleared so it
        /// can be typed fresh.
        /// </summary>
        private void RecuperarPassword()
        {
            using (var recuperar = new EmailPasswordRecoveryForm(_s, _txtUsuario.Text))
            {
                if (recuperar.ShowDialog(this) == DialogResult.OK)
                {
                    if (!string.IsNullOrEmpty(recuperar.RecoveredUsername))
                        _txtUsuario.Text = recuperar.RecoveredUsername;
                    _txtPassword.Clear();
                    _txtPassword.Focus();
                }
            }
        }

        /// <summary>
        /// Order of steps: validate the credentials, optionally force the password change, then
        /// load permissions, start the session, attach the open register, audit the login and
        /// close. Any exception ends in the catch, which shows the message and keeps the form open.
        /// </summary>
        private void Entrar()
        {
            try
            {
                // On failure Login returns null and fills `error`; the password is selected so the
                // next keystrokes replace it.
                var usuario = _s.Auth.Login(_txtUsuario.Text, _txtPassword.Text, out string error);
                if (usuario == null)
                {
                    MessageBox.Show(error, "Mi Carnicería",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _txtPassword.SelectAll();
                    _txtPassword.Focus();
                    return;
                }
                // If the user cancels the change dialog, the function returns with no session
                // started. On OK the new password is stored and Login runs again with it, so the
                // rest of the flow uses the user object that Login returns. A null result there
                // throws into the catch.
                if (usuario.RequiereCambioPassword)
                {
                    MessageBox.Show(
                        "Por seguridad debe cambiar la contraseña inicial antes de entrar al sistema.",
                        "Mi Carnicería",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    using (var cambio = new CambioPasswordInicialForm())
                    {
                        if (cambio.ShowDialog(this) != DialogResult.OK)
                        {
                            _txtPassword.Clear();
                            _txtPassword.Focus();
                            return;
                        }
                        _s.Auth.CambiarPassword(usuario.Id, cambio.NuevaPassword);
                        usuario = _s.Auth.Login(_txtUsuario.Text, cambio.NuevaPassword)
                            ?? throw new InvalidOperationException("No se pudo validar la nueva contraseña.");
                    }
                }
                // Permissions are loaded before Iniciar so the session starts with them; the
                // register lookup and the audit run after Iniciar, which is why the catch closes
                // the session.
                var permisos = _s.Auth.ObtenerPermisos(usuario.Id);
                _s.Session.Iniciar(usuario, permisos);
                // This is null when the user has no open register; MainForm then shows the
                // register as closed and asks to open one before a sale.
                _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(usuario.Id);
                _s.Auditoria.Registrar(usuario.Id, "login", null, null, "Inició sesión " + usuario.NombreUsuario);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // A failure after Iniciar (the register lookup or the audit) must not leave a session behind.
                _s.Session.Cerrar();
                // This also runs when Login itself throws, before Iniciar, so Session.Cerrar is
                // called even when no session was started.
                MessageBox.Show("Error al iniciar sesión:\n" + ex.Message,
                    "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
