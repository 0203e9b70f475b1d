/*
 * Runs a Python script with python3 on a port it picks itself, reads the URL from the first line
 * it prints, and publishes that URL in RENROVO_CLOUD_URL; NubeTests create it before their
 * services. Codigo and Correos poll outbox.txt in the Datos folder for mailed codes and subjects,
 * and Dispose stops the process and repoints the variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace RenroVo.Tests
{
    /// <summary>Arranca la nube sustituta (stubs/cloud/cloud.py) en un puerto libre de 127.0.0.1.</summary>
    internal sealed class NubeDePrueba : IDisposable
    {
        private readonly Process _proceso;
        public string Datos { get; } = Ayudantes.CarpetaTemporal();
        public string Url { get; }

        public NubeDePrueba()
        {
            _proceso = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(Ayudantes.Raiz(), "stubs", "cloud", "cloud.py") + "\" --port 0 --data \"" + Datos + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // ReadLine blocks until the first line arrives; if the process ends first it returns
            // null, the match fails and stderr goes into the exception.
            var m = Regex.Match(_proceso.StandardOutput.ReadLine() ?? "", @"http://127\.0\.0\.1:\d+/");
            if (!m.Success) throw new InvalidOperationException("La nube de prueba no arrancó: " + _proceso.StandardError.ReadToEnd());
            Url = m.Value;
            Environment.SetEnvironmentVariable("RENROVO_CLOUD_URL", Url);
        }

        /// <summary>El último código que la nube "envió" por correo con ese patrón (espera a que haya tantos correos así).</summary>
        public string Codigo(string patron, int correos = 1)
        {
            // Polls up to 50 times, 100 ms apart (about five seconds), before giving up.
            for (int i = 0; i < 50; i++)
            {
                var bandeja = Path.Combine(Datos, "outbox.txt");
                var ms = File.Exists(bandeja) ? Regex.Matches(File.ReadAllText(bandeja), patron) : null;
                // Returns capture group 1 of the latest match once at least correos matches exist;
                // with correos = 2 it waits for a second such mail.
                if (ms != null && ms.Count >= correos) return ms[ms.Count - 1].Groups[1].Value;
                Thread.Sleep(100);
            }
            throw new InvalidOperationException("No llegó el correo: " + patron);
        }

        public int Correos(string asunto) =>
            File.Exists(Path.Combine(Datos, "outbox.txt")) ? Regex.Matches(File.ReadAllText(Path.Combine(Datos, "outbox.txt")), "Asunto: " + Regex.Escape(asunto)).Count : 0;

        public void Dispose()
        {
            // Kill throws if the process has already ended; that is ignored so the process object
            // is still disposed.
            try { _proceso.Kill(); } catch { }
            _proceso.Dispose();
            Environment.SetEnvironmentVariable("RENROVO_CLOUD_URL", "http://127.0.0.1:9/");
        }
    }
}
