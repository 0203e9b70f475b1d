using System;
using System.IO.Ports;
using RenroVo.Core;

namespace RenroVo.Services
{
    /// <summary>
    /// Lee el peso de una báscula conectada por puerto serial (COM1, COM2, USB-serial, etc.).
    /// Conecta al puerto indicado con la velocidad de la báscula y mantiene la última lectura válida
    /// (ver <see cref="BasculaWeightParser"/>).
    /// </summary>
    public class BasculaSerial : IDisposable
    {
        private SerialPort _port;
        private readonly object _lock = new object();
        private string _buffer = "";
        private decimal _peso = 0m;
        private DateTime _ultimoDato = DateTime.MinValue;
        private string _unidad = "kg";

        /// <summary>Última lectura válida (actualizada por el evento DataReceived).</summary>
        public decimal PesoActual { get { lock (_lock) return _peso; } }

        /// <summary>True si el puerto serial está abierto.</summary>
        public bool Conectada { get { return _port != null && _port.IsOpen; } }

        /// <summary>True si recibimos datos en los últimos 3 segundos.</summary>
        public bool RecibiendoDatos
        {
            get
            {
                lock (_lock)
                {
                    // _ultimoDato is MinValue after connecting, so this stays false until the
                    // first bytes arrive.
                    return (DateTime.Now - _ultimoDato).TotalSeconds < 3.0;
                }
            }
        }

        /// <summary>Puerto actualmente en uso, o null si no hay conexión.</summary>
        public string PuertoActual { get { return _port == null ? null : _port.PortName; } }

        /// <summary>Lista de puertos serial disponibles en esta computadora (o lista vacía si no hay).</summary>
        public static string[] ListarPuertos()
        {
            try { return SerialPort.GetPortNames(); }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Abre el puerto COM indicado (ej. "COM3") a la velocidad en baudios.
        /// </summary>
        public void Conectar(string puerto, int baud, string unidad)
        {
            // Any previous port is closed first, so calling this again switches ports and starts
            // from a clean reading.
            Desconectar();
            if (string.IsNullOrWhiteSpace(puerto))
                throw new ArgumentException("Puerto no especificado.");

            _unidad = string.IsNullOrWhiteSpace(unidad) ? "kg" : unidad;
            // The reset happens under the lock so the handler never mixes data from the previous
            // port into the new buffer.
            lock (_lock) { _buffer = ""; _peso = 0m; _ultimoDato = DateTime.MinValue; }

            _port = new SerialPort(puerto, baud, Parity.None, 8, StopBits.One);
            _port.ReadTimeout = 600;
            _port.WriteTimeout = 600;
            _port.DtrEnable = true;
            _port.RtsEnable = true;
            _port.DataReceived += OnDataReceived;

            try
            {
                _port.Open();
            }
            catch
            {
                // A failed Open disposes the port and clears _port, so Conectada is false and
                // PuertoActual is null.
                Desconectar();
                throw;
            }
        }

        /// <summary>
        /// SerialPort raises this on a secondary thread, so all shared state is touched only inside
        /// _lock.
        /// </summary>
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                string data = _port.ReadExisting();
                if (string.IsNullOrEmpty(data)) return;

                lock (_lock)
                {
                    _buffer += data;
                    // This bounds memory: once the buffer passes 4096 characters, only the last
                    // 512 are kept.
                    if (_buffer.Length > 4096)
                        _buffer = _buffer.Substring(_buffer.Length - 512);
                    _ultimoDato = DateTime.Now;

                    decimal peso;
                    // When no frame parses, _peso keeps its previous value. PesoActual is
                    // therefore the last valid reading, not necessarily a fresh one.
                    if (BasculaWeightParser.TryExtraer(_buffer, _unidad, out peso))
                        _peso = peso;
                }
            }
            catch
            {
                // Ignorado: la próxima lectura recupera el siguiente frame.
            }
        }

        public void Desconectar()
        {
            if (_port == null) return;
            try
            {
                // The handler is unsubscribed before closing. _port is nulled even if Close or
                // Dispose throws.
                _port.DataReceived -= OnDataReceived;
                if (_port.IsOpen) _port.Close();
                _port.Dispose();
            }
            catch { /* ignore */ }
            finally { _port = null; }
        }

        public void Dispose()
        {
            Desconectar();
        }
    }
}
