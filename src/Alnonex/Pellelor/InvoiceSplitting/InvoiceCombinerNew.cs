namespace Alnonex.Pellelor.InvoiceSplitting
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Intermediate split info result.
    /// </summary>
    internal class IntermediateSplitInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IntermediateSplitInfo"/> class.
        /// </summary>
        /// <param name="pageIndices">Page indices.</param>
        /// <param name="classifiedDocTypeName">Classified doc type name.</param>
        /// <param name="totalAmount">Total amount.</param>
        /// <param name="splitConfidence">Split Confidence.</param>
        public IntermediateSplitInfo(List<int> pageIndices, string classifiedDocTypeName, string totalAmount, double splitConfidence)
        {
            this.PageIndices = pageIndices;
            this.ClassifiedDocTypeName = classifiedDocTypeName;
            this.TotalAmount = totalAmount;
            this.SplitConfidence = splitConfidence;
        }

        /// <summary>
        /// Gets or sets page indices.
        /// </summary>
        public List<int> PageIndices { get; set; }

        /// <summary>
        /// Gets or sets classified doc type name.
        /// </summary>
        public string ClassifiedDocTypeName { get; set; }

        /// <summary>
        /// Gets or sets total amount.
        /// </summary>
        public string TotalAmount { get; set; }

        /// <summary>
        /// Gets or sets split confidence.
        /// </summary>
        public double SplitConfidence { get; set; }
    }

    /// <summary>
    /// Combiner of an intially split invoices and offers.
    /// </summary>
    public class InvoiceCombinerNew : IInvoiceCombiner
    {
        /// <summary>
        /// Invoice and offer classification results.
        /// </summary>
        private IList<string> _invoiceOfferClassificationResults;
        private string _coverLetterPageClassification;
        private string _emailPageClassification;
        private string _imagePageClassification;
        private string _allOtherPageClassification;

        /// <summary>
        /// Initializes a new instance of the <see cref="InvoiceCombinerNew"/> class.
        /// </summary>
        /// <param name="invoiceOfferClassificationResults">
        /// Invoice and offer classification results.
        /// </param>
        /// <param name="coverLetterPageClassification">Cover letter page classification.</param>
        /// <param name="emailPageClassification">Email page classification.</param>
        /// <param name="imagePageClassification">Image page classification.</param>
        /// <param name="allOtherPageClassification">All other page classification.</param>
        public InvoiceCombinerNew(IList<string> invoiceOfferClassificationResults, string coverLetterPageClassification, string emailPageClassification, string imagePageClassification, string allOtherPageClassification)
        {
            this._invoiceOfferClassificationResults = invoiceOfferClassificationResults;
            this._coverLetterPageClassification = coverLetterPageClassification;
            this._emailPageClassification = emailPageClassification;
            this._imagePageClassification = imagePageClassification;
            this._allOtherPageClassification = allOtherPageClassification;
        }

        /// <summary>
        /// Combines the initial splits of the document to one or more splits.
        /// </summary>
        /// <param name="documentSplits">The initial splits of the document.</param>
        /// <returns>The split of one or more splits.</returns>
        public SplitInfo CombineDocumentSplits(SplitInfo documentSplits)
        {
            var resultSplits = new List<SplitDocumentInfo>();

            foreach (var split in documentSplits.SplitDocumentInfos)
            {
                // Ignore covers and emails in first step
                if (split.ClassifiedDocTypeName != this._coverLetterPageClassification && split.ClassifiedDocTypeName != this._emailPageClassification)
                {
                    if (split.ClassifiedDocTypeName == this._imagePageClassification)
                    {
                        // Add ImagePages to first ImagePageSplit, if not exists create a new split
                        var imagePageSplit = resultSplits.Where(rsd => rsd.ClassifiedDocTypeName == this._imagePageClassification).FirstOrDefault();
                        if (imagePageSplit != null)
                        {
                            imagePageSplit.PageIndices.AddRange(split.PageIndices);
                            continue;
                        }
                    }

                    if (split.ClassifiedDocTypeName == this._allOtherPageClassification)
                    {
                        // Add AllOtherPages to first AllOtherPageSplit, if not exists create a new split
                        var allOtherPageSplit = resultSplits.Where(rsd => rsd.ClassifiedDocTypeName == this._allOtherPageClassification).FirstOrDefault();
                        if (allOtherPageSplit != null)
                        {
                            allOtherPageSplit.PageIndices.AddRange(split.PageIndices);
                            continue;
                        }
                    }

                    // The page list is copied so the later AddRange and InsertRange calls never
                    // change the lists of the input splits.
                    var newSplit = new SplitDocumentInfo(new List<int>(split.PageIndices), split.ClassifiedDocTypeName, split.TotalAmount, split.Tag);
                    resultSplits.Add(newSplit);
                }
            }

            // Add Covers and Emails to the invoice and offer splits (search from end to start)
            var isAdded = false;
            // Covers are taken last to first and each is inserted at index 0, so they end up in
            // document order at the front. For example, covers [0] and [3] give [0, 3, ...]. Every
            // cover goes to every invoice or offer split, not only to the nearest one.
            foreach (var split in documentSplits.SplitDocumentInfos.AsEnumerable().Reverse())
            {
                if (split.ClassifiedDocTypeName == this._coverLetterPageClassification)
                {
                    foreach (var resultSplit in resultSplits)
                    {
                        if (this._invoiceOfferClassificationResults.Contains(resultSplit.ClassifiedDocTypeName))
                        {
                            isAdded = true;
                            resultSplit.PageIndices.InsertRange(0, split.PageIndices);
                        }
                    }
                }
            }

            var isAddedEmail = false;
            // Emails are taken last to first but appended at the end, so they end up in reverse
            // order. For example, emails [1] and [4] give [..., 4, 1].
            foreach (var split in documentSplits.SplitDocumentInfos.AsEnumerable().Reverse())
            {
                if (split.ClassifiedDocTypeName == this._emailPageClassification)
                {
                    foreach (var resultSplit in resultSplits)
                    {
                        if (this._invoiceOfferClassificationResults.Contains(resultSplit.ClassifiedDocTypeName))
                        {
                            isAddedEmail = true;
                            resultSplit.PageIndices.AddRange(split.PageIndices);
                        }
                    }
                }
            }

            // Runs when no invoice or offer split received covers or emails. All cover and email
            // pages are then gathered into one split, which takes its type, amount and tag from
            // the first such split.
            if (!isAdded && !isAddedEmail)
            {
                var coversAndEmailIndices = new List<int>();
                SplitDocumentInfo coverAndEmailSplitDocInfo = null;
                foreach (var split in documentSplits.SplitDocumentInfos)
                {
                    if (split.ClassifiedDocTypeName == this._coverLetterPageClassification || split.ClassifiedDocTypeName == this._emailPageClassification)
                    {
                        coversAndEmailIndices.AddRange(split.PageIndices);
                        if (coverAndEmailSplitDocInfo == null)
                        {
                            coverAndEmailSplitDocInfo = split;
                        }
                    }
                }

                if (coverAndEmailSplitDocInfo != null)
                {
                    var coverAndEmailSplit = new SplitDocumentInfo(coversAndEmailIndices, coverAndEmailSplitDocInfo.ClassifiedDocTypeName, coverAndEmailSplitDocInfo.TotalAmount, coverAndEmailSplitDocInfo.Tag);
                    resultSplits.Add(coverAndEmailSplit);
                }
            }

            // More than one split counts as split, and one split or none counts as not split. The
            // input confidence is passed on unchanged.
            var result = resultSplits.Count > 1 ? SplitInfo.SplitedResult(resultSplits, documentSplits.SplitConfidence) : SplitInfo.NotSplittedResult(resultSplits, documentSplits.SplitConfidence);

            return result;
        }
    }
}
