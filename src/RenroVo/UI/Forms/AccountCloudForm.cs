/*
 * Builds a scrolling form that verifies the owner's cloud account, binds this database as a
 * branch, and optionally sets up e-mailed reports. The send click starts a request with the chosen
 * action and keeps its id in requestId. The verify click confirms that id plus the typed code,
 * which sets owner. Once owner is set, LoadBusinesses fills the business combo, and the bind click
 * creates a new business or joins the selected one. ShowState runs after each step and rebuilds
 * the notes and the enabled and visible state from owner and s.Nube.State().
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Kodomo.Access.Backups;
using RenroVo.App;
using RenroVo.UI.Controls;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// The owner's cloud account (create it, sign in or reset its password with a mailed code),
    /// this database as a branch of a new or existing business, and, opened with the section
    /// "informes", the e-mailed sales reports.
    /// </summary>
    public sealed class AccountCloudForm : Form
    {
        /// <summary>
        /// Index-aligned with the three items added to the action combo, so "Iniciar sesión" sends
        /// "login", "Crear cuenta" sends "register" and "Recuperar contraseña" sends "reset";
        /// reordering one list without the other sends the wrong kind.
        /// </summary>
        private static readonly string[] Actions = { "login", "register", "reset" };
        private readonly AppServices s;
        private readonly TableLayoutPanel c;
        private readonly ComboBox action, businesses;
        private readonly TextBox email, password, confirm, code, business, branch;
        private readonly Label accountState, accountStatus, branchState, branchStatus;
        private readonly Button bind;
        /// <summary>What binds this database; hidden once it is bound.</summary>
        private readonly Control[] binding;
        /// <summary>
        /// The verified account. It starts from the constructor argument or s.CuentaNube.Current(),
        /// and a confirmed code replaces it; while it is null, ShowState disables every binding
        /// control.
        /// </summary>
        private CloudReply owner;
        /// <summary>
        /// Id returned by the last Start call and paired with the typed code on verify; it stays
        /// null until a code has been sent in this form.
        /// </summary>
        private string requestId;

        public AccountCloudForm(AppServices services, CloudReply account, string seccion)
        {
            s = services;
            owner = account ?? s.CuentaNube.Current();
            c = AccessFormLayout.Start(this, "Cuenta y nube", "Con la cuenta del dueño esta base se respalda en la nube y se vuelve sucursal de tu negocio para hacer traspasos con las demás.");
            ClientSize = new Size(540, 700);

            Heading("Cuenta del dueño");
            accountState = Note("EstadoCuenta");
            action = new ComboBox { Name = "AccionCuenta", DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 4, 0, 4) };
            action.Items.AddRange(new object[] { "Iniciar sesión", "Crear cuenta", "Recuperar contraseña" });
            action.SelectedIndex = 0;
            AccessFormLayout.Add(c, action);
            email = AccessFormLayout.Field(c, "Correo de la cuenta", "CorreoCuenta", false);
            email.Text = owner?.Email ?? "";
            password = AccessFormLayout.Field(c, "Contraseña (12 a 128 caracteres; la nueva si la recuperas)", "PasswordCuenta", true);
            confirm = AccessFormLayout.Field(c, "Confirmar contraseña (al crear o recuperar)", "ConfirmarPasswordCuenta", true);
            AccessFormLayout.ShowPassword(c, password, confirm);
            var send = AccessFormLayout.Button(c, "Enviar código", "EnviarCodigoCuenta");
            code = AccessFormLayout.Field(c, "Código que te enviamos", "CodigoCuenta", false);
            var verify = AccessFormLayout.Button(c, "Confirmar código", "ConfirmarCodigoCuenta");
            accountStatus = Note("ResultadoCuenta");
            send.Click += async (_, __) =>
            {
                // The control values are copied here, before Run, so the lambda works from these
                // locals instead of reading the controls.
                string kind = Actions[action.SelectedIndex], address = email.Text, typedPassword = password.Text, confirmation = confirm.Text;
                // Focus moves to the code box only when Run returns true.
                if (await OnlineSettingsSections.Run(c, accountStatus, () => { var r = s.CuentaCompartida.Start(kind, address, typedPassword, confirmation); requestId = r.RequestId; return r.Message; }))
                    code.Focus();
            };
            verify.Click += async (_, __) =>
            {
                string id = requestId, typed = code.Text;
                // owner is replaced only if Confirm returns, and the message uses the e-mail of
                // the new owner.
                var ok = await OnlineSettingsSections.Run(c, accountStatus, () => { owner = s.CuentaCompartida.Confirm(id, typed); return "Cuenta verificada: " + owner.Email + "."; });
                // On success the typed secrets are cleared and the business list is reloaded for
                // the new owner; ShowState runs either way.
                if (ok) { password.Clear(); confirm.Clear(); code.Clear(); LoadBusinesses(); }
                ShowState();
            };

            Heading("Sucursal");
            branchState = Note("EstadoSucursal");
            // Control count before the binding controls, so the Skip below captures every control
            // added from here up to the bind button, including whatever Field adds for its label.
            int first = c.Controls.Count;
            AccessFormLayout.Add(c, new Label { Text = "Negocio", AutoSize = true, Font = AccessStyle.Font(9.5F, FontStyle.Bold), Margin = new Padding(0, 8, 0, 2) });
            // Items are CloudBranch objects; DisplayMember shows their Business property.
            businesses = new ComboBox { Name = "NegocioExistente", DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Business" };
            AccessFormLayout.Add(c, businesses);
            business = AccessFormLayout.Field(c, "Nombre del negocio nuevo", "NombreNegocio", false);
            business.Text = s.Config.NegocioNombre;
            branch = AccessFormLayout.Field(c, "Nombre de esta sucursal", "NombreSucursal", false);
            branch.Text = s.Config.Get("negocio.sucursal", "");
            bind = AccessFormLayout.Button(c, "Vincular esta base", "VincularSucursal");
            // Taken before branchStatus is added, so the result note stays visible when ShowState
            // hides these controls once the database is bound.
            binding = c.Controls.Cast<Control>().Skip(first).ToArray();
            branchStatus = Note("ResultadoSucursal");
            // The new-business name is editable only while binding is allowed and either the
            // placeholder at index 0 is selected or nothing is selected.
            businesses.SelectedIndexChanged += (_, __) => business.Enabled = bind.Enabled && businesses.SelectedIndex <= 0;
            bind.Click += async (_, __) =>
            {
                var verified = owner;
                // The placeholder entry sets only Business, so choosing it normally gives a null
                // id here, and the lambda below then creates a new business.
                string businessName = business.Text, branchName = branch.Text, existing = (businesses.SelectedItem as CloudBranch)?.BusinessId;
                await OnlineSettingsSections.Run(c, branchStatus, () =>
                {
                    // A null id makes BindBranch create a business named businessName; any other
                    // id makes JoinBusiness add this branch to that existing business.
                    var r = existing == null ? s.Nube.BindBranch(verified, businessName, branchName) : s.Nube.JoinBusiness(verified, existing, branchName);
                    // Authorized again now that there is a branch, so transfers get enabled.
                    s.CuentaCompartida.Authorize(verified);
                    return "Esta base quedó como la sucursal " + r.Name + " de " + r.Business + ".";
                });
                // Runs whether or not binding succeeded, so the notes and the hidden controls
                // follow the cloud state.
                ShowState();
            };
            // Seeds the combo with only the placeholder, so it has a selection before the owner's
            // businesses arrive.
            Businesses(new CloudBranch[0]);

            // The reports section is added only when seccion is exactly "informes".
            if (seccion == "informes") AddReports();
            ShowState();
            // Loaded on Shown rather than in the constructor, so the form is already visible while
            // the request runs.
            Shown += (_, __) => LoadBusinesses();
        }

        /// <summary>
        /// Adds the e-mailed reports section. Its controls are locals captured by the handlers, and
        /// show reloads them from s.Informes after each successful save or verify.
        /// </summary>
        private void AddReports()
        {
            Heading("Informes por correo");
            var state = Note("EstadoInformes");
            var address = AccessFormLayout.Field(c, "Correo para los informes (vacío para no recibirlos)", "CorreoInformes", false);
            var frequency = new ComboBox { Name = "FrecuenciaInformes", DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 4, 0, 4) };
            frequency.Items.AddRange(new object[] { "diario", "semanal", "mensual" });
            AccessFormLayout.Add(c, frequency);
            var save = AccessFormLayout.Button(c, "Guardar", "GuardarInformes");
            var code = AccessFormLayout.Field(c, "Código de confirmación", "CodigoInformes", false);
            var verify = AccessFormLayout.Button(c, "Confirmar correo", "ConfirmarInformes");
            var status = Note("ResultadoInformes");
            // Three states: an empty address means reports are off, a verified address shows the
            // frequency, and anything else waits for the confirmation code.
            System.Action show = () =>
            {
                var cfg = s.Informes.ObtenerConfig();
                address.Text = cfg.Correo;
                frequency.SelectedItem = cfg.Frecuencia;
                state.Text = cfg.Correo == "" ? "Los informes por correo están desactivados."
                    : cfg.Verificado ? "Los informes (" + cfg.Frecuencia + ") se envían a " + cfg.Correo + "."
                    : "Falta confirmar " + cfg.Correo + " con el código que te enviamos.";
            };
            save.Click += async (_, __) =>
            {
                string typedAddress = address.Text, chosenFrequency = frequency.SelectedItem as string;
                // GuardarConfig is waited on synchronously inside the lambda, and its result
                // becomes the status text; the form reloads only when Run returns true.
                if (await OnlineSettingsSections.Run(c, status, () => s.Informes.GuardarConfig(typedAddress, chosenFrequency).GetAwaiter().GetResult())) show();
            };
            verify.Click += async (_, __) =>
            {
                var typed = code.Text;
                // The code box is cleared and the state reloaded only after Verificar completes
                // without error.
                if (await OnlineSettingsSections.Run(c, status, () => { s.Informes.Verificar(typed).GetAwaiter().GetResult(); return "Correo de informes confirmado."; }))
                { code.Clear(); show(); }
            };
            show();
            // Scrolls the form to the bottom on Shown, so the reports section, added last, is in
            // view with the address focused.
            Shown += (_, __) => { c.ScrollControlIntoView(status); address.Focus(); };
        }

        /// <summary>
        /// Recomputes both state notes and the enabled and visible flags from owner and
        /// s.Nube.State(); every handler calls it after its request.
        /// </summary>
        private void ShowState()
        {
            var st = s.Nube.State();
            accountState.Text = owner != null ? "Cuenta verificada en esta sesión: " + owner.Email + "."
                : "Inicia sesión con la cuenta del dueño, o créala si aún no la tienes.";
            branchState.Text = st?.Branch != null
                ? "Esta base es la sucursal " + st.Branch.Name + " del negocio " + st.Branch.Business + "." +
                  (s.Nube.IsPrimary() ? " Este equipo es el principal." : " Otro equipo es el principal de la sucursal.")
                : "Esta base aún no es sucursal. Crea tu negocio o agrégala a uno que ya tengas.";
            // The binding controls stay visible only while State() returns null.
            foreach (var x in binding) x.Visible = st == null;
            // All three require a verified owner.
            bind.Enabled = businesses.Enabled = branch.Enabled = owner != null;
            // Must follow the line above, because it reads the bind.Enabled value just set there.
            business.Enabled = bind.Enabled && businesses.SelectedIndex <= 0;
        }

        /// <summary>The owner's businesses, to add this database to one of them.</summary>
        private async void LoadBusinesses()
        {
            // Nothing is loaded without a verified owner, or when this database already has cloud
            // state.
            var verified = owner;
            if (verified == null || s.Nube.State() != null) return;
            CloudBranch[] found = null;
            // Keeps the first branch per BusinessId: branches A1 and A2 of business A plus B1 of B
            // give [A1, B1], shown in the combo by their Business names.
            if (await OnlineSettingsSections.Run(c, branchStatus, () => { found = s.Nube.Branches(verified).GroupBy(b => b.BusinessId).Select(g => g.First()).ToArray(); return ""; }))
                Businesses(found);
            ShowState();
        }

        /// <summary>
        /// Rebuilds the combo with the placeholder always at index 0; the name-field rule and the
        /// bind click both depend on that position.
        /// </summary>
        private void Businesses(CloudBranch[] found)
        {
            businesses.Items.Clear();
            businesses.Items.Add(new CloudBranch { Business = "(Negocio nuevo)" });
            businesses.Items.AddRange(found);
            businesses.SelectedIndex = 0;
        }

        private void Heading(string text)
        {
            AccessFormLayout.Add(c, new Label { Text = text, AutoSize = true, Font = AccessStyle.Font(12F, FontStyle.Bold), ForeColor = AccessStyle.Ink, Margin = new Padding(0, 16, 0, 2) });
        }

        private Label Note(string name)
        {
            // A MaximumSize height of 0 leaves the height free, so long text wraps at 460 pixels
            // and the label grows downward.
            var l = new Label { Name = name, AutoSize = true, MaximumSize = new Size(460, 0), ForeColor = AccessStyle.Muted, Margin = new Padding(0, 4, 0, 4) };
            AccessFormLayout.Add(c, l);
            return l;
        }
    }
}
