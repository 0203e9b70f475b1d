namespace RenroVo.Core.Interfaces
{
    public interface IMantenimientoRepository
    {
        /// <summary>
        /// Limpia los datos de operación y conserva la configuración.
        /// </summary>
        void RestablecerAlPuntoInicial();
    }
}
