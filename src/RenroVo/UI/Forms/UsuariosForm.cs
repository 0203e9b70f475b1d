/*
 * Lists the users returned by Listar(true) in a grid whose rows follow the order of _datos, and
 * acts on the user in the current row. Seleccionado turns the grid's current row index back into a
 * list index, so Cargar must rebuild the list and the rows together, and the rows must never be
 * re-sorted. Each action picks its user through Elegido, asks for confirmation or new input, and
 * passes the change to Ejecutar, which applies it, writes an audit entry and reloads. Creating and
 * editing go through UsuarioEditForm, and the list reloads only when that form closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Usuarios del sistema, activos e inactivos: alta y edición con UsuarioEditForm, activar o
    /// desactivar, y cambiar la contraseña o el PIN.
    /// </summary>
    public class UsuariosForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        private Button _btnActivar;
        /// <summary>Grid rows follow this list's order.</summary>
        private List<Usuario> _datos = new List<Usuario>();

        public UsuariosForm(AppServices s)
        {
            _s = s;
            Text = "Usuarios";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 520);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            _grid = new DataGridView { Name = "gridUsuarios", Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            foreach (var c in new[] { "Nombre", "Usuario", "Rol", "Estado", "PIN" }) _grid.Columns.Add(c, c);
            // A header click must not re-sort the rows: each row index is an index into the list behind the grid.
            foreach (DataGridViewColumn col in _grid.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
            // Row index -1 is the column header, so double-clicking a header does not open the
            // editor.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Editar(); };
            // With no current row u is null, so the button falls back to "Desactivar". The handler
            // reads _btnActivar, which is assigned below before Cargar first adds rows.
            _grid.SelectionChanged += (a, e) => { var u = Seleccionado(); _btnActivar.Text = u != null && !u.Activo ? "Activar" : "Desactivar"; };

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            pie.Controls.Add(Boton("btnNuevo", "Nuevo", UiTheme.Primario, () => Editar(true)));
            pie.Controls.Add(Boton("btnEditar", "Editar", UiTheme.Acento, () => Editar()));
            // The button is kept in a field so the SelectionChanged handler can switch its caption
            // between Activar and Desactivar.
            pie.Controls.Add(_btnActivar = Boton("btnActivar", "Desactivar", UiTheme.Advertencia, CambiarActivo));
            pie.Controls.Add(Boton("btnPassword", "Contraseña", UiTheme.Acento, CambiarPassword));
            pie.Controls.Add(Boton("btnPin", "PIN", UiTheme.Acento, CambiarPin));
            pie.Controls.Add(Boton("btnCerrar", "Cerrar", UiTheme.TextoSuave, Close));

            // The Fill grid is added before the Bottom panel. WinForms docks later-added controls
            // first, so the grid takes only the space left above the footer.
            Controls.Add(_grid);
            Controls.Add(pie);
            Cargar();
        }

        private Button Boton(string nombre, string texto, Color color, Action accion)
        {
            var b = new Button { Name = nombre, Text = texto, Width = 136, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, color);
            b.Click += (a, e) => accion();
            return b;
        }

        /// <summary>
        /// Replaces _datos and adds one row per user in the same order, so row i always shows
        /// _datos[i]. Inactive users are drawn in the muted text colour.
        /// </summary>
        private void Cargar()
        {
            _datos = _s.Usuarios.Listar(true);
            _grid.Rows.Clear();
            foreach (var u in _datos)
            {
                // Rows.Add returns the new row's index, which is used to style that row.
                int r = _grid.Rows.Add(u.Nombre, u.NombreUsuario, u.RolNombre, u.Activo ? "Activo" : "Inactivo", u.TienePin ? "Sí" : "No");
                if (!u.Activo) _grid.Rows[r].DefaultCellStyle.ForeColor = UiTheme.TextoSuave;
            }
        }

        private Usuario Seleccionado()
        {
            // A null CurrentRow gives -1. The bounds check also covers an index that no longer
            // fits _datos; for example, with 3 users and row 2 current, the method returns
            // _datos[2].
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            return i >= 0 && i < _datos.Count ? _datos[i] : null;
        }

        private Usuario Elegido()
        {
            var u = Seleccionado();
            // Every action that needs a user gets it here, so they all show the same message when
            // nothing is selected.
            if (u == null) MessageBox.Show("Seleccione un usuario.", "Mi Carnicería");
            return u;
        }

        private void Editar(bool nuevo = false)
        {
            // A new user is edited with u = null. In edit mode the method stops when Elegido found
            // nothing.
            var u = nuevo ? null : Elegido();
            if (!nuevo && u == null) return;
            using (var f = new UsuarioEditForm(_s, u))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void CambiarActivo()
        {
            var u = Elegido();
            if (u == null) return;
            // The same verb builds the question and the audit key, "usuario.activar" or
            // "usuario.desactivar".
            string accion = u.Activo ? "desactivar" : "activar";
            // Upper-cases the first letter of the verb, so "desactivar" gives "¿Desactivar al
            // usuario …?". Any answer other than Yes cancels.
            if (MessageBox.Show("¿" + char.ToUpper(accion[0]) + accion.Substring(1) + " al usuario " + u.NombreUsuario + "?", "Mi Carnicería",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Passes the opposite of the state that was read when the user was picked.
            Ejecutar(() => _s.Usuarios.CambiarActivo(u.Id, !u.Activo), "usuario." + accion, u);
        }

        private void CambiarPassword()
        {
            var u = Elegido();
            if (u == null) return;
            // Nothing here checks the length. Whatever Auth.CambiarPassword throws is shown by
            // Ejecutar as a warning.
            var nueva = PromptForm.Texto(this, "Contraseña", "Nueva contraseña para " + u.NombreUsuario + " (al menos 8 caracteres):", "", false);
            if (nueva == null) return;
            Ejecutar(() => _s.Auth.CambiarPassword(u.Id, nueva), "usuario.password", u);
        }

        private void CambiarPin()
        {
            var u = Elegido();
            if (u == null) return;
            // An empty PIN removes it.
            var pin = PromptForm.Texto(this, "PIN", "Nuevo PIN para " + u.NombreUsuario + " (4 a 8 dígitos; vacío lo quita):", "", false);
            // A null result means the prompt was cancelled. An empty string still goes on to clear
            // the PIN.
            if (pin == null) return;
            // Trimming turns a reply of only spaces into the empty string.
            Ejecutar(() => _s.Auth.EstablecerPin(u.Id, pin.Trim()), "usuario.pin", u);
        }

        /// <summary>Runs the change, records it under the signed-in user and reloads the list.</summary>
        private void Ejecutar(Action cambio, string auditoria, Usuario u)
        {
            try
            {
                // The audit entry and the reload run only when the change returns without
                // throwing.
                cambio();
                // UsuarioActual?.Id passes null when no one is signed in. u is the object read
                // before the reload, so its Id and name are recorded.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual?.Id, auditoria, "usuarios", u.Id.ToString(), u.NombreUsuario);
                Cargar();
                MessageBox.Show("Cambio guardado.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
