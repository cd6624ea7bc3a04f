/*
 * Holds the values kept for one document entry: major and minor version, page count, whether a
 * classification result exists, and the PDF file name.
 */
namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Data kept for a document entry.
    /// </summary>
    internal struct _DocumentEntryData
    {
        /// <summary>
        /// Being a struct, an entry is copied on assignment, so setting a property on a copy leaves
        /// the stored entry unchanged.
        /// </summary>
        public int MajorVersion { get; set; }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public int MinorVersion { get; set; }

        public int PageCount { get; set; }

        public bool HasClsResult { get; set; }

        public string PDFFilename { get; set; }
    }
}
