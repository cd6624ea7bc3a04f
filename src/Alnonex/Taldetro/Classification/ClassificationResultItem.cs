namespace Alnonex.Taldetro.Classification
{
    #region Using Directives

    using System;
    using System.Globalization;
    using System.Xml;

    using Alnonex.Taldetro.Classification.DocumentDLL.Properties;

    #endregion

    /// <summary>
    /// Represents a confidence value and document type id inside our ClassificationResult class.
    /// </summary>
    public class ClassificationResultItem
    {
        /// <summary>
        /// Maximum document type id we allow to use.
        /// </summary>
        public const int MaxDocumentTypeId = 64000;

        /// <summary>
        /// XML element name used for <see cref="ClassificationResultItem"/> objects.
        /// </summary>
        internal const string xmlClsResultItem = "ClsResultItem";

        /// <summary>
        /// XML element name of the document type id.
        /// </summary>
        private const string xmldocTypeID = "ID";

        /// <summary>
        /// XML element name of the confidence value.
        /// </summary>
        private const string xmlClsConfidence = "conf";

        /// <summary>
        /// XML element name of the classification status.
        /// </summary>
        private const string xmlClsStatus = "status";

        /// <summary>
        /// Document type id of the specific document type id inside this class represents.
        /// </summary>
        private int _documentTypeId;

        /// <summary>
        /// Confidence value of the classification result.
        /// </summary>
        private double _confidence;

        /// <summary>
        /// Classification status of the classification result.
        /// </summary>
        private ClassificationStatus _clsStatus;

        /// <summary>
        /// Document Type id of the result.
        /// </summary>
        public int DocumentTypeId
        {
            get
            {
                return _documentTypeId;
            }
        }

        /// <summary>
        /// Confidence value of the document type id.
        /// </summary>
        public double Confidence
        {
            get
            {
                return _confidence;
            }

            set
            {
                _confidence = value;
            }
        }

        /// <summary>
        /// Classification Status value of the document type id.
        /// </summary>
        public ClassificationStatus ClassificationStatus
        {
            get
            {
                return _clsStatus;
            }

            set
            {
                _clsStatus = value;
            }
        }

        /// <summary>
        /// Constructor for a classification result item instance.
        /// </summary>
        /// <param name="documentTypeId">Document type id to store.</param>
        /// <param name="confidence">Confidence value to store.</param>
        public ClassificationResultItem(int documentTypeId, double confidence)
            : this(documentTypeId, confidence, ClassificationStatus.HasConfidence)
        {
        }

        /// <summary>
        /// Constructor for a classification result item instance.
        /// </summary>
        /// <param name="documentTypeId">Document type id to store.</param>
        /// <param name="confidence">Confidence value to store.</param>
        /// <param name="clsStatus">Classification Status value to store.</param>
        public ClassificationResultItem(int documentTypeId, double confidence, ClassificationStatus clsStatus)
        {
            // Valid ids run from 0 to MaxDocumentTypeId inclusive. Zero is accepted and is what
            // Empty and the CSV provider use for "no type".
            if (documentTypeId < 0 || documentTypeId > ClassificationResultItem.MaxDocumentTypeId)
            {
                throw new ArgumentException(Resources.ClassificationResultItem_ClassificationResultItem_InvalidDocTypeID);
            }

            _documentTypeId = documentTypeId;
            _confidence = confidence;
            _clsStatus = clsStatus;
        }

        /// <summary>
        /// Preinstantiated Empty Confidence.
        /// </summary>
        static readonly ClassificationResultItem _Empty = new ClassificationResultItem(0, 0);

        /// <summary>
        /// Gets a preinstantiated empty object.
        /// </summary>
        public static ClassificationResultItem Empty
        {
            get
            {
                // One shared instance. Confidence and ClassificationStatus have public setters, so
                // changing them on Empty changes it for every caller.
                return _Empty;
            }
        }

        /// <summary>
        /// Determines whether this current instance contains no valuable information, meaning the default initialization values.
        /// </summary>
        /// <returns>True if this instance is empty, false otherwise.</returns>
        public bool IsEmpty()
        {
            // The document type id is ignored, so an item with id 5 and confidence 0 counts as
            // empty. The confidence must equal 0 exactly.
            if (Confidence == 0 && (ClassificationStatus == ClassificationStatus.None || ClassificationStatus == ClassificationStatus.HasConfidence))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Saves the instance contents to the XmlWriter (which must still be writing a header).
        /// We does not write the XML Document header, but a <see cref="ClassificationResultItem"/> tag
        /// containing confidence information inside the XmlWriters ongoing XML Document.
        /// This function does not throw any exceptions when a null reference or invalid argument (e.g. incompatible XML value) 
        /// is passed to it. Nevertheless, XmlWriter-Exceptions might still be thrown.
        /// </summary>
        /// <param name="xmlWriter">XmlTextWriter currently writing an XML Document.</param>
        internal void Save(XmlTextWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(xmlClsResultItem);
            xmlWriter.WriteAttributeString(xmldocTypeID, _documentTypeId.ToString());
            // Confidence is written with four decimals in invariant culture, so 0.123456 is saved
            // as "0.1235" and reloads as that rounded value.
            xmlWriter.WriteAttributeString(xmlClsConfidence, _confidence.ToString("F4", CultureInfo.InvariantCulture));
            
            // Store as it's numeric value instead of text
            xmlWriter.WriteAttributeString(xmlClsStatus, ((int)_clsStatus).ToString());

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Loads the instance contents from the XmlReader, using its <see cref="XmlReader.NodeType"/> properties
        /// to determine the type of the current XmlNode, and its <see cref="XmlReader.Read"/>, <see cref="XmlReader.MoveToFirstAttribute"/>,
        /// <see cref="XmlReader.MoveToNextAttribute"/> and <see cref="XmlReader.MoveToElement"/> to navigate the XmlDocument.
        /// The assumption is that the current XmlNode is an &lt;ClsResultItem ...&gt; node of type <see cref="XmlNodeType.Element"/> 
        /// containing <see cref="ClassificationResultItem"/> tags, each of which containing multiple <see cref="ClassificationResultItem"/> tags.
        /// InvalidCastException is thrown when xml contains invalid cast-releated values. XmlExceptions might be thrown for low-level unreadable XML Documents.
        /// </summary>
        /// <param name="reader">XmlReader that still reads a readable xml document.</param>
        /// <returns>ClassificationResultItem object containing values from the XmlReader.</returns>
        internal static ClassificationResultItem Load(XmlTextReader reader)
        {
            // Default values, explicitely set for readability
            int docTypeId = 0;
            double confidence = 0;
            ClassificationStatus clsStatus = ClassificationStatus.None;

            // Attributes may appear in any order. Unknown names are ignored, and missing or
            // unparsable values keep the defaults above.
            bool canRead = reader.MoveToFirstAttribute();

            while (canRead)
            {
                int tmp;
                switch (reader.Name)
                {
                    case xmldocTypeID:
                        if (int.TryParse(reader.Value, out tmp))
                        {
                            docTypeId = tmp;
                        }

                        break;
                    case xmlClsStatus:
                        // The parsed integer is cast without checking that it names a defined
                        // ClassificationStatus member.
                        if (int.TryParse(reader.Value, out tmp))
                        {
                            // File contains numeric representation
                            clsStatus = (ClassificationStatus)tmp;
                        }

                        break;
                    case xmlClsConfidence:
                        double tmpDouble;
                        if (double.TryParse(reader.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out tmpDouble))
                        {
                            confidence = tmpDouble;
                        }

                        break;
                }

                canRead = reader.MoveToNextAttribute();
            }

            // get element back
            reader.MoveToElement();

            // The constructor throws ArgumentException when the parsed id lies outside 0 to
            // MaxDocumentTypeId.
            return new ClassificationResultItem(docTypeId, confidence, clsStatus);
        }
    }
}
