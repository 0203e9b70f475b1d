/*
 * Asks twice for the password that replaces the initial one. Aceptar checks it with
 * AuthService.ValidarPasswordNueva and then checks that both entries match; either failure appears
 * as an ArgumentException message in red. On success the text is exposed through NuevaPassword and
 * the dialog closes with OK, while both boxes are cleared whenever the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.Services;

namespace RenroVo.UI.Forms
{
    /// <summary>Pide la contraseña nueva que reemplaza a la inicial. Solo la valida; quien llama la guarda.</summary>
    public class CambioPasswordInicialForm : Form
    {
        private readonly TextBox _nueva, _confirmar;
        private readonly Label _estado;

        /// <summary>
        /// Set only on a successful Aceptar; it stays null if the dialog is cancelled.
        /// </summary>
        public string NuevaPassword { get; private set; }

        public CambioPasswordInicialForm()
        {
            var c = AccessFormLayout.Start(this, "Cambia tu contraseña", "La contraseña inicial no es segura. Elige una nueva de al menos 8 caracteres.");
            ClientSize = new Size(480, 440);
            _nueva = AccessFormLayout.Field(c, "Contraseña nueva", "NuevaPassword", true);
            _confirmar = AccessFormLayout.Field(c, "Confirmar contraseña nueva", "ConfirmarPassword", true);
            AccessFormLayout.ShowPassword(c, _nueva, _confirmar);
            var guardar = AccessFormLayout.Button(c, "Guardar contraseña", "GuardarPassword");
            guardar.Click += (a, b) => Aceptar();
            _estado = AccessFormLayout.Status(c);
            _estado.ForeColor = UiTheme.Peligro;
            var cancelar = AccessFormLayout.Link(c, "Cancelar");
            // Cancel closes with Cancel, so NuevaPassword stays unset.
            cancelar.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };
            AcceptButton = guardar;
            Shown += (a, b) => _nueva.Focus();
            // Clears the boxes on every close; NuevaPassword keeps its own copy of the string for
            // the caller.
            FormClosed += (a, b) => { _nueva.Clear(); _confirmar.Clear(); };
        }

        private void Aceptar()
        {
            try
            {
                // Only ArgumentException is caught here, so the rules are shown as messages only
                // when ValidarPasswordNueva reports them with that type.
                AuthService.ValidarPasswordNueva(_nueva.Text);
                if (_nueva.Text != _confirmar.Text) throw new ArgumentException("Las contraseñas no coinciden.");
            }
            catch (ArgumentException ex)
            {
                _estado.Text = ex.Message;
                _nueva.Focus();
                return;
            }
            NuevaPassword = _nueva.Text;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
