/*
 * Small modal prompt for a piece of text or a number, laid out top to bottom after measuring the
 * message height. Texto returns the typed text, or null on Cancel. Numero re-checks the text on
 * every OK close and keeps the dialog open until it parses.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace RenroVo.UI.Forms
{
    /// <summary>Pregunta breve de un texto o un número. Cancelar devuelve null.</summary>
    public class PromptForm : Form
    {
        private readonly TextBox _txt;

        private PromptForm(string titulo, string mensaje, string inicial, bool multilinea)
        {
            Text = titulo;
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            // Measures the wrapped message at the label width, and the zero height in the proposed
            // size lets it grow. Example: a 40 px message in multiline mode puts the box at 68 and
            // the buttons at 154, for a client height of 210.
            int alto = TextRenderer.MeasureText(mensaje ?? "", UiTheme.FuenteBase, new Size(368, 0), TextFormatFlags.WordBreak).Height;
            Controls.Add(new Label { Text = mensaje, Left = 16, Top = 14, Width = 368, Height = alto + 4, Font = UiTheme.FuenteBase });
            int y = 14 + alto + 14;
            _txt = new TextBox { Left = 16, Top = y, Width = 368, Text = inicial ?? "", Font = UiTheme.FuenteGrande, Multiline = multilinea, Height = multilinea ? 70 : 30 };
            // y advances by the box's actual height, so both single-line and multiline layouts
            // place the buttons right below it.
            y += _txt.Height + 16;
            var ok = new Button { Text = "Aceptar", Left = 16, Top = y, Width = 180, Height = 40 };
            var cancelar = new Button { Text = "Cancelar", Left = 204, Top = y, Width = 180, Height = 40, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            // Setting DialogResult closes the modal dialog, though Numero's FormClosing handler
            // can still stop that close.
            ok.Click += (s, e) => { DialogResult = DialogResult.OK; };
            Controls.Add(_txt); Controls.Add(ok); Controls.Add(cancelar);
            AcceptButton = ok; CancelButton = cancelar;
            ClientSize = new Size(400, y + 56);
            Shown += (s, e) => { _txt.Focus(); _txt.SelectAll(); };
        }

        public static string Texto(IWin32Window owner, string titulo, string mensaje, string inicial = "", bool multilinea = true)
        {
            using (var f = new PromptForm(titulo, mensaje, inicial, multilinea))
                return f.ShowDialog(owner) == DialogResult.OK ? f._txt.Text : null;
        }

        /// <summary>Un texto que no es número en la cultura actual deja el diálogo abierto.</summary>
        public static decimal? Numero(IWin32Window owner, string titulo, string mensaje, decimal inicial)
        {
            // The initial value shows up to three decimals without trailing zeros: 2.5 shows as
            // "2.5" and 3 as "3".
            using (var f = new PromptForm(titulo, mensaje, inicial.ToString("0.###", CultureInfo.CurrentCulture), false))
            {
                decimal valor = 0;
                // Runs before every close, but only an OK close is checked; a failed parse shows a
                // message and cancels the close. valor is filled by a successful TryParse, and
                // NumberStyles.Number lets the text include a sign and thousands separators.
                f.FormClosing += (s, e) =>
                {
                    if (f.DialogResult != DialogResult.OK) return;
                    if (decimal.TryParse(f._txt.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out valor)) return;
                    MessageBox.Show(f, "Escriba un número válido.", "Mi Carnicería", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    e.Cancel = true;
                };
                return f.ShowDialog(owner) == DialogResult.OK ? valor : (decimal?)null;
            }
        }
    }
}
