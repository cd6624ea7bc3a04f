namespace Alnonex.Taldetro.Classification
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    using Alnonex.Taldetro.Classification.DocumentDLL.Properties;

    #endregion

    /// <summary>
    /// Represents a list of documenttype-ids and confidence-values.
    /// </summary>
    public class ClassificationResult
    {
        /// <summary>
        /// XML element name for this class.
        /// </summary>
        internal const string xmlClsResult = "ClsResult";

        /// <summary>
        /// XML attribute name for the error message.
        /// </summary>
        private const string xmlErrMsg = "ErrMsg";

        /// <summary>
        /// XML attribute name for the maximum document-type-id.
        /// </summary>
        private const string xmlMaxID = "MaxID";

        /// <summary>
        /// XML attribute name for the sorting mode.
        /// </summary>
        private const string xmlSortMode = "SortMode";

        /// <summary>
        /// Sort mode for the list member.
        /// </summary>
        private ClsResultSortMode _sortMode;

        /// <summary>
        /// Database with document-types and confidences.
        /// </summary>
        private List<ClassificationResultItem> _clsResultItems;

        #region Properties

        /// <summary>
        /// Gets or sets an error message (which can also be null).
        /// </summary>
        public string ErrorMessage { get; set; }

        #endregion Properties

        #region Helper Methods

        /// <summary>
        /// Creates an Empty Document Type Classification Result object.
        /// </summary>
        public ClassificationResult()
        {
            // The list starts in indexed form: position i holds the item whose DocumentTypeId is
            // i. Setting SortMode to SortByConfidence rebuilds it into a filtered,
            // confidence-sorted form. Every method that indexes by id relies on the indexed form.
            _clsResultItems = new List<ClassificationResultItem>();
            _sortMode = ClsResultSortMode.SortByDocumentTypeId;
        }

        /// <summary>
        /// Creates a Document Type Classification Result object with an indexed list of given size.
        /// </summary>
        /// <param name="maxDocumentTypeID">Maximum document type ID.</param>
        public ClassificationResult(int maxDocumentTypeID)
        {
            // Ids equal to or above MaxDocumentTypeId are rejected. A value below -1 instead fails
            // in the List capacity below with ArgumentOutOfRangeException.
            if (maxDocumentTypeID >= ClassificationResultItem.MaxDocumentTypeId)
            {
                throw new ArgumentException(Resources.ClassificationResult_SetIndexedResult_ValueTooHigh, "maxDocumentTypeID");
            }

            this._clsResultItems = new List<ClassificationResultItem>(maxDocumentTypeID + 1);
            _sortMode = ClsResultSortMode.SortByDocumentTypeId;
            // This fills indices 0..maxDocumentTypeID inclusive, so Count is maxDocumentTypeID +
            // 1. For example, 3 gives four zero-confidence items with ids 0 to 3.
            ResizeResultList(_clsResultItems, maxDocumentTypeID);
        }

        /// <summary>
        /// Creates an empty Document Type Classification Result object with an error message.
        /// </summary>
        /// <param name="errorMessage">Classification Error Messages</param>
        public ClassificationResult(string errorMessage) : this()
        {
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Resizes the provided resList object to the provided maximum document type id.
        /// </summary>
        /// <param name="resList">String List to resize.</param>
        /// <param name="maxDocumentTypeID">Required document id size.</param>
        private static void ResizeResultList(List<ClassificationResultItem> resList, int maxDocumentTypeID)
        {
            // This only appends and never removes. It does nothing when the list already reaches
            // maxDocumentTypeID.
            for (int i = resList.Count; i <= maxDocumentTypeID; i++)
            {
                resList.Add(new ClassificationResultItem(i, 0));
            }
        }

        /// <summary>
        /// Creates a Document Type Classification Result object with a given confidence-value array.
        /// </summary>
        /// <param name="confidenceArray">Array of confidences.</param>
        public ClassificationResult(double[] confidenceArray)
        {
            if (confidenceArray == null)
            {
                throw new ArgumentNullException("confidenceArray");
            }

            // Array index i becomes document type id i, including id 0. The length is not checked
            // against MaxDocumentTypeId.
            _clsResultItems = new List<ClassificationResultItem>(confidenceArray.GetLength(0));
            _sortMode = ClsResultSortMode.SortByDocumentTypeId;

            for (int i = 0; i < confidenceArray.GetLength(0); i++)
            {
                _clsResultItems.Add(new ClassificationResultItem(i, confidenceArray[i]));
            }
        }

        /// <summary>
        /// Copy-constructor. Instantiates a copy of a classification-result-instance.
        /// This copy can be modified independently from the original source instance.
        /// </summary>
        /// <param name="other">Source ClassificationResult instance from which the new instance is created.</param>
        public ClassificationResult(ClassificationResult other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            // The sort mode is copied together with the list in that same form, so the copy stays
            // consistent. Fresh items matter because SetIndexedResult writes into items in place.
            _sortMode = other.SortMode;
            _clsResultItems = new List<ClassificationResultItem>(other._clsResultItems.Count);

            // Copy remaining members
            foreach (var clsItem in other._clsResultItems)
            {
                // We do not copy the entire object reference, as the item inside _clsResultItems should always be considered immutable
                _clsResultItems.Add(new ClassificationResultItem(clsItem.DocumentTypeId, clsItem.Confidence, clsItem.ClassificationStatus));
            }

            ErrorMessage = other.ErrorMessage;
        }

        /// <summary>
        /// Copies a Classification Result (of a key in an lookup dictionary), and copies its results having the highest confidene to 
        /// this instance (its key in the same lookup dictionary). 
        /// </summary>
        /// <param name="other">Source ClassificationResult instance from which the results are copied.</param>
        /// <param name="idLookup">Mapping of source document type ids to the document type ids of this instance.</param>
        public ClassificationResult(ClassificationResult other, Dictionary<int, int> idLookup)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            if (idLookup == null)
            {
                throw new ArgumentNullException("idLookup");
            }

            // Calculate this object size = MaxValue+1, as we start from zero (unless MaxValue is 64000 or greater (out of our allowed confidence range))
            int thisMaxDocumentId;
            // With an empty lookup the result holds only the zero item at index 0, and every
            // source item is ignored.
            if (idLookup.Count > 0)
            {
                thisMaxDocumentId = idLookup.Max(l => l.Value);
            }
            else
            {
                thisMaxDocumentId = 0;
            }

            if (thisMaxDocumentId >= ClassificationResultItem.MaxDocumentTypeId)
            {
                throw new NotSupportedException(Resources.ClassificationResult_SetIndexedResult_ValueTooHigh + " maxDocumentTypeID");
            }

            // Every mapped target id that is greater than 0 is at most thisMaxDocumentId, so the
            // indexing inside the loop stays in range.
            _clsResultItems = new List<ClassificationResultItem>(thisMaxDocumentId + 1);
            _sortMode = ClsResultSortMode.SortByDocumentTypeId;
            ResizeResultList(_clsResultItems, thisMaxDocumentId);

            // When several source ids map to one target, the highest confidence wins. On equal
            // confidence the earlier item stays, because the test is strict. For example, with
            // {3→1, 5→1}, 3 at 0.4 and 5 at 0.7, item 1 gets 0.7 with the status of 5.
            foreach (ClassificationResultItem clsItem in other._clsResultItems)
            {
                // Do ignore results with document ids out of lookup map
                if (idLookup.ContainsKey(clsItem.DocumentTypeId))
                {
                    int curDocumentId = idLookup[clsItem.DocumentTypeId];

                    // Do ignore results with id <= 0, which should not be added to the destination
                    if (curDocumentId > 0 && _clsResultItems[curDocumentId].Confidence < clsItem.Confidence)
                    {
                        // Replace item with higher confidence 
                        _clsResultItems[curDocumentId] = new ClassificationResultItem(curDocumentId, clsItem.Confidence, clsItem.ClassificationStatus);
                    }
                }
            }

            // The result is always in indexed form, whatever SortMode the source had.
            ErrorMessage = other.ErrorMessage;
        }

        /// <summary>
        /// Gets or sets the current sorting behaviour.
        /// </summary>
        public ClsResultSortMode SortMode
        {
            get
            {
                return _sortMode;
            }

            set
            {
                // The list is rebuilt only on an actual change. The round trip is lossy: sorting
                // drops items with confidence 0 whose only flags are HasConfidence or
                // IsFinalResult, and re-indexing fills gaps with new zero items.
                if (_sortMode != value)
                {
                    if (value == ClsResultSortMode.SortByConfidence)
                    {
                        _clsResultItems = ConvertIndexedIntoSortedList();
                    }
                    else
                    {
                        _clsResultItems = ConvertSortedIntoIndexedList();
                    }

                    _sortMode = value;
                }
            }
        }

        /// <summary>
        /// Gets a list of predictions with descending confidence values.
        /// </summary>
        /// <returns>A List of predictions.</returns>
        public List<ClassificationResultItem> GetSortedResults()
        {
            if (_sortMode == ClsResultSortMode.SortByConfidence)
            {
                // This returns the internal list itself, so changes by the caller alter this
                // instance. In indexed mode a new list is built instead.
                return _clsResultItems;
            }

            return ConvertIndexedIntoSortedList();
        }

        /// <summary>
        /// Gets a list of predictions with indices representing their document type id.
        /// </summary>
        /// <returns>A List of predictions.</returns>
        public List<ClassificationResultItem> GetIndexedResults()
        {
            if (_sortMode == ClsResultSortMode.SortByConfidence)
            {
                // This builds a new list, so writes to it do not reach this instance.
                return ConvertSortedIntoIndexedList();
            }

            return _clsResultItems;
        }

        /// <summary>
        /// Sets a confidence value for a document-type-ID.
        /// </summary>
        /// <param name="documentTypeID">Document type id for which the confidence value should be set.</param>
        /// <param name="confidence">Confidence value for the specified document type.</param>
        public void SetIndexedResult(int documentTypeID, double confidence)
        {
            SetIndexedResult(documentTypeID, confidence, ClassificationStatus.HasConfidence);
        }

        /// <summary>
        /// Sets a confidence value and classification status for a document-type-ID.
        /// </summary>
        /// <param name="documentTypeID">Document type id for which the confidence value should be set.</param>
        /// <param name="confidence">Confidence value for the specified document type.</param>
        /// <param name="clsStatus">Classification status for the specified document type.</param>
        public void SetIndexedResult(int documentTypeID, double confidence, ClassificationStatus clsStatus)
        {
            // Valid ids are 0 through MaxDocumentTypeId inclusive. The constructors accept only
            // ids below MaxDocumentTypeId.
            if (documentTypeID < 0 || documentTypeID > ClassificationResultItem.MaxDocumentTypeId)
            {
                throw new ArgumentException(Resources.Global_InvalidDocTypeID);
            }

            // Ensures we are "sorted by id"
            if (_sortMode == ClsResultSortMode.SortByConfidence)
            {
                // The switch is permanent: after a set, the instance stays in indexed mode.
                this.SortMode = ClsResultSortMode.SortByDocumentTypeId;
            }

            // Make sure our result list is big enough to accomodate the requested document type id 
            if (_clsResultItems.Count <= documentTypeID)
            {
                ResizeResultList(_clsResultItems, documentTypeID);
            }

            _clsResultItems[documentTypeID].Confidence = confidence;
            _clsResultItems[documentTypeID].ClassificationStatus = clsStatus;
        }

        /// <summary>
        /// Gets the final result (if there is one).
        /// </summary>
        /// <returns>One of the list items if one of the result-items is marked as final, or null otherwise.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public ClassificationResultItem GetFinalResult()
        {
            // This returns the first flagged item in the current order: the highest confidence in
            // sorted mode, the lowest id in indexed mode.
            var finalResult = _clsResultItems.FirstOrDefault(item => (item.ClassificationStatus & ClassificationStatus.IsFinalResult) == ClassificationStatus.IsFinalResult);
            return finalResult;
        }

        /// <summary>
        /// Sets the value for a result-item and makes sure the list is big enough for its insertion.
        /// </summary>
        /// <param name="clsItem">Item to add to the list.</param>
        private void SetResultItem(ClassificationResultItem clsItem)
        {
            // Make sure our result list is big enough to accomodate the requested document type id 
            if (_clsResultItems.Count <= clsItem.DocumentTypeId)
            {
                ResizeResultList(_clsResultItems, clsItem.DocumentTypeId);
            }

            // The list must be in indexed form here; LoadClassificationResult guarantees this,
            // because both constructors it uses start in id mode. The whole item is replaced,
            // status included.
            _clsResultItems[clsItem.DocumentTypeId] = clsItem;
        }

        /// <summary>
        /// Converts the indexed list into a sorted list.
        /// </summary>
        /// <returns>The sorted list.</returns>
        private List<ClassificationResultItem> ConvertIndexedIntoSortedList()
        {
            // Remove all zero confidences, and sort
            // Ignore all items containing no value and no status whatsoever
            var sortedResultItems = _clsResultItems.FindAll(item => item.Confidence > 0 || (item.ClassificationStatus & ~(ClassificationStatus.HasConfidence | ClassificationStatus.IsFinalResult)) != 0).OrderByDescending(item => item.Confidence).ToList();
            // LINQ ordering is stable, so equal confidences keep ascending id order when built
            // from the indexed list.
            return sortedResultItems;
        }

        /// <summary>
        /// Converts the sorted list into an indexed list.
        /// </summary>
        /// <returns>The indexed list.</returns>
        private List<ClassificationResultItem> ConvertSortedIntoIndexedList()
        {
            List<ClassificationResultItem> indexedResultItems;

            // Find highest index/docType inside list, to create a list with a maximum index size of the highest + 1
            int maxListEntries = 0;
            // An empty sorted list yields a one-item indexed list holding only the zero item at
            // index 0.
            if (_clsResultItems.Count > 0)
            {
                maxListEntries = _clsResultItems.Max(x => x.DocumentTypeId);
            }

            indexedResultItems = new List<ClassificationResultItem>(maxListEntries + 1);
            ResizeResultList(indexedResultItems, maxListEntries);

            // Insert all items at index/docType position
            for (int i = 0; i < _clsResultItems.Count; i++)
            {
                int documentTypeId = _clsResultItems[i].DocumentTypeId;
                // If two items share an id, the later one wins. Ids missing from the sorted list
                // keep the new zero items.
                indexedResultItems[documentTypeId] = _clsResultItems[i];
            }

            return indexedResultItems;
        }

        /// <summary>
        /// Saves the instance contents to the XmlWriter (which must still be writing a header).
        /// We does not write the XML Document header, but a <see cref="ClassificationResult"/> tag containing 
        /// a <see cref="ClassificationResultItem"/> tag for each non-empty classification result item inside the XmlWriters ongoing XML Document.
        /// This function does not throw any exceptions when a null reference or invalid argument (e.g. incompatible XML value) 
        /// is passed to it. Nevertheless, XmlWriter-Exceptions might still be thrown.
        /// </summary>
        /// <param name="xmlWriter">XmlTextWriter currently writing an XML Document.</param>
        internal void Save(XmlTextWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(xmlClsResult);
            xmlWriter.WriteAttributeString(xmlSortMode, ((int)_sortMode).ToString());
            if (_sortMode == ClsResultSortMode.SortByDocumentTypeId || _clsResultItems.Count == 0)
            {
                // In id mode Count is written, which is one more than the highest id. For example,
                // ids 0..3 write MaxID "4", and loading then builds five slots. In confidence mode
                // the highest id itself is written.
                int maxId = _clsResultItems.Count;
                xmlWriter.WriteAttributeString(xmlMaxID, maxId.ToString());
            }
            else
            {
                // Write Maximum found document type ID if SortMode is 'by confidence' and at least one item is in our list
                int maxId = _clsResultItems.Max(item => item.DocumentTypeId);
                xmlWriter.WriteAttributeString(xmlMaxID, maxId.ToString());
            }

            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                xmlWriter.WriteAttributeString(xmlErrMsg, ErrorMessage);
            }

            foreach (var clsResultItem in _clsResultItems)
            {
                if (!clsResultItem.IsEmpty())
                {
                    clsResultItem.Save(xmlWriter);
                }
            }

            // end tag "ClsResult"
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Loads the instance contents from the XmlReader, using its <see cref="XmlReader.NodeType"/> properties
        /// to determine the type of the current XmlNode, and its <see cref="XmlReader.Read"/>, <see cref="XmlReader.MoveToFirstAttribute"/>,
        /// <see cref="XmlReader.MoveToNextAttribute"/> and <see cref="XmlReader.MoveToElement"/> to navigate the XmlDocument.
        /// The assumption is that the current XmlNode is an &lt;Document ...&gt; node of type <see cref="XmlNodeType.Element"/> 
        /// containing <see cref="ClassificationResult"/> tags, each of which containing multiple <see cref="ClassificationResultItem"/> tags.
        /// ObjectDisposedException is thrown when the passed reader is null. Invalid argument exception is thrown when a bad value 
        /// (e.g. invalid xml element) is read from the file. InvalidOperationException is thrown when the stream is not positioned 
        /// on the start of a &lt;ClsResult&gt; element. XmlExceptions might be thrown for low-level unreadable XML Documents.
        /// </summary>
        /// <param name="reader">XmlReader that still reads a readable xml document.</param>
        /// <returns>ClassificationResult object containing values from the XmlReader.</returns>
        internal static ClassificationResult LoadClassificationResult(XmlTextReader reader)
        {
            // The reader must be on the ClsResult element. Attributes may come in any order, and
            // unknown ones are ignored.
            bool canRead = reader.MoveToFirstAttribute();

            int tmp;
            string errorMessage = null;
            // A missing SortMode attribute means confidence order. This differs from the
            // constructors' id order, so the list is converted at the end tag.
            ClsResultSortMode sortMode = ClsResultSortMode.SortByConfidence;
            int maxId = 0;

            while (canRead)
            {
                switch (reader.Name)
                {
                    case xmlErrMsg:
                        errorMessage = reader.Value;
                        break;
                    case xmlSortMode:
                        if (int.TryParse(reader.Value, out tmp))
                        {
                            // The cast is unchecked, so any integer is accepted as a mode.
                            sortMode = (ClsResultSortMode)tmp;
                        }

                        break;
                    case xmlMaxID:
                        if (int.TryParse(reader.Value, out tmp))
                        {
                            // A negative MaxID is clamped to 0, and an unparsable one leaves it at
                            // 0.
                            maxId = Math.Max(0, tmp);
                        }

                        break;
                }

                canRead = reader.MoveToNextAttribute();
            }

            // get element back, to find out if this is an empty element
            reader.MoveToElement();

            // An empty element returns before the sort mode is applied. It ignores MaxID and is
            // always in id mode.
            if (reader.IsEmptyElement)
            {
                // Empty default value.
                return new ClassificationResult(errorMessage);
            }

            // Read started Element
            ClassificationResult clsResult;

            // If an error message is present, MaxID is ignored and the list grows only as items
            // are set.
            if (string.IsNullOrEmpty(errorMessage))
            {
                // This throws ArgumentException when MaxID is equal to or above MaxDocumentTypeId.
                clsResult = new ClassificationResult(maxId);
            }
            else
            {
                clsResult = new ClassificationResult(errorMessage);
            }

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case ClassificationResultItem.xmlClsResultItem:
                                var cri = ClassificationResultItem.Load(reader);
                                // Items with id 0 or an out-of-range id are dropped, so index 0
                                // always keeps its zero item after loading.
                                if (cri.DocumentTypeId > 0 && cri.DocumentTypeId < ClassificationResultItem.MaxDocumentTypeId)
                                {
                                    clsResult.SetResultItem(cri);
                                }

                                break;
                        }

                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            // The stored sort mode is applied only here. If the stream ends
                            // without this end tag, the result is returned in id mode.
                            case xmlClsResult:
                                if (clsResult.SortMode != sortMode)
                                {
                                    clsResult.SortMode = sortMode;
                                }

                                return clsResult;
                        }

                        break;
                }
            }

            return clsResult;
        }

        #endregion
    }
}
