/*
 * Kinds of cash-register movement, numbered 0 to 3 explicitly.
 */
namespace RenroVo.Core.Enums
{
    public enum TipoMovimientoCaja
    {
        Apertura = 0,
        Venta = 1,
        Entrada = 2,
        Salida = 3
    }
}
