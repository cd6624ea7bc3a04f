namespace Alnonex.Pellelor.InvoiceSplitting
{
    /// <summary>
    /// Interface for an Invoice Combiner InvoiceCombiner InvoiceSplitter.
    /// </summary>
    public interface IInvoiceCombiner
    {
        /// <summary>
        /// Returns the results of the combination process for a <see cref="SplitInfo"/>.
        /// </summary>
        /// <param name="documentSplits">Containing all the split information of the split operation</param>
        /// <returns>An <see cref="SplitInfo"/> instance containing the adjusted split information.</returns>
        SplitInfo CombineDocumentSplits(SplitInfo documentSplits);
    }
}
