/*
 * Sale status with fixed values: 0 completed, 1 cancelled.
 */
namespace RenroVo.Core.Enums
{
    public enum EstadoVenta
    {
        Completada = 0,
        Cancelada = 1
    }
}
