/*
 * Shows a block of text read-only in a dialog with a Close button. When a print action is passed
 * in, it also adds a Print button that runs that action. Any exception from the action is shown as
 * a warning, and the dialog stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RenroVo.UI.Forms
{
    /// <summary>Muestra texto en ventana con opción de imprimir.</summary>
    public class TextoForm : Form
    {
        private readonly Action _imprimir;

        public TextoForm(string titulo, string contenido, Action imprimir = null)
        {
            _imprimir = imprimir;
            Text = titulo;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 620);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            // A null content becomes empty text. Bare "\n" breaks are turned into the platform
            // newline so the multiline TextBox shows them as separate lines.
            var txt = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 10), BackColor = Color.White, TabStop = false,
                Text = (contenido ?? "").Replace("\n", Environment.NewLine)
            };
            // No seleccionar el texto al abrir
            txt.SelectionStart = 0;
            txt.SelectionLength = 0;

            var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(10) };
            if (_imprimir != null)
            {
                var btnImp = new Button { Text = "Imprimir", Width = 180, Height = 42, Margin = new Padding(4) };
                UiTheme.EstiloBoton(btnImp, null);
                btnImp.Click += (s, e) =>
                {
                    try { _imprimir.Invoke(); }
                    catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                panel.Controls.Add(btnImp);
            }
            // Because this button has DialogResult Cancel and is also the form's CancelButton,
            // both a click and the Escape key close a modal dialog.
            var btnCerrar = new Button { Text = "Cerrar", Width = 140, Height = 42, Margin = new Padding(4), DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            panel.Controls.Add(btnCerrar);
            // Docking is laid out from the last-added control back to the first. The panel
            // therefore claims the bottom strip first, and the text box fills what is left.
            Controls.Add(txt);
            Controls.Add(panel);
            CancelButton = btnCerrar;
        }
    }
}
