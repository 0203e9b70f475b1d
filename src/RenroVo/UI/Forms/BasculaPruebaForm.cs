/*
 * Tests a serial scale by opening the port with the given settings once the dialog is shown. A 300
 * ms timer then shows the scale's current weight and whether data is arriving. The timer starts
 * only after a successful connection, and both the timer and the scale are disposed when the form
 * closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenroVo.Services;

namespace RenroVo.UI.Forms
{
    /// <summary>Prueba de la báscula serial: abre el puerto y muestra el peso que llega en vivo.</summary>
    public class BasculaPruebaForm : Form
    {
        private readonly string _puerto, _unidad;
        private readonly int _baud;
        private readonly BasculaSerial _bascula = new BasculaSerial();
        /// <summary>
        /// A Windows Forms timer, so each Tick runs on the UI thread and Mostrar can update labels
        /// directly.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 300 };
        private readonly Label _lblPeso, _lblEstado;

        public BasculaPruebaForm(string puerto, int baud, string unidad)
        {
            _puerto = puerto; _baud = baud; _unidad = unidad;
            Text = "Probar báscula";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(420, 260);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = puerto + "  ·  " + baud + " baudios  ·  envía en " + unidad, Left = 20, Top = 16, Width = 380, ForeColor = UiTheme.TextoSuave });
            _lblPeso = new Label { Text = "0.000 kg", Left = 20, Top = 48, Width = 380, Height = 70, Font = UiTheme.FuenteTotal, TextAlign = ContentAlignment.MiddleCenter };
            _lblEstado = new Label { Left = 20, Top = 128, Width = 380, Height = 54 };
            var cerrar = new Button { Text = "Cerrar", Left = 140, Top = 196, Width = 140, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
            Controls.Add(_lblPeso); Controls.Add(_lblEstado); Controls.Add(cerrar);
            CancelButton = cerrar;

            _timer.Tick += (a, b) => Mostrar();
            // Connecting on Shown puts the dialog on screen first, so a failure to open the port
            // is reported inside it.
            Shown += (a, b) => Conectar();
            FormClosed += (a, b) => { _timer.Dispose(); _bascula.Dispose(); };
        }

        private void Conectar()
        {
            try
            {
                _bascula.Conectar(_puerto, _baud, _unidad);
                _lblEstado.ForeColor = UiTheme.TextoSuave;
                _lblEstado.Text = "Conectada. Pon algo sobre la báscula…";
                // Started only after Conectar returns; on failure "Sin conexión" stays and no
                // polling happens.
                _timer.Start();
            }
            catch (Exception ex)
            {
                _lblPeso.Text = "Sin conexión";
                _lblEstado.ForeColor = UiTheme.Peligro;
                _lblEstado.Text = "No se pudo abrir " + _puerto + ": " + ex.Message;
            }
        }

        private void Mostrar()
        {
            // Three decimals, so a weight of 1.2 shows as "1.200 kg".
            _lblPeso.Text = _bascula.PesoActual.ToString("0.000") + " kg";
            bool datos = _bascula.RecibiendoDatos;
            _lblEstado.ForeColor = datos ? UiTheme.Exito : UiTheme.Advertencia;
            // The hint lists the cable, port and baud rate as the settings to check when no data
            // arrives.
            _lblEstado.Text = datos ? "Recibiendo datos de la báscula." : "No llegan datos: revisa el cable, el puerto y la velocidad (baudios).";
        }
    }
}
