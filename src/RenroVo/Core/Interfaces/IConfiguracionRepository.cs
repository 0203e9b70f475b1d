/*
 * Key/value settings store with string keys such as the ConfigKeys constants. Values are read
 * singly or all at once, and saved singly or in batches.
 */
using System.Collections.Generic;

namespace RenroVo.Core.Interfaces
{
    public interface IConfiguracionRepository
    {
        string Obtener(string clave);
        Dictionary<string, string> ObtenerTodos();
        void Guardar(string clave, string valor);
        void GuardarVarios(IDictionary<string, string> valores);
    }
}
