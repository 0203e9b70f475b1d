/*
 * Writes audit entries and reads them back, with Listar taking a row limit.
 */
using System.Collections.Generic;
using RenroVo.Core.Models;

namespace RenroVo.Core.Interfaces
{
    public interface IAuditoriaRepository
    {
        void Registrar(Auditoria auditoria);
        List<Auditoria> Listar(int limite);
    }
}
