/*
 * Writes and reads the audit trail with Dapper, opening a connection per call. Registrar stores
 * one row for each event it receives. Listar returns the newest rows with the name of the user who
 * made each one.
 */
using System;
using System.Collections.Generic;
using Dapper;
using RenroVo.Core.Interfaces;
using RenroVo.Core.Models;

namespace RenroVo.Data.Repositories
{
    public class AuditoriaRepository : RepositoryBase, IAuditoriaRepository
    {
        public AuditoriaRepository(IDbConnectionFactory factory) : base(factory) { }

        public void Registrar(Auditoria a)
        {
            using (var cn = Open())
            {
                // When the caller leaves Fecha at default(DateTime), the current local time is
                // stored instead.
                cn.Execute(
                    "INSERT INTO auditoria (usuario_id, accion, entidad, entidad_id, detalle, fecha) " +
                    "VALUES (@UsuarioId, @Accion, @Entidad, @EntidadId, @Detalle, @Fecha)",
                    new
                    {
                        a.UsuarioId,
                        a.Accion,
                        a.Entidad,
                        a.EntidadId,
                        a.Detalle,
                        Fecha = a.Fecha == default(DateTime) ? DateTime.Now : a.Fecha
                    });
            }
        }

        public List<Auditoria> Listar(int limite)
        {
            using (var cn = Open())
            {
                // The LEFT JOIN keeps rows whose usuario_id matches no user, with UsuarioNombre
                // left null. Ordering by id DESC returns the newest entries first, and LIMIT caps
                // the count; in SQLite a negative limite means no cap.
                string sql = "SELECT a.id, a.usuario_id, a.accion, a.entidad, a.entidad_id, a.detalle, a.fecha, " +
                             "u.nombre AS UsuarioNombre " +
                             "FROM auditoria a LEFT JOIN usuarios u ON u.id = a.usuario_id " +
                             "ORDER BY a.id DESC LIMIT @limite";
                return cn.Query<Auditoria>(sql, new { limite }).AsList();
            }
        }
    }
}
