using System.Collections.Generic;

namespace Alnonex.Common.Import
{
    /// <summary>
    /// Supplies the document type, index fields and custom values of one import document; XmlReader
    /// implements it over an XML stream.
    /// </summary>
    public interface IDataReader
    {
        /// <summary>
        /// Returns the name of the document to be created in the folder
        /// </summary>
        /// <returns>The document name. returns NULL if no value is provided</returns>
        string GetDocumentType();

        /// <summary>
        /// Returns all fields that are listet in the document
        /// </summary>
        /// <returns>all fields available in the provided document</returns>
        IEnumerable<PropertyData> EnumerateFields();

        /// <summary>
        /// Returns all custom values that are be written to the Document or Content Element
        /// </summary>
        /// <returns>all custom values available in the provided document</returns>
        IEnumerable<PropertyData> EnumerateCustomValues();
    }
}
