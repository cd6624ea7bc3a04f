/*
 * Holds three boolean flags recording which kinds of data a page entry has; each starts false by
 * default.
 */
using System.Diagnostics.CodeAnalysis;
using Alnonex.Taldetro.Classification.DocumentDLL.Properties;

namespace Alnonex.Taldetro.Classification
{
    internal struct _PageEntryData
    {
        internal bool HasClsResult { get; set; }
        internal bool HasPageText { get; set; }
        internal bool HasOCRData { get; set; }
    }
}
