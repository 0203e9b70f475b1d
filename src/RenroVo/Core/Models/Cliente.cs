using System;

namespace RenroVo.Core.Models
{
    public class Cliente
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Telefono { get; set; }
        public string Correo { get; set; }
        public string Notas { get; set; }
        /// <summary>0 = no se le fía.</summary>
        public decimal LimiteCredito { get; set; }
        public bool Activo { get; set; } = true;
        /// <summary>Lo que debe; solo lo llena ListarConSaldo.</summary>
        public decimal Saldo { get; set; }

        /// <summary>Lo que aún se le puede fiar (nunca negativo).</summary>
        public decimal CreditoDisponible => Math.Max(0m, LimiteCredito - Saldo);
    }

    public class CuentaMovimiento
    {
        public int Id { get; set; }
        public int ClienteId { get; set; }
        public DateTime Fecha { get; set; }
        /// <summary>cargo, abono o cancelacion.</summary>
        public string Tipo { get; set; }
        public decimal Monto { get; set; }
        public int? VentaId { get; set; }
        public string Folio { get; set; }
        public string Metodo { get; set; }
        public int? CajaSesionId { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public string Nota { get; set; }

        /// <summary>Efecto en el saldo: un cargo lo sube; un abono o una cancelación lo bajan.</summary>
        public decimal Efecto => string.Equals(Tipo, "cargo", StringComparison.OrdinalIgnoreCase) ? Monto : -Monto;
    }
}
