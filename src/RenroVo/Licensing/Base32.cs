using System;
using System.Collections.Generic;
using System.Text;

namespace RenroVo.Licensing
{
    /// <summary>
    /// Codificación Base32 (RFC 4648, alfabeto A-Z + 2-7).
    /// No usa relleno "=": el número de caracteres se calcula con la longitud del texto.
    /// Se usa sin distinguir mayúsculas y se decodifican los alias 0->O y 1->I.
    /// </summary>
    public static class Base32
    {
        private const string Alfabeto = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string Encode(byte[] datos)
        {
            if (datos == null || datos.Length == 0) return "";
            // Capacity equals the output length, the bit count divided by 5 and rounded up: 78
            // bytes are 624 bits, which gives 125 characters.
            var sb = new StringBuilder((datos.Length * 8 + 4) / 5);
            int buffer = 0, bits = 0;
            foreach (byte b in datos)
            {
                // Older bits shift out of the int. Only the lowest `bits` bits are still pending,
                // and the masks never read above them.
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    sb.Append(Alfabeto[(buffer >> bits) & 0x1F]);
                }
            }
            // The last 1 to 4 bits are padded on the right with zeros to form the final character.
            if (bits > 0) sb.Append(Alfabeto[(buffer << (5 - bits)) & 0x1F]);
            return sb.ToString();
        }

        public static byte[] Decode(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return new byte[0];
            string normalizado = Normalizar(texto);
            int buffer = 0, bits = 0;
            var bytes = new List<byte>(normalizado.Length * 5 / 8 + 1);
            foreach (char c in normalizado)
            {
                int valor = Alfabeto.IndexOf(c);
                if (valor < 0) throw new FormatException("Carácter inválido en la llave: '" + c + "'");
                buffer = (buffer << 5) | valor;
                bits += 5;
                // Fewer than 8 leftover bits at the end are dropped. The canonical check below
                // rejects input whose dropped bits are non-zero or whose length Encode cannot
                // produce.
                if (bits >= 8)
                {
                    bits -= 8;
                    bytes.Add((byte)((buffer >> bits) & 0xFF));
                }
            }
            byte[] resultado = bytes.ToArray();
            // Solo se acepta si la cadena es exactamente la codificación canónica.
            // Así un mismo payload no produce varias llaves distintas.
            if (!string.Equals(normalizado, Encode(resultado), StringComparison.Ordinal))
                throw new FormatException("La longitud o el relleno Base32 no son válidos.");
            return resultado;
        }

        /// <summary>Pasa a mayúsculas, quita separadores y corrige caracteres parecidos.</summary>
        public static string Normalizar(string texto)
        {
            var sb = new StringBuilder(texto.Length);
            foreach (char c in texto)
            {
                char m = char.ToUpperInvariant(c);
                if (m == '-' || m == ' ' || m == '\t' || m == '\r' || m == '\n') continue;
                // The alphabet has no 0 or 1, so these aliases cannot collide with a valid
                // character.
                if (m == '0') m = 'O';
                else if (m == '1') m = 'I';
                sb.Append(m);
            }
            return sb.ToString();
        }

        /// <summary>Agrupa en bloques con guión solo para mostrar la llave al cliente.</summary>
        public static string Agrupar(string texto, int grupo = 5)
        {
            if (string.IsNullOrEmpty(texto) || grupo <= 0) return texto;
            var sb = new StringBuilder(texto.Length + texto.Length / grupo);
            for (int i = 0; i < texto.Length; i++)
            {
                // With grupo 5, the 12 characters "ABCDEFGHIJKL" become "ABCDE-FGHIJ-KL".
                if (i > 0 && i % grupo == 0) sb.Append('-');
                sb.Append(texto[i]);
            }
            return sb.ToString();
        }
    }
}
