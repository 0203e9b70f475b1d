/*
 * Kinds of inventory movement, numbered 0 to 4 explicitly.
 */
namespace RenroVo.Core.Enums
{
    public enum TipoMovimientoInventario
    {
        Entrada = 0,
        Salida = 1,
        Ajuste = 2,
        Venta = 3,
        Compra = 4
    }
}
