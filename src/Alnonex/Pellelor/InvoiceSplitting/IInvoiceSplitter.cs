using Alnonex.Pellelor.Documents;
using System.Collections.Generic;

namespace Alnonex.Pellelor.InvoiceSplitting
{
    /// <summary>
    /// Simple interface for splitting documents.
    /// </summary>
    public interface IInvoiceSplitter
    {
        /// <summary>
        /// Creates splits for <paramref name="documentToSplit"/> with given classification per page, options for splitting and confidences.
        /// </summary>
        /// <param name="documentToSplit">A <see cref="BaseDocument"/> containing a document to split.</param>
        /// <param name="pageClassifications">A <see cref="IList{PageClassificationData}"/> containing the page classifications for <paramref name="documentToSplit"/>.</param>
        /// <param name="separateSonstiges">A <see cref="bool"/> defining whether unclassified pages should be merged into the first or 
        /// last split or if they should be separated to its own split.</param>
        /// <param name="confidenceOfferNotInSplit">A <see cref="double"/> defining the confidence for an offer which is not part of any split (=cover letters and emails).</param>
        /// <param name="confidenceOfferWithoutTaxes">A <see cref="double"/> defining the confidence per splitted document part for an offer which does not contain taxes</param>
        /// <param name="confidenceOfferWithTaxes">A <see cref="double"/> defining the confidence per splitted document part for an offer which contains taxes</param>
        /// <returns></returns>
        SplitInfo CreateDocumentSplits(BaseDocument documentToSplit, IList<PageClassificationData> pageClassifications, bool separateSonstiges, double confidenceOfferNotInSplit, double confidenceOfferWithoutTaxes, double confidenceOfferWithTaxes);
    }
}
