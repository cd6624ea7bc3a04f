using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

using Alnonex.Taldetro.Classification.Integration;
using Alnonex.Taldetro.Classification.ProjectDLL.Properties;

namespace Alnonex.Taldetro.Classification {
    /// <summary>
    /// A simple struct, used to store the data assiciated with a DocumentType.
    /// </summary>
    ///
    [CLSCompliant(false)]
    public struct _DocumentTypeData {
        /// <summary>
        /// The Name of the DocumentType.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The DisplayName of the DocumentType.
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// The DocTypeID of the DocumentType.
        /// </summary>
        public int DocTypeID { get; set; }
        /// <summary>
        /// The DocTypeID of the parent DocumentType.
        /// </summary>
        public int ParentDocTypeID { get; set; }
        /// <summary>
        /// The DocumentTypeDescription.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Indicates if layout based classification should be used for this document type.
        /// </summary>
        public bool UseLayoutBasedClassification { get; set; }
        /// <summary>
        /// Indicates if content based classification should be used for this document type.
        /// </summary>
        public bool UseContentBasedClassification { get; set; }
        /// <summary>
        /// Indicates the number of pages from the start of a training document 
        /// that will be used for creating the classifiers for this docuemnt type.
        /// </summary>
        public int MaxPagesForTraining { get; set; }
        /// <summary>
        /// Indicates the minimum confidence value for this document type in case text lines are present
        /// in order that training documents of this document type be used for classifier training.
        /// </summary>
        public double TextDocumentTypeThreshold { get; set; }
        /// <summary>
        /// Indicates the minimum confidence value for this document type in case there is an available
        /// page image in order that training documents of this document type be used for classifier training.
        /// </summary>
        public double ImageDocumentTypeThreshold { get; set; }
        /// <summary>
        /// Indicates the document type used for redirection.
        /// </summary>
        public int RedirectionDocumentTypeID { get; set; }
        /// <summary>
        /// Indicates the document type used as required parent for subtrees with a locking node.
        /// </summary>
        public int RequiredSubtreeParent { get; set; }
        /// <summary>
        /// Indicates that subtree evaluation should be done for this document type's parent.
        /// </summary>
        public bool DoSubtreeEvaluation { get; set; }
        /// <summary>
        /// Indicates the absolute confidence threshold for deciding whether a layout result is confident.
        /// </summary>
        public double SubtreeLayoutAbsoluteTreshold { get; set; }
        /// <summary>
        /// Indicates the relative confidence threshold for deciding whether a layout result is confident.
        /// </summary>
        public double SubtreeLayoutRelativeTreshold { get; set; }
        /// <summary>
        /// Indicates the absolute confidence threshold for deciding whether a content result is confident.
        /// </summary>
        public double SubtreeContentAbsoluteTreshold { get; set; }
        /// <summary>
        /// Indicates the relative confidence threshold for deciding whether a content result is confident.
        /// </summary>
        public double SubtreeContentRelativeTreshold { get; set; }
        /// <summary>
        /// Indicates whether a subtree classifier is used for classification of this document type.
        /// </summary>
        public bool CreateSubtreeClassifier { get; set; }
        /// <summary>
        /// Indicates whether replacing competing siblings should be performed.
        /// </summary>
        public bool? EnableReplacingCompetingChildren { get; set; }
        /// <summary>
        /// Indicates whether a document type should be excluded from classification.
        /// </summary>
        public bool IsDisabledForClassification { get; set; }
        /// <summary>
        /// Indicates whether layout and content results should be integrated when both can be calculated for a document type.
        /// </summary>
        public bool RunContentAfterLayout { get; set; }
        /// <summary>
        /// Indicates how to interpret the min and max page count values; less than, greater than or equal to.
        /// </summary>
        public int? PageCountModeInt { get; set; }
        /// <summary>
        /// Indicates the minimum number of pages for a document to qualify for the document type.
        /// </summary>
        public int? MinPageCount { get; set; }
        /// <summary>
        /// Indicates the maximum number of pages for a document to qualify for the document type.
        /// </summary>
        public int? MaxPageCount { get; set; }
        /// <summary>
        /// Determines whether the actual property values, for instance for document type xml producers, are obtained from the document type or from its parent.
        /// </summary>
        public bool? UseParentIntegrationProperties { get; set; }
        /// <summary>
        /// Indicates the properties of a document type.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        public List<_PropertyData> Properties { get; set; }
    }

    /// <summary>
    /// Defines a document type. Documents types are organized in a tree
    /// structure. This class contains data about this document type. For information
    /// about layout based or content based classification see the Taldetro Guide.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1036:OverrideMethodsOnComparableTypes", Justification = "Overridable methods not supported.")]
    public class DocumentType : IComparable {
        /// <summary>
        /// Field defaults apply to the name/ID constructor. The loading constructor overwrites
        /// almost all of them from the saved data, so a default-initialized _DocumentTypeData
        /// yields zero thresholds and false flags.
        /// </summary>
        private string _docTypeName;
        private string _docTypeDisplayName;
        private string _docTypeDescription;
        private int _docTypeID;
        private bool _useLayoutBasedClassification = true;
        private bool _useContentBasedClassification = true;
        private Project _ownerProject;
        private DocumentType _parentDocumentType;
        private ObservableCollection<DocumentType> _documentTypes;
        /// <summary>
        /// The read-only wrapper is a live view on _documentTypes; both are created in each
        /// constructor and never replaced.
        /// </summary>
        private ReadOnlyObservableCollection<DocumentType> _readOnlyDocumentTypes;
        private int _maxPagesForTraining;
        private double _textDocumentTypeThreshold;
        private double _imageDocumentTypeThreshold;
        private int _redirectionDocumentType;
        private int _requiredSubtreeParent;
        private bool _doSubtreeEvaluation;
        /// <summary>
        /// Subtree defaults are 0.7 absolute for layout and 0.5 for content, with 0.05 relative for
        /// both.
        /// </summary>
        private double _subtreeLayoutAbsTreshold = 0.7;
        private double _subtreeLayoutRelTreshold = 0.05;
        private double _subtreeContentAbsTreshold = 0.5;
        private double _subtreeContentRelTreshold = 0.05;
        private bool _isDisabledForClassification;
        private bool _createSubtreeClassifier;
        private bool _enableReplacingCompetingChildren = true;
        private bool _runContentAfterLayout;
        private PageCountMode _pageCountMode;
        private int _minPageCount;
        private int _maxPageCount;
        private IntegrationPropertyList _propertyList;
        private bool _useParentIntegrationProperties;
        private List<_PropertyData> _tmpProperties;

        /// <summary>
        /// Used when a sub tree below this node is removed
        /// </summary>
        public event EventHandler<DocTypeRemovedEventArgs> OnChildDocumentTypeRemoved;

        /// <summary>
        /// Constructor for this document type. Used both when a new document type is created
        /// and when document types are registred when loading a classification project file.
        /// </summary>
        /// <param name="name">Name of this document type.</param>
        /// <param name="docTypeID">An identifier</param>
        /// <param name="ownerProject">The Project instance that owns this document type.</param>
        internal DocumentType(string name, int docTypeID, Project ownerProject) {
            this._docTypeName = name;
            // The ID goes through the internal setter; the owner is set after the collections
            // exist, and that assignment throws if an owner was already present.
            this.DocTypeID = docTypeID;
            _documentTypes = new ObservableCollection<DocumentType>();
            _readOnlyDocumentTypes = new ReadOnlyObservableCollection<DocumentType>(_documentTypes);
            this.OwnerProject = ownerProject;
            _pageCountMode = PageCountMode.Automatic;
            _minPageCount = 1;
            _maxPageCount = 1;
            _propertyList = new IntegrationPropertyList();
            _useParentIntegrationProperties = true;
        }

        /// <summary>
        /// Constructor used when loading a classification project file.
        /// </summary>
        /// <param name="docTypeData">A struct containing the data associated with the document type. Mainly used when loading a classifiction project file.</param>
        /// <param name="ownerProject">The Project instance that owns this document type.</param>
        internal DocumentType(_DocumentTypeData docTypeData, Project ownerProject) {
            _documentTypes = new ObservableCollection<DocumentType>();
            _readOnlyDocumentTypes = new ReadOnlyObservableCollection<DocumentType>(_documentTypes);
            _docTypeName = docTypeData.Name;
            // DisplayName is written to the field, not the property, because the property setter
            // uses _ownerProject to re-sort, and the owner is assigned only further down.
            _docTypeDisplayName = docTypeData.DisplayName;
            _docTypeDescription = docTypeData.Description;
            _docTypeID = docTypeData.DocTypeID;
            this.UseLayoutBasedClassification = docTypeData.UseLayoutBasedClassification;
            this.UseContentBasedClassification = docTypeData.UseContentBasedClassification;
            this.MaxPagesForTraining = docTypeData.MaxPagesForTraining;
            this.TextDocumentTypeThreshold = docTypeData.TextDocumentTypeThreshold;
            this.ImageDocumentTypeThreshold = docTypeData.ImageDocumentTypeThreshold;
            this.RedirectionDocumentTypeID = docTypeData.RedirectionDocumentTypeID;
            this.RequiredSubtreeParent = docTypeData.RequiredSubtreeParent;
            this.DoSubtreeEvaluation = docTypeData.DoSubtreeEvaluation;
            this.SubtreeLayoutAbsoluteTreshold = docTypeData.SubtreeLayoutAbsoluteTreshold;
            this.SubtreeLayoutRelativeTreshold = docTypeData.SubtreeLayoutRelativeTreshold;
            this.SubtreeContentAbsoluteTreshold = docTypeData.SubtreeContentAbsoluteTreshold;
            this.SubtreeContentRelativeTreshold = docTypeData.SubtreeContentRelativeTreshold;
            this.CreateSubtreeClassifier = docTypeData.CreateSubtreeClassifier;
            // A missing value keeps the field initializer, true.
            if (docTypeData.EnableReplacingCompetingChildren != null) {
                this.EnableReplacingCompetingChildren = (bool)docTypeData.EnableReplacingCompetingChildren;
            }
            this.IsDisabledForClassification = docTypeData.IsDisabledForClassification;
            this.RunContentAfterLayout = docTypeData.RunContentAfterLayout;
            this.OwnerProject = ownerProject;

            // -1 marks a root, matching what GetDocumentTypeData writes; any other ID is resolved
            // through the owner project.
            if (docTypeData.ParentDocTypeID != -1) {
                this.Parent = ownerProject.GetDocumentTypeByID(docTypeData.ParentDocTypeID);
            } else {
                this.Parent = null;
            }

            // When a mode is saved, MinPageCount and MaxPageCount must have values too, since
            // casting a null int? throws InvalidOperationException. Without a saved mode the
            // defaults match the other constructor: Automatic, 1 and 1.
            if (docTypeData.PageCountModeInt != null) {
                _pageCountMode = (PageCountMode)docTypeData.PageCountModeInt;
                _minPageCount = (int)docTypeData.MinPageCount;
                _maxPageCount = (int)docTypeData.MaxPageCount;
            } else {
                _pageCountMode = PageCountMode.Automatic;
                _minPageCount = 1;
                _maxPageCount = 1;
            }
            // This runs after Parent is set because assigning a null Parent clears the flag, and a
            // saved value must override that. With no saved value the flag stays false (the field
            // default), whereas the other constructor starts it at true.
            if (docTypeData.UseParentIntegrationProperties != null) {
                _useParentIntegrationProperties = (bool)docTypeData.UseParentIntegrationProperties;
            }
            _propertyList = new IntegrationPropertyList();
            // Saved property data is held unparsed until InitializeIntegrationProperties supplies
            // the schema; until then _propertyList has not been filled from it.
            _tmpProperties = docTypeData.Properties;
        }

        /// <summary>
        /// Retrieves a _DocumentTypeData object containing the data assiciated with this DocumentType.
        /// Used when saving a classification project file.
        /// </summary>
        /// <returns>A _DocumentTypeData object containing the data assiciated with this DocumentType.</returns>
        internal _DocumentTypeData GetDocumentTypeData() {
            // This is the counterpart of the loading constructor: each value written here is read
            // back there.
            _DocumentTypeData docTypeData = new _DocumentTypeData();
            docTypeData.Name = this.Name;
            docTypeData.DisplayName = this.DisplayName;
            docTypeData.Description = this.Description;
            docTypeData.DocTypeID = _docTypeID;
            if (_parentDocumentType != null) {
                docTypeData.ParentDocTypeID = _parentDocumentType.DocTypeID;
            } else {
                docTypeData.ParentDocTypeID = -1;
            }
            docTypeData.UseLayoutBasedClassification = this.UseLayoutBasedClassification;
            docTypeData.UseContentBasedClassification = this.UseContentBasedClassification;
            docTypeData.MaxPagesForTraining = this.MaxPagesForTraining;
            docTypeData.TextDocumentTypeThreshold = this.TextDocumentTypeThreshold;
            docTypeData.ImageDocumentTypeThreshold = this.ImageDocumentTypeThreshold;
            docTypeData.RedirectionDocumentTypeID = this.RedirectionDocumentTypeID;
            docTypeData.RequiredSubtreeParent = this.RequiredSubtreeParent;
            docTypeData.DoSubtreeEvaluation = this.DoSubtreeEvaluation;
            docTypeData.SubtreeLayoutAbsoluteTreshold = this.SubtreeLayoutAbsoluteTreshold;
            docTypeData.SubtreeLayoutRelativeTreshold = this.SubtreeLayoutRelativeTreshold;
            docTypeData.SubtreeContentAbsoluteTreshold = this.SubtreeContentAbsoluteTreshold;
            docTypeData.SubtreeContentRelativeTreshold = this.SubtreeContentRelativeTreshold;
            docTypeData.CreateSubtreeClassifier = this.CreateSubtreeClassifier;
            docTypeData.EnableReplacingCompetingChildren = this.EnableReplacingCompetingChildren;
            docTypeData.IsDisabledForClassification = this.IsDisabledForClassification;
            docTypeData.RunContentAfterLayout = this.RunContentAfterLayout;
            // The page-count mode is always written, so a reload always takes the saved mode and
            // counts rather than the defaults.
            docTypeData.PageCountModeInt = (int)_pageCountMode;
            docTypeData.MinPageCount = _minPageCount;
            docTypeData.MaxPageCount = _maxPageCount;
            docTypeData.UseParentIntegrationProperties = _useParentIntegrationProperties;

            // This saves this type's own list, not Properties, so a type that inherits does not
            // get its parent's values written into its own data. An empty list leaves Properties
            // null in the saved data.
            if (_propertyList != null && _propertyList.Count > 0) {
                docTypeData.Properties = new List<_PropertyData>();
                for (int i = 0; i < _propertyList.Count; i++) {
                    docTypeData.Properties.Add(_propertyList[i].GetPropertyData());
                }
            }

            return docTypeData;
        }

        /// <summary>
        /// Name of the document type.
        /// </summary>
        public string Name {
            get { return _docTypeName; }
            internal set { _docTypeName = value; }
        }

        /// <summary>
        /// A descriptive name of the document type.
        /// </summary>
        public string DisplayName {
            get { return _docTypeDisplayName; }
            set {
                // CompareTo orders by CombinedDisplayName, which includes the display name, so a
                // change re-sorts the whole project when sorting is on. This needs an owner
                // project to be assigned.
                _docTypeDisplayName = value;
                if (_ownerProject.SortDocumentTypes) {
                    _ownerProject.SortAllDocumentTypes();
                }
            }
        }

        /// <summary>
        /// Name of the document type which combines Name and DisplayName. If DisplayName is null or empty, only Name is returned.
        /// </summary>
        public string CombinedDisplayName {
            get {
                // Example: DisplayName "Invoice EU" with Name "inv" gives "Invoice EU (inv)". A
                // display name that is empty or equal to the name gives just "inv".
                if (string.IsNullOrEmpty(_docTypeDisplayName) || _docTypeDisplayName == _docTypeName) {
                    return _docTypeName;
                } else {
                    return string.Format("{0} ({1})", this._docTypeDisplayName, this._docTypeName);
                }
            }
        }

        /// <summary>
        /// A descriptive text.
        /// </summary>
        public string Description {
            get { return _docTypeDescription; }
            set { _docTypeDescription = value; }
        }

        /// <summary>
        /// True is the default value.
        /// </summary>
        public bool UseLayoutBasedClassification {
            get { return _useLayoutBasedClassification; }
            set { _useLayoutBasedClassification = value; }
        }

        /// <summary>
        /// True is the default value.
        /// </summary>
        public bool UseContentBasedClassification {
            get { return _useContentBasedClassification; }
            set { _useContentBasedClassification = value; }
        }

        /// <summary>
        /// The number of pages, from the start of a training document, that will be used when building
        /// the classifier(s) for this document type.
        /// </summary>
        public int MaxPagesForTraining {
            get { return _maxPagesForTraining; }
            set { _maxPagesForTraining = value; }
        }

        /// <summary>
        /// The idenitifier assigned to this docuemnt type. If one wishes to use an idenfitifer
        /// that also is used elsewhere it is advicabe to set this to an unique value. 
        /// </summary>
        public int DocTypeID {
            get { return _docTypeID; }
            internal set { _docTypeID = value; }
        }

        /// <summary>
        /// The Project that owns this document type.
        /// </summary>
        public Project OwnerProject {
            get { return _ownerProject; }
            internal set {
                // The owner can be assigned only once; both constructors set it, so it cannot be
                // changed later.
                if (_ownerProject != null) {
                    throw new ArgumentException(Resources.DocumentType_OwnerProject_DocTypeAlreadyAssigned);
                }
                _ownerProject = value;
            }
        }

        /// <summary>
        /// The parent of this document type. If this is a root document type the parent is null.
        /// </summary>
        public DocumentType Parent {
            get { return _parentDocumentType; }
            internal set {
                _parentDocumentType = value;
                // A root has nothing to inherit from, so the flag is cleared. Giving the type a
                // parent later does not set the flag again.
                if (_parentDocumentType == null) {
                    _useParentIntegrationProperties = false;
                }
            }
        }

        /// <summary>
        /// The child document types of this document type.
        /// </summary>
        public ReadOnlyObservableCollection<DocumentType> ChildDocumentTypes {
            get { return _readOnlyDocumentTypes; }
        }

        /// <summary>
        /// The threshold for the confidence resulting from text based classification. Will be added
        /// as a <cpde>property</cpde> element to the project XML in the classifier file. A future software version
        /// probably will implement the features that will use this property.
        /// </summary>
        public double TextDocumentTypeThreshold {
            get { return _textDocumentTypeThreshold; }
            set { _textDocumentTypeThreshold = value; }
        }

        /// <summary>
        /// The threshold for the confidence resulting from image based classification. Will be added
        /// as a <cpde>property</cpde> element to the project XML in the classifier file. A future software version
        /// probably will implement the features that will use this property.
        /// </summary>
        public double ImageDocumentTypeThreshold {
            get { return _imageDocumentTypeThreshold; }
            set { _imageDocumentTypeThreshold = value; }
        }

        /// <summary>
        /// Value corresponding to an id of this class. If ClassificationResult.SubstituteWith(AbstractDocumentType abstractDocType) is runned the abstractDocType will be replaced with the document type from the idenfifier obatined by this method. 
        /// </summary>
        public int RedirectionDocumentTypeID {
            get { return _redirectionDocumentType; }
            set { _redirectionDocumentType = value; }
        }

        /// <summary>
        /// Indicates the document type used as required parent for subtrees with a locking node.
        /// </summary>
        public int RequiredSubtreeParent {
            get { return _requiredSubtreeParent; }
            set { _requiredSubtreeParent = value; }
        }

        /// <summary>
        /// True in Document Type selection mode if this document type is the startingpoint of a Doc Type group if this group of doc types should be evaluated with subtree classifiers.
        /// </summary>
        public bool DoSubtreeEvaluation {
            get { return _doSubtreeEvaluation; }
            set { _doSubtreeEvaluation = value; }
        }
        /// <summary>
        /// Value to decide if computed ClassificationResult is regarded as a confident result (absolutePass= confidence*0.7%)
        /// </summary>
        public double SubtreeLayoutAbsoluteTreshold {
            get { return _subtreeLayoutAbsTreshold; }
            set { _subtreeLayoutAbsTreshold = value; }
        }

        /// <summary>
        /// Value to decide if ClassificationResult is regarded as a confident result (relativePass= Top1-Top2>0.05)
        /// </summary>
        public double SubtreeLayoutRelativeTreshold {
            get { return _subtreeLayoutRelTreshold; }
            set { _subtreeLayoutRelTreshold = value; }
        }
        /// <summary>
        /// Value to decide if computed ClassificationResult is regarded as a confident result (absolutePass= confidence*0.7%)
        /// </summary>
        public double SubtreeContentAbsoluteTreshold {
            get { return _subtreeContentAbsTreshold; }
            set { _subtreeContentAbsTreshold = value; }
        }

        /// <summary>
        /// Value to decide if ClassificationResult is regarded as a confident result (relativePass= Top1-Top2>0.05)
        /// </summary>
        public double SubtreeContentRelativeTreshold {
            get { return _subtreeContentRelTreshold; }
            set { _subtreeContentRelTreshold = value; }
        }
        /// <summary>
        /// True in Document Type selection mode if subtrees for this document type and its siblings share the same parent should be trained with a subtree classifier.
        /// </summary>
        public bool CreateSubtreeClassifier {
            get { return _createSubtreeClassifier; }
            set { _createSubtreeClassifier = value; }
        }

        /// <summary>
        /// Run content after layout
        /// </summary>
        public bool RunContentAfterLayout {
            get { return _runContentAfterLayout; }
            set { _runContentAfterLayout = value; }
        }

        /// <summary>
        /// Indicates whether competing children should be replaced or not.
        /// </summary>
        public bool EnableReplacingCompetingChildren {
            get { return _enableReplacingCompetingChildren; }
            set { _enableReplacingCompetingChildren = value; }
        }

        /// <summary>
        /// Indicates if this document type is active or non active in classification.
        /// </summary>
        public bool IsDisabledForClassification {
            get { return _isDisabledForClassification; }
            set { _isDisabledForClassification = value; }
        }

        /// <summary>
        /// Indicates how to interpret value of the MinPageCount and MaxPageCount properties.
        /// </summary>
        public PageCountMode PageCountMode {
            get { return _pageCountMode; }
            set { _pageCountMode = value; }
        }

        /// <summary>
        /// Indicates the minimum number of pages in a doucmenet that should be classified with this document type.
        /// </summary>
        public int MinPageCount {
            get { return _minPageCount; }
            set { _minPageCount = value; }
        }

        /// <summary>
        /// Indicates the maximum number of pages in a doucment that should be classified with this documnet type.
        /// </summary>
        public int MaxPageCount {
            get { return _maxPageCount; }
            set { _maxPageCount = value; }
        }

        /// <summary>
        /// Contains the integration propertries list. If UseParentIntegrationProperties is true, then, if this is not a root document type, the returned IntegrationPropertyList is that of the parent document type.
        /// </summary>
        public IntegrationPropertyList Properties {
            get {
                // This walks up as long as each level inherits. For example, with C under B under
                // root A, and both C and B inheriting, C returns A's list. A root always returns
                // its own list.
                if (_useParentIntegrationProperties) {
                    DocumentType parent = _parentDocumentType;
                    if (parent != null) {
                        return parent.Properties;
                    }
                }
                return _propertyList;
            }
        }

        /// <summary>
        /// Indicates that the actual property values, for instance for document type xml producers, are obtained from the parent document type and will be used if this document type is classified and has a parent document type. Defaults to true.
        /// </summary>
        public bool UseParentIntegrationProperties {
            get { return _useParentIntegrationProperties; }
            set { _useParentIntegrationProperties = value; }
        }

        /// <summary>
        /// Add a child document type to this document type.
        /// </summary>
        /// <param name="docType">The document type to be added to the children of this document type.</param>
        internal void AddChildDocType(DocumentType docType) {
            // Only the child collection changes here; docType.Parent is not set by this method.
            _documentTypes.Add(docType);
            if (_ownerProject.SortDocumentTypes) {
                _ownerProject.SortAllDocumentTypes();
            }
        }

        internal void RemoveChildDocType(DocumentType docType) {
            _documentTypes.Remove(docType);
            if (_ownerProject.SortDocumentTypes) {
                _ownerProject.SortAllDocumentTypes();
            }
        }

        /// <summary>
        /// Raises event for nodes above
        /// </summary>
        /// <param name="docType"></param>
        internal void RaiseChildDocumentTypeRemovedEvent(DocumentType docType) {
            if (OnChildDocumentTypeRemoved != null) {
                DocTypeRemovedEventArgs e = new DocTypeRemovedEventArgs();
                e.DocumentTypeName = docType.Name;
                // Always false, because the event is raised on the parent of the removed type.
                // Nothing is raised when no handler is attached.
                e.IsRootDocumentType = false;
                OnChildDocumentTypeRemoved(this, e);
            }
        }

        internal void SortChildDocTypes() {
            _documentTypes.Sort();
        }

        /// <summary>
        /// Returns true if this docuemnt type is parent to the document type given as argument.
        /// Also works if the document type is more or less than one parent above in the tree hierarchy.
        /// </summary>
        /// <param name="childDocType">Checks if this document type is parent to the supplied document type.</param>
        /// <returns>Returns true if this docuemnt type is parent to the document type given as argument.
        /// Also works if the document type is more or less than one parent above in the tree hierarchy.</returns>
        public bool IsParentOf(DocumentType childDocType) {
            // This is true for any ancestor, not only the direct parent, and it recurses one level
            // up per call. It returns false for null and for a root argument.
            if (childDocType == null || childDocType.Parent == null) {
                return false;
            }
            if (childDocType.Parent == this) {
                return true;
            }
            return this.IsParentOf(childDocType.Parent);
        }

        /// <summary>
        /// Transfers data from the temporary storage in the DocuemntType object to the 
        /// actual IntegrationPropertyList.
        /// </summary>
        internal void InitializeIntegrationProperties(PropertySchema propertySchema) {
            // The temporary data is used once and cleared afterwards, so a second call passes null
            // data. The call recurses into the children, so calling it on each root type covers
            // the whole tree.
            _propertyList.Initialize(propertySchema.DocumentTypeProperties, null, _tmpProperties);
            _tmpProperties = null;

            foreach (DocumentType childDocType in _documentTypes) {
                childDocType.InitializeIntegrationProperties(propertySchema);
            }
        }

        #region IComparable Members

        /// <summary>
        /// A null argument sorts first, and a non-DocumentType throws. String.CompareTo is
        /// culture-sensitive, so the order can differ between cultures.
        /// </summary>
        public int CompareTo(object obj) {
            if (obj == null) {
                return 1;
            }
            DocumentType otherDocType = obj as DocumentType;
            if (otherDocType != null) {
                return this.CombinedDisplayName.CompareTo(otherDocType.CombinedDisplayName);
            }
            throw new ArgumentException("obj is not a DocumentType", "obj");
        }

        #endregion
    }
}
