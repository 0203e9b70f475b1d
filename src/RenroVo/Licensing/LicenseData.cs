using System;

namespace RenroVo.Licensing
{
    public class LicenseData
    {
        /// <summary>Version del formato. v1 = solo MachineHash; v2 = MachineHash + MachineHashHardware.</summary>
        public byte Version { get; set; } = 1;
        /// <summary>
        /// Verificar in LicenseManager accepts only edition 6, so this default is rejected there.
        /// </summary>
        public byte Edicion { get; set; } = 1;
        public DateTime FechaEmision { get; set; }
        /// <summary>null = perpetua.</summary>
        public DateTime? FechaExpiracion { get; set; }
        /// <summary>SHA-256 truncado (8 bytes) de la identidad del equipo.</summary>
        public byte[] MachineHash { get; set; }
        /// <summary>v2: segunda huella basada en el hardware (BaseBoard / UUID). null en v1.</summary>
        public byte[] MachineHashHardware { get; set; }

        /// <summary>
        /// In the payload, perpetual is written as expiry 0.
        /// </summary>
        public bool EsPerpetua { get { return !FechaExpiracion.HasValue; } }
    }
}
