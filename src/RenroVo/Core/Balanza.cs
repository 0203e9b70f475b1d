using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenroVo.Core
{
    /// <summary>Configuración de la báscula etiquetadora (claves balanza.*).</summary>
    public class BalanzaConfig
    {
        public bool Activa { get; set; }
        /// <summary>"peso" o "precio": lo que trae la etiqueta.</summary>
        public string Tipo { get; set; } = "peso";
        /// <summary>1000 = 3 decimales, 100 = 2 decimales.</summary>
        public decimal Divisor { get; set; } = 1000m;
        public List<string> Prefijos { get; set; } = new List<string>();
    }

    /// <summary>
    /// Etiqueta de báscula en EAN-13: prefijo + clave del producto + 5 dígitos de peso o importe
    /// + dígito verificador. Con prefijo "20": 20 CCCCC VVVVV D.
    /// </summary>
    public static class BalanzaParser
    {
        internal const int DigitosValor = 5;

        public static bool TryParse(string codigo, BalanzaConfig cfg, out string clave, out decimal dato)
        {
            clave = null;
            dato = 0m;
            if (cfg == null || !cfg.Activa || cfg.Divisor <= 0 || string.IsNullOrWhiteSpace(codigo)) return false;
            codigo = codigo.Trim();
            if (codigo.Length != 13 || !SoloDigitos(codigo)) return false;
            if (EtiquetaBalanza.DigitoVerificador(codigo.Substring(0, 12)) != codigo[12] - '0') return false;
            foreach (var p in cfg.Prefijos)
            {
                var pref = (p ?? "").Trim();
                int largoClave = 12 - pref.Length - DigitosValor;
                if (pref.Length == 0 || largoClave < 1 || !codigo.StartsWith(pref, StringComparison.Ordinal)) continue;
                clave = codigo.Substring(pref.Length, largoClave);
                dato = int.Parse(codigo.Substring(12 - DigitosValor, DigitosValor), CultureInfo.InvariantCulture) / cfg.Divisor;
                return true;
            }
            return false;
        }

        internal static bool SoloDigitos(string s)
        {
            foreach (var c in s) if (c < '0' || c > '9') return false;
            return true;
        }
    }

    /// <summary>Arma el código de una etiqueta de báscula que <see cref="BalanzaParser"/> lee de vuelta.</summary>
    public static class EtiquetaBalanza
    {
        public static string ConstruirCodigo(string clave, decimal valor, BalanzaConfig cfg)
        {
            if (cfg == null || cfg.Divisor <= 0)
                throw new InvalidOperationException("Revise la configuración de la báscula: la precisión no es válida.");
            string pref = null;
            foreach (var p in cfg.Prefijos)
                if (!string.IsNullOrWhiteSpace(p)) { pref = p.Trim(); break; }
            if (pref == null || !BalanzaParser.SoloDigitos(pref) || 12 - pref.Length - BalanzaParser.DigitosValor < 1)
                throw new InvalidOperationException("Revise los prefijos de la báscula en Configuración: deben ser numéricos (ej. 20).");

            int largoClave = 12 - pref.Length - BalanzaParser.DigitosValor;
            clave = (clave ?? "").Trim();
            if (clave.Length == 0 || !BalanzaParser.SoloDigitos(clave) || clave.Length > largoClave)
                throw new ArgumentException("Para la etiqueta de báscula la clave del producto debe ser numérica, de hasta " +
                                            largoClave + " dígitos" + (clave.Length == 0 ? " (el producto no tiene clave)." : ": «" + clave + "»."));

            decimal digitos = Math.Round(valor * cfg.Divisor, 0, MidpointRounding.AwayFromZero);
            if (digitos < 0 || digitos > 99999)
                throw new ArgumentException("El valor " + valor.ToString("0.###", CultureInfo.InvariantCulture) +
                                            " no cabe en la etiqueta de báscula (máximo " +
                                            (99999m / cfg.Divisor).ToString("0.###", CultureInfo.InvariantCulture) + ").");

            var doce = pref + clave.PadLeft(largoClave, '0') + ((int)digitos).ToString("D5", CultureInfo.InvariantCulture);
            return doce + DigitoVerificador(doce);
        }

        /// <summary>Dígito verificador EAN-13 de los primeros 12 dígitos.</summary>
        internal static int DigitoVerificador(string doce)
        {
            int suma = 0;
            for (int i = 0; i < 12; i++) suma += (doce[i] - '0') * (i % 2 == 0 ? 1 : 3);
            return (10 - suma % 10) % 10;
        }
    }

    /// <summary>Saca el peso de lo que manda una báscula por puerto serial.</summary>
    public static class BasculaWeightParser
    {
        private static readonly Regex Numero = new Regex(@"[-+]?\d+(?:[.,]\d+)?", RegexOptions.Compiled);

        /// <summary>
        /// Toma el último número de la última trama completa (terminada en CR, LF o ETX); si aún
        /// no llega ninguna terminada, el último número del texto. "g" convierte gramos a kg.
        /// </summary>
        public static bool TryExtraer(string buffer, string unidad, out decimal peso)
        {
            peso = 0m;
            if (string.IsNullOrEmpty(buffer)) return false;
            var tramas = buffer.Split('\r', '\n', '\x02', '\x03');
            // The last piece is still arriving unless the buffer ends on a separator.
            int ultima = tramas.Length - 1;
            if (ultima > 0) ultima--;
            for (int i = ultima; i >= 0; i--)
            {
                var m = Numero.Matches(tramas[i]);
                if (m.Count == 0) continue;
                var texto = m[m.Count - 1].Value.Replace(',', '.');
                if (!decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out var valor)) continue;
                if (string.Equals((unidad ?? "").Trim(), "g", StringComparison.OrdinalIgnoreCase)) valor /= 1000m;
                peso = valor;
                return true;
            }
            return false;
        }
    }
}

namespace RenroVo.Core.Dtos
{
    /// <summary>Lo que resulta de leer un código en la caja.</summary>
    public class EscaneoResultado
    {
        public Models.Producto Producto { get; set; }
        /// <summary>Kilos que trae la etiqueta de báscula; null si no es etiqueta de báscula.</summary>
        public decimal? Cantidad { get; set; }
        public bool EsBalanza { get; set; }
    }
}
