/*
 * Creates or edits one user account. A null user means "new": a blank active user with role 3 is
 * created, and the password and PIN fields appear only for that case. Roles are loaded from the
 * user service into a combo that maps back to role ids. Guardar copies the fields onto the user,
 * then calls Crear or Actualizar depending on whether the user has an Id. It records an audit
 * entry under the session's current user and closes with OK only after both calls succeed.
 */
using System;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    public class UsuarioEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Usuario _usuario;
        private readonly bool _esNuevo;
        private TextBox _txtNombre, _txtUsuario, _txtPassword, _txtPin;
        private ComboBox _cboRol;

        public UsuarioEditForm(AppServices s, Usuario usuario)
        {
            _s = s;
            // Fixed at construction. It decides the title, the window height and whether the
            // password and PIN boxes exist.
            _esNuevo = usuario == null;
            _usuario = usuario ?? new Usuario { Activo = true, RolId = 3 };
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = _esNuevo ? "Nuevo usuario" : "Editar usuario";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            // Trace of the layout cursor y: it starts at 16 and is 136 after the two Campo calls.
            // The role rows bring it to 198, and a new user's two extra fields bring it to 318.
            // The buttons sit 56 px above the bottom, at 344 for height 400 and at 264 for height
            // 320, so both layouts clear the last field.
            ClientSize = new System.Drawing.Size(400, _esNuevo ? 400 : 320);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            int y = 16;
            _txtNombre = Campo("Nombre completo *", ref y);
            _txtUsuario = Campo("Nombre de usuario *", ref y);
            var lblRol = new Label { Text = "Rol *", Left = 24, Top = y, Width = 352 }; y += 22;
            _cboRol = new ComboBox { Left = 24, Top = y, Width = 352, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList };
            Controls.Add(lblRol); Controls.Add(_cboRol); y += 40;
            if (_esNuevo)
            {
                _txtPassword = Campo("Contraseña *", ref y);
                _txtPassword.UseSystemPasswordChar = true;
                _txtPin = Campo("PIN (opcional, para autorizaciones)", ref y);
                _txtPin.UseSystemPasswordChar = true;
            }

            // The button Top is derived from ClientSize, so it relies on ClientSize having been
            // set above.
            var btnGuardar = new Button { Text = "Guardar", Left = 24, Top = ClientSize.Height - 56, Width = 180, Height = 44 };
            var btnCancelar = new Button { Text = "Cancelar", Left = 216, Top = ClientSize.Height - 56, Width = 160, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnGuardar, null);
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            btnGuardar.Click += (s, e) => Guardar();
            Controls.Add(btnGuardar); Controls.Add(btnCancelar);
            AcceptButton = btnGuardar; CancelButton = btnCancelar;
        }

        /// <summary>
        /// Adds a label and a text box at y and advances the caller's y by 60 (22 for the label, 38
        /// for the box) through the ref parameter.
        /// </summary>
        private TextBox Campo(string etiqueta, ref int y)
        {
            var lbl = new Label { Text = etiqueta, Left = 24, Top = y, Width = 352 }; y += 22;
            var txt = new TextBox { Left = 24, Top = y, Width = 352, Height = 28 }; y += 38;
            Controls.Add(lbl); Controls.Add(txt);
            return txt;
        }

        private void Cargar()
        {
            _cboRol.Items.Clear();
            foreach (var rol in _s.Usuarios.ListarRoles())
                _cboRol.Items.Add(new ItemRol(rol.Id, rol.Nombre));
            // Selects the role whose Id matches the user's RolId. If none matches, the first role
            // is chosen.
            for (int i = 0; i < _cboRol.Items.Count; i++)
                if (((ItemRol)_cboRol.Items[i]).Id == _usuario.RolId) { _cboRol.SelectedIndex = i; break; }
            if (_cboRol.SelectedIndex < 0 && _cboRol.Items.Count > 0) _cboRol.SelectedIndex = 0;
            _txtNombre.Text = _usuario.Nombre;
            _txtUsuario.Text = _usuario.NombreUsuario;
        }

        private void Guardar()
        {
            try
            {
                // The form's values are written onto the shared user object before saving. If a
                // save fails, the object already holds the edits.
                _usuario.Nombre = _txtNombre.Text;
                _usuario.NombreUsuario = _txtUsuario.Text;
                _usuario.RolId = ((ItemRol)_cboRol.SelectedItem).Id;
                // Crear sets the Id, so a Guardar repeated after a failed audit updates that user
                // instead of creating it again.
                if (_usuario.Id == 0)
                {
                    int id = _s.Usuarios.Crear(_usuario, _txtPassword.Text, _txtPin.Text);
                    // The actor is the logged-in user. The target is the id that Crear returned.
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.crear", "usuarios", id.ToString(), _usuario.NombreUsuario);
                }
                else
                {
                    _s.Usuarios.Actualizar(_usuario);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "usuario.editar", "usuarios", _usuario.Id.ToString(), _usuario.NombreUsuario);
                }
                // Reached only when the save and the audit entry both succeed. Any exception keeps
                // the dialog open, with a warning showing the error text.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Holds a role for the combo: ToString supplies the text the combo displays, and Id is
        /// read back in Guardar.
        /// </summary>
        private class ItemRol
        {
            public int Id { get; private set; }
            public string Nombre { get; private set; }
            public ItemRol(int id, string nombre) { Id = id; Nombre = nombre; }
            public override string ToString() { return Nombre; }
        }
    }
}
