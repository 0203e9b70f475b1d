/*
 * Sends receipts, labels, account statements and cash-drawer pulses to a CUPS queue by handing the
 * bytes from TicketBuilder or EscPos to the lp command with the raw option, so the printer gets
 * the ESC/POS stream as built. Every print method first rejects a blank printer name, then goes
 * through EnviarBytes, which writes a temporary file and runs lp through Ejecutar. The preview
 * methods only return TicketBuilder text and touch no printer. Printer discovery runs lpstat
 * through the same Ejecutar helper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using RenroVo.Core.Dtos;
using RenroVo.Core.Interfaces;

namespace RenroVo.Printing
{
    /// <summary>
    /// Impresión RAW en macOS vía CUPS (lp / lpstat). Sin dependencias nativas.
    /// </summary>
    public class CupsTicketPrinter : ITicketPrinter
    {
        public void Imprimir(TicketData data, string impresora)
        {
            if (string.IsNullOrWhiteSpace(impresora))
                throw new InvalidOperationException("No hay impresora configurada para el ticket.");

            EnviarBytes(impresora, TicketBuilder.BuildBytes(data));
        }

        public string VistaPreviaTexto(TicketData data) => TicketBuilder.BuildPreview(data);

        public void ImprimirEtiqueta(EtiquetaData data, string impresora)
        {
            if (string.IsNullOrWhiteSpace(impresora))
                throw new InvalidOperationException("No hay impresora configurada para las etiquetas.");

            EnviarBytes(impresora, TicketBuilder.BuildEtiquetaBytes(data));
        }

        public string VistaPreviaEtiqueta(EtiquetaData data) => TicketBuilder.BuildEtiquetaPreview(data);

        public void ImprimirEstadoCuenta(EstadoCuenta estado, string negocio, string impresora)
        {
            if (string.IsNullOrWhiteSpace(impresora))
                throw new InvalidOperationException("No hay impresora configurada.");

            // The account statement is built with 80 passed as its width, and the preview below
            // passes the same value, so the printout and the preview match.
            EnviarBytes(impresora, TicketBuilder.BuildEstadoCuentaBytes(estado, negocio, 80));
        }

        public string VistaPreviaEstadoCuenta(EstadoCuenta estado, string negocio)
            => TicketBuilder.BuildEstadoCuentaPreview(estado, negocio, 80);

        public IList<string> ListarImpresoras()
        {
            var lista = new List<string>();
            // Any failure here, such as lpstat being absent or exiting non-zero, is swallowed, so
            // the caller gets an empty list instead of an exception.
            try
            {
                // lpstat -e prints destination names one per line; splitting on both CR and LF
                // with empty entries removed leaves one trimmed name per line.
                string output = Ejecutar("lpstat", "-e", null);
                foreach (var linea in output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                    lista.Add(linea.Trim());
            }
            catch
            {
                // Sin CUPS disponible: lista vacía.
            }
            return lista;
        }

        public void AbrirCajon(string impresora)
        {
            if (string.IsNullOrWhiteSpace(impresora))
                throw new InvalidOperationException("No hay impresora configurada.");
            var bytes = new List<byte>();
            // ESC @ initialization is sent before the drawer pulse so the pulse starts from a
            // reset printer state.
            bytes.AddRange(EscPos.Init());
            bytes.AddRange(EscPos.AbrirCajon());
            EnviarBytes(impresora, bytes.ToArray());
        }

        private static void EnviarBytes(string impresora, byte[] bytes)
        {
            // A GUID in N format gives each job its own file in the temp folder, so concurrent
            // prints do not overwrite each other's data.
            string archivo = Path.Combine(Path.GetTempPath(), "renrovo-ticket-" + Guid.NewGuid().ToString("N") + ".bin");
            try
            {
                File.WriteAllBytes(archivo, bytes);
                // The printer name and the file path both go through Citar, so spaces or quotes in
                // either stay inside one argument. If lp exits non-zero, Ejecutar throws with this
                // message followed by lp's stderr.
                Ejecutar("lp", "-d " + Citar(impresora) + " -o raw " + Citar(archivo), "No se pudo imprimir en \"" + impresora + "\"");
            }
            finally
            {
                // The temp file is removed whether or not lp succeeded. A failed delete is ignored
                // so it cannot replace the print error.
                try { File.Delete(archivo); } catch { }
            }
        }

        /// <summary>
        /// Wraps a value in double quotes for process argument parsing. Runs of backslashes are
        /// counted and are doubled only when they come before a quote or the closing quote, with
        /// one more added to escape an embedded quote. For the input a\"b, the single backslash
        /// before the quote becomes three, giving "a\\\"b". A null value becomes "".
        /// </summary>
        private static string Citar(string valor)
        {
            var sb = new StringBuilder("\"");
            int barras = 0;
            foreach (char c in valor ?? "")
            {
                if (c == '\\') { barras++; continue; }
                sb.Append('\\', c == '"' ? barras * 2 + 1 : barras);
                barras = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped. For example,
            // C:\tmp\ becomes "C:\tmp\\".
            sb.Append('\\', barras * 2);
            return sb.Append('"').ToString();
        }

        private static string Ejecutar(string comando, string argumentos, string mensajeError)
        {
            using (var proceso = Process.Start(new ProcessStartInfo
            {
                FileName = comando,
                Arguments = argumentos,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }))
            {
                // Standard output is read to the end before waiting for exit. A non-zero exit code
                // becomes an exception whose text is the given message, or a generic one naming
                // the command, followed by the trimmed stderr.
                string stdout = proceso.StandardOutput.ReadToEnd();
                string stderr = proceso.StandardError.ReadToEnd();
                proceso.WaitForExit();
                if (proceso.ExitCode != 0)
                    throw new InvalidOperationException((mensajeError ?? "Falló el comando " + comando) + ". " + stderr.Trim());
                return stdout;
            }
        }
    }
}
