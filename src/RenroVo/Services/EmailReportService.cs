using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Kodomo.Access;
using RenroVo.Core.Interfaces;
using RenroVo.Data.Repositories;

namespace RenroVo.Services
{
    /// <summary>What informes_config holds for the reports section.</summary>
    public sealed class InformesConfig
    {
        public string Correo { get; set; }
        /// <summary>diario, semanal or mensual.</summary>
        public string Frecuencia { get; set; }
        public bool Verificado { get; set; }
    }

    public static class EmailReportLocation
    {
        /// <summary>
        /// True when the data folder is on this computer's own disk, false for a UNC path or a
        /// network drive, where other computers may open the same database.
        /// </summary>
        public static bool IsLocalData(string dataDir)
        {
            try
            {
                var full = Path.GetFullPath(dataDir);
                if (full.StartsWith(@"\\") || full.StartsWith("//")) return false;
                return new DriveInfo(Path.GetPathRoot(full)).DriveType != DriveType.Network;
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// Sales reports by e-mail. The address is confirmed with a mailed code, which registers the
    /// database's ReportIdentity with the cloud; each due period is then built from the sales,
    /// recorded in informes_envios and sent once, signed with that identity.
    /// </summary>
    public sealed class EmailReportService
    {
        private static readonly string[] Frecuencias = { "diario", "semanal", "mensual" };
        private readonly IDbConnectionFactory factory;
        private readonly ReportIdentity identity;
        private readonly EmailReportClient client;
        private readonly AppSession session;
        private readonly string machine;
        /// <summary>Other computers may open this database: only the one that confirmed the address sends, as cloud primary.</summary>
        private readonly bool shared;
        private int ticking;

        public Action EnsureCloudPrimary { get; set; }
        public Action RetireIdentity { get; set; }
        public Action AfterVerified { get; set; }

        public EmailReportService(IDbConnectionFactory factory, ReportIdentity identity, EmailReportClient client,
            AppSession session, string machine, bool shared)
        {
            this.factory = factory; this.identity = identity; this.client = client;
            this.session = session; this.machine = machine; this.shared = shared;
        }

        public InformesConfig ObtenerConfig()
        {
            var v = Leer();
            return new InformesConfig { Correo = Valor(v, "correo"), Frecuencia = Valor(v, "frecuencia") == "" ? "diario" : Valor(v, "frecuencia"), Verificado = Valor(v, "verificado") == "1" };
        }

        /// <summary>
        /// Saves the address and schedule. A new or unconfirmed address gets a code by e-mail,
        /// which Verificar takes; an empty address turns the reports off. Returns the message to show.
        /// </summary>
        public async Task<string> GuardarConfig(string correo, string frecuencia)
        {
            correo = (correo ?? "").Trim().ToLowerInvariant();
            if (correo.Length == 0)
            {
                Escribir(("correo", ""), ("verificado", "0"), ("solicitud", ""));
                return "Los informes por correo quedaron desactivados.";
            }
            if (!Frecuencias.Contains(frecuencia)) throw new ArgumentException("Elige si el informe es diario, semanal o mensual.");
            try { if (new MailAddress(correo).Address != correo) throw new FormatException(); }
            catch (FormatException) { throw new ArgumentException("Escribe un correo válido para los informes."); }
            var actual = ObtenerConfig();
            Escribir(("frecuencia", frecuencia));
            if (actual.Verificado && actual.Correo == correo) return "Configuración de informes guardada.";
            Escribir(("correo", correo), ("verificado", "0"), ("solicitud", ""));
            var key = identity.PublicKey();
            var reply = await client.Send("reports/verify/start", new { Email = correo, Machine = machine, Business = Ajuste("negocio.nombre", "MI CARNICERÍA"), identity.KeyId, Modulus = Convert.ToBase64String(key.Modulus), Exponent = Convert.ToBase64String(key.Exponent) }).ConfigureAwait(false);
            Escribir(("solicitud", reply.RequestId));
            return reply.Message + " Escribe el código para confirmar el correo.";
        }

        /// <summary>Confirms the mailed code; from then on this computer sends the reports.</summary>
        public async Task Verificar(string codigo)
        {
            var solicitud = Valor(Leer(), "solicitud");
            if (solicitud == "") throw new InvalidOperationException("Guarda el correo de informes para recibir un código.");
            await client.Send("reports/verify/confirm", new { RequestId = solicitud, Code = (codigo ?? "").Trim() }).ConfigureAwait(false);
            Escribir(("verificado", "1"), ("equipo", machine), ("solicitud", ""));
            AfterVerified?.Invoke();
        }

        /// <summary>
        /// Records the due period once and sends what is pending. Never throws: without a
        /// connection the rows stay pendiente with their error and go on a later tick.
        /// </summary>
        public void Tick(DateTime ahora)
        {
            if (Interlocked.Exchange(ref ticking, 1) == 1) return;
            try
            {
                var v = Leer();
                var correo = Valor(v, "correo");
                if (Valor(v, "verificado") != "1" || correo == "") return;
                if (shared)
                {
                    if (Valor(v, "equipo") != machine) return;
                    EnsureCloudPrimary?.Invoke();
                }
                var frecuencia = ObtenerConfig().Frecuencia;
                var hasta = frecuencia == "mensual" ? new DateTime(ahora.Year, ahora.Month, 1)
                    : frecuencia == "semanal" ? ahora.Date.AddDays(-(((int)ahora.DayOfWeek + 6) % 7)) : ahora.Date;
                var desde = frecuencia == "mensual" ? hasta.AddMonths(-1) : hasta.AddDays(frecuencia == "semanal" ? -7 : -1);
                // The period as an ISO 8601 interval of whole days, e.g. 2026-05-04/2026-05-10.
                var periodo = desde.ToString("yyyy-MM-dd") + "/" + hasta.AddDays(-1).ToString("yyyy-MM-dd");
                using (var c = factory.CreateOpenConnection())
                {
                    if (c.ExecuteScalar<int>("SELECT COUNT(*) FROM informes_envios WHERE fecha = @periodo AND estado IN ('pendiente','aceptado')", new { periodo }) == 0)
                        c.Execute("INSERT INTO informes_envios(fecha, estado, contenido) VALUES(@periodo, 'pendiente', @contenido)", new { periodo, contenido = Construir(frecuencia, desde, hasta) });
                    foreach (var envio in c.Query("SELECT id, fecha, contenido FROM informes_envios WHERE estado = 'pendiente' ORDER BY id").AsList())
                    {
                        string fecha = envio.fecha, texto = envio.contenido;
                        try
                        {
                            client.Send("reports/send", new { identity.KeyId, Machine = machine, Email = correo, Periodo = fecha, Texto = texto, Firma = identity.Sign(string.Join("\n", identity.KeyId, machine, correo, fecha, texto)) }).GetAwaiter().GetResult();
                            c.Execute("UPDATE informes_envios SET estado = 'aceptado', error = NULL WHERE id = @id", new { id = (long)envio.id });
                        }
                        catch (Exception ex)
                        {
                            c.Execute("UPDATE informes_envios SET error = @error WHERE id = @id", new { error = ex.Message, id = (long)envio.id });
                            return;
                        }
                    }
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref ticking, 0); }
        }

        /// <summary>
        /// "&lt;KeyId&gt;:&lt;signature of method + "\n" + canonical&gt;", for the cloud service; null until
        /// the report address is confirmed, since the cloud knows no key before that.
        /// </summary>
        public string CloudProof(string method, string canonical)
        {
            if (Valor(Leer(), "verificado") != "1") return null;
            return identity.KeyId + ":" + identity.Sign(method + "\n" + canonical);
        }

        /// <summary>
        /// Another computer became the cloud primary: pending reports are cancelled, the address
        /// must be confirmed again, and the identity is retired.
        /// </summary>
        public void RetireForCloudTransfer()
        {
            using (var c = factory.CreateOpenConnection())
            {
                c.Execute("UPDATE informes_envios SET estado = 'cancelado', error = @error WHERE estado = 'pendiente'", new { error = "Otro equipo es ahora la principal de la nube: confirma el correo de informes allí." });
                c.Execute("UPDATE informes_config SET valor = '0' WHERE clave = 'verificado'");
            }
            RetireIdentity?.Invoke();
        }

        /// <summary>Plain text; the first line is the subject.</summary>
        private string Construir(string frecuencia, DateTime desde, DateTime hasta)
        {
            var r = new VentaRepository(factory).GenerarReporte(desde, hasta.AddTicks(-1), 5);
            var simbolo = Ajuste("moneda.simbolo", "$");
            Func<decimal, string> dinero = d => simbolo + d.ToString("N2", CultureInfo.InvariantCulture);
            var texto = new StringBuilder();
            texto.Append("Informe " + frecuencia + " de ventas · " + Ajuste("negocio.nombre", "MI CARNICERÍA") + "\n");
            texto.Append("Periodo: " + desde.ToString("dd/MM/yyyy") + " al " + hasta.AddDays(-1).ToString("dd/MM/yyyy") + "\n");
            texto.Append("Ventas: " + r.NumeroVentas + "\nTotal vendido: " + dinero(r.TotalVendido) + "\nDescuentos: " + dinero(r.TotalDescuentos) + "\n");
            texto.Append("Efectivo: " + dinero(r.TotalEfectivo) + "\nTarjeta: " + dinero(r.TotalTarjeta) + "\nTransferencia: " + dinero(r.TotalTransferencia) + "\n");
            texto.Append("Utilidad estimada: " + dinero(r.UtilidadEstimada) + "\n");
            if (r.MasVendidos.Count > 0) texto.Append("Más vendidos:\n");
            foreach (var p in r.MasVendidos)
                texto.Append("- " + p.Nombre + ": " + p.CantidadVendida.ToString("0.###", CultureInfo.InvariantCulture) + " · " + dinero(p.ImporteTotal) + "\n");
            return texto.ToString();
        }

        private Dictionary<string, string> Leer()
        {
            using (var c = factory.CreateOpenConnection())
                return c.Query("SELECT clave, valor FROM informes_config").ToDictionary(f => (string)f.clave, f => (string)f.valor);
        }

        private static string Valor(Dictionary<string, string> v, string clave) { return v.TryGetValue(clave, out var valor) ? valor ?? "" : ""; }

        private void Escribir(params (string clave, string valor)[] valores)
        {
            using (var c = factory.CreateOpenConnection())
                c.Execute("INSERT OR REPLACE INTO informes_config(clave, valor) VALUES(@clave, @valor)", valores.Select(v => new { v.clave, v.valor }));
        }

        private string Ajuste(string clave, string porDefecto)
        {
            using (var c = factory.CreateOpenConnection())
                return c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave = @clave", new { clave }) ?? porDefecto;
        }
    }
}
