using System.Data;
using RenroVo.Core.Interfaces;

namespace RenroVo.Data.Repositories
{
    /// <summary>
    /// Base de repositorios SQLite. Cada operación abre y libera su propia
    /// conexión (using).
    /// </summary>
    public abstract class RepositoryBase
    {
        protected readonly IDbConnectionFactory Factory;

        protected RepositoryBase(IDbConnectionFactory factory)
        {
            Factory = factory;
        }

        /// <summary>
        /// The connection comes back already open. The caller owns it and must dispose it.
        /// </summary>
        protected IDbConnection Open()
        {
            return Factory.CreateOpenConnection();
        }
    }
}
