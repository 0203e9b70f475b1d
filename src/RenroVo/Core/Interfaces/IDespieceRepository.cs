/*
 * Stores Despiece records: Registrar returns the saved record, records can be read by id or date
 * range, and Cancelar takes a user and a reason.
 */
using System;
using System.Collections.Generic;
using RenroVo.Core.Models;

namespace RenroVo.Core.Interfaces
{
    public interface IDespieceRepository
    {
        Despiece Registrar(Despiece despiece);
        Despiece ObtenerPorId(int id);
        List<Despiece> Listar(DateTime desde, DateTime hasta);
        Despiece Cancelar(int despieceId, int usuarioId, string motivo);
    }
}
