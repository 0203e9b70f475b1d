/*
 * Reads and writes the business settings as text key/value pairs, loaded from the repository into
 * a local dictionary on first read and served from there afterwards. The typed getters fall back
 * to the given default when a key is missing, its value is null, or the text does not parse.
 * Numbers are parsed with the invariant culture, so "0.16" reads the same on any machine. Writes
 * go to the repository first and only then to the dictionary, so a failing save leaves the cache
 * as it was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RenroVo.Core.Interfaces;

namespace RenroVo.Services
{
    /// <summary>Acceso tipado a la configuración del negocio, con caché local.</summary>
    public class ConfiguracionService
    {
        private readonly IConfiguracionRepository _repo;
        private Dictionary<string, string>? _cache;

        public ConfiguracionService(IConfiguracionRepository repo)
        {
            _repo = repo;
        }

        /// <summary>
        /// Loaded lazily on first access; later reads skip the repository until Recargar replaces
        /// the whole dictionary.
        /// </summary>
        private Dictionary<string, string> Cache => _cache ??= _repo.ObtenerTodos();

        public void Recargar() => _cache = _repo.ObtenerTodos();

        /// <summary>
        /// Only a missing key or a null value yields the default; a stored empty string is returned
        /// as is.
        /// </summary>
        public string Get(string clave, string porDefecto = "")
            => Cache.TryGetValue(clave, out var v) && v != null ? v : porDefecto;

        public bool GetBool(string clave, bool porDefecto = false)
        {
            // The default is turned into "1" or "0" so a missing key gives back porDefecto; any
            // other stored text, such as "yes", reads as false, while "TRUE" reads as true.
            var v = Get(clave, porDefecto ? "1" : "0");
            return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An empty default makes a missing key fail the parse and return porDefecto, just like
        /// unparsable text.
        /// </summary>
        public int GetInt(string clave, int porDefecto = 0)
            => int.TryParse(Get(clave, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : porDefecto;

        public decimal GetDecimal(string clave, decimal porDefecto = 0)
            => decimal.TryParse(Get(clave, ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : porDefecto;

        public void Guardar(string clave, string valor)
        {
            _repo.Guardar(clave, valor);
            // Going through Cache loads the dictionary first if it was never read, so the new
            // value is not lost to a later lazy load.
            Cache[clave] = valor;
        }

        public void GuardarVarios(IDictionary<string, string> valores)
        {
            _repo.GuardarVarios(valores);
            foreach (var kv in valores) Cache[kv.Key] = kv.Value;
        }

        // Atajos comunes
        public string NegocioNombre => Get("negocio.nombre", "MI CARNICERÍA");
        public string MonedaSimbolo => Get("moneda.simbolo", "$");
        /// <summary>
        /// Ticket width is 80 whenever the key is absent or not an integer.
        /// </summary>
        public int TicketAncho => GetInt("ticket.ancho", 80);
        public string TicketImpresora => Get("ticket.impresora", "");
        public bool AbrirCajon => GetBool("ticket.abrir_cajon", true);
        public int EtiquetaDiasCaducidad => GetInt("etiqueta.dias_caducidad", 0);
        public bool ImpuestoActivo => GetBool("impuesto.activo", false);
        public decimal ImpuestoTasa => GetDecimal("impuesto.tasa", 0.16m);
        public bool ImpuestoIncluido => GetBool("impuesto.incluido", true);
        public string RespaldoCarpeta => Get("respaldo.carpeta", "");
    }
}
