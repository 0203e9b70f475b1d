/*
 * States of a cash-register session, fixed as 0 open and 1 closed.
 */
namespace RenroVo.Core.Enums
{
    public enum EstadoCaja
    {
        Abierta = 0,
        Cerrada = 1
    }
}
