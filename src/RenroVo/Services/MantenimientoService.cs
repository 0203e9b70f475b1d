using RenroVo.Core.Interfaces;

namespace RenroVo.Services
{
    /// <summary>Mantenimiento de la base: regresarla al punto inicial.</summary>
    public class MantenimientoService
    {
        private readonly IMantenimientoRepository _repo;

        public MantenimientoService(IMantenimientoRepository repo)
        {
            _repo = repo;
        }

        /// <summary>Borra la operación (ventas, inventario, catálogos...) y conserva configuración y usuarios.</summary>
        public void RestablecerAlPuntoInicial() => _repo.RestablecerAlPuntoInicial();
    }
}
