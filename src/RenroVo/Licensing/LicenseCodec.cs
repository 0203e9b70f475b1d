/*
 * Packs a LicenseData into a fixed-length little-endian byte array and unpacks it again, with the
 * version byte at offset 0 choosing the length through TamañoDeVersion. Both directions rely on
 * that method, so a new version needs an entry there as well as in the write and read branches.
 * Dates are stored as 16-bit day counts from Epoch, and an expiration field of 0 is read back as a
 * perpetual license.
 */
using System;

namespace RenroVo.Licensing
{
    /// <summary>
    /// Empaqueta los datos de la licencia en un payload binario fijo (little-endian).
    ///
    /// Versión 1:  ver(1), edicion(1), emision(2 u16 en días desde 2020-01-01), expiración(2, 0=perpetua),
    ///             hash del equipo(8) = 14 bytes.
    /// Versión 2:  igual que la 1 y además la huella de hardware (8 bytes) = 22 bytes.
    /// </summary>
    public static class LicenseCodec
    {
        /// <summary>
        /// Day 0 of the stored counts; for example, 2020-01-31 is stored as 30.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(2020, 1, 1);
        public const int TamañoPayload = 14;
        public const int TamañoPayloadV2 = 22;

        /// <summary>Número de bytes del payload según su versión.</summary>
        public static int TamañoDeVersion(byte version)
        {
            if (version == 1) return TamañoPayload;
            if (version == 2) return TamañoPayloadV2;
            return 0;
        }

        public static byte[] SerializarPayload(LicenseData d)
        {
            if (d == null) throw new ArgumentNullException("d");
            if (d.MachineHash == null || d.MachineHash.Length != 8) throw new ArgumentException("MachineHash inválido.");
            // Only the dates are compared, so an expiration on the same day as the issue date is
            // accepted.
            if (d.FechaExpiracion.HasValue && d.FechaExpiracion.Value.Date < d.FechaEmision.Date)
                throw new ArgumentException("La fecha de expiración no puede ser anterior a la emisión.");
            int tam = TamañoDeVersion(d.Version);
            if (tam == 0) throw new ArgumentException("Versión de licencia no soportada: " + d.Version);
            if (d.Version == 2 && (d.MachineHashHardware == null || d.MachineHashHardware.Length != 8))
                throw new ArgumentException("Una licencia v2 requiere la huella de hardware.");

            byte[] b = new byte[tam];
            b[0] = d.Version;
            b[1] = d.Edicion;
            EscribirUShort(b, 2, ADias(d.FechaEmision));
            // A perpetual license is written as 0 days, which DeserializarPayload turns back into
            // a null expiration.
            EscribirUShort(b, 4, d.FechaExpiracion.HasValue ? ADias(d.FechaExpiracion.Value) : (ushort)0);
            Array.Copy(d.MachineHash, 0, b, 6, 8);
            // The hardware hash starts at offset 14, right after the v1 fields, so a v2 payload is
            // a v1 layout followed by 8 more bytes.
            if (d.Version == 2) Array.Copy(d.MachineHashHardware, 0, b, TamañoPayload, 8);
            return b;
        }

        public static LicenseData DeserializarPayload(byte[] b)
        {
            // The length check runs before b[0] is read, so an empty array cannot cause an index
            // error. An unknown version maps to 0, which never equals the length of a non-empty
            // array.
            if (b == null || b.Length < 1 || b.Length != TamañoDeVersion(b[0]))
                throw new FormatException("Payload de licencia con tamaño inesperado.");
            var d = new LicenseData
            {
                Version = b[0],
                Edicion = b[1],
                FechaEmision = DesdeDias(LeerUShort(b, 2)),
                MachineHash = new byte[8]
            };
            ushort exp = LeerUShort(b, 4);
            d.FechaExpiracion = exp == 0 ? (DateTime?)null : DesdeDias(exp);
            Array.Copy(b, 6, d.MachineHash, 0, 8);
            if (d.Version == 2)
            {
                d.MachineHashHardware = new byte[8];
                Array.Copy(b, TamañoPayload, d.MachineHashHardware, 0, 8);
            }
            return d;
        }

        private static ushort ADias(DateTime fecha)
        {
            // The time of day is dropped, and only 0 to 65535 days after Epoch fit, which is about
            // 179 years.
            int dias = (int)(fecha.Date - Epoch).TotalDays;
            if (dias < 0 || dias > 0xFFFF) throw new ArgumentOutOfRangeException("fecha", "La fecha está fuera del rango permitido para una licencia.");
            return (ushort)dias;
        }
        private static DateTime DesdeDias(ushort dias) { return Epoch.AddDays(dias); }
        /// <summary>
        /// Writes the low byte first; for example, 300 (0x012C) becomes 0x2C, 0x01.
        /// </summary>
        private static void EscribirUShort(byte[] b, int offset, ushort v) { b[offset] = (byte)(v & 0xFF); b[offset + 1] = (byte)((v >> 8) & 0xFF); }
        private static ushort LeerUShort(byte[] b, int offset) { return (ushort)(b[offset] | (b[offset + 1] << 8)); }
    }
}
