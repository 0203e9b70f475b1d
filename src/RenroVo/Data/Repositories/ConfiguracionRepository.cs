/*
 * Stores key-value settings in the configuracion table. It can read one key or all keys, and it
 * writes either a single key or many keys through an insert-or-update, with the batch inside one
 * transaction.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Data.Repositories
{
    public class ConfiguracionRepository : RepositoryBase, IConfiguracionRepository
    {
        public ConfiguracionRepository(IDbConnectionFactory factory) : base(factory) { }

        public string Obtener(string clave)
        {
            using (IDbConnection connection = Open())
            {
                // A key with no row returns null rather than throwing.
                return connection.ExecuteScalar<string>(
                    "SELECT valor FROM configuracion WHERE clave = @clave", new { clave });
            }
        }

        public Dictionary<string, string> ObtenerTodos()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            using (IDbConnection connection = Open())
            {
                foreach (ConfiguracionItem item in connection.Query<ConfiguracionItem>(
                    "SELECT clave, valor FROM configuracion"))
                {
                    // Indexer assignment means a repeated key overwrites the earlier value instead
                    // of throwing.
                    dict[item.Clave] = item.Valor;
                }
            }
            return dict;
        }

        public void Guardar(string clave, string valor)
        {
            using (IDbConnection connection = Open())
            {
                // SQLite's ON CONFLICT(clave) upsert needs a unique constraint on clave; an
                // existing key has its value replaced, and a new key is inserted.
                connection.Execute(
                    "INSERT INTO configuracion (clave, valor) VALUES (@clave, @valor) "
                    + "ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor",
                    new { clave, valor });
            }
        }

        public void GuardarVarios(IDictionary<string, string> valores)
        {
            using (IDbConnection connection = Open())
            using (IDbTransaction tx = connection.BeginTransaction())
            {
                foreach (KeyValuePair<string, string> par in valores)
                {
                    // All keys share the transaction, so a failure on any key keeps none of them;
                    // an empty dictionary commits without writing.
                    connection.Execute(
                        "INSERT INTO configuracion (clave, valor) VALUES (@clave, @valor) "
                        + "ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor",
                        new { clave = par.Key, valor = par.Value }, tx);
                }
                tx.Commit();
            }
        }
    }
}
