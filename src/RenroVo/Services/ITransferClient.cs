using System.Threading;
using Kodomo.Access.Transfers;

namespace RenroVo.Services
{
    /// <summary>
    /// Cliente de transferencias: manda un request a una ruta.
    /// </summary>
    public interface ITransferClient
    {
        /// <summary>Manda el request y devuelve el TransferReply.</summary>
        System.Threading.Tasks.Task<TransferReply> RequestAsync(string route, string token, object data, string epoch, CancellationToken cancellation = default);
    }
}
