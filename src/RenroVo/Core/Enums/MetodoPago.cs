/*
 * Payment methods, numbered 0 to 3 explicitly so stored values stay stable.
 */
namespace RenroVo.Core.Enums
{
    public enum MetodoPago
    {
        Efectivo = 0,
        Tarjeta = 1,
        Transferencia = 2,
        Credito = 3
    }
}
