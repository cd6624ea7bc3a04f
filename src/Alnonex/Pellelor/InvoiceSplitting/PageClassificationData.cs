using System;

namespace Alnonex.Pellelor.InvoiceSplitting
{
    /// <summary>
    /// Page Classification Data POCO which stores all the essential classification data of a single page.
    /// </summary>
    public class PageClassificationData
    {
        private string _documentTypeName;
        private double _confidence;
        private int _attachmentIndex;

        /// <summary>
        /// Constructor of <see cref="PageClassificationData"/>.
        /// </summary>
        /// <param name="documentTypeName">The name of the document type of the page. If null or white space, <paramref name="notClassifiedDocTypeName"/> will be used</param>
        /// <param name="confidence">Confidence of document type of the page.</param>
        /// <param name="notClassifiedDocTypeName">Name of the document type of the page in case <paramref name="documentTypeName"/> is null or whitespace.</param>
        /// <param name="attachmentIndex">Attachment Index of page, if page is part of email. 0 stands for mail body.</param>
        public PageClassificationData(string documentTypeName, double confidence, string notClassifiedDocTypeName , int attachmentIndex)
        {
            // A null or whitespace name falls back to notClassifiedDocTypeName. That fallback is
            // stored without a check, so DocumentTypeName can still be null if the fallback is
            // null.
            if (string.IsNullOrWhiteSpace(documentTypeName))
            {
                this._documentTypeName = notClassifiedDocTypeName;
            }
            else
            {
                this._documentTypeName = documentTypeName;
            }
            // Confidence and attachment index are stored as given. No range check is made, so
            // callers must supply values in the range they expect.
            this._confidence = confidence;
            this._attachmentIndex = attachmentIndex;
        }

        /// <summary>
        /// Getter for the page classification name.
        /// </summary>
        public string DocumentTypeName { get { return _documentTypeName; } }

        /// <summary>
        /// Getter for the confidence value of the classification.
        /// </summary>
        public double Confidence { get { return _confidence; } }

        /// <summary>
        /// Getter for the attachment index. 0 indicates that this page is part of the mail body, when we are working with a mail.
        /// More than 0 indicates that this page is part of any email attachment.
        /// </summary>
        public int AttachmentIndex { get { return _attachmentIndex; } }

        /// <summary>
        /// Getter and internal setter for the total amount.
        /// </summary>
        public string TotalAmount { get; internal set; }
    }
}
