/*
 * Plain data holders for transfer synchronization: the local sync state, pending outbox operations
 * and locally kept receipts, filled and read by repository code. The only logic is in
 * TransferLocalReceipt.Request, which decodes Payload together with PayloadHash through
 * TransferRepository.Decode on every read.
 */
using Dapper;
using Kodomo.Access;
using Kodomo.Access.Transfers;

namespace RenroVo.Data.Repositories
{
    public sealed class TransferLocalState
    {
        public string AccountId { get; set; }
        public string BusinessId { get; set; }
        public string BranchId { get; set; }
        public string DatabaseId { get; set; }
        public string DeviceId { get; set; }
        public int Generation { get; set; }
        public string Epoch { get; set; }
        public bool Enabled { get; set; }
        public long LocalStockSequence { get; set; }
        public long ServerAckSequence { get; set; }
        public long SyncCursor { get; set; }
        public string BlockedReason { get; set; }
    }

    public sealed class TransferOutboxEntry
    {
        public string OperationId { get; set; }
        public string OperationType { get; set; }
        public string DocumentId { get; set; }
        public string ReceiptId { get; set; }
        public string Payload { get; set; }
        public string PayloadHash { get; set; }
        public string RequestHash { get; set; }
        public long LocalSequence { get; set; }
    }

    public sealed class TransferLocalReceipt
    {
        public string Id { get; set; }
        public string DocumentId { get; set; }
        public string Payload { get; set; }
        public string PayloadHash { get; set; }
        public string Phase { get; set; }
        /// <summary>
        /// Nullable here, unlike TransferOutboxEntry.LocalSequence.
        /// </summary>
        public long? LocalSequence { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// Nothing is cached, so each access decodes Payload again. If Payload or PayloadHash
        /// change, the next read reflects the new values.
        /// </summary>
        public TransferReceiptRequest Request { get { return TransferRepository.Decode<TransferReceiptRequest>(Payload, PayloadHash); } }
    }
}
