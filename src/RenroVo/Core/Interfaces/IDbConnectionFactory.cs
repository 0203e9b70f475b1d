/*
 * Hands out database connections that are already open when returned.
 */
using System.Data;

namespace RenroVo.Core.Interfaces
{
    public interface IDbConnectionFactory
    {
        IDbConnection CreateOpenConnection();
    }
}
