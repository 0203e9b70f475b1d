/*
 * Cash-register records: a session that a user opens with a starting amount, the cash movements
 * tied to it through CajaSesionId, and the count made at closing, which keeps the expected and the
 * counted cash side by side.
 */
using System;

namespace RenroVo.Core.Models
{
    public class CajaSesion
    {
        public int Id { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public DateTime FechaApertura { get; set; }
        public decimal MontoInicial { get; set; }
        /// <summary>
        /// Nullable, so a session that is still open can have no closing time yet.
        /// </summary>
        public DateTime? FechaCierre { get; set; }
        /// <summary>abierta o cerrada.</summary>
        public string Estado { get; set; }
    }

    public class MovimientoCaja
    {
        public int Id { get; set; }
        public int CajaSesionId { get; set; }
        /// <summary>apertura, venta, entrada o salida.</summary>
        public string Tipo { get; set; }
        public decimal Monto { get; set; }
        public string Motivo { get; set; }
        public int UsuarioId { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class CorteCaja
    {
        public int Id { get; set; }
        public int CajaSesionId { get; set; }
        public DateTime Fecha { get; set; }
        public DateTime FechaApertura { get; set; }
        public decimal MontoInicial { get; set; }
        public decimal TotalVentas { get; set; }
        public decimal TotalEfectivo { get; set; }
        public decimal TotalTarjeta { get; set; }
        public decimal TotalTransferencia { get; set; }
        public decimal EfectivoEsperado { get; set; }
        public decimal EfectivoReal { get; set; }
        /// <summary>
        /// Stored, not computed, so it keeps the recorded value even if EfectivoReal or
        /// EfectivoEsperado are later changed on the object.
        /// </summary>
        public decimal Diferencia { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
    }
}
