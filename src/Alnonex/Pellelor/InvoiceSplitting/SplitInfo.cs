using System.Collections.Generic;
using System.Linq;

namespace Alnonex.Pellelor.InvoiceSplitting
{
    /// <summary>
    /// POCO class for storing the data of a split operation.
    /// </summary>
    public class SplitInfo
    {
        private bool _wasSplitted;
        private IList<SplitDocumentInfo> _splitDocumentInfos;
        private double _splitConfidence;

        /// <summary>
        /// The constructor is private, so instances come only from the two factory methods. Each
        /// factory fixes the IsSplitted flag, which keeps the flag consistent with how the result
        /// was made.
        /// </summary>
        private SplitInfo(bool wasSplitted, IList<SplitDocumentInfo> splitDocumentInfos, double splitConfidence)
        {
            this._wasSplitted = wasSplitted;
            // The collection is kept by reference, so changes made by the caller after
            // construction are visible through SplitDocumentInfos. A null collection is accepted.
            this._splitDocumentInfos = splitDocumentInfos;
            // The confidence is stored without a range check.
            this._splitConfidence = splitConfidence;
        }

        /// <summary>
        /// Creates a split info resulting from a split operation.
        /// </summary>
        /// <param name="splitDocumentInfos">Collections of <see cref="SplitDocumentInfo"/> stored in this instance.</param>
        /// <param name="splitConfidence">The confidence of the split.</param>
        /// <returns></returns>
        public static SplitInfo SplitedResult(IList<SplitDocumentInfo> splitDocumentInfos, double splitConfidence)
        {
            return new SplitInfo(true, splitDocumentInfos, splitConfidence);
        }

        /// <summary>
        /// Creates a split info resulting from a skipped split operation. Eg if a split operation was not successful because of too many document types a nit split document info is returned.
        /// </summary>
        /// <param name="splitDocumentInfo">Collections of <see cref="SplitDocumentInfo"/> stored in this instance.</param>
        /// <param name="splitConfidence">The confidence of the split.</param>
        /// <returns></returns>
        public static SplitInfo NotSplittedResult(IList<SplitDocumentInfo> splitDocumentInfo, double splitConfidence)
        {
            return new SplitInfo(false, splitDocumentInfo, splitConfidence);
        }

        /// <summary>
        /// Internal flag indicating whether a split has taken part or not.
        /// </summary>
        public bool IsSplitted { get { return _wasSplitted; } }

        /// <summary>
        /// Getter for the collection of <see cref="SplitDocumentInfo"/>.
        /// </summary>
        public IList<SplitDocumentInfo> SplitDocumentInfos { get { return _splitDocumentInfos; } }

        /// <summary>
        /// Getter for the confidence of the split.
        /// </summary>
        public double SplitConfidence { get { return _splitConfidence; } }
    }
}
