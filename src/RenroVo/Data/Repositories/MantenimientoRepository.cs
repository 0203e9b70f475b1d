/*
 * Deletes every row from the listed data tables and resets one configuration value in one
 * transaction, then compacts the database. If any delete fails, nothing is committed and VACUUM is
 * not reached.
 */
using Dapper;
using RenroVo.Core.Interfaces;

namespace RenroVo.Data.Repositories
{
    public class MantenimientoRepository : RepositoryBase, IMantenimientoRepository
    {
        // Las tablas que dependen de otras se borran antes que aquellas a las que apuntan.
        private static readonly string[] TablasDatos =
        {
            "cuenta_movimientos",
            "detalle_ventas", "pagos_venta", "ventas",
            "inventario_movimientos",
            "movimientos_caja", "cortes_caja", "caja_sesiones",
            "detalle_compras", "compras",
            "despiece_salidas", "despieces",
            "pendientes_detalle", "pendientes",
            "promociones",
            "productos", "categorias", "clientes", "proveedores",
            "auditoria"
        };

        public MantenimientoRepository(IDbConnectionFactory factory) : base(factory) { }

        public void RestablecerAlPuntoInicial()
        {
            using (var cn = Open())
            using (var tx = cn.BeginTransaction())
            {
                // La configuración no se borra; solo se regresa el consecutivo de folios.
                foreach (var tabla in TablasDatos)
                    cn.Execute("DELETE FROM " + tabla, transaction: tx);
                cn.Execute("UPDATE configuracion SET valor = '1' WHERE clave = 'folio.consecutivo'", transaction: tx);
                tx.Commit();
            }
            // VACUUM rebuilds the database file to reclaim the space freed by the deletes. SQLite
            // refuses VACUUM inside an open transaction, so it runs on its own connection after
            // the commit.
            using (var cn = Open())
                cn.Execute("VACUUM");
        }
    }
}
