/*
 * Sends ESC/POS bytes from TicketBuilder or EscPos straight to a network printer over a plain TCP
 * socket. Each print call goes through EnviarBytes, which parses an optional port from the printer
 * field, connects within a five-second limit and writes the whole buffer in one call. The preview
 * methods only return TicketBuilder text.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using RenroVo.Core.Dtos;
using RenroVo.Core.Interfaces;

namespace RenroVo.Printing
{
    /// <summary>
    /// Impresión RAW por TCP (puerto 9100, el estándar de facto de las impresoras
    /// térmicas de red, AppSocket/JetDirect).
    /// Acepta "IP" o "IP:puerto" en el campo de impresora.
    /// </summary>
    public class TcpTicketPrinter : ITicketPrinter
    {
        public const int PuertoPredeterminado = 9100;
        /// <summary>
        /// This limit applies both to the connect wait and to the socket send and receive timeouts.
        /// </summary>
        private const int TimeoutMs = 5000;

        public void Imprimir(TicketData data, string impresora) =>
            EnviarBytes(impresora, TicketBuilder.BuildBytes(data));

        public string VistaPreviaTexto(TicketData data) => TicketBuilder.BuildPreview(data);

        public void ImprimirEtiqueta(EtiquetaData data, string impresora) =>
            EnviarBytes(impresora, TicketBuilder.BuildEtiquetaBytes(data));

        public string VistaPreviaEtiqueta(EtiquetaData data) => TicketBuilder.BuildEtiquetaPreview(data);

        public void ImprimirEstadoCuenta(EstadoCuenta estado, string negocio, string impresora) =>
            EnviarBytes(impresora, TicketBuilder.BuildEstadoCuentaBytes(estado, negocio, 80));

        public string VistaPreviaEstadoCuenta(EstadoCuenta estado, string negocio) =>
            TicketBuilder.BuildEstadoCuentaPreview(estado, negocio, 80);

        public IList<string> ListarImpresoras()
        {
            // No discovery is done for network printers, so the list is always empty.
            return new List<string>();
        }

        public void AbrirCajon(string impresora)
        {
            var bytes = new List<byte>();
            bytes.AddRange(EscPos.Init());
            bytes.AddRange(EscPos.AbrirCajon());
            EnviarBytes(impresora, bytes.ToArray());
        }

        private static void EnviarBytes(string impresora, byte[] bytes)
        {
            if (string.IsNullOrWhiteSpace(impresora))
                throw new InvalidOperationException("No hay impresora configurada.");

            string host = impresora.Trim();
            int puerto = PuertoPredeterminado;
            int idx = host.LastIndexOf(':');
            // Only the text after the last colon counts as a port, and only if the colon is not
            // the first character and the text parses to a number from 1 to 65535. For host:9101
            // the port is 9101 and the host is host. For host:abc the whole string stays as the
            // host and the port stays 9100.
            if (idx > 0 && int.TryParse(host.Substring(idx + 1), out int p) && p > 0 && p <= 65535)
            {
                puerto = p;
                host = host.Substring(0, idx);
            }

            try
            {
                using (var cliente = new TcpClient())
                {
                    cliente.SendTimeout = TimeoutMs;
                    cliente.ReceiveTimeout = TimeoutMs;
                    // The asynchronous connect is awaited on its wait handle so that an
                    // unreachable printer fails after TimeoutMs. EndConnect then raises any error
                    // from the connect itself.
                    var inicio = cliente.BeginConnect(host, puerto, null, null);
                    if (!inicio.AsyncWaitHandle.WaitOne(TimeoutMs))
                        throw new TimeoutException("La impresora no respondió en " + (TimeoutMs / 1000) + " segundos.");
                    cliente.EndConnect(inicio);

                    using (var stream = cliente.GetStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush();
                    }
                }
            }
            catch (Exception ex) when (!(ex is InvalidOperationException))
            {
                throw new InvalidOperationException(
                    "No se pudo imprimir en \"" + impresora + "\" (TCP " + host + ":" + puerto + "). " + ex.Message, ex);
            }
        }
    }
}
