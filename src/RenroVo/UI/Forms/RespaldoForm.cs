/*
 * Shows the database backups kept in a folder, lets the user change the backup settings, and
 * creates, restores or resets data. The constructor builds the controls first, and then Cargar
 * fills the grid. Cargar keeps _respaldos and the grid rows in the same order, so a row index also
 * picks a file. Each button calls one of the service methods. After a restore or a reset,
 * DespuesDeCambiarDatos rereads the settings, looks up the session's register again and reloads
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Data;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Respaldos de la base de datos: respaldar ahora, ver y restaurar los de la carpeta, ajustes del
    /// respaldo automático y el restablecimiento al punto inicial.
    /// </summary>
    public class RespaldoForm : Form
    {
        private readonly AppServices _s;
        private TextBox _txtCarpeta;
        private CheckBox _chkAutomatico;
        private NumericUpDown _numConservar;
        private DataGridView _grid;
        /// <summary>
        /// Always has the same order and count as the grid rows, because only Cargar fills either
        /// one. Restaurar uses CurrentRow.Index to pick from this list.
        /// </summary>
        private List<FileInfo> _respaldos = new List<FileInfo>();

        public RespaldoForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // Must run after ConstruirUi, because Cargar writes into _grid.
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Respaldo";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(820, 580);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var ajustes = new Panel { Dock = DockStyle.Top, Height = 112, Padding = new Padding(10) };
            ajustes.Controls.Add(new Label { Text = "Carpeta de respaldos:", Left = 12, Top = 16, Width = 150 });
            // Shows the default folder when none is saved, as ConfiguracionForm does.
            _txtCarpeta = new TextBox { Name = "txtCarpeta", Left = 166, Top = 12, Width = 480, Text = Carpeta() };
            ajustes.Controls.Add(_txtCarpeta);
            var btnElegir = Boton("btnElegirCarpeta", "Elegir…", UiTheme.TextoSuave, ElegirCarpeta);
            btnElegir.SetBounds(654, 10, 140, 30);
            ajustes.Controls.Add(btnElegir);
            _chkAutomatico = new CheckBox { Name = "chkAutomatico", Text = "Respaldo automático diario", Left = 166, Top = 54, Width = 230,
                Checked = _s.Config.GetBool("respaldo.automatico", true) };
            ajustes.Controls.Add(_chkAutomatico);
            ajustes.Controls.Add(new Label { Text = "Conservar:", Left = 404, Top = 56, Width = 80 });
            _numConservar = new NumericUpDown { Name = "numConservar", Left = 486, Top = 52, Width = 70, Minimum = 0, Maximum = 999,
                Value = Math.Max(0, Math.Min(999, _s.Config.GetInt("respaldo.conservar", 14))) };
            ajustes.Controls.Add(_numConservar);
            ajustes.Controls.Add(new Label { Text = "(0 = todos)", Left = 562, Top = 56, Width = 84, ForeColor = UiTheme.TextoSuave });
            var btnGuardar = Boton("btnGuardarAjustes", "Guardar", UiTheme.Acento, GuardarAjustes);
            btnGuardar.SetBounds(654, 50, 140, 30);
            ajustes.Controls.Add(btnGuardar);

            _grid = new DataGridView { Name = "gridRespaldos", Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.Columns.Add("Archivo", "Archivo");
            _grid.Columns.Add("Fecha", "Fecha");
            _grid.Columns.Add("Tamano", "Tamaño");
            // A header click must not re-sort the rows: each row index is an index into the list behind the grid.
            foreach (DataGridViewColumn col in _grid.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
            _grid.Columns["Archivo"].FillWeight = 200;

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(8) };
            pie.Controls.Add(Boton("btnRespaldar", "Respaldar ahora", UiTheme.Primario, Respaldar));
            pie.Controls.Add(Boton("btnRestaurar", "Restaurar", UiTheme.Advertencia, Restaurar));
            pie.Controls.Add(Boton("btnRestablecer", "Restablecer al punto inicial", UiTheme.Peligro, Restablecer));
            pie.Controls.Add(Boton("btnCerrar", "Cerrar", UiTheme.TextoSuave, Close));
            // The control is found by its Name and made wider than Boton's 170 so its longer
            // caption fits.
            pie.Controls["btnRestablecer"].Width = 240;

            // The Fill grid is added before the docked panels. Docking then places the Top and
            // Bottom panels first, and the grid takes only the space between them instead of lying
            // under them.
            Controls.Add(_grid);
            Controls.Add(pie);
            Controls.Add(ajustes);
        }

        private Button Boton(string nombre, string texto, Color color, Action accion)
        {
            var b = new Button { Name = nombre, Text = texto, Width = 170, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, color);
            // The handler drops sender and args, so any Action can be wired, including Close.
            b.Click += (a, e) => accion();
            return b;
        }

        /// <summary>La carpeta guardada, o la de por defecto si no hay una.</summary>
        private string Carpeta()
        {
            string carpeta = _s.Config.RespaldoCarpeta;
            // A saved value that is empty or only whitespace counts as unset.
            return string.IsNullOrWhiteSpace(carpeta) ? AppPaths.DefaultBackupsDirectory : carpeta;
        }

        private void Cargar()
        {
            // The list and the grid are rebuilt together, which keeps their row indexes matched.
            _respaldos = _s.Backup.ListarRespaldos(Carpeta());
            _grid.Rows.Clear();
            foreach (var f in _respaldos)
                _grid.Rows.Add(f.Name, f.LastWriteTime.ToString("dd/MM/yyyy HH:mm"), (f.Length / 1024.0).ToString("N0") + " KB");
        }

        private void ElegirCarpeta()
        {
            // This only fills the text box; nothing is stored until GuardarAjustes runs.
            using (var dlg = new FolderBrowserDialog { SelectedPath = Carpeta() })
                if (dlg.ShowDialog(this) == DialogResult.OK) _txtCarpeta.Text = dlg.SelectedPath;
        }

        private void GuardarAjustes()
        {
            try
            {
                // The three keys are written in one call. A trimmed empty folder is stored as
                // empty, which Carpeta then reads as the default folder.
                _s.Config.GuardarVarios(new Dictionary<string, string>
                {
                    { "respaldo.carpeta", _txtCarpeta.Text.Trim() },
                    { "respaldo.automatico", _chkAutomatico.Checked ? "1" : "0" },
                    { "respaldo.conservar", ((int)_numConservar.Value).ToString() }
                });
                // The list is reloaded so the grid follows the folder that is now saved.
                Cargar();
                MessageBox.Show("Ajustes de respaldo guardados.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void Respaldar()
        {
            try
            {
                // Same folder and pruning as the automatic backup.
                var ruta = _s.Backup.CrearRespaldoYPodar(Carpeta(), _s.Config.GetInt("respaldo.conservar", 14));
                Cargar();
                MessageBox.Show("Respaldo creado:\n" + ruta, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The list is also reloaded on failure, so the grid matches whatever the folder
                // holds after the failed attempt.
                Cargar();
                MessageBox.Show("No se pudo respaldar:\n" + ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Restaurar()
        {
            // With no current row, i is -1. The bounds check below then rejects both that case and
            // any index past the list.
            int i = _grid.CurrentRow == null ? -1 : _grid.CurrentRow.Index;
            if (i < 0 || i >= _respaldos.Count) { MessageBox.Show("Seleccione un respaldo.", "Mi Carnicería"); return; }
            var f = _respaldos[i];
            // Any answer other than Yes, including closing the box, cancels the restore.
            if (MessageBox.Show("¿Restaurar el respaldo del " + f.LastWriteTime.ToString("dd/MM/yyyy HH:mm") + "?\n" +
                "Los datos actuales se reemplazarán por los del respaldo.", "Mi Carnicería",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                _s.Backup.Restaurar(f.FullName);
                DespuesDeCambiarDatos();
                MessageBox.Show("Respaldo restaurado.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show("No se pudo restaurar:\n" + ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void Restablecer()
        {
            // Button2 is the default, so pressing Enter answers No to this destructive step.
            if (MessageBox.Show("Se borrarán ventas, productos, clientes, proveedores, compras, cortes y demás datos de operación.\n" +
                "Se conservan la configuración y los usuarios.\n\nHaga antes un respaldo si quiere conservarlos.\n\n¿Restablecer al punto inicial?",
                "Mi Carnicería", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try
            {
                // DespuesDeCambiarDatos runs only when the reset succeeds; an exception goes
                // straight to the warning.
                _s.Mantenimiento.RestablecerAlPuntoInicial();
                DespuesDeCambiarDatos();
                MessageBox.Show("El sistema quedó en su punto inicial.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// The data under the session changed: settings are reread and the session's register is
        /// looked up again, since it may no longer exist.
        /// </summary>
        private void DespuesDeCambiarDatos()
        {
            // Settings are reloaded first, so that Cargar's call to Carpeta below reads the folder
            // from the restored or reset data.
            _s.Config.Recargar();
            var u = _s.Session.UsuarioActual;
            // The session's register is replaced with whatever the lookup returns for this user.
            // When no user is logged in, CajaActual is left as it was.
            if (u != null) _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(u.Id);
            Cargar();
        }
    }
}
