using System.Collections.Generic;

namespace Alnonex.Pellelor.InvoiceSplitting
{
    /// <summary>
    /// POCO for storing the data of the split parts of a document.
    /// </summary>
    public class SplitDocumentInfo
    {
        private object _tag;
        private List<int> _pageIndices;
        private string _classifiedDocTypeName;
        private string _totalAmount;

        /// <summary>
        /// Constructor for the <see cref="SplitDocumentInfo"/> class.
        /// </summary>
        /// <param name="pageIndices">Page indices of this split. Relative to the beginning of the source file</param>
        /// <param name="classifiedDocTypeName">Classified document class name of this split.</param>
        /// <param name="totalAmount">Total amount found on the last pages of this split.</param>
        /// <param name="tag">Arbitrary custom value.</param>
        public SplitDocumentInfo(List<int> pageIndices, string classifiedDocTypeName, string totalAmount, object tag)
        {
            // The list is stored by reference, not copied. Later changes to the caller's list show
            // through PageIndices.
            _pageIndices = pageIndices;
            _classifiedDocTypeName = classifiedDocTypeName;
            // None of the values are validated. A null total amount or tag is kept as is.
            _totalAmount = totalAmount;
            _tag = tag;
        }

        /// <summary>
        /// Getter for the page indices on this split. Relative to the beginning of the source file
        /// </summary>
        public List<int> PageIndices { get { return this._pageIndices; } }

        /// <summary>
        /// Getter for the the classified document class name of this split.
        /// </summary>
        public string ClassifiedDocTypeName { get { return _classifiedDocTypeName; } }

        /// <summary>
        /// Getter for the total amount found on the last pages of this split.
        /// </summary>
        public string TotalAmount { get { return _totalAmount; } }

        /// <summary>
        /// Getter for the arbitrary custom value stored in this split.
        /// </summary>
        public object Tag { get { return _tag; } }
    }
}
