namespace Alnonex.Taldetro.Classification
{
    using System;

    /// <summary>
    /// The document type removed event arguments.
    /// </summary>
    public class DocTypeRemovedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the document type name.
        /// </summary>
        public string DocumentTypeName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether root document type.
        /// </summary>
        public bool IsRootDocumentType { get; set; }
    }
}
