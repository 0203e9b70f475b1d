// Stand-in for the maker's access client library (Kodomo.Access.Transfers), which can't be had.
using System;
using System.Collections.Generic;
using Kodomo.Access.Backups;

namespace Kodomo.Access.Transfers
{
    /// <summary>Branch the transfer calls are made for.</summary>
    public sealed class TransferContext
    {
        public string AccountId { get; set; }
        public string BusinessId { get; set; }
        public string BusinessName { get; set; }
        public string BranchId { get; set; }
        public string BranchName { get; set; }
        public string DatabaseId { get; set; }
        public string DeviceId { get; set; }
        public int Generation { get; set; }
    }

    /// <summary>Answer of the transfer service.</summary>
    public sealed class TransferReply
    {
        public string Message { get; set; }
        public string Epoch { get; set; }
        public long Cursor { get; set; }
        /// <summary>Documents waiting in this branch's inbox.</summary>
        public List<TransferReceiptRequest> Documents { get; set; }
        public List<CloudBranch> Branches { get; set; }
    }

    /// <summary>Receipt request kept in a local transfer receipt's payload.</summary>
    public sealed class TransferReceiptRequest
    {
        public string DocumentId { get; set; }
        /// <summary>"envio" or "devolucion".</summary>
        public string Kind { get; set; }
        /// <summary>For a return, the document it returns.</summary>
        public string ReturnOf { get; set; }
        public string FromBranchId { get; set; }
        public string FromBranchName { get; set; }
        public string ToBranchId { get; set; }
        public string Clave { get; set; }
        public string CodigoBarras { get; set; }
        public string Nombre { get; set; }
        public string Unidad { get; set; }
        public decimal Cantidad { get; set; }
        public string Nota { get; set; }
        public DateTime Fecha { get; set; }
    }
}
