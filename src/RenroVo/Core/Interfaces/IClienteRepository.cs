/*
 * Customer storage: create (returns the new id), read, update and delete. ListarConSaldo can
 * restrict the list to customers with debt.
 */
using System.Collections.Generic;
using RenroVo.Core.Models;

namespace RenroVo.Core.Interfaces
{
    public interface IClienteRepository
    {
        List<Cliente> Listar(bool soloActivos);
        Cliente ObtenerPorId(int id);
        int Crear(Cliente cliente);
        void Actualizar(Cliente cliente);
        void Eliminar(int id);
        List<Cliente> ListarConSaldo(bool soloConDeuda);
    }
}
