// Stand-in for the maker's access client library (Kodomo.Access.Transfers), which can't be had.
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
    }

    /// <summary>Receipt request kept in a local transfer receipt's payload.</summary>
    public sealed class TransferReceiptRequest
    {
    }
}
