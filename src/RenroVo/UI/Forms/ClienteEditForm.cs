/*
 * Shows a fixed-size modal dialog for creating or editing a customer record, pre-filling five text
 * boxes from the record and writing them back on save. Passing null creates a new active customer;
 * otherwise the object passed in is edited in place. Guardar copies the fields, checks the credit
 * limit, then either creates or updates through the shared services and closes with OK. Any
 * exception keeps the dialog open and shows its message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.App;
using RenroVo.Core.Models;

namespace RenroVo.UI.Forms
{
    /// <summary>
    /// Dar de alta o modificar un cliente: datos de contacto y su límite de crédito.
    /// </summary>
    public class ClienteEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Cliente _cliente;
        private readonly bool _esNuevo;

        private TextBox _txtNombre, _txtTel, _txtCorreo, _txtNotas, _txtLimite;

        public ClienteEditForm(AppServices s, Cliente cliente)
        {
            _s = s;
            // A null argument is the only signal for create mode; it decides the title and whether
            // Guardar creates or updates.
            _esNuevo = cliente == null;
            _cliente = cliente ?? new Cliente { Activo = true };

            Text = _esNuevo ? "Nuevo cliente" : "Editar cliente";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(400, 452);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            // Each Campo call moves y down 62 pixels, so the five fields start at 16, 78, 140, 202
            // and 264, above the buttons at 392.
            int y = 16;
            _txtNombre = Campo("Nombre *", ref y);
            _txtTel = Campo("Teléfono", ref y);
            _txtCorreo = Campo("Correo", ref y);
            _txtNotas = Campo("Notas", ref y);
            _txtLimite = Campo("Límite de crédito (0 = no se le fía)", ref y);

            var btnOk = new Button { Text = "Guardar", Left = 24, Top = 392, Width = 180, Height = 44 };
            // Because this button has DialogResult Cancel, clicking it closes the dialog without
            // running Guardar.
            var btnCan = new Button { Text = "Cancelar", Left = 216, Top = 392, Width = 160, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnOk);
            UiTheme.EstiloBoton(btnCan, UiTheme.TextoSuave);
            btnOk.Click += (a, b) => Guardar();
            Controls.Add(btnOk);
            Controls.Add(btnCan);
            AcceptButton = btnOk;
            CancelButton = btnCan;

            _txtNombre.Text = _cliente.Nombre;
            _txtTel.Text = _cliente.Telefono;
            _txtCorreo.Text = _cliente.Correo;
            _txtNotas.Text = _cliente.Notas;
            // Formatted with the current culture so that Guardar, which parses with the same
            // culture, reads the value back unchanged.
            _txtLimite.Text = _cliente.LimiteCredito.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
        }

        private TextBox Campo(string etq, ref int y)
        {
            var l = new Label { Text = etq, Left = 24, Top = y, Width = 352 };
            y += 22;
            var txt = new TextBox { Left = 24, Top = y, Width = 352, Height = 28 };
            y += 40;
            Controls.Add(l);
            Controls.Add(txt);
            return txt;
        }

        private void Guardar()
        {
            try
            {
                _cliente.Nombre = _txtNombre.Text;
                _cliente.Telefono = _txtTel.Text.Trim();
                _cliente.Correo = _txtCorreo.Text.Trim();
                _cliente.Notas = _txtNotas.Text.Trim();
                // Límite de crédito: si se deja vacío, 0 = "no se le fía a este cliente".
                string txt = (_txtLimite.Text ?? "").Replace("$", "").Replace(" ", "").Trim();
                decimal lim = 0m;
                // Dollar signs and spaces are stripped first. In a culture using "." for decimals,
                // "$ 1,500.50" becomes "1,500.50" and parses to 1500.50. Empty text skips parsing
                // and leaves the limit at 0.
                if (txt.Length > 0 && !decimal.TryParse(txt, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out lim))
                {
                    MessageBox.Show("El límite de crédito debe ser un número (use 0 si no se le fía).", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (lim < 0m) { MessageBox.Show("El límite de crédito no puede ser negativo.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                _cliente.LimiteCredito = lim;
                if (_esNuevo) _s.Clientes.Crear(_cliente);
                else _s.Clientes.Actualizar(_cliente);
                // Setting OK tells the caller the record was saved.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mi Carnicería");
            }
        }
    }
}
