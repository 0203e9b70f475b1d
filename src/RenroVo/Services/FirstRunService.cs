using Dapper;
using RenroVo.Core.Interfaces;

namespace RenroVo.Services
{
    /// <summary>
    /// Primer arranque: la base no ha terminado su instalación mientras falte la marca
    /// "instalacion.completada" en configuracion.
    /// </summary>
    public class FirstRunService
    {
        public const string ClaveCompletada = "instalacion.completada";
        private readonly IDbConnectionFactory _factory;

        public FirstRunService(IDbConnectionFactory factory)
        {
            _factory = factory;
        }

        public bool Pendiente
        {
            get
            {
                using (var c = _factory.CreateOpenConnection())
                    return c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave = @clave",
                        new { clave = ClaveCompletada }) != "1";
            }
        }

        /// <summary>El arranque lo llama cuando termina el primer uso.</summary>
        public void MarcarCompletado()
        {
            using (var c = _factory.CreateOpenConnection())
                c.Execute("INSERT INTO configuracion (clave, valor) VALUES (@clave, @valor) ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor",
                    new { clave = ClaveCompletada, valor = "1" });
        }
    }
}
