namespace Alnonex.Taldetro.Classification {
    class PageData {
        bool _isClassified;
        int _documentTypeID;
        bool _wasReplaced;
        int _replacementDocTypeID;
        int _topUnclassifiedDocTypeID;
        double _combinedClassificationConfidence;
        ClassificationResult _lastPageResult;

        /// <summary>
        /// With this constructor DocumentTypeID stays 0 and IsClassified is false.
        /// </summary>
        public PageData() {
            _isClassified = false;
        }

        /// <summary>
        /// A page given a document type counts as classified; it is not replaced and has no
        /// replacement id.
        /// </summary>
        public PageData(int documentTypeID) {
            _isClassified = true;
            _documentTypeID = documentTypeID;
        }

        public bool IsClassified {
            get { return _isClassified; }
            set { _isClassified = value; }
        }

        public int DocumentTypeID {
            get { return _documentTypeID; }
            set { _documentTypeID = value; }
        }

        public bool WasReplaced {
            get { return _wasReplaced; }
            set { _wasReplaced = value; }
        }

        public int ReplacementDocTypeID {
            get { return _replacementDocTypeID; }
            set { _replacementDocTypeID = value; }
        }

        /// <summary>
        /// The top text label before the layout classifier integration step. This can only be non-zero if the text label is different 
        /// from the top merged label. If both classifiers identify the same document type then the value of this property is 0
        /// and the property DocumentTypeID has the value of the document type id that both classifiers identified.
        /// </summary>
        public int TopUnclassifiedDocTypeID {
            get { return _topUnclassifiedDocTypeID; }
            set { _topUnclassifiedDocTypeID = value; }
        }

        public double CombinedClassificationConfidence {
            get { return _combinedClassificationConfidence; }
            set { _combinedClassificationConfidence = value; }
        }

        public ClassificationResult LastPageResult {
            get { return _lastPageResult; }
            set { _lastPageResult = value; }
        }

        /// <summary>
        /// When WasReplaced is true, the replacement id wins even if it is 0, while DocumentTypeID
        /// keeps the original. For example, type 5 replaced by 7 gives 7, and without replacement
        /// it gives 5.
        /// </summary>
        public int EffectiveDocumentTypeID {
            get {
                if (_wasReplaced) {
                    return _replacementDocTypeID;
                } else {
                    return _documentTypeID;
                }
            }
        }
    }
}
