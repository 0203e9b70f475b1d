using System;

namespace RenroVo.Licensing
{
    /// <summary>
    /// Solicitud de recuperación de contraseña del administrador.
    /// </summary>
    public class PasswordRecoveryRequest
    {
        public string Usuario { get; set; }
        public byte[] MachineHash { get; set; }
        public byte[] Reto { get; set; }
        /// <summary>
        /// This is a plain data holder. This class never checks or fills any property.
        /// </summary>
        public DateTime FechaUtc { get; set; }
    }
}
