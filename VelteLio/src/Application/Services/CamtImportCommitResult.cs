    /*
     * Holds the tallies of one import commit: a batch id, entry counts per outcome category and a
     * booked amount, all settable and zero until a caller assigns them.
     */
    using System.Security.Cryptography;

namespace VelteLio.Application.Services;

    public sealed class CamtImportCommitResult
    {
        public int BatchId { get; set; }
        public int TotalEntries { get; set; }
        public int BookedEntries { get; set; }
        public int PartialEntries { get; set; }
        public int OverpaymentEntries { get; set; }
        public int DuplicateEntries { get; set; }
        public int UnmatchedEntries { get; set; }
        public int ManualReviewEntries { get; set; }
        public int NotRelevantEntries { get; set; }
        /// <summary>
        /// Decimal keeps exact base-ten amounts, unlike double.
        /// </summary>
        public decimal BookedAmount { get; set; }
    }
