using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Alnonex.Taldetro.Classification.ProjectDLL.Properties;

using Alnonex.Taldetro.Classification.Integration;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// Represents a project, holding all document types, classification modules and classifiers.
    /// </summary>
    public sealed class Project : IClassificationModuleCallback, IDisposable, IPageClassifier
    {
        /// <summary>
        /// License values as passed to AddFeatureLicense, kept per feature ID until a classifier or
        /// separator with that ID needs them.
        /// </summary>
        private class LicenseData
        {
            public string Username;
            public string Company;
            /// <summary>
            /// Kept as text; HasLicenseExpirationDate parses it as yyyy-MM-dd.
            /// </summary>
            public string ExpirationDate;
            public string Checksum1;
            public string Checksum2;
        }

        #region private member variables

        /// <summary>
        /// The mutex for guarding all structural changes to this project.
        /// </summary>
        private Mutex _structureMutex;

        ///////////////////////////////////////////////////////////////////////////////
        // The part for document types

        /// <summary>
        /// The list of all DocumentType nodes in the document type hierarchy.
        /// </summary>
        private ObservableCollection<DocumentType> _documentTypes;

        /// <summary>
        /// The read-only list of all DocumentType nodes in the document type hierarchy.
        /// </summary>
        private ReadOnlyObservableCollection<DocumentType> _readOnlyDocumentTypes;

        /// <summary>
        /// The map of all document types which maps a document type ID to a DocumentType object.
        /// </summary>
        private Dictionary<int, DocumentType> _ID2DocTypeMap;

        /// <summary>
        /// The map of all document types which maps a document type name to a DocumentType object.
        /// </summary>
        private Dictionary<string, DocumentType> _name2DocTypeMap;

        /// <summary>
        /// The current maximum document type index.
        /// </summary>
        private int _maxDocTypeID;

        /// <summary>
        /// The list of document type IDs that have been removed but are reserved for later use.
        /// </summary>
        private List<int> _releasedDocTypeIDs;

        /// <summary>
        /// The flag if document types shall be sorted lexicographically in all collections.
        /// </summary>
        private bool _sortDocumentTypes;

        /// <summary>
        /// The default classification result document type identifier.
        /// </summary>
        private int _defaultClassificationResult;

        /// <summary>
        /// Marks whether this project requires training prior to classification.
        /// </summary>
        private bool _requiresTraining = true;

        ///////////////////////////////////////////////////////////////////////////////
        // The part for classifiers

        /// <summary>
        /// The list of all classifiers in this project.
        /// </summary>
        private ObservableCollection<IClassifier> _classifierList;

        /// <summary>
        /// The read-only list of all classifiers in this project.
        /// </summary>
        private ReadOnlyObservableCollection<IClassifier> _readOnlyClassifierList;

        /// <summary>
        /// The number of pages from the beginning of a document to feed into a classifier for textual training.
        /// </summary>
        private int _contentTrainingStartPages;

        /// <summary>
        /// The number of pages from the end of a document to feed into a classifier for textual training.
        /// </summary>
        private int _contentTrainingEndPages;

        /// <summary>
        /// The number of pages from the beginning of a document to feed into a classifier for layout training.
        /// </summary>
        private int _layoutTrainingStartPages;

        /// <summary>
        /// The number of pages from the end of a document to feed into a classifier for layout training.
        /// </summary>
        private int _layoutTrainingEndPages;

        ///////////////////////////////////////////////////////////////////////////////
        // The part for classification modules

        /// <summary>
        /// The list of all classification modules in this project.
        /// </summary>
        private ObservableCollection<IClassificationModule> _classificationModules;

        /// <summary>
        /// The read-only list of all classification modules in this project.
        /// </summary>
        private ReadOnlyObservableCollection<IClassificationModule> _readOnlyClassificationModules;

        /// <summary>
        /// The page handling for single page or complete document processing.
        /// </summary>
        private ClassificationPageHandling _pageHandling;

        /// <summary>
        /// The number of pages from the beginning of a document to feed into a classifier for layout classification.
        /// </summary>
        private int _layoutStartPagesToClassify = 1;

        /// <summary>
        /// The number of pages from the end of a document to feed into a classifier for layout classification.
        /// </summary>
        private int _layoutEndPagesToClassify;

        /// <summary>
        /// The number of pages from the beginning of a document to feed into a classifier for content classification.
        /// </summary>
        private int _contentStartPagesToClassify = 1;

        /// <summary>
        /// The number of pages from the end of a document to feed into a classifier for content classification.
        /// </summary>
        private int _contentEndPagesToClassify;

        /// <summary>
        /// If set to true then all pages of a document will be merged into a single pseudo page for content text classification.
        /// </summary>
        private bool _contentMergePagesText;


        ///////////////////////////////////////////////////////////////////////////////
        // The part for document separation

        /// <summary>
        /// The document separator (or null, if document separation is not to be used in this project).
        /// </summary>
        private ISeparator _documentSeparator;

        /// <summary>
        /// Marks whether the project will use document separation (true) or not (false).
        /// </summary>
        private bool _enableDocumentStructuring;

        /// <summary>
        /// Marks whether the project was successfully trained with document separation (true) or not (false).
        /// </summary>
        private bool _isTrainedWithDocumentStructuring;

        /// <summary>
        /// The page sequence validation of this project.
        /// </summary>
        private PageSequenceValidation _pageSequenceValidation;

        ///////////////////////////////////////////////////////////////////////////////
        // The part for licensing

        /// <summary>
        /// The list of activation licenses that are registered with this project.
        /// </summary>
        private Dictionary<int, LicenseData> _activationLicenses;

        /// <summary>
        /// The username who owns the end user license.
        /// </summary>
        private string _endUserName = "";

        /// <summary>
        /// The checksum used when activating an end user license via license file.
        /// </summary>
        private string _partnerChecksum = "";

        /// <summary>
        /// The partner company name used when activating an end user license via license file.
        /// </summary>
        private string _partnerCompanyName = "";

        /// <summary>
        /// The expiration date of the currently registered end user license.
        /// </summary>
        private DateTime _endUserExpirationDate = DateTime.MaxValue;

        ///////////////////////////////////////////////////////////////////////////////
        // The part for integration data

        /// <summary>
        /// The property schema which is used to configure all project and document type specific properties.
        /// </summary>
        private PropertySchema _propertySchema;

        /// <summary>
        /// The serialized JSON string of the currently used property schema (or an empty string
        /// if no property schema is in use).
        /// </summary>
        private string _propertySchemaJSON;

        /// <summary>
        /// The list of all project properties.
        /// </summary>
        private IntegrationPropertyList _propertyList;

        /// <summary>
        /// A temporary object for property loading.
        /// </summary>
        private List<_PropertyData> _tmpProperties;

        /// <summary>
        /// The scripting helper object.
        /// </summary>
        private CustomExtensionExecutor _customExtensionExecutor;

        #endregion

        #region private constants

        /// <summary>
        /// The filename of the general project settings within the package.
        /// </summary>
        private const string ProjectSettingsURL = "/ProjectSettings.xml";

        /// <summary>
        /// The filename of the document types within the package.
        /// </summary>
        private const string DocTypePartURL = "/DocumentTypes.xml";

        /// <summary>
        /// The filename of the classification module XML snippets within the package.
        /// </summary>
        private const string ClsModulesXmlURL = "/ClsModules/ClsModule{0}.xml";

        /// <summary>
        /// The filename of the classification module package path within the package.
        /// </summary>
        private const string ClsModulesPackagePathURL = "/ClsModules/ClsModule{0}/";

        /// <summary>
        /// The filename of the separator XML properties within the package.
        /// </summary>
        private const string SeparatorXmlURL = "/Separator/properties.xml";

        /// <summary>
        /// The filename of the separator binary within the package.
        /// </summary>
        private const string SeparatorBinaryURL = "/Separator/binary.dat";

        /// <summary>
        /// The filename of the page sequence validation binary within the package.
        /// </summary>
        private const string PageSequenceBinaryURL = "/PageSequence/binary.dat";

        /// <summary>
        /// The current major version of a project.
        /// </summary>
        private const int ProjectMajorVersion = 1;

        /// <summary>
        /// The current minor version of a project.
        /// </summary>
        private const int ProjectMinorVersion = 0;

        #endregion

        #region public constants

        /// <summary>
        /// The major version of the project classification structure.
        /// </summary>
        public const int MajorVersion = 2;

        /// <summary>
        /// The minor version of the project classification structure.
        /// </summary>
        public const int MinorVersion = 1;

        #endregion

        #region static variables

        /// <summary>
        /// The dictionary containing all registered factories.
        /// </summary>
        private static Dictionary<string, CreateClassificationModuleHandler> _classificationModuleFactories;

        #endregion

        #region constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public Project()
        {
            // Initialize all member variables.
            InitializeMembers();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="docTypeDictionary">A dictionary which maps from all document type names to document type IDs.</param>
        public Project(Dictionary<string, int> docTypeDictionary)
        {
            if (docTypeDictionary == null)
            {
                throw new ArgumentNullException("docTypeDictionary");
            }

            // Initialize all member variables.
            InitializeMembers();

            foreach (KeyValuePair<string, int> docType
                in docTypeDictionary)
            {
                string docTypeName = docType.Key;
                int docTypeId = docType.Value;

                // IDs come from the caller. A repeated ID makes Dictionary.Add throw inside.
                AddDocumentType(docTypeName, docTypeId, null);
                // Gaps are not added to the released IDs. Example: IDs 2 and 5 make the next
                // generated ID 6.
                if (docTypeId > _maxDocTypeID)
                {
                    _maxDocTypeID = docTypeId;
                }
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="docTypeHierarchy">A restored document type hierarchy.</param>
        public Project(DocumentHierarchyRoot docTypeHierarchy)
        {
            if (docTypeHierarchy == null)
            {
                throw new ArgumentNullException("docTypeHierarchy");
            }

            // Initialize all member variables.
            InitializeMembers();

            foreach (DocumentHierarchyItem item in docTypeHierarchy.Children)
            {
                string docTypeName = item.Name;
                int docTypeId = item.ID;

                // Add item to the top-level
                DocumentType newDocType = AddDocumentType(docTypeName, docTypeId, null);
                // Same ID rule as in the dictionary constructor, applied to every level of the
                // hierarchy.
                if (docTypeId > _maxDocTypeID)
                {
                    _maxDocTypeID = docTypeId;
                }

                // Now add all children
                AddDocumentTypeHierarchy(item, newDocType);
            }
        }

        /// <summary>
        /// The read-only wrappers stay bound to these collection instances, so the collections are
        /// only ever cleared, never replaced.
        /// </summary>
        private void InitializeMembers()
        {
            _documentTypes = new ObservableCollection<DocumentType>();
            _readOnlyDocumentTypes = new ReadOnlyObservableCollection<DocumentType>(_documentTypes);
            _ID2DocTypeMap = new Dictionary<int, DocumentType>();
            _name2DocTypeMap = new Dictionary<string, DocumentType>();
            // An unnamed mutex, local to this process and reentrant for the owning thread.
            _structureMutex = new Mutex();
            _releasedDocTypeIDs = new List<int>();
            _sortDocumentTypes = true;
            _defaultClassificationResult = 0;

            _classifierList = new ObservableCollection<IClassifier>();
            _readOnlyClassifierList = new ReadOnlyObservableCollection<IClassifier>(_classifierList);

            _classificationModules = new ObservableCollection<IClassificationModule>();
            _readOnlyClassificationModules = new ReadOnlyObservableCollection<IClassificationModule>(_classificationModules);

            _activationLicenses = new Dictionary<int, LicenseData>();

            // By default only the first page is used for both content and layout training.
            _contentTrainingStartPages = 1;
            _contentTrainingEndPages = 0;
            _layoutTrainingStartPages = 1;
            _layoutTrainingEndPages = 0;

            _enableDocumentStructuring = false;
            _isTrainedWithDocumentStructuring = false;
            _pageSequenceValidation = new PageSequenceValidation(this);

            _propertyList = new IntegrationPropertyList();

            _customExtensionExecutor = new CustomExtensionExecutor(this);
        }

        #endregion

        #region private methods

        #region General Project Information

        private _GeneralProjectData GetProjectData()
        {
            _GeneralProjectData projData = new _GeneralProjectData();

            projData.MajorVersion = ProjectMajorVersion;
            projData.MinorVersion = ProjectMinorVersion;
            projData.RequiresTraining = _requiresTraining;

            projData.LayoutStartPagesToClassify = _layoutStartPagesToClassify;
            projData.LayoutEndPagesToClassify = _layoutEndPagesToClassify;
            projData.ContentStartPagesToClassify = _contentStartPagesToClassify;
            projData.ContentEndPagesToClassify = _contentEndPagesToClassify;
            projData.ContentMergePagesText = _contentMergePagesText;

            projData.ContentTrainingStartPages = _contentTrainingStartPages;
            projData.ContentTrainingEndPages = _contentTrainingEndPages;
            projData.LayoutTrainingStartPages = _layoutTrainingStartPages;
            projData.LayoutTrainingEndPages = _layoutTrainingEndPages;

            projData.DefaultClassificationResult = _defaultClassificationResult;

            projData.EnableDocumentSeparation = _enableDocumentStructuring;
            projData.IsTrainedWithDocumentSeparation = _isTrainedWithDocumentStructuring;

            if (_documentSeparator != null)
                projData.DocumentSeparationTypeName = _documentSeparator.SeparatorType;

            // This list fixes the order in which Load recreates the modules.
            projData.ClsModuleTypes = new List<string>();
            foreach (IClassificationModule clsModule in _classificationModules)
            {
                projData.ClsModuleTypes.Add(clsModule.ModuleTypeName);
            }

            // Without properties the list stays null.
            if (_propertyList != null && _propertyList.Count > 0)
            {
                projData.Properties = new List<_PropertyData>();
                for (int i = 0; i < _propertyList.Count; i++)
                {
                    projData.Properties.Add(_propertyList[i].GetPropertyData());
                }
            }
            projData.PropertySchemaJSON = _propertySchemaJSON;

            _customExtensionExecutor.FillProjectData(ref projData);

            return projData;
        }

        private void ApplyProjectData(_GeneralProjectData projData)
        {
            _requiresTraining = projData.RequiresTraining;
            _defaultClassificationResult = projData.DefaultClassificationResult;

            // Nullable page settings missing from the file keep their current values.
            if (projData.LayoutStartPagesToClassify != null)
                _layoutStartPagesToClassify = projData.LayoutStartPagesToClassify.Value;
            if (projData.LayoutEndPagesToClassify != null)
                _layoutEndPagesToClassify = projData.LayoutEndPagesToClassify.Value;
            if (projData.ContentStartPagesToClassify != null)
                _contentStartPagesToClassify = projData.ContentStartPagesToClassify.Value;
            if (projData.ContentEndPagesToClassify != null)
                _contentEndPagesToClassify = projData.ContentEndPagesToClassify.Value;
            if (projData.ContentMergePagesText != null)
                _contentMergePagesText = projData.ContentMergePagesText.Value;

            if (projData.ContentTrainingStartPages != null)
                _contentTrainingStartPages = projData.ContentTrainingStartPages.Value;
            if (projData.ContentTrainingEndPages != null)
                _contentTrainingEndPages = projData.ContentTrainingEndPages.Value;
            if (projData.LayoutTrainingStartPages != null)
                _layoutTrainingStartPages = projData.LayoutTrainingStartPages.Value;
            if (projData.LayoutTrainingEndPages != null)
                _layoutTrainingEndPages = projData.LayoutTrainingEndPages.Value;

            _enableDocumentStructuring = projData.EnableDocumentSeparation;
            _isTrainedWithDocumentStructuring = projData.IsTrainedWithDocumentSeparation;

            // A separator is recreated only when structuring is enabled; otherwise no separator
            // data is loaded.
            if (_enableDocumentStructuring && !string.IsNullOrEmpty(projData.DocumentSeparationTypeName))
            {
                _documentSeparator = ClassifierFactory.CreateSeparator(projData.DocumentSeparationTypeName);
                // Activate the separator license already at this point.
                ActivateSeparatorLicense(_documentSeparator);
            }

            // Property values are kept until LoadIntegrationProperties can match them against the
            // schema.
            _tmpProperties = projData.Properties;
            _propertySchemaJSON = projData.PropertySchemaJSON;

            _customExtensionExecutor.ApplyProjectData(ref projData);

        }
        #endregion

        #region Document types
        /// <summary>
        /// Recursively adds all nodes from the restored document type hierarchy.
        /// </summary>
        /// <param name="parentItem">The parent tree item with its properties. Will be added in this method.</param>
        /// <param name="parentDocType">The created DocumentType object for the parent item.</param>
        private void AddDocumentTypeHierarchy(DocumentHierarchyItem parentItem, DocumentType parentDocType)
        {
            foreach (DocumentHierarchyItem item in parentItem.Children)
            {
                string docTypeName = item.Name;
                int docTypeId = item.ID;
                DocumentType newDocType = AddDocumentType(docTypeName, docTypeId, parentDocType);
                if (docTypeId > _maxDocTypeID)
                {
                    _maxDocTypeID = docTypeId;
                }
                AddDocumentTypeHierarchy(item, newDocType);
            }
        }

        #endregion
        #endregion

        #region interface IClassificationModuleCallback
        /// <summary>
        /// This method is called after a new classifier was added to a classification module.
        /// </summary>
        /// <param name="sender">The sender of the message (the classification module).</param>
        /// <param name="newClassifier">The newly added classifier.</param>
        /// <remarks>This method is typically used to update the classifier list of this project.</remarks>
        public void AfterClassifierAdded(IClassificationModule sender, IClassifier newClassifier)
        {
            if (newClassifier == null)
            {
                throw new ArgumentNullException("newClassifier");
            }
            _classifierList.Add(newClassifier);

            // A classifier added after AddFeatureLicense is activated here from the stored data,
            // provided the end user license has not expired.
            if (newClassifier.RequiresLicenseActivation())
            {
                // Check if the license is already activated
                int licenseFeature = newClassifier.GetLicenseID();

                LicenseData licData;
                if (_activationLicenses.TryGetValue(licenseFeature, out licData))
                {
                    if (_endUserExpirationDate > DateTime.Now)
                    {
                        newClassifier.ActivateClassifierLicense(licData.Username, licData.Company,
                                                                licData.ExpirationDate, licData.Checksum1,
                                                                licData.Checksum2);
                    }
                }
            }
        }

        /// <summary>
        /// This method is called before a classifier is removed from a classification module.
        /// </summary>
        /// <param name="sender">The sender of the message (the classification module).</param>
        /// <param name="removedClassifer">The classifier that is going to be removed.</param>
        /// <remarks>This method is typically used to remove the classifier from the classifier list of this project.</remarks>
        public void BeforeClassifierRemoved(IClassificationModule sender, IClassifier removedClassifer)
        {
            _classifierList.Remove(removedClassifer);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Occurs when a document has been trained and provides the name of the classification module,
        /// the maximum number of documents used for training and the overall index of the currently
        /// trained document.
        /// </summary>
        public event EventHandler<ClassifierTrainedEventArgs> DocumentTrained;

        /// <summary>
        /// Occurs when a document has been classified.
        /// </summary>
        public event EventHandler<DocumentClassifiedEventArgs> DocumentClassified;

        /// <summary>
        /// This event is fired if a document type is removed from this project.
        /// </summary>
        public event EventHandler<DocTypeRemovedEventArgs> OnDocumentTypeRemoved;

        private void Dispose(bool disposing)
        {
            // There is no finalizer, so only the disposing path releases anything.
            if (disposing)
            {
                if (_customExtensionExecutor != null)
                {
                    _customExtensionExecutor.Dispose();
                    _customExtensionExecutor = null;
                }
                _structureMutex.Close();
                _structureMutex = null;
            }
        }

        /// <summary>
        /// Releases the custom extension executor and the structure mutex of this project.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Registers a factory method for classification modules of a specified type.
        /// </summary>
        /// <param name="clsModuleTypeName">The type name of the classification module type.</param>
        /// <param name="newHandler">The creation handler for a new classification module of the specified type.</param>
        public static void RegisterClassificationModuleFactory(string clsModuleTypeName, CreateClassificationModuleHandler newHandler)
        {
            // Registering the same handler again is ignored. A different handler for a known name
            // makes Dictionary.Add throw.
            if (_classificationModuleFactories.ContainsKey(clsModuleTypeName) && _classificationModuleFactories[clsModuleTypeName] == newHandler)
            {
                // Already registered.
                return;
            }
            _classificationModuleFactories.Add(clsModuleTypeName, newHandler);
        }

        private IClassificationModule CreateClassificationModule(string clsModuleType)
        {
            if (_classificationModuleFactories.ContainsKey(clsModuleType))
            {
                return _classificationModuleFactories[clsModuleType](this);
            }
            throw new ArgumentException(String.Format("The specified classification module type \"{0}\" is not registered.", clsModuleType));
        }

        /// <summary>
        /// Unloads all classifier modules that support unloading.
        /// </summary>
        /// <remarks>This can be used to dispose all unmanaged resources held by a classifier.</remarks>
        public void Unload()
        {
            // Only classifiers that support unloading are touched; the modules stay in the
            // project.
            foreach (IClassificationModule clsModule in this._classificationModules)
            {
                foreach (IClassifier clsBase in clsModule.Classifiers)
                {
                    if (clsBase.SupportsUnload())
                    {
                        clsBase.Unload();
                    }
                }
            }
        }

        /// <summary>
        /// Removes all document types from this project and clears all classification modules.
        /// </summary>
        public void Clear()
        {
            _structureMutex.WaitOne();
            try
            {
                // _maxDocTypeID is also reset below, so new IDs start again at 1.
                _documentTypes.Clear();
                _ID2DocTypeMap.Clear();
                _name2DocTypeMap.Clear();
                _releasedDocTypeIDs.Clear();

                // Classifiers are unloaded before their module is cleared.
                foreach (IClassificationModule clsModule in this._classificationModules)
                {
                    foreach (IClassifier clsBase in clsModule.Classifiers)
                    {
                        if (clsBase.SupportsUnload())
                        {
                            clsBase.Unload();
                        }
                    }
                    clsModule.Clear();
                }

                _classificationModules.Clear();
                _classifierList.Clear();
                _maxDocTypeID = 0;

                // Also unset document separation
                ClearSeparation();
                _pageSequenceValidation.ClearPageSequenceRules();

                // A new list rather than a cleared one, so Properties never returns null.
                _propertyList = new IntegrationPropertyList();

                _propertySchemaJSON = null;
                _tmpProperties = null;
            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        private void ClearSeparation()
        {
            if (_documentSeparator != null)
            {
                _documentSeparator = null;
            }
            _enableDocumentStructuring = false;
            _isTrainedWithDocumentStructuring = false;
        }

        /// <summary>
        /// Adds a new document type to this project.
        /// </summary>
        /// <param name="docTypeName">The name of the document type.</param>
        /// <param name="parentDocType">The parent document type (pass null for a new top level document type).</param>
        /// <returns>The new document type with its automatically generated document type ID.</returns>
        /// <remarks>Consider the <see cref="DocumentTypes">collection of top level document types</see> for further
        /// management of the all child document types.</remarks>
        public DocumentType AddDocumentType(string docTypeName, DocumentType parentDocType)
        {
            if (docTypeName == null)
            {
                throw new ArgumentNullException("docTypeName");
            }

            // Names are trimmed before every check, so " Invoice " and "Invoice" collide. The
            // comparison is case-sensitive.
            string trimmedDocTypeName = docTypeName.Trim();

            try
            {
                _structureMutex.WaitOne();

                if (String.IsNullOrEmpty(trimmedDocTypeName))
                {
                    throw new ArgumentException("A document type name must not be empty.");
                }

                if (_name2DocTypeMap.ContainsKey(trimmedDocTypeName))
                {
                    throw new ArgumentException(
                        String.Format("A document type with the name {0} does already exist.", trimmedDocTypeName), "docTypeName");
                }

                if (parentDocType != null)
                {
                    if (parentDocType.OwnerProject != this)
                    {
                        throw new ArgumentException(
                            "Invalid parent document type passed. It doesn't belong to this project.");
                    }
                }

                // Released IDs are reused before new ones are allocated.
                int newDocTypeId = GetNextAvailableDocTypeID();
                DocumentType newDocType = AddDocumentType(trimmedDocTypeName, newDocTypeId, parentDocType);
                // New document types need properties as well, but only document type properties can be added.
                if (_propertySchema != null)
                {
                    newDocType.InitializeIntegrationProperties(_propertySchema);
                }
                return newDocType;
            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Renames an existing document type.
        /// </summary>
        /// <param name="oldName">The old name of the document type.</param>
        /// <param name="newName">The new name of the document type.</param>
        public void RenameDocumentType(string oldName, string newName)
        {
            if (oldName == null)
            {
                throw new ArgumentNullException("oldName");
            }

            if (newName == null)
            {
                throw new ArgumentNullException("newName");
            }

            string trimmedOldDocTypeName = oldName.Trim();
            string trimmedNewDocTypeName = newName.Trim();

            try
            {
                _structureMutex.WaitOne();

                if (String.IsNullOrEmpty(trimmedOldDocTypeName) || String.IsNullOrEmpty(trimmedNewDocTypeName))
                {
                    throw new ArgumentException("A document type name must not be empty.");
                }

                // Only the new name is checked for characters that are invalid in paths or file
                // names.
                if (trimmedNewDocTypeName.IndexOfAny(Path.GetInvalidPathChars()) != -1 ||
                    trimmedNewDocTypeName.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
                {
                    throw new ArgumentException(String.Format("The document type name {0} contains invalid characters.", trimmedNewDocTypeName));
                }

                if (!_name2DocTypeMap.ContainsKey(trimmedOldDocTypeName))
                {
                    throw new ArgumentException(String.Format("The document type name {0} doesn't exist.", trimmedOldDocTypeName));
                }

                // Renaming to the current name also fails here, since the new name is found in the
                // map.
                if (_name2DocTypeMap.ContainsKey(trimmedNewDocTypeName))
                {
                    throw new ArgumentException(String.Format("The document type name {0} already exists.", trimmedNewDocTypeName));
                }

                DocumentType docType = _name2DocTypeMap[trimmedOldDocTypeName];

                // Only the name map is rekeyed; the ID map is unaffected.
                docType.Name = trimmedNewDocTypeName;
                _name2DocTypeMap.Remove(trimmedOldDocTypeName);
                _name2DocTypeMap.Add(trimmedNewDocTypeName, docType);

                if (_sortDocumentTypes)
                {
                    SortAllDocumentTypes();
                }
            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Moves a document type with its child document types to a new parent.
        /// </summary>
        /// <param name="docTypeToMove">The document type to move (not null).</param>
        /// <param name="newParent">The new parent document type (or null if the document type should be put to
        /// the top level).</param>
        public void MoveDocumentType(DocumentType docTypeToMove, DocumentType newParent)
        {
            if (docTypeToMove == null)
            {
                throw new ArgumentNullException("docTypeToMove");
            }

            if (docTypeToMove.OwnerProject != this)
            {
                throw new ArgumentException("Invalid document type passed. It doesn't belong to this project.");
            }

            if (newParent != null)
            {
                if (newParent.OwnerProject != this)
                {
                    throw new ArgumentException("Invalid parent document type passed. It doesn't belong to this project.");
                }

                // Moving a doc type below one of its own descendants would cut that branch off
                // from the tree.
                if (docTypeToMove.IsParentOf(newParent))
                {
                    throw new ArgumentException("Cannot move a document type below of a child.");
                }
            }

            DocumentType parentDocType = docTypeToMove.Parent;

            // Same parent: nothing to do and no re-sort.
            if (parentDocType == newParent)
            {
                // No need to move if the document type is already a child of the new parent.
                return;
            }

            // Validation ran without the mutex; only the relinking is guarded.
            try
            {
                _structureMutex.WaitOne();

                // First, remove doc type from its current parent.
                if (parentDocType == null)
                {
                    _documentTypes.Remove(docTypeToMove);
                }
                else
                {
                    parentDocType.RemoveChildDocType(docTypeToMove);
                }

                // Now, add to the new parent.
                if (newParent == null)
                {
                    _documentTypes.Add(docTypeToMove);
                }
                else
                {
                    newParent.AddChildDocType(docTypeToMove);
                }

                // Set parent property.
                docTypeToMove.Parent = newParent;

                if (this._sortDocumentTypes)
                {
                    SortAllDocumentTypes();
                }
            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Removes a document type from this project.
        /// </summary>
        /// <param name="docTypeName">The name of the document type.</param>
        public void RemoveDocumentType(string docTypeName)
        {
            if (docTypeName == null)
            {
                throw new ArgumentNullException("docTypeName");
            }

            string trimmedDocTypeName = docTypeName.Trim();

            try
            {
                _structureMutex.WaitOne();

                if (String.IsNullOrEmpty(trimmedDocTypeName))
                {
                    throw new ArgumentException("A document type name must not be empty.");
                }

                if (!_name2DocTypeMap.ContainsKey(trimmedDocTypeName))
                {
                    throw new ArgumentException(String.Format("The document type name {0} doesn't exist.", trimmedDocTypeName));
                }

                DocumentType docType = _name2DocTypeMap[trimmedDocTypeName];
                // Children are removed along with their parent. This nested call does not take the
                // mutex again.
                RemoveDocumentType(docType);

            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Gets a document type object by its document type ID.
        /// </summary>
        /// <param name="documentTypeID">The ID of a document type.</param>
        /// <returns>The specified document type object.</returns>
        public DocumentType GetDocumentTypeByID(int documentTypeID)
        {
            DocumentType docType;
            if (_ID2DocTypeMap.TryGetValue(documentTypeID, out docType))
            {
                return docType;
            }
            throw new ArgumentException(String.Format("There is no document type with the ID {0} in this project.", documentTypeID));
        }

        /// <summary>
        /// Checks if this project contains a document type object with the specified document type ID.
        /// </summary>
        /// <param name="documentTypeID">The specified document type ID.</param>
        /// <returns>Returns true if a document type with this ID exists in this project, false if this project
        /// does not contain a document type with this ID.</returns>
        public bool ContainsDocumentTypeID(int documentTypeID)
        {
            return _ID2DocTypeMap.ContainsKey(documentTypeID);
        }

        /// <summary>
        /// Gets a document type object by its document type name.
        /// </summary>
        /// <param name="documentTypeName">The name of a document type.</param>
        /// <returns>The specified document type object.</returns>
        public DocumentType GetDocumentTypeByName(string documentTypeName)
        {
            DocumentType docType;
            // Names are looked up as stored, i.e. trimmed and case-sensitive.
            if (_name2DocTypeMap.TryGetValue(documentTypeName, out docType))
            {
                return docType;
            }
            throw new ArgumentException(String.Format("There is no document type with the name {0} in this project.", documentTypeName));
        }

        /// <summary>
        /// Checks if this project contains a document type object with the specified document type name.
        /// </summary>
        /// <param name="documentTypeName">The specified document type name.</param>
        /// <returns>Returns true if a document type with this name exists in this project, false if this project
        /// does not contain a document type with this name.</returns>
        public bool ContainsDocumentTypeName(string documentTypeName)
        {
            return _name2DocTypeMap.ContainsKey(documentTypeName);
        }

        /// <summary>
        /// Gets the total number of document types in this project.
        /// </summary>
        public int TotalDocumentTypeCount
        {
            get
            {
                // Counts every level of the tree, not only top level doc types.
                return _name2DocTypeMap.Count;
            }
        }

        /// <summary>
        /// Merges document types from a dictionary.
        /// </summary>
        /// <param name="docTypeDictionary">A dictionary which maps from all document type names to document type IDs.</param>
        /// <param name="ignoreDuplicates">A boolean indicating whether documents type names or document type ids
        /// that are already in the current project shall be simply ignored (true) or whether an ArgumentException
        /// shall be thrown (false).</param>
        public void MergeDocumentTypesFromDictionary(Dictionary<string, int> docTypeDictionary, bool ignoreDuplicates)
        {
            if (docTypeDictionary == null)
            {
                throw new ArgumentNullException("docTypeDictionary");
            }

            try
            {
                _structureMutex.WaitOne();

                // All entries are checked before anything is added, so an error leaves the project
                // unchanged.
                if (!ignoreDuplicates)
                {
                    foreach (KeyValuePair<string, int> idx in docTypeDictionary)
                    {
                        if (_name2DocTypeMap.ContainsKey(idx.Key.Trim()))
                        {
                            throw new ArgumentException(String.Format("A document type with the name {0} already exists in this project.", idx.Key));
                        }
                        if (_ID2DocTypeMap.ContainsKey(idx.Value))
                        {
                            throw new ArgumentException(String.Format("A document type with the ID {0} already exists in this project.", idx.Value.ToString()));
                        }
                    }
                }

                foreach (KeyValuePair<string, int> idx in docTypeDictionary)
                {
                    string docTypeName = idx.Key.Trim();
                    int docTypeId = idx.Value;
                    // Entries that clash with the project or with an earlier entry of the same
                    // dictionary are skipped. Two names with one ID add only the one enumerated
                    // first.
                    if (!_name2DocTypeMap.ContainsKey(docTypeName) && !_ID2DocTypeMap.ContainsKey(idx.Value))
                    {
                        AddDocumentType(docTypeName, docTypeId, null);
                        if (docTypeId > _maxDocTypeID)
                        {
                            _maxDocTypeID = docTypeId;
                        }
                    }
                }
            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Exports all document types as a dictionary.
        /// </summary>
        /// <returns>The dictionary mapping all document type names to document type IDs.</returns>
        public Dictionary<string, int> ExportDocumentTypeDictionary()
        {
            // Includes nested doc types, since the name map is flat.
            Dictionary<string, int> docTypeDictionary = new Dictionary<string, int>();
            foreach (KeyValuePair<string, DocumentType> keyValue
                in _name2DocTypeMap)
            {
                docTypeDictionary.Add(keyValue.Key, keyValue.Value.DocTypeID);
            }
            return docTypeDictionary;
        }

        /// <summary>
        /// Adds a new classification module to this project.
        /// </summary>
        /// <param name="name">The name of the classification module.</param>
        /// <param name="moduleType">The type of the classification module.</param>
        public IClassificationModule AddClassificationModule(string name, ClassificationModuleType moduleType)
        {
            IClassificationModule clsModule;
            switch (moduleType)
            {
                case ClassificationModuleType.SimpleClassificationModule:
                    clsModule = new SimpleClassificationModule(this);
                    // The name is set before the module enters the observable collection.
                    clsModule.Name = name;
                    _classificationModules.Add(clsModule);
                    break;

                case ClassificationModuleType.ParallelClassificationModule:
                    clsModule = new ParallelClassificationModule(this);
                    clsModule.Name = name;
                    _classificationModules.Add(clsModule);
                    break;

                case ClassificationModuleType.ScriptedClassificationModule:
                    throw new NotImplementedException(
                        "ScriptedClassificationModule not yet implemented");
                default:
                    throw new ArgumentException("Unknown module type");
            }
            return clsModule;
        }

        /// <summary>
        /// Removes the specified classification module from this project.
        /// </summary>
        /// <param name="classificationModule">The classification module instance to remove from this project.</param>
        public void RemoveClassificationModule(IClassificationModule classificationModule)
        {
            if (classificationModule == null)
            {
                throw new ArgumentNullException("classificationModule");
            }
            // Checked before the mutex is taken.
            if (!_classificationModules.Contains(classificationModule))
            {
                throw new ArgumentException("This project doesn't contain the specified classification module.");
            }

            try
            {
                _structureMutex.WaitOne();

                // The module is cleared before it leaves the collection.
                classificationModule.Clear();
                _classificationModules.Remove(classificationModule);
            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Removes the classification module at the specified index from this project.
        /// </summary>
        /// <param name="index">The index of the classification module.</param>
        /// <remarks>The first classification module has the index 0, the second one the index
        /// 1 etc.</remarks>
        public void RemoveClassificationModuleAt(int index)
        {
            if (index < 0 || index >= this._classificationModules.Count)
            {
                throw new ArgumentException(String.Format("Invalid index {0} for classification module specified.", index));
            }
            RemoveClassificationModule(this._classificationModules[index]);
        }

        /// <summary>
        /// Moves a classification module from one to another index.
        /// </summary>
        /// <param name="oldIndex">The old index of the classification module.</param>
        /// <param name="newIndex">The new index of the classification module.</param>
        public void MoveClassificationModule(int oldIndex, int newIndex)
        {
            if (oldIndex < 0 || oldIndex >= this._classificationModules.Count)
            {
                throw new ArgumentOutOfRangeException("oldIndex", String.Format("Invalid oldIndex {0} specified for classification module.", oldIndex));
            }

            if (newIndex < 0 || newIndex >= this._classificationModules.Count)
            {
                throw new ArgumentOutOfRangeException("newIndex", String.Format("Invalid toIndex {0} specified for classification module.", newIndex));
            }

            try
            {
                this._structureMutex.WaitOne();

                // Order matters: classification stops at the first module that classifies.
                this._classificationModules.Move(oldIndex, newIndex);
            }
            finally
            {
                this._structureMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Batch trains the initial classification.
        /// </summary>
        /// <param name="trainingSet">The set of documents used for training.</param>
        public void TrainClassification(DocumentSet trainingSet)
        {
            foreach (IClassificationModule clsModule in this._classificationModules)
            {
                foreach (IClassifier clsBase in clsModule.Classifiers)
                {
                    if (clsBase.SupportsBatchTraining())
                    {
                        // The handler is detached in finally, so a classifier reused in a later
                        // training does not report progress twice.
                        EventHandler<ClassifierTrainedEventArgs> handler = classifier_DocumentTrained;
                        clsBase.DocumentTrained += handler;
                        try
                        {
                            clsBase.BatchTraining(trainingSet);
                        }
                        finally
                        {
                            clsBase.DocumentTrained -= handler;
                        }
                    }
                }
            }
        }

        #region Training methods

        /// <summary>
        /// Batch trains the initial classification.
        /// </summary>
        /// <param name="trainingSet">The set of documents used for training.</param>
        public void TrainClassification(TaggedTrainingSet trainingSet)
        {
            foreach (IClassificationModule clsModule in this._classificationModules)
            {
                // Separation classifiers are discarded on every training run and rebuilt below
                // only where needed.
                clsModule.ResetSeparationClassifiers();
                foreach (IClassifier clsBase in clsModule.Classifiers)
                {
                    if (clsBase.SupportsBatchTraining())
                    {
                        // Without structuring, all classifiers are trained on doc type IDs.
                        if (!this._enableDocumentStructuring)
                        {
                            if (clsModule.SupportsHierarchicalTraining && IsHierarchicalTrainingConfigured())
                            {
                                PerformHierarchicalTraining(trainingSet, clsModule, clsBase);
                            }
                            else
                            {
                                this.PerformFlatTraining(trainingSet, clsBase);
                            }
                            clsModule.IDMapping = IDMappingType.OriginalDocumentTypeIDs;
                        }
                        else if (clsBase.RequiresImageRepresentation())
                        {
                            TrainLayoutClassifierForDocumentSeparation(clsModule, clsBase, trainingSet);
                        }
                        else if (clsBase.RequiresTextRepresentation())
                        {
                            TrainContentClassifierForDocumentSeparation(clsModule, clsBase, trainingSet);
                        }
                    }
                }
            }

            if (this._enableDocumentStructuring && (this._documentSeparator != null))
            {
                // Set document type limitations.
                foreach (DocumentType docType in this._ID2DocTypeMap.Values)
                {
                    // Page count limits are handed to the separator for every doc type before its
                    // training starts.
                    this._documentSeparator.SetDocumentTypePageCount(docType.DocTypeID, docType.PageCountMode, docType.MinPageCount, docType.MaxPageCount);
                }

                if (this._documentSeparator.SupportsTraining())
                {
                    try
                    {
                        this._documentSeparator.TrainStructuring(trainingSet, this, this._maxDocTypeID, this.TrainingProgressCallback);
                    }
                    catch (ClassificationCanceledException)
                    {
                        // Cancel training silently
                        this._isTrainedWithDocumentStructuring = false;
                        return;
                    }
                }
            }

            // Reached only after a completed training. The trained flag follows the enable flag,
            // so a project without structuring is never marked as trained with it.
            this._isTrainedWithDocumentStructuring = this._enableDocumentStructuring;
        }

        private bool TrainingProgressCallback(string progressMessage, int progressIndex, int maxProgressCount)
        {
            // Returning true asks for cancellation. Without a subscriber, training always
            // continues.
            if (DocumentTrained != null)
            {
                ClassifierTrainedEventArgs e = new ClassifierTrainedEventArgs(progressMessage, progressIndex, maxProgressCount);
                DocumentTrained(this, e);
                if (e.Cancel)
                {
                    return true;
                }
            }

            return false;
        }

        private void TrainContentClassifierForDocumentSeparation(IClassificationModule clsModule, IClassifier classifier, TaggedTrainingSet trainingSet)
        {
            TaggedTrainingSet docTypeTrainingSet;
            // First, do the default training.
            if (clsModule.SupportsHierarchicalTraining && IsHierarchicalTrainingConfigured())
            {
                docTypeTrainingSet = PerformHierarchicalTraining(trainingSet, clsModule, classifier);
            }
            else
            {
                PerformFlatTraining(trainingSet, classifier);
                docTypeTrainingSet = trainingSet;
            }
            clsModule.IDMapping = IDMappingType.OriginalDocumentTypeIDs;

            // Then, sub-train fresh start and ending tags.
            foreach (int docTypeID in docTypeTrainingSet.AllDocumentTypeIDs)
            {
                // Only doc types that exist in the project and use content-based classification
                // get a separation classifier. ID 0 and below are skipped.
                if (docTypeID > 0 && this.ContainsDocumentTypeID(docTypeID) && GetDocumentTypeByID(docTypeID).UseContentBasedClassification)
                {
                    bool hasMultiPageDocuments = false;
                    TaggedTrainingSet singleDocTypeTS = new TaggedTrainingSet();
                    // All tags of this per doc type set go into one fresh revision.
                    TaggedRevision newRevision = singleDocTypeTS.IncrementRevision("initial revision", false, false);
                    // Construct a trainingSet that contains only start and ending tags for each document.
                    foreach (TaggedTrainingDocument td in trainingSet.GetTrainingDocuments(docTypeID))
                    {
                        // Train only tagged documents (either with tag or with default tag)
                        if (td.HasAnyTextTag || td.HasDefaultTag)
                        {
                            Document origDoc = td.OriginalDocument;
                            int pageCount = td.PageCount;
                            if (pageCount > 1)
                            {
                                hasMultiPageDocuments = true;
                            }

                            // Tag the first page, regardless if we have a multi-page document or not.
                            Document subDoc = new Document(origDoc, 0);
                            // These labels equal MapDocTypeIDToPageTypeID(1, pageType). Each doc
                            // type gets its own cloned classifier below, so the page type IDs need
                            // not be unique across doc types.
                            int pageDocTypeID = (pageCount == 1) ? (int)PageType.SinglePageType + 1 : (int)PageType.StartPageType + 1;
                            subDoc.AssignedDocumentTypeId = pageDocTypeID;

                            // Keys get the suffixes _end and _m_<index>, so each page becomes a
                            // distinct training document. Example: a four-page document with key A
                            // yields A (page 0), A_end (page 3), A_m_1 and A_m_2.
                            TaggedTrainingDocument ttd = new TaggedTrainingDocument(subDoc, td.Key);
                            ttd.AddTextTag(pageDocTypeID, newRevision.ID);
                            singleDocTypeTS.AddTrainingDocument(ttd);

                            if (pageCount > 1)
                            {
                                // Tag the last page.
                                subDoc = new Document(origDoc, pageCount - 1);
                                pageDocTypeID = (int)PageType.EndPageType + 1;
                                subDoc.AssignedDocumentTypeId = pageDocTypeID;

                                ttd = new TaggedTrainingDocument(subDoc, td.Key + "_end");
                                ttd.AddTextTag(pageDocTypeID, newRevision.ID);
                                singleDocTypeTS.AddTrainingDocument(ttd);
                            }
                            // Tag in-between pages.
                            for (int i = 1; i < pageCount - 1; i++)
                            {
                                subDoc = new Document(origDoc, i);
                                pageDocTypeID = (int)PageType.MiddlePageType + 1;
                                subDoc.AssignedDocumentTypeId = pageDocTypeID;

                                ttd = new TaggedTrainingDocument(subDoc, String.Format("{0}_m_{1}", td.Key, i));
                                ttd.AddTextTag(pageDocTypeID, newRevision.ID);
                                singleDocTypeTS.AddTrainingDocument(ttd);
                                
                            }
                        }
                    }
                    // A doc type whose tagged documents are all single pages trains no separation
                    // classifier.
                    if (hasMultiPageDocuments)
                    {
                        // Train with the single document type taggedTrainingSet
                        TrainSingleDocTypeWithContentForSeparation(docTypeID, singleDocTypeTS, clsModule, classifier);
                    }
                }
            }
        }

        private static void TrainSingleDocTypeWithContentForSeparation(int docTypeID, TaggedTrainingSet trainingSet, IClassificationModule clsModule, IClassifier classifier)
        {
            IClassifier singleClassifier = classifier.Clone();
            clsModule.AddSeparationClassifier(docTypeID, singleClassifier);
            DefaultContentFilter filter = new DefaultContentFilter();

            ClassifierTrainingSettings settings = new ClassifierTrainingSettings();
            // Every training document here is a single page, hence one start page and no end
            // pages.
            settings.StartPages = 1;
            settings.EndPages = 0;
            singleClassifier.BatchTraining(trainingSet, settings, filter);
        }

        private void TrainLayoutClassifierForDocumentSeparation(IClassificationModule clsModule, IClassifier classifier, TaggedTrainingSet trainingSet)
        {
            TaggedTrainingSet newTrainingSet;
            List<IdMappingItem> mappingList = new List<IdMappingItem>();
            // The layout classifier learns page type IDs. mappingList receives four entries per
            // doc type, each leading from a page type ID back to its doc type ID.
            newTrainingSet = this.CreateLayoutTrainingSetForSeparation(trainingSet, mappingList);

            EventHandler<ClassifierTrainedEventArgs> handler = classifier_DocumentTrained;
            classifier.DocumentTrained += handler;
            try
            {
                DefaultContentFilter filter = new DefaultContentFilter();

                ClassifierTrainingSettings settings = new ClassifierTrainingSettings();
                settings.StartPages = 1;
                settings.EndPages = 0;

                classifier.BatchTraining(newTrainingSet, settings, filter);
                // The mapping is set only after training returned. A throwing training leaves the
                // module's previous mapping and IDMapping in place.
                clsModule.SetIDMappingList(mappingList);
                clsModule.IDMapping = IDMappingType.PageTypeIDs;
            }
            finally
            {
                classifier.DocumentTrained -= handler;
            }
        }

        private TaggedTrainingSet CreateLayoutTrainingSetForSeparation(TaggedTrainingSet trainingSet, List<IdMappingItem> mappingList)
        {
            TaggedTrainingSet layoutTrainingSet = new TaggedTrainingSet();
            TaggedRevision newRevision = layoutTrainingSet.IncrementRevision("initial revision", false, false);
            foreach (int docTypeID in trainingSet.AllDocumentTypeIDs)
            {
                if (docTypeID > 0 && this.ContainsDocumentTypeID(docTypeID) && GetDocumentTypeByID(docTypeID).UseLayoutBasedClassification)
                {
                    // Example: doc type 2 maps page type IDs 5 to 8 back to 2.
                    mappingList.Add(new IdMappingItem() { FromID = MapDocTypeIDToPageTypeID(docTypeID, PageType.StartPageType), ToID = docTypeID });
                    mappingList.Add(new IdMappingItem() { FromID = MapDocTypeIDToPageTypeID(docTypeID, PageType.MiddlePageType), ToID = docTypeID });
                    mappingList.Add(new IdMappingItem() { FromID = MapDocTypeIDToPageTypeID(docTypeID, PageType.EndPageType), ToID = docTypeID });
                    mappingList.Add(new IdMappingItem() { FromID = MapDocTypeIDToPageTypeID(docTypeID, PageType.SinglePageType), ToID = docTypeID });

                    foreach (TaggedTrainingDocument td in trainingSet.GetTrainingDocuments(docTypeID))
                    {
                        // Train only documents with a layout tag set, or with default tag (single page documents).
                        if (td.HasImageTag || td.HasDefaultTag)
                        {
                            Document origDoc = td.OriginalDocument;
                            int pageCount = td.PageCount;

                            // Tag the first page, regardless if we have a multi-page document or not.
                            Document subDoc = new Document(origDoc, 0);
                            // A one-page document is labeled as a single page instead of a start
                            // page.
                            int pageDocTypeID = (pageCount == 1) ? MapDocTypeIDToPageTypeID(docTypeID, PageType.SinglePageType) : MapDocTypeIDToPageTypeID(docTypeID, PageType.StartPageType);
                            subDoc.AssignedDocumentTypeId = pageDocTypeID;
                            TaggedTrainingDocument ttd = new TaggedTrainingDocument(subDoc, td.Key);
                            ttd.AddImageTag(pageDocTypeID, newRevision.ID);
                            layoutTrainingSet.AddTrainingDocument(ttd);

                            if (pageCount > 1)
                            {
                                // Tag the last page.
                                subDoc = new Document(origDoc, pageCount - 1);
                                pageDocTypeID = MapDocTypeIDToPageTypeID(docTypeID, PageType.EndPageType);
                                subDoc.AssignedDocumentTypeId = pageDocTypeID;
                                ttd = new TaggedTrainingDocument(subDoc, td.Key + "_end");
                                ttd.AddImageTag(pageDocTypeID, newRevision.ID);
                                layoutTrainingSet.AddTrainingDocument(ttd);
                            }
                            // Tag in-between pages.
                            for (int i = 1; i < pageCount - 1; i++)
                            {
                                subDoc = new Document(origDoc, i);
                                pageDocTypeID = MapDocTypeIDToPageTypeID(docTypeID, PageType.MiddlePageType);
                                subDoc.AssignedDocumentTypeId = pageDocTypeID;
                                ttd = new TaggedTrainingDocument(subDoc, String.Format("{0}_m_{1}", td.Key, i));
                                ttd.AddImageTag(pageDocTypeID, newRevision.ID);
                                layoutTrainingSet.AddTrainingDocument(ttd);
                            }
                        }
                    }
                }
            }
            return layoutTrainingSet;
        }

        /// <summary>
        /// Maps a document type ID to corresponding start, middle, end and only page type IDs.
        /// </summary>
        /// <param name="docTypeID">The document type ID to map.</param>
        /// <param name="pageType">The type of page type to map to.</param>
        /// <returns>The mapped page type ID for the specified page type.</returns>
        /// <remarks>The document type is internally mapped according to this table:
        /// <para>pageType \ docType | 1 | 2 | 3 |
        /// ------------------|---|---|---|
        /// PageType.Start    | 1 | 5 | 9 |
        /// PageType.Middle   | 2 | 6 | ....
        /// PageType.End      | 3 | 7 | 
        /// PageType.Only     | 4 | 8 | 12
        /// </para>
        /// </remarks>
        public int MapDocTypeIDToPageTypeID(int docTypeID, PageType pageType)
        {
            return InternalMapDocTypeIDToPageTypeID(docTypeID, pageType);
        }

        internal static int InternalMapDocTypeIDToPageTypeID(int docTypeID, PageType pageType)
        {
            // Each doc type owns a block of four consecutive IDs starting at (docTypeID - 1) * 4 +
            // 1. Example: doc type 3 with a page type value of 2 gives 2 * 4 + 1 + 2 = 11. IDs of
            // zero or below map to 0, which the reverse mapping rejects.
            return (docTypeID <= 0) ? 0 :
                (docTypeID - 1) * 4 + 1 + (int)pageType;
        }

        /// <summary>
        /// Reverse maps a page type ID to corresponding document type ID.
        /// </summary>
        /// <param name="pageTypeID">The page type ID to map.</param>
        /// <returns>The reverse mapped document type ID.</returns>
        /// <remarks>This is the reversed operation of <see cref="MapDocTypeIDToPageTypeID"/>.</remarks>
        public int MapPageTypeIDToDocTypeID(int pageTypeID)
        {
            return InternalMapPageTypeIDToDocTypeID(pageTypeID);
        }

        internal static int InternalMapPageTypeIDToDocTypeID(int pageTypeID)
        {
            if (pageTypeID <= 0)
            {
                throw new ArgumentException("pageTypeID must be greater than 0");
            }

            // Integer division undoes the block layout: (11 - 1) / 4 + 1 = 3.
            return ((pageTypeID - 1) / 4) + 1;
        }

        /// <summary>
        /// Gets the type of the page represented by the specified page type id.
        /// </summary>
        /// <param name="pageTypeID">The page type id to evaluate.</param>
        /// <returns>The page type associated with the specified page type identifier.</returns>
        public PageType GetPageTypeFromPageTypeID(int pageTypeID)
        {
            if (pageTypeID <= 0)
            {
                throw new ArgumentException("pageTypeID must be greater than 0");
            }

            // The remainder is the position within the block: (11 - 1) % 4 = 2.
            return (PageType)((pageTypeID - 1) % 4);
        }

        ClassificationResult IPageClassifier.ClassifyPage(Document doc, int pageIndex, IOCROnDemand ocrCallback)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }

            // The document is loaded on demand and stays loaded afterwards.
            if (!doc.IsLoaded)
            {
                doc.Load();
            }

            if (pageIndex < 0 || pageIndex >= doc.Pages.Count)
            {
                throw new ArgumentOutOfRangeException("pageIndex");
            }

            ClassificationResult newClassificationResult = null;
            Page page = doc.Pages[pageIndex];

            // Classify the content (or layout) of the given page with each classification module.
            for (int i = 0; i < this._classificationModules.Count; ++i)
            {
                IClassificationModule subModule = this._classificationModules[i];

                bool isContentResult = subModule.RequiresTextRepresentation();
                // OCR is requested only for content modules on pages without text.
                if (ocrCallback != null)
                {
                    bool hasPageText = page.HasPageText;
                    if (isContentResult && !hasPageText)
                    {
                        ocrCallback.RecognizePage(doc, pageIndex);
                    }
                }

                Dictionary<int, ClassificationResult> subtreeResults = new Dictionary<int, ClassificationResult>();

                ClassificationResult subLevelResult = null;
                if (this.IsScriptingEnabled)
                {
                    ClassificationOutputData scriptingResultData = new ClassificationOutputData();
                    WorkflowStatus action = this._customExtensionExecutor.FireBeforePageClassificationForStructuringEvent(doc, pageIndex, subModule.ClassifierType, scriptingResultData);
                    // A script can end with its own result or skip this module.
                    if (action == WorkflowStatus.StopClassification)
                    {
                        return scriptingResultData.OutputResult;
                    }
                    else if (action == WorkflowStatus.SkipCurrentModule)
                    {
                        // Skip this module
                        continue;
                    }
                }
                subLevelResult = subModule.ClassifyPageForSeparation(doc, pageIndex);
                if (subLevelResult != null)
                {
                    page.AddClassificationResult(subModule.Name, subLevelResult);
                    // The returned result comes from the last module that produced one, even when
                    // no module's evaluation classified the page.
                    newClassificationResult = subLevelResult;
                }

                ClassificationInputData input = new ClassificationInputData(subtreeResults);
                input.CurrentAbsoluteThreshold = subModule.AbsoluteThreshold;
                input.CurrentRelativeThreshold = subModule.RelativeThreshold;
                input.CurrentResult = subLevelResult;
                input.CurrentResultIsContent = isContentResult;
                input.CurrentResultIsLayout = !isContentResult;
                input.PreviousResult = null;
                input.SubtreeRootNode = 0;
                // Evaluate result.
                ClassificationOutputData output = EvaluateSeparationResult(input);

                if (this.IsScriptingEnabled)
                {
                    WorkflowStatus action = this._customExtensionExecutor.FireAfterPageClassificationForStructuringEvent(doc, pageIndex, subModule.ClassifierType, output);
                    if (action == WorkflowStatus.StopClassification)
                    {
                        output.IsClassified = true;
                        newClassificationResult = output.OutputResult;
                    }
                }
                // The first module whose result passes evaluation ends the loop.
                if (output.IsClassified)
                {
                    break;
                }
            }

            page.SwapFeatureHighlightings();
            return newClassificationResult;
        }

        #endregion

        /// <summary>
        /// Auto-Optimize the classification.
        /// </summary>
        /// <param name="trainingSet">The set of documents used for training and testing (must be a two-dimensional TaggedTrainingSet).</param>
        /// <param name="splitRatio">Specifies how to split the trainingset into test and trainingset data. The values refer to percentages.</param>
        /// <returns>True if there are classifiers that have been optimized.</returns>
        /// <remarks>This method should be used to automatically configure classifiers so that the percentage of test documents
        /// that can be correctly classified, is maximized.</remarks>
        public bool AutoOptimize(TaggedTrainingSet trainingSet, TestTrainSplitRatios splitRatio)
        {
            bool result = false;
            foreach (IClassificationModule clsModule in _classificationModules)
            {
                foreach (IClassifier clsBase in clsModule.Classifiers)
                {
                    IClassifierOptimization clsOptimizer = clsBase as IClassifierOptimization;
                    if (clsOptimizer != null && clsBase.SupportsBatchTraining())
                    {
                        if (clsModule.SupportsHierarchicalTraining && IsHierarchicalTrainingConfigured())
                        {
                            result |= OptimizeHierarchicalTraining(trainingSet, clsModule, clsBase, clsOptimizer, splitRatio);
                        }
                        else
                        {
                            result |= this.OptimizeFlatTraining(trainingSet, clsBase, clsOptimizer, splitRatio);
                        }
                    }
                }
            }
            return result;
        }

        private bool IsHierarchicalTrainingConfigured()
        {
            // True when any doc type anywhere in the tree has both subtree flags set and at least
            // one child.
            bool needsHierarchicalTraining = false;
            foreach (DocumentType docType in _documentTypes)
            {
                needsHierarchicalTraining = NeedsHierarchicalTraining(docType);
                if (needsHierarchicalTraining)
                {
                    break;
                }
            }
            return needsHierarchicalTraining;
        }

        private bool NeedsHierarchicalTraining(DocumentType docType)
        {
            if (docType.DoSubtreeEvaluation && docType.CreateSubtreeClassifier && docType.ChildDocumentTypes.Count > 0)
            {
                return true;
            }
            foreach (DocumentType childDocType in docType.ChildDocumentTypes)
            {
                if (NeedsHierarchicalTraining(childDocType))
                {
                    return true;
                }
            }
            return false;
        }

        private TaggedTrainingSet PerformHierarchicalTraining(TaggedTrainingSet trainingSet, IClassificationModule clsModule, IClassifier classifier)
        {
            TaggedTrainingSet newTrainingSet;
            // The top level classifier sees the tree collapsed at every subtree root: training
            // documents of descendants are relabeled with the root's ID. Example: root A (1) with
            // children B (2) and C (3) trains B and C documents as A.
            Dictionary<int, int> docTypeMapping = CreateDocTypeMapping(null);
            newTrainingSet = CreateSubtreeTrainingSet(trainingSet, null, docTypeMapping);

            List<DocumentType> subTreeRootNodes = GetSubtreeRootNodes();

            PerformFlatTraining(newTrainingSet, classifier);

            // Save and clear all current subtree classifiers.
            Dictionary<int, IClassifier> currentSubtreeClassifiers = clsModule.SubtreeClassifiers;
            // Existing subtree classifiers are looked up by root ID and reused. Only roots without
            // one get a clone of the top level classifier.
            clsModule.ResetSubtreeClassifiers();
            foreach (DocumentType subTreeRoot in subTreeRootNodes)
            {
                docTypeMapping = CreateDocTypeMapping(subTreeRoot);
                // Each subtree set holds only documents of the root's descendants, with nested
                // subtree roots collapsed the same way.
                TaggedTrainingSet subtreeTrainingSet = CreateSubtreeTrainingSet(trainingSet, subTreeRoot, docTypeMapping);
                IClassifier subTreeClassifier;
                if (!currentSubtreeClassifiers.TryGetValue(subTreeRoot.DocTypeID, out subTreeClassifier))
                {
                    subTreeClassifier = classifier.Clone();
                }
                clsModule.AddSubtreeClassifier(subTreeRoot.DocTypeID, subTreeClassifier);
                PerformFlatTraining(subtreeTrainingSet, subTreeClassifier);
            }

            return newTrainingSet;
        }

        private bool OptimizeHierarchicalTraining(TaggedTrainingSet trainingSet, IClassificationModule clsModule, IClassifier classifier, IClassifierOptimization clsOptimizer, TestTrainSplitRatios splitRatio)
        {
            TaggedTrainingSet newTrainingSet;
            List<DocumentType> subTreeRootNodes;
            Dictionary<int, int> docTypeMapping;

            bool result = false;
            docTypeMapping = CreateDocTypeMapping(null);
            newTrainingSet = CreateSubtreeTrainingSet(trainingSet, null, docTypeMapping);
            subTreeRootNodes = GetSubtreeRootNodes();
            // Like PerformHierarchicalTraining, but each classifier is optimized instead of
            // trained.
            result |= OptimizeFlatTraining(newTrainingSet, classifier, clsOptimizer, splitRatio);

            // Clear the newly created training set now as it is not required anymore and occupies too much memory otherwise
            newTrainingSet = null;

            // Save and clear all current subtree classifiers.
            Dictionary<int, IClassifier> currentSubtreeClassifiers = clsModule.SubtreeClassifiers;
            clsModule.ResetSubtreeClassifiers();
            foreach (DocumentType subTreeRoot in subTreeRootNodes)
            {
                docTypeMapping = CreateDocTypeMapping(subTreeRoot);
                TaggedTrainingSet subtreeTrainingSet = CreateSubtreeTrainingSet(trainingSet, subTreeRoot, docTypeMapping);
                IClassifier subTreeClassifier;
                if (!currentSubtreeClassifiers.TryGetValue(subTreeRoot.DocTypeID, out subTreeClassifier))
                {
                    subTreeClassifier = classifier.Clone();
                }
                clsModule.AddSubtreeClassifier(subTreeRoot.DocTypeID, subTreeClassifier);
                // A subtree classifier that cannot optimize is registered but not retrained here.
                IClassifierOptimization subTreeOptimizer = subTreeClassifier as IClassifierOptimization;
                if (subTreeOptimizer != null)
                {
                    result |= OptimizeFlatTraining(subtreeTrainingSet, subTreeClassifier, subTreeOptimizer, splitRatio);
                }
            }

            return result;
        }

        private Dictionary<int, int> CreateDocTypeMapping(DocumentType rootNode)
        {
            Dictionary<int, int> docTypeMapping = new Dictionary<int, int>();
            if (rootNode == null)
            {
                foreach (DocumentType docType in _documentTypes)
                {
                    FillDocTypeMapping(docType, docTypeMapping);
                }
            }
            else
            {
                foreach (DocumentType docType in rootNode.ChildDocumentTypes)
                {
                    FillDocTypeMapping(docType, docTypeMapping);
                }
            }
            return docTypeMapping;
        }

        private void FillDocTypeMapping(DocumentType docType, Dictionary<int, int> docTypeMapping)
        {
            // A subtree root maps all its descendants, not itself, and the walk stops there.
            // Nested roots are collapsed into the outer one at this level and get their own
            // mapping when their subtree is trained.
            if (docType.DoSubtreeEvaluation && docType.CreateSubtreeClassifier && docType.ChildDocumentTypes.Count > 0)
            {
                List<int> allChildren = new List<int>();
                GetAllChildren(docType, allChildren);
                foreach (int child in allChildren)
                {
                    docTypeMapping.Add(child, docType.DocTypeID);
                }
            }
            else
            {
                foreach (DocumentType childDocType in docType.ChildDocumentTypes)
                {
                    FillDocTypeMapping(childDocType, docTypeMapping);
                }
            }
        }

        private void GetAllChildren(DocumentType docType, List<int> allChildren)
        {
            foreach (DocumentType childDocType in docType.ChildDocumentTypes)
            {
                allChildren.Add(childDocType.DocTypeID);
                GetAllChildren(childDocType, allChildren);
            }
        }

        private TaggedTrainingSet CreateSubtreeTrainingSet(TaggedTrainingSet trainingSet, DocumentType subtreeRootNode, Dictionary<int, int> docTypeMapping)
        {
            TaggedTrainingSet subtreeTrainingSet = new TaggedTrainingSet(trainingSet.BasePath);
            foreach (int i in trainingSet.AllDocumentTypeIDs)
            {
                // ID 0 and negative IDs are never trained.
                if (i > 0)
                {
                    DocumentType docType;
                    // Doc types no longer in the project are dropped from subtree sets but kept in
                    // the top level set.
                    if (subtreeRootNode == null || (this._ID2DocTypeMap.TryGetValue(i, out docType) && subtreeRootNode.IsParentOf(docType)))
                    {
                        int documentTypeID = i;
                        // IDs without a mapping keep their own label.
                        if (docTypeMapping.ContainsKey(i))
                        {
                            // Map to new training set.
                            documentTypeID = docTypeMapping[i];
                        }
                        foreach (TaggedTrainingDocument td in trainingSet.GetTrainingDocuments(i))
                        {
                            subtreeTrainingSet.AttachTrainingDocument(td, documentTypeID);
                        }
                    }
                }
            }
            return subtreeTrainingSet;
        }

        private List<DocumentType> GetSubtreeRootNodes()
        {
            List<DocumentType> rootNodes = new List<DocumentType>();
            foreach (DocumentType docType in _documentTypes)
            {
                FillSubtreeRootNodeList(docType, rootNodes);
            }
            return rootNodes;
        }

        private void FillSubtreeRootNodeList(DocumentType docType, List<DocumentType> rootNodes)
        {
            // Unlike FillDocTypeMapping, the walk continues below a root, so nested roots are
            // collected too.
            if (docType.DoSubtreeEvaluation && docType.CreateSubtreeClassifier && docType.ChildDocumentTypes.Count > 0)
            {
                rootNodes.Add(docType);
            }

            foreach (DocumentType childDocType in docType.ChildDocumentTypes)
            {
                FillSubtreeRootNodeList(childDocType, rootNodes);
            }
        }

        private void PerformFlatTraining(TaggedTrainingSet trainingSet, IClassifier classifier)
        {
            DefaultContentFilter filter = new DefaultContentFilter();

            EventHandler<ClassifierTrainedEventArgs> handler = classifier_DocumentTrained;
            classifier.DocumentTrained += handler;
            try
            {
                ClassifierTrainingSettings settings = new ClassifierTrainingSettings();
                // Any classifier that does not need the page image is treated as a content
                // classifier.
                if (classifier.RequiresImageRepresentation())
                {
                    settings.StartPages = LayoutTrainingStartPages;
                    settings.EndPages = LayoutTrainingEndPages;
                    // exclude content only document types
                    foreach (DocumentType docType in this._ID2DocTypeMap.Values)
                    {
                        if (!docType.UseLayoutBasedClassification)
                        {
                            // Ignored types are left out of training, e.g. a content-only doc type
                            // is never fed to a layout classifier.
                            settings.IgnoredDocumentTypes.Add(docType.DocTypeID);
                        }
                    }
                }
                else // classifier.RequiresTextRepresentation
                {
                    settings.StartPages = ContentTrainingStartPages;
                    settings.EndPages = ContentTrainingEndPages;
                    // exclude layout only document types
                    foreach (DocumentType docType in this._ID2DocTypeMap.Values)
                    {
                        if (!docType.UseContentBasedClassification)
                        {
                            settings.IgnoredDocumentTypes.Add(docType.DocTypeID);
                        }
                    }
                }

                classifier.BatchTraining(trainingSet, settings, filter);
            }
            finally
            {
                classifier.DocumentTrained -= handler;
            }
        }

        private bool OptimizeFlatTraining(TaggedTrainingSet trainingSet, IClassifier classifier, IClassifierOptimization optimizer, TestTrainSplitRatios splitRatio)
        {
            bool result = false;

            DefaultContentFilter filter = new DefaultContentFilter();

            EventHandler<ClassifierTrainedEventArgs> handler = classifier_DocumentTrained;
            classifier.DocumentTrained += handler;
            try
            {
                ClassifierTrainingSettings settings = new ClassifierTrainingSettings();
                int startPagesToClassify;
                int endPagesToClassify;
                if (classifier.RequiresImageRepresentation())
                {
                    settings.StartPages = this.LayoutTrainingStartPages;
                    settings.EndPages = this.LayoutTrainingEndPages;
                    startPagesToClassify = this._layoutStartPagesToClassify;
                    endPagesToClassify = this._layoutEndPagesToClassify;
                    // exclude content only document types
                    foreach (DocumentType docType in this._ID2DocTypeMap.Values)
                    {
                        if (!docType.UseLayoutBasedClassification)
                        {
                            settings.IgnoredDocumentTypes.Add(docType.DocTypeID);
                        }
                    }
                }
                else // classifier.RequiresTextRepresentation
                {
                    settings.StartPages = ContentTrainingStartPages;
                    settings.EndPages = ContentTrainingEndPages;
                    startPagesToClassify = this._contentStartPagesToClassify;
                    endPagesToClassify = this._contentEndPagesToClassify;
                    // exclude layout only document types
                    foreach (DocumentType docType in this._ID2DocTypeMap.Values)
                    {
                        if (!docType.UseContentBasedClassification)
                        {
                            settings.IgnoredDocumentTypes.Add(docType.DocTypeID);
                        }
                    }
                }

                // The classification page counts are passed along, so optimization scores test
                // documents on the same pages classification uses.
                result = optimizer.AutoOptimize(trainingSet, settings, filter, splitRatio, startPagesToClassify, endPagesToClassify);
            }
            finally
            {
                classifier.DocumentTrained -= handler;
            }
            return result;
        }

        /// <summary>
        /// Incremental training method.
        /// </summary>
        /// <param name="addDocument">The new document added to the training set.</param>
        public void IncrementalTrainClassification(Document addDocument)
        {
            foreach (IClassificationModule clsModule in this._classificationModules)
            {
                foreach (IClassifier clsBase in clsModule.Classifiers)
                {
                    if (clsBase.SupportsIncrementalTraining())
                    {
                        clsBase.IncrementalTraining(addDocument);
                    }
                }
            }
        }

        /// <summary>
        /// Decremental training method.
        /// </summary>
        /// <param name="removeDocument">The document that is to be removed from the training set.</param>
        public void DecrementalTrainClassification(Document removeDocument)
        {
            foreach (IClassificationModule clsModule in this._classificationModules)
            {
                foreach (IClassifier clsBase in clsModule.Classifiers)
                {
                    if (clsBase.SupportsDecrementalTraining())
                    {
                        clsBase.DecrementalTraining(removeDocument);
                    }
                }
            }
        }

        private void classifier_DocumentTrained(object sender, ClassifierTrainedEventArgs e)
        {
            // Re-raises classifier progress with the project as sender.
            if (DocumentTrained != null)
            {
                DocumentTrained(this, e);
            }
        }

        /// <summary>
        /// Classifies a document. All pages of the document are used for classification.
        /// </summary>
        /// <param name="document">The document to classify. The Document.ClassificationResult property will be set after the classification,
        /// containing the result. If an exception occurred during classification, a ClassificationResult
        /// object will be set and its IsError property is set to true, the error message is in the ErrorMessage
        /// property.</param>
        public void ClassifyDocument(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            ClassifyDocument(document, null);
        }

        /// <summary>
        /// Classifies a document. All pages of the document are used for classification.
        /// </summary>
        /// <param name="document">The document to classify. The Document.ClassificationResult property will be set after the classification,
        /// containing the result. If an exception occurred during classification, a ClassificationResult
        /// object will be set and its IsError property is set to true, the error message is in the ErrorMessage
        /// property.</param>
        /// <param name="ocrCallback">An implementation of the IOCROnDemand interface or null.</param>
        /// <remarks>The document may not span multiple files.</remarks>
        public void ClassifyDocument(Document document, IOCROnDemand ocrCallback)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            InternalClassifyDocument(document, ocrCallback, true);
        }

        #region SetDocumentSeparation

        /// <summary>
        /// Classifies an entire document set. All pages of all documents are used for classification.
        /// </summary>
        /// <param name="documentSet">The set of documents to classify.</param>
        /// <remarks>The documents must be fully loaded before the classification can take place.</remarks>
        public void ClassifyDocumentSet(DocumentSet documentSet)
        {
            ClassifyDocumentSet(documentSet, null);
        }

        /// <summary>
        /// Classifies a set of pages, using the supplied document separation type.
        /// </summary>
        /// <param name="document">The document to classify.</param>
        /// <remarks>This method calls ClassifyPages with the progress callback being null.</remarks>
        public void ClassifyPages(Document document)
        {
            ClassifyPages(document, null);
        }

        /// <summary>
        /// Classifies a set of pages, using the supplied document separation type.
        /// </summary>
        /// <param name="document">The document to classify.</param>
        /// <param name="progressCallback">The callback to fire if percentage of completion changes.</param>
        /// <remarks>This method calls ClassifyPages with an ocr callback of type null.</remarks>
        public void ClassifyPages(Document document, SeparationProgressCallback progressCallback)
        {
            ClassifyPages(document, progressCallback, null);
        }

        /// <summary>
        /// Classifies a set of pages, using the document separation type.
        /// </summary>
        /// <param name="document">The document to classify.</param>
        /// <param name="progressCallback">The callback to fire if percentage of completion changes.</param>
        /// <param name="ocrCallback">An implementation of the IOCROnDemand interface or null.</param>
        /// <remarks><para>The documents must be fully loaded prior to calling this method.</para>
        /// <para>It is assumed that every page in the <paramref name="document">Document</paramref> is used for separation.</para>
        /// <para>All settings concerning document separation are taken from the current project.</para>
        /// <para>This method is specifically designed to consider the whole document (instead of only first and last pages).
        /// The results are written to the <see cref="Page.DocumentClassificationResult"/> property of the document pages.</para>
        /// </remarks>
        public void ClassifyPages(Document document, SeparationProgressCallback progressCallback, IOCROnDemand ocrCallback)
        {
            // Parameter checking
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            // Clear all existing classification results to avoid classfied partially result scenarios
            // where an exception happens during new clasification.
            document.ClearAllClassificationResults();

            string progessMessage = Resources.Project_ClassifyPages_ProgressMessage;
            for (int currentPage = 0; currentPage < document.Pages.Count; currentPage++)
            {
                if (progressCallback != null)
                {
                    // Progress is reported 1-based before each page. Returning true stops, leaving
                    // later pages unclassified and skipping page sequence validation.
                    if (progressCallback(progessMessage, currentPage + 1, document.Pages.Count))
                    {
                        return;
                    }
                }
                // All pages are considered to be splittings candidates
                document.Pages[currentPage].SplitBeforePage = true;

                // Create a new document containing the pages that is to be classified and call the classification.
                Document newDocument = new Document(document, currentPage, 1);

                // Classify the newly created document.
                ClassifyFromPageRange(newDocument, ocrCallback);
            }

            // Validation runs only after every page was classified.
            _pageSequenceValidation.ValidatePages(document);
            FireAfterPagesClassificationEvent(document, GeneralClassifierType.ClassificationModuleForSeparation);
        }

        /// <summary>
        /// Analyzes the content of the specified document and splits it into different parts marked by a 
        /// new document type.
        /// </summary>
        /// <param name="document">The document to classify.</param>
        /// <remarks><para>Make sure that document separation is enabled (<see cref="Project.EnableDocumentStructuring"/> set to true)
        /// and that the document separator is trained (check <see cref="Project.IsTrainedWithDocumentStructuring"/>).</para>
        /// <para>The method will not return the splitted document in another structure. Instead, the pages belonging to a single
        /// document will be marked as such. The document remains unchanged. Call <see cref="Document.ExtractSubDocuments"/>, if 
        /// you want to get all splitted documents.</para>
        /// </remarks>
        public void StructureDocument(Document document)
        {
            StructureDocument(document, null);
        }

        /// <summary>
        /// Analyzes the content of the specified document and splits it into different parts marked by a 
        /// new document type.
        /// </summary>
        /// <param name="document">The document to classify.</param>
        /// <param name="progressCallback">The callback to fire if percentage of completion changes.</param>
        /// <remarks><para>Make sure that document separation is enabled (<see cref="Project.EnableDocumentStructuring"/> set to true)
        /// and that the document separator is trained (check <see cref="Project.IsTrainedWithDocumentStructuring"/>).</para>
        /// <para>The method will not return the splitted document in another structure. Instead, the pages belonging to a single
        /// document will be marked as such. The document remains unchanged. Call <see cref="Document.ExtractSubDocuments"/>, if 
        /// you want to get all splitted documents.</para>
        /// </remarks>
        public void StructureDocument(Document document, SeparationProgressCallback progressCallback)
        {
            StructureDocument(document, null, progressCallback);
        }

        /// <summary>
        /// Analyzes the content of the specified document and splits it into different parts marked by a 
        /// new document type.
        /// </summary>
        /// <param name="document">The document to classify.</param>
        /// <param name="ocrCallback">An implementation of the IOCROnDemand interface or null.</param>
        /// <param name="progressCallback">The callback to fire if percentage of completion changes.</param>
        /// <remarks><para>Make sure that document separation is enabled (<see cref="Project.EnableDocumentStructuring"/> set to true)
        /// and that the document separator is trained (check <see cref="Project.IsTrainedWithDocumentStructuring"/>).</para>
        /// <para>The method will not return the splitted document in another structure. Instead, the pages belonging to a single
        /// document will be marked as such. The document remains unchanged. Call <see cref="Document.ExtractSubDocuments"/>, if 
        /// you want to get all splitted documents.</para>
        /// </remarks>
        public void StructureDocument(Document document, IOCROnDemand ocrCallback, SeparationProgressCallback progressCallback)
        {
            // Parameter checking
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }
            // Only the presence of a separator is checked, not the trained flag.
            if (this._documentSeparator == null)
            {
                throw new InvalidOperationException("Document structuring was not enabled for this project.");
            }

            // Clear all existing classification results to avoid classfied partially result scenarios
            // where an exception happens during new classification.
            document.ClearAllClassificationResults();

            try
            {
                // On cancellation the document keeps only the cleared results.
                this._documentSeparator.StructureDocument(document, this, ocrCallback, progressCallback);
            }
            catch(ClassificationCanceledException)
            {
                // Don't classify anything here, forget silently.
                return;
            }

            // Scripts see every page after splitting and before the split flags are read below.
            if (this._customExtensionExecutor.IsScriptingEnabled)
            {
                for (int i = 0; i < document.Pages.Count; i++)
                {
                    this._customExtensionExecutor.FireAfterPageSplitEvent(document, i);
                }
            }

            // Determine the splittings and assign the doctypes.
            int lastSplitIndex = 0;
            // One progress step per part. Example: 6 pages flagged at 0, 2 and 4 give a count of 3
            // and parts of pages 0-1, 2-3 and 4-5.
            int progressCount = document.Pages.Count(p => p.SplitBeforePage);
            int progressIndex = 1;
            string progressMessage = Resources.Project_SeparateDocument_ProgressMessage;
            // Page 0 always starts a part, so the scan begins at page 1.
            for (int currentPage = 1; currentPage < document.Pages.Count; currentPage++)
            {
                if (document.Pages[currentPage].SplitBeforePage)
                {
                    // The part ends just before the flagged page.
                    int newDocumentLength = (currentPage - lastSplitIndex);
                    if (progressCallback != null)
                    {
                        bool cancel = progressCallback(progressMessage, progressIndex, progressCount);
                        progressIndex++;
                        if (cancel)
                        {
                            return;
                        }
                    }
                    // Create a new document containing the pages that is to be classified and call the classification.
                    Document newDocument = new Document(document, lastSplitIndex, newDocumentLength);
                    // Page results set by the separator are kept; only the document level fields
                    // are reset.
                    InternalClassifyDocument(newDocument, ocrCallback, false);
                    // Store the classification for the first page
                    newDocument.Pages[0].DocumentClassificationResult = newDocument.ClassificationResult;
                    newDocument.Pages[0].IsConfidentDocumentClassificationResult = newDocument.IsConfidentClassification;
                    newDocument.Pages[0].ClassifiedDocumentTypeId = newDocument.ClassifiedDocumentTypeId;
                    newDocument.Pages[0].ClassifiedDocumentType = newDocument.ClassifiedDocumentType;
                    // All preceding pages are considered to be a separate document now.
                    // C.f.: The splitting character denotes the first page of a new document type.
                    lastSplitIndex = currentPage;
                }
            }
            // The last pages belong to the last document.
            if (progressCallback != null)
            {
                bool cancel = progressCallback(progressMessage, progressIndex, progressCount);
                progressIndex++;
                if (cancel)
                {
                    return;
                }
            }
            // The last part runs from the last flagged page to the end of the document.
            int lastDocumentLength = document.Pages.Count - lastSplitIndex;
            // Create a new document containing the pages that is to be classified and call the classification.
            Document lastDocument = new Document(document, lastSplitIndex, lastDocumentLength);
            InternalClassifyDocument(lastDocument, ocrCallback, false);
            // Store the classification for the first page
            lastDocument.Pages[0].DocumentClassificationResult = lastDocument.ClassificationResult;
            lastDocument.Pages[0].IsConfidentDocumentClassificationResult = lastDocument.IsConfidentClassification;
            lastDocument.Pages[0].ClassifiedDocumentTypeId = lastDocument.ClassifiedDocumentTypeId;
            lastDocument.Pages[0].ClassifiedDocumentType = lastDocument.ClassifiedDocumentType;
        }

        #endregion

        /// <summary>
        /// Classifies a document created from a page range and stores the result at its first page.
        /// </summary>
        /// <param name="newDocument">The newly created document from a page range.</param>
        /// <param name="ocrCallback">An implementation of the IOCROnDemand interface or null.</param>
        private void ClassifyFromPageRange(Document newDocument, IOCROnDemand ocrCallback)
        {
            // An empty range leaves nothing to store.
            if (newDocument.Pages.Count == 0)
            {
                return;
            }

            // Classify the single page document with the current settings.
            if (this._pageHandling == ClassificationPageHandling.SinglePageProcessing)
            {
                ClassifyDocumentWithSinglePageProcessing(newDocument, ocrCallback, true);
            }
            else
            {
                ClassifyDocumentWithCompleteDocumentProcessing(newDocument, ocrCallback, true);
            }
            newDocument.Pages[0].DocumentClassificationResult = newDocument.ClassificationResult;
            newDocument.Pages[0].IsConfidentDocumentClassificationResult = newDocument.IsConfidentClassification;
            newDocument.Pages[0].ClassifiedDocumentTypeId = newDocument.ClassifiedDocumentTypeId;
            newDocument.Pages[0].ClassifiedDocumentType = newDocument.ClassifiedDocumentType;
        }

        /// <summary>
        /// Classifies an entire document set. All pages of all documents are used for classification.
        /// </summary>
        /// <param name="documentSet">The set of documents to classify.</param>
        /// <param name="ocrCallback">An implementation of the IOCROnDemand interface or null.</param>
        /// <remarks>The documents must be fully loaded before the classification can take place.</remarks>
        public void ClassifyDocumentSet(DocumentSet documentSet, IOCROnDemand ocrCallback)
        {
            if (documentSet == null)
            {
                throw new ArgumentNullException("documentSet");
            }

            foreach (Document document in documentSet.GetAllDocuments())
            {
                InternalClassifyDocument(document, ocrCallback, true);

                if (DocumentClassified != null)
                {
                    // Raise event to inform client.
                    DocumentClassifiedEventArgs eventArgs = new DocumentClassifiedEventArgs(document);
                    DocumentClassified(this, eventArgs);

                    // Stop iteration if client wants it.
                    if (eventArgs.Cancel)
                        break;
                }
            }
        }

        /// <summary>
        /// Load all document types from a Xml definition file into a document type tree structure.
        /// </summary>
        /// <param name="path">The path to the package file.</param>
        public void Load(string path)
        {
            _customExtensionExecutor.SetProjectPath(Path.GetDirectoryName(path));
            // Opened read-only with shared read access, so other readers can open the file at the
            // same time.
            using (Package package = Package.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Load(package);
            }
        }

        /// <summary>
        /// Load all document types from a stream containing packaged file into the document type tree structure.
        /// </summary>
        /// <param name="stream">The path to the package file.</param>
        public void Load(Stream stream)
        {
            using (Package package = Package.Open(stream))
            {
                Load(package);
            }
        }

        /// <summary>
        /// Load all document types from a stream containing packaged file into the document type tree structure.
        /// </summary>
        /// <param name="package">The uri semantic container of different parts containing project information.</param>
        public void Load(Package package)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            // First of all, clear all existing document types
            Clear();

            // Clear has already acquired and released the mutex on its own before this point.
            _structureMutex.WaitOne();
            try
            {
                // Load general project settings.
                Uri uriProjectSettings = new Uri(ProjectSettingsURL, UriKind.Relative);
                PackagePart packagePartProjectSettings = package.GetPart(uriProjectSettings);
                // Settings come first: they create the separator and list the module types that
                // later steps rely on.
                _GeneralProjectData projectData = InternalLoadProjectSettings(packagePartProjectSettings);

                // Now, load all document types.
                Uri uriDocumentTypes = new Uri(DocTypePartURL, UriKind.Relative);
                PackagePart packagePartDocumentTypes = package.GetPart(uriDocumentTypes);
                // Doc types must exist before the integration properties, which are initialized
                // per doc type.
                InternalLoadDocumentTypes(packagePartDocumentTypes);

                // Modules are created in the saved order, which matches the index in their part
                // names.
                InternalLoadClassificationModules(package, projectData);

                // Loads data only when the settings created a separator and both of its parts
                // exist.
                InternalLoadSeparator(package);

                InternalLoadPageSequenceValidation(package);

                // Needs both the property values kept by ApplyProjectData and the loaded doc
                // types.
                LoadIntegrationProperties();

                // A custom DLL is read from the package only when it was packaged, not when it is
                // loaded from the project folder.
                if (_customExtensionExecutor.HasCustomCodeDll && !_customExtensionExecutor.LoadCustomDllFromProjectFolder)
                {
                    _customExtensionExecutor.LoadCustomExtensionDLL(package);
                }
            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void LoadIntegrationProperties()
        {
            // Deserialize the property schema, ignoring errors.
            if (!string.IsNullOrEmpty(_propertySchemaJSON))
            {
                // A malformed schema is skipped so the project still loads.
                try
                {
                    _propertySchema = JsonConvert.DeserializeObject<PropertySchema>(_propertySchemaJSON);
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            else
            {
                _propertySchema = null;
            }

            if (_propertySchema != null)
            {
                // Stored values from the settings are applied once, then released.
                _propertyList.Initialize(_propertySchema.ProjectProperties, null, _tmpProperties);
                _tmpProperties = null;
                // Initialize extended properties for document types
                foreach (DocumentType docType in _documentTypes)
                {
                    docType.InitializeIntegrationProperties(_propertySchema);
                }
            }
        }

        /// <summary>
        /// Save all document types in this project into Xml definition file using the given path.
        /// </summary>
        /// <param name="package">The uri semantic container of different parts. The package must not be open by any other user</param>
        public void Save(Package package)
        {
            // CreatePart throws when a part already exists, so the package must not contain these
            // parts yet.
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            // Store general project settings.
            Uri uriProjectSettings = new Uri(ProjectSettingsURL, UriKind.Relative);
            PackagePart packagePartProjectSettings = package.CreatePart(uriProjectSettings, "text/xml",
                                                                        CompressionOption.Normal);
            InternalSaveProjectSettings(packagePartProjectSettings);

            // Store document types.
            Uri uriDocumentTypes = new Uri(DocTypePartURL, UriKind.Relative);
            PackagePart packagePartDocumentTypes = package.CreatePart(uriDocumentTypes, "text/xml",
                                                                      CompressionOption.Normal);
            InternalSaveDocumentTypes(packagePartDocumentTypes);

            // Save classification modules.
            InternalSaveClassificationModules(package);

            // Save separator if available.
            InternalSaveSeparator(package);

            // Save page sequence validation.
            InternalSavePageSequenceValidation(package);

            // A custom DLL kept in the project folder is not packaged.
            if (_customExtensionExecutor.HasCustomCodeDll && !_customExtensionExecutor.LoadCustomDllFromProjectFolder)
            {
                _customExtensionExecutor.SaveCustomExtensionDLL(package);
            }
        }

        /// <summary>
        /// Gets the registered serializer for general project data.
        /// </summary>
        private static XmlSerializer GetGeneralProjectDataSerializer()
        {
            // XmlSerializer.FromTypes does not reuse generated serializers across calls, so the
            // instance is kept in a static field.
            if (_generalProjectDataSerializer == null)
            {
                _generalProjectDataSerializer = XmlSerializer.FromTypes(new Type[] { typeof(_GeneralProjectData) })[0];
            }
            return _generalProjectDataSerializer;
        }

        /// <summary>
        /// Gets a cached version of a document type XML serializer
        /// </summary>
        /// <returns>The document type data serializer.</returns>
        private static XmlSerializer GetAllDocumentTypesDataSerializer()
        {
            if (_allDocumentTypesDataSerializer == null)
            {
                _allDocumentTypesDataSerializer = XmlSerializer.FromTypes(new Type[] { typeof(_AllDocumentTypesData) })[0];
            }
            return _allDocumentTypesDataSerializer;
        }

        #region private methods to load / save project data

        private void InternalSaveProjectSettings(PackagePart packagePartProjectSettings)
        {
            _GeneralProjectData projData = GetProjectData();
            using (Stream streamProjectSettings = packagePartProjectSettings.GetStream(FileMode.Create, FileAccess.Write))
            {
                XmlSerializer docTypeXmlSerializer = GetGeneralProjectDataSerializer();
                // Export the project settings into memory.
                using (StringWriter stringWriterGeneralProjData =
                    new StringWriter())
                {
                    // Serializing into a StringWriter makes the XML declaration say utf-16, which
                    // matches the bytes written below.
                    docTypeXmlSerializer.Serialize(stringWriterGeneralProjData, projData);
                    string projDataXml = stringWriterGeneralProjData.ToString();
                    // Convert atring to byte[] stream in unicode format.
                    UnicodeEncoding unicodeEncoding = new UnicodeEncoding();
                    byte[] xmlBytes = unicodeEncoding.GetBytes(projDataXml);
                    // Store byte[] stream on disk.
                    streamProjectSettings.Write(xmlBytes, 0, xmlBytes.Length);
                }
            }
        }

        private _GeneralProjectData InternalLoadProjectSettings(PackagePart packagePartProjectSettings)
        {
            _GeneralProjectData projData;
            string projSettingsXml;
            using (Stream streamProjSettings = packagePartProjectSettings.GetStream(FileMode.Open, FileAccess.Read))
            {
                projSettingsXml = ReadXmlFromStream(streamProjSettings);
            }
            StringReader stringReader = null;
            try
            {
                // Import the project settings into memory.
                XmlSerializer projectDataXmlDeserializer = GetGeneralProjectDataSerializer();
                stringReader = new StringReader(projSettingsXml);
                using (XmlTextReader xmlTextReader = new XmlTextReader(stringReader))
                {
                    // Disposing the XmlTextReader also closes the string reader. Clearing the
                    // variable keeps finally from disposing it twice, while finally still disposes
                    // it if the XmlTextReader constructor throws.
                    stringReader = null;
                    // Without a resolver, DTDs and external references in the part are not
                    // fetched.
                    xmlTextReader.XmlResolver = null;
                    projData = (_GeneralProjectData) projectDataXmlDeserializer.Deserialize(xmlTextReader);
                }
            }
            finally
            {
                if (stringReader != null)
                {
                    stringReader.Dispose();
                }
            }
            // Applying the settings also creates the separator. The data is returned because Load
            // still needs the module type list.
            ApplyProjectData(projData);
            return projData;
        }

        private void InternalSaveClassificationModules(Package package)
        {
            int classificationModuleIndex = 0;
            foreach (IClassificationModule classificationModule in _classificationModules)
            {
                string clsModuleXml = classificationModule.SavePropertiesAsXml();
                // Convert atring to byte[] stream in unicode format.
                UnicodeEncoding unicodeEncoding = new UnicodeEncoding();
                byte[] xmlBytes = unicodeEncoding.GetBytes(clsModuleXml);

                // Part names carry the module's position. Example: the first module is stored as
                // /ClsModules/ClsModule0.xml, with its data under /ClsModules/ClsModule0/.
                Uri partUri = new Uri(String.Format(ClsModulesXmlURL, classificationModuleIndex), UriKind.Relative);
                using (Stream streamClsModule = package.CreatePart(partUri, "text/xml", CompressionOption.Normal).GetStream(FileMode.Create, FileAccess.Write))
                    streamClsModule.Write(xmlBytes, 0, xmlBytes.Length);

                // Now, save the classifier itself (or the classification data)
                string packagePath = String.Format(ClsModulesPackagePathURL, classificationModuleIndex);
                classificationModule.SaveClassifierData(package, packagePath);

                classificationModuleIndex++;
            }
        }

        private void InternalLoadClassificationModules(Package package, _GeneralProjectData projectData)
        {
            // The type list from the settings decides how many modules are read. A missing XML
            // part makes GetPart throw.
            for (int classificationModuleIndex = 0; classificationModuleIndex < projectData.ClsModuleTypes.Count; classificationModuleIndex++)
            {
                string moduleTypeName = projectData.ClsModuleTypes[classificationModuleIndex];
                // Throws for a type name with no registered factory.
                IClassificationModule clsModule = CreateClassificationModule(moduleTypeName);

                Uri partUri = new Uri(String.Format(ClsModulesXmlURL, classificationModuleIndex), UriKind.Relative);
                using (Stream streamClsModule = package.GetPart(partUri).GetStream(FileMode.Open, FileAccess.Read))
                {
                    string clsModuleXml = ReadXmlFromStream(streamClsModule);
                    clsModule.InitializePropertiesFromXml(clsModuleXml);
                }
                // The module joins the project before its classifier data is loaded.
                _classificationModules.Add(clsModule);

                // Now, load the classifier itself (or the classification data)
                string packagePath = String.Format(ClsModulesPackagePathURL, classificationModuleIndex);
                clsModule.LoadClassifierData(package, packagePath);
            }
        }

        private void InternalSaveSeparator(Package package)
        {
            if (_documentSeparator != null)
            {
                // String members
                string xmlPath = SeparatorXmlURL;
                string binaryPath = SeparatorBinaryURL;

                // Uri members
                Uri xmlPartUri = new Uri(xmlPath, UriKind.Relative);
                Uri binaryPartUri = new Uri(binaryPath, UriKind.Relative);

                // Package parts
                PackagePart xmlPart = package.CreatePart(xmlPartUri, "text/xml", CompressionOption.Normal);
                PackagePart binaryPart = package.CreatePart(binaryPartUri, "application/zip", CompressionOption.Normal);

                // Streams
                using (Stream xmlStream = xmlPart.GetStream(FileMode.Create, FileAccess.Write))
                {
                    using (Stream binaryStream = binaryPart.GetStream(FileMode.Create, FileAccess.Write))
                    {
                        // Execute saving
                        _documentSeparator.Save(xmlStream, binaryStream);
                    }
                }
            }
        }

        private void InternalSavePageSequenceValidation(Package package)
        {
            if (_pageSequenceValidation != null)
            {
                // String members
                string binaryPath = PageSequenceBinaryURL;
                // Uri members
                Uri binaryPartUri = new Uri(binaryPath, UriKind.Relative);
                // Package parts
                PackagePart binaryPart = package.CreatePart(binaryPartUri, "application/zip", CompressionOption.Normal);

                // Streams
                using (Stream binaryStream = binaryPart.GetStream(FileMode.Create, FileAccess.Write))
                {
                    // Execute saving
                    _pageSequenceValidation.Save(binaryStream);
                }
            }
        }

        private void InternalLoadSeparator(Package package)
        {
            if (_documentSeparator != null)
            {
                // String members
                string xmlPath = SeparatorXmlURL;
                string binaryPath = SeparatorBinaryURL;

                // Uri members
                Uri xmlPartUri = new Uri(xmlPath, UriKind.Relative);
                Uri binaryPartUri = new Uri(binaryPath, UriKind.Relative);

                if (package.PartExists(xmlPartUri) && package.PartExists(binaryPartUri))
                {
                    // Package parts (= relations)
                    PackagePart xmlPart = package.GetPart(xmlPartUri);
                    PackagePart binaryPart = package.GetPart(binaryPartUri);


                    // Streams
                    using (Stream xmlStream = xmlPart.GetStream(FileMode.Open, FileAccess.Read))
                    {
                        using (Stream binaryStream = binaryPart.GetStream(FileMode.Open, FileAccess.Read))
                        {
                            // Execute loading
                            _documentSeparator.Load(xmlStream, binaryStream);
                        }
                    }
                }
            }
        }

        private void InternalLoadPageSequenceValidation(Package package)
        {
            if (_pageSequenceValidation != null)
            {
                // String members
                string binaryPath = PageSequenceBinaryURL;
                // Uri members
                Uri binaryPartUri = new Uri(binaryPath, UriKind.Relative);
                // A project without this part keeps the rules cleared by Clear.
                if (package.PartExists(binaryPartUri))
                {
                    // Package parts
                    PackagePart binaryPart = package.GetPart(binaryPartUri);

                    // Streams
                    using (Stream binaryStream = binaryPart.GetStream(FileMode.Open, FileAccess.Read))
                    {
                        // Execute loading
                        _pageSequenceValidation.Load(binaryStream);
                    }
                }
            }
        }

        private void InternalSaveDocumentTypes(PackagePart packagePartDocTypes)
        {
            _AllDocumentTypesData allDocTypesData = new _AllDocumentTypesData();
            allDocTypesData.AllDocumentTypes = new List<_DocumentTypeData>();
            CreateAllDocTypeData(_documentTypes, allDocTypesData);
            using (Stream streamDocTypesXml = packagePartDocTypes.GetStream(FileMode.Create, FileAccess.Write))
            {
                XmlSerializer docTypeXmlSerializer = GetAllDocumentTypesDataSerializer();
                // Export all document types into memory.
                using (StringWriter stringWriterAllDocTypes =
                    new StringWriter())
                {
                    docTypeXmlSerializer.Serialize(stringWriterAllDocTypes, allDocTypesData);
                    string allDocTypesXml = stringWriterAllDocTypes.ToString();
                    // Convert atring to byte[] stream in unicode format.
                    UnicodeEncoding unicodeEncoding = new UnicodeEncoding();
                    byte[] xmlBytes = unicodeEncoding.GetBytes(allDocTypesXml);
                    // Store byte[] stream on disk.
                    streamDocTypesXml.Write(xmlBytes, 0, xmlBytes.Length);
                }
            }
        }

        private void InternalLoadDocumentTypes(PackagePart packagePartDocTypes)
        {
            _AllDocumentTypesData allDocTypesData;
            string docTypesXml;
            using (Stream streamDocTypesXml = packagePartDocTypes.GetStream(FileMode.Open, FileAccess.Read))
            {
                docTypesXml = ReadXmlFromStream(streamDocTypesXml);
            }
            StringReader stringReader=null;
            try
            {
                // Import all document into memory.
                XmlSerializer allDocTypeDataDeserializer = GetAllDocumentTypesDataSerializer();
                stringReader = new StringReader(docTypesXml);
                using (XmlTextReader xmlTextReader = new XmlTextReader(stringReader))
                {
                    // Same ownership handover as in InternalLoadProjectSettings.
                    stringReader = null;
                    xmlTextReader.XmlResolver = null;
                    allDocTypesData = (_AllDocumentTypesData)allDocTypeDataDeserializer.Deserialize(xmlTextReader);
                }
            }
            finally
            {
                if (stringReader != null)
                {
                    stringReader.Dispose();
                }
            }
            InitializeDocumentTypes(allDocTypesData);
        }

        /// <summary>
        /// Parts are written as UTF-16 little endian by UnicodeEncoding.GetBytes, which emits no
        /// byte order mark. They are read back with the same encoding.
        /// </summary>
        private static string ReadXmlFromStream(Stream stream)
        {
            byte[] streamContent;
            UnicodeEncoding unicodeEncoding = new UnicodeEncoding();
            // A seekable stream is read in one go by its length; any other stream is copied into
            // memory first.
            if (stream.CanSeek)
            {
                // Import byte[] stream from disk (unicode format).
                streamContent = new BinaryReader(stream).ReadBytes((int)stream.Length);
            }
            else
            {
                using(MemoryStream memoryStream=new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    streamContent = memoryStream.ToArray();
                }
            }
            // Convert from byte[] in unicode format to xml in memory.
            return unicodeEncoding.GetString(streamContent);
        }

        /// <summary>
        /// Initializes the document types using an array read from a serialized stream.
        /// </summary>
        /// <param name="allDocTypesData">The data of all document types stored in an array.</param>
        private void InitializeDocumentTypes(_AllDocumentTypesData allDocTypesData)
        {
            // The saved list is in pre-order, parents before their children. _maxDocTypeID is
            // raised to the largest stored ID.
            foreach (_DocumentTypeData docTypeData in allDocTypesData.AllDocumentTypes)
            {
                DocumentType docType = new DocumentType(docTypeData, this);

                DocumentType parentDocType = docType.Parent;
                this.InternalInsertDocumentType(docType.Name, docType.DocTypeID, parentDocType, docType);
                if (docType.DocTypeID > _maxDocTypeID)
                {
                    _maxDocTypeID = docType.DocTypeID;
                }
            }
        }

        /// <summary>
        /// Does the actual storing of all document types into the array.
        /// </summary>
        /// <param name="docTypes">A collection of document types.</param>
        /// <param name="allDocTypesData">The data for all document types.</param>
        private void CreateAllDocTypeData(IEnumerable<DocumentType> docTypes, _AllDocumentTypesData allDocTypesData)
        {
            // Pre-order: each doc type is written before its children.
            foreach (DocumentType childDocType in docTypes)
            {
                allDocTypesData.AllDocumentTypes.Add(childDocType.GetDocumentTypeData());
                CreateAllDocTypeData(childDocType.ChildDocumentTypes, allDocTypesData);
            }
        }

        #endregion

        /// <summary>
        /// Save all document types in this project into Xml definition file using the given path.
        /// </summary>
        /// <param name="stream">The Zip packaged file from a stream.</param>
        /// <remarks>The caller is responsible to close the stream.</remarks>
        public void Save(Stream stream)
        {
            using (Package package = Package.Open(stream, FileMode.Create))
            {
                Save(package);
            }
        }

        /// <summary>
        /// Save this project to a file.
        /// </summary>
        /// <param name="path">The path to the project file.</param>
        /// <remarks>If the specified file already exists, it is overwritten.</remarks>
        public void Save(string path)
        {
            // The new project is written beside the old one and swapped in only after the package
            // is complete, so a failing write leaves the existing file untouched. Example: saving
            // P writes P_new, renames P to P_old, moves P_new to P and deletes P_old.
            string newFile = path + "_new";
            string oldFile = path + "_old";
            bool saveMake = true;
            try
            {
                // Without an existing file there is nothing to keep, so the package is written
                // straight to the target path.
                if (!File.Exists(path))
                {
                    // For new projects, write new file directly.
                    saveMake = false;
                    newFile = path;
                }
                using (Package package = Package.Open(newFile, FileMode.Create))
                {
                    Save(package);
                }

                if (saveMake)
                {
                    // Perform saving.
                    File.Move(path, oldFile);
                    // If this move fails, the previous project remains under the _old name.
                    File.Move(newFile, path);
                    File.Delete(oldFile);
                }
                // The project path is updated only after a successful save.
                _customExtensionExecutor.SetProjectPath(Path.GetDirectoryName(path));
            }
            finally
            {
                // After a successful swap the _new file is gone, and File.Delete ignores a missing
                // file. This therefore only removes a leftover from a failed save.
                if (saveMake)
                {
                    try
                    {
                        File.Delete(newFile);
                    }
                    catch (IOException)
                    {
                        // Do nothing, as we cannot delete a non-existent file in the above case.
                    }
                }
            }
        }

        /// <summary>
        /// Activates an end user license.
        /// </summary>
        /// <param name="partnerCompanyName">The name of the partner company.</param>
        /// <param name="checksum1">The checksum 1 for the partner.</param>
        /// <returns>True, if an up-to-date license file was found based on the specified partner credentials, false if
        /// no license was found or the license has been expired.</returns>
        /// <remarks>This method scans the folder of this assembly for license files that
        /// start with the name "EndUserLicense-". If such an up-to-date license can be found, then the
        /// features are activated.</remarks>
        public bool ActivateEndUserLicense(string partnerCompanyName, string checksum1)
        {
            // Reset first, so feature licenses are not activated until a license is found again.
            // This also holds when an argument check below throws.
            _endUserExpirationDate = DateTime.MinValue;

            if (string.IsNullOrEmpty(partnerCompanyName))
            {
                throw new ArgumentException("Parameter partnerCompanyName must not be empty");
            }
            if (string.IsNullOrEmpty(checksum1))
            {
                throw new ArgumentException("Parameter checksum1 must not be empty");
            }

            // All feature licenses added so far must use the same partner company and checksum.
            foreach (LicenseData dataSet in _activationLicenses.Values)
            {
                if (dataSet.Company != partnerCompanyName)
                {
                    throw new ArgumentException("The parameter partnerName is different from a previous call to AddFeatureLicense");
                }
                if (dataSet.Checksum1 != checksum1)
                {
                    throw new ArgumentException("The parameter checksum1 is different from a previous call to AddFeatureLicense");
                }
            }

            List<string> partnerLicenseFiles = FindPartnerLicenseFiles();
            DateTime newestLicenseExpirationDate = DateTime.MinValue;
            string newestUsername = "";
            bool foundLicense = false;
            foreach (string partnerLicenseFile in partnerLicenseFiles)
            {
                DateTime newExpirationDate;
                string endUserName;
                if (ParseEndUserLicenseFile(partnerLicenseFile, partnerCompanyName, checksum1, out endUserName, out newExpirationDate))
                {
                    // Of several valid files, the one expiring last wins, and the username comes
                    // from that file.
                    if (newExpirationDate > newestLicenseExpirationDate)
                    {
                        newestLicenseExpirationDate = newExpirationDate;
                        newestUsername = endUserName;
                        foundLicense = true;
                    }
                }
            }
            // Nothing is activated here. Activation happens in AddFeatureLicense,
            // AfterClassifierAdded and ActivateSeparatorLicense.
            if (foundLicense)
            {
                this._endUserName = newestUsername;
                this._partnerChecksum = checksum1;
                this._partnerCompanyName = partnerCompanyName;
                this._endUserExpirationDate = newestLicenseExpirationDate;
            }

            return foundLicense;
        }

        /// <summary>
        /// Adds a product feature license.
        /// </summary>
        /// <param name="featureID">The feature ID for the registered license data.</param>
        /// <param name="username">The name of the user who owns the license.</param>
        /// <param name="company">The name of the licensing partner company.</param>
        /// <param name="expirationDate">The expiration date of this license product feature, if specified.</param>
        /// <param name="checksum1">A checksum 1 which identifies the partner company.</param>
        /// <param name="checksum2">A checksum 2 which contains a signed message to identifying the legitmacy
        /// of the product license, which binds username, company and expirationDate of the license.</param>
        /// <remarks>
        /// <para>To activate the license, the ActivateEndUserLicense method (which reads license from files) must be
        /// called first. Afterwards AddFeatureLicense can be called any time. This behaviour is required as the
        /// license for a specific classifier can be known no sooner than the classification module is put into
        /// a project. Also, a classifier which the appropriate license activated, may be removed from the project
        /// or put into another project. For sake of robustness, the license data is stored in the
        /// <see cref="Project"/> object until the partner license is registered.
        /// </para>
        /// <para>The specified license parameters are validated with the results from <see cref="ActivateEndUserLicense"/>.
        /// </para>
        /// </remarks>
        public void AddFeatureLicense(int featureID, string username, string company, string expirationDate, string checksum1, string checksum2)
        {
            if (featureID <= 0)
            {
                throw new ArgumentException("Invalid feature license ID specified.");
            }
            if (_activationLicenses.ContainsKey(featureID))
            {
                throw new ArgumentException("Duplicate feature license ID specified.");
            }
            // While no end user license has been accepted, these fields are empty and any value
            // passes.
            if (!string.IsNullOrEmpty(_partnerCompanyName) && _partnerCompanyName != company)
            {
                throw new ArgumentException("The parameter company is different from the previous call to ActivateEndUserLicense");
            }
            if (!string.IsNullOrEmpty(_partnerChecksum) && _partnerChecksum != checksum1)
            {
                throw new ArgumentException("The parameter checksum1 is different from the previous call to ActivateEndUserLicense");
            }

            // The data is stored even when nothing can be activated yet, so classifiers added
            // later still receive it in AfterClassifierAdded.
            _activationLicenses.Add(featureID,
                new LicenseData()
                {
                    Username = username,
                    Company = company,
                    ExpirationDate = expirationDate,
                    Checksum1 = checksum1,
                    Checksum2 = checksum2
                });

            // Activation happens only while the end user license has not expired.
            if (_endUserExpirationDate > DateTime.Now)
            {
                // Try to activate the licensed feature in every classifier.
                foreach (IClassifier clsBase in this._classifierList)
                {
                    if (clsBase.RequiresLicenseActivation())
                    {
                        int registeredFeatureID = clsBase.GetLicenseID();
                        if (registeredFeatureID == featureID)
                        {
                            clsBase.ActivateClassifierLicense(username, company, expirationDate, checksum1, checksum2);
                        }
                    }
                }
                if (_documentSeparator != null && _documentSeparator.RequiresLicenseActivation())
                {
                    if (_documentSeparator.LicenseID == featureID)
                    {
                        _documentSeparator.ActivateSeparatorLicense(username, company, expirationDate, checksum1, checksum2);
                    }
                }
            }
        }

        /// <summary>
        /// Gets a boolean indicating whether all licensed features (i.e. all classifiers that require
        /// activation) have been activated.
        /// </summary>
        /// <returns>True if all feature licenses have been activated, false is at least one classifier is not
        /// activated due to a missing license or invalid parameter values.</returns>
        /// <remarks>This method can be used by integration partners to verify if all licensed items have been
        /// correctly activated. This method is usually called after all feature licenses have been registered
        /// and all document types and classifiers have been read from a project file.</remarks>
        public bool HasAllLicensesActivated()
        {
            bool hasAllLicensesActivated = true;
            foreach (IClassifier clsBase in this._classifierList)
            {
                if (!clsBase.VerifyLicenseActivation())
                {
                    hasAllLicensesActivated = false;
                }
            }
            return hasAllLicensesActivated;
        }

        /// <summary>
        /// Gets a boolean indicating whether one or more license expiration dates exist, in which case the expiration
        /// is also specified.
        /// </summary>
        /// <param name="expirationDate">If boolean returns true, then this parameter specifies the expiration date of all license files.</param>
        /// <returns>True if at least one license with a specific expiration date is given (in this case this date is
        /// specified as an out parameter), false if no license with an expirationd date exists.</returns>
        public bool HasLicenseExpirationDate(out DateTime expirationDate)
        {
            bool hasExpirationDate = false;
            // MinValue means no end user license was found. The method then reports true with
            // MinValue as the date.
            if (_endUserExpirationDate == DateTime.MinValue)
            {
                // No valid end user license has been found.
                hasExpirationDate = true;
            }
            expirationDate = _endUserExpirationDate;
            foreach (LicenseData dataSet in this._activationLicenses.Values)
            {
                if (!String.IsNullOrEmpty(dataSet.ExpirationDate))
                {
                    DateTime currentExpirationDate;
                    // Feature expiration dates use the format yyyy-MM-dd and unparsable ones are
                    // ignored. The earliest date of all is reported.
                    string[] expirationFormats = { @"yyyy-MM-dd" };
                    if (DateTime.TryParseExact(dataSet.ExpirationDate, expirationFormats, null, DateTimeStyles.None, out currentExpirationDate))
                    {
                        if (currentExpirationDate < expirationDate)
                        {
                            expirationDate = currentExpirationDate;
                        }
                        hasExpirationDate = true;
                    }
                }
            }

            return hasExpirationDate;
        }

        /// <summary>
        /// Parses an end user license and returns the username and expiration date.
        /// </summary>
        /// <param name="licenseFilename">The filename of the license file.</param>
        /// <param name="partnerName">The partner name to use for license verification.</param>
        /// <param name="partnerChecksum1">The partner checksum to use for license verification.</param>
        /// <param name="endUserName">The end user name associated with the license file.</param>
        /// <param name="expirationDate">The expiration date of the license file. If the license file is expired, the date
        /// is nevertheless parsed and returned back to the caller, so it is the  caller's responsibility to
        /// check if the expiration date is reached.</param>
        /// <returns>Returns true if the license file is a valid license file, false if it is no valid license
        /// file (i.e. invalid license format/partner name/partner checksum).</returns>
        private static bool ParseEndUserLicenseFile(string licenseFilename, string partnerName, string partnerChecksum1, out string endUserName, out DateTime expirationDate)
        {
            return LicenseHelper.ParseLicenseFile(licenseFilename, partnerName, partnerChecksum1, out endUserName, out expirationDate);
        }

        /// <summary>
        /// Searches all end user license files in the folder of this assembly.
        /// </summary>
        /// <returns>The full paths of all found license files.</returns>
        private static List<string> FindPartnerLicenseFiles()
        {
            // Searches the folder of this assembly, not the working directory.
            string currentPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            List<string> partnerLicenseFiles = new List<string>();

            // Importing new licenses (i.e. new partner license files) requires additional
            // restart anyway. Hence, caching all files from the folder and interating
            // twice (i.e. validating the license files) is no option. As importing new
            // licenses rather rarely is the case, there is no need for caching the license
            // files.
            string partnerLicensePrefix = "EndUserLicense-*.lic";
            DirectoryInfo directoryInfo = new DirectoryInfo(currentPath);
            foreach (FileInfo fileInfo in directoryInfo.GetFiles(partnerLicensePrefix))
            {
                partnerLicenseFiles.Add(fileInfo.FullName);
            }
            return partnerLicenseFiles;
        }

        /// <summary>
        /// Does the main work of document classification, before the <see cref="Document"/>
        /// object is handed over to the client or data integrationg user.
        /// </summary>
        /// <param name="document">The current document to classify.</param>
        /// <param name="ocrCallback">An implementation of the IOCROnDemand interface or null.</param>
        /// <param name="clearPageResults">True if all previous classification results in the <see cref="Document.Pages">document pages</see>
        /// shall be cleared, false otherwise. Clearing previous results is useful if a new classification is
        /// performed, in order to avoid mixing of old and new results.</param>
        /// <exception cref="CustomExtensionException">A CustomExtensionException is thrown if an exception is thrown from
        /// within script code. This allows the actual cause of the problem to be analyzed in the
        /// application that encloses the <see cref="Project"/> object.</exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void InternalClassifyDocument(Document document, IOCROnDemand ocrCallback, bool clearPageResults)
        {
            try
            {
                // remove old results
                document.ClassificationResult = null;
                document.ClassifiedDocumentType = string.Empty;
                document.IsConfidentClassification = false;
                document.ClassifiedDocumentTypeId = 0;
                if (clearPageResults)
                {
                    document.ClearAllClassificationResults();
                }

                // A script returning true skips classification, and the cleared fields remain.
                if (FireBeforeClassificationEvent(document))
                {
                    return;
                }

                // Classify the single document with the current settings.
                if (this._pageHandling == ClassificationPageHandling.SinglePageProcessing)
                {
                    ClassifyDocumentWithSinglePageProcessing(document, ocrCallback, false);
                }
                else
                {
                    ClassifyDocumentWithCompleteDocumentProcessing(document, ocrCallback, false);
                }

                FireAfterClassificationEvent(document);
            }
            catch (CustomExtensionException)
            {
                throw;
            }
            catch (Exception exc)
            {
                // If the failure came after a result was assigned, that result is kept and only
                // receives the error message.
                if (document.ClassificationResult == null)
                {
                    document.ClassificationResult = new ClassificationResult(exc.Message + " \n" + exc.StackTrace);
                }
                else
                {
                    document.ClassificationResult.ErrorMessage = exc.Message + " \n" + exc.StackTrace;
                }
            }
        }

        /// <summary>
        /// Classifies a document by evaluating each page of the document separately.
        /// </summary>
        /// <param name="doc">The document to classify.</param>
        /// <param name="ocrCallback">An implementation of the IOCROnDemand interface or null.</param>
        /// <param name="isPageMode">A boolean indicating whether classification is performed for an entire document (false) or
        /// for a single page (true).</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void ClassifyDocumentWithSinglePageProcessing(Document doc, IOCROnDemand ocrCallback, bool isPageMode)
        {
            int layoutStartPagesToClassify = this._layoutStartPagesToClassify;
            int layoutEndPagesToClassify = this._layoutEndPagesToClassify;
            int contentStartPagesToClassify = this._contentStartPagesToClassify;
            int contentEndPagesToClassify = this._contentEndPagesToClassify;
            bool contentMergePagesText = this._contentMergePagesText;

            // A document loaded here is unloaded in finally. One loaded by the caller stays
            // loaded.
            bool unloadDocument = false;
            if (!doc.IsLoaded)
            {
                doc.Load();
                unloadDocument = true;
            }

            int pageCount = doc.Pages.Count;
            // -1 means all pages: the start count becomes the page count and end pages are
            // dropped.
            if (layoutStartPagesToClassify == -1)
            {
                layoutStartPagesToClassify = pageCount;
                layoutEndPagesToClassify = 0;
            }
            if (contentStartPagesToClassify == -1)
            {
                contentStartPagesToClassify = pageCount;
                contentEndPagesToClassify = 0;
            }

            // Start and end ranges are clamped so they never overlap. Example: 5 pages with 3
            // start and 4 end pages give pages 0 to 2 and 3 to 4. 2 pages with 1 and 1 give pages
            // 0 and 1.
            layoutStartPagesToClassify = Math.Min(pageCount, layoutStartPagesToClassify);
            layoutEndPagesToClassify = Math.Min(layoutEndPagesToClassify, pageCount - layoutStartPagesToClassify);
            contentStartPagesToClassify = Math.Min(pageCount, contentStartPagesToClassify);
            contentEndPagesToClassify = Math.Min(contentEndPagesToClassify, pageCount - contentStartPagesToClassify);

            try
            {
                ClassificationResult preliminaryClassificationResult = null;
                for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
                {
                    // Single page processing runs all modules on a page before moving to the next
                    // page. subtreeRootNode carries a doc type with subtree evaluation from one
                    // module to the following ones on the same page.
                    int subtreeRootNode = 0;

                    ClassificationOutputData subtreeResult = null;
                    for (int i = 0; i < this._classificationModules.Count; ++i)
                    {
                        IClassificationModule subModule = this._classificationModules[i];
                        bool isContentResult = subModule.RequiresTextRepresentation();

                        // Site note: In most structural situations, this equation holds:
                        // (IsContentResult = true) <=> (classifier = textual/"content" classifier).
                        if (isContentResult && contentMergePagesText && pageIndex > 0)
                        {
                            // Skip content pages if option 'merge content' is set
                            // Only process the first page for content classification
                            continue;
                        }
                        // A content module sees the first contentStart pages and the last
                        // contentEnd pages, or only page 0 when texts are merged. A layout module
                        // does the same with its own counts. Example: 10 pages with 2 start and 1
                        // end page use pages 0, 1 and 9.
                        if ((!isContentResult || contentMergePagesText || pageIndex < contentStartPagesToClassify || pageIndex >= pageCount - contentEndPagesToClassify) &&
                            (isContentResult || pageIndex < layoutStartPagesToClassify || pageIndex >= pageCount - layoutEndPagesToClassify))
                        {
                            if (isContentResult && ocrCallback != null)
                            {
                                bool hasPageText = doc.Pages[pageIndex].HasPageText;
                                if (isContentResult && !hasPageText)
                                {
                                    // Get text from current page by performing OCR on-demand.
                                    ocrCallback.RecognizePage(doc, pageIndex);
                                    // The merged text needs every page of both ranges, so those
                                    // pages are recognized together with page 0. This runs only
                                    // when page 0 itself had no text. Example: 10 pages with 2
                                    // start and 1 end page also recognize pages 1 and 9.
                                    if (pageIndex == 0 && contentMergePagesText)
                                    {
                                        // Also recognize OCR pages if option 'merge pages' is set
                                        // to merge the pages' text.
                                        int recognizeIndex;
                                        for (recognizeIndex = 1; recognizeIndex < pageCount && recognizeIndex < contentStartPagesToClassify; recognizeIndex++)
                                        {
                                            ocrCallback.RecognizePage(doc, recognizeIndex);
                                        }
                                        // Jumps past the middle pages. Math.Max keeps pages from
                                        // being recognized twice when the two ranges meet.
                                        recognizeIndex = Math.Max(recognizeIndex, pageCount - contentEndPagesToClassify);
                                        for (; recognizeIndex < pageCount; recognizeIndex++)
                                        {
                                            // Perform OCR.
                                            ocrCallback.RecognizePage(doc, recognizeIndex);
                                        }
                                    }
                                }
                            }

                            ClassificationResult clsResult = null;
                            Dictionary<int, ClassificationResult> subtreeResults = new Dictionary<int, ClassificationResult>();
                            WorkflowStatus action = FireBeforePageClassificationEvent(doc, pageIndex, subModule.ClassifierType, isPageMode);
                            // A script can end classification here. This method then assigns
                            // neither a result nor the default result.
                            if (action == WorkflowStatus.StopClassification)
                            {
                                return;
                            }

                            // Actions other than Stop and Continue leave clsResult null, so the
                            // evaluation below gets no result for this module and page.
                            if (action == WorkflowStatus.ContinueClassification)
                            {
                                // The last argument is the inclusive index of the last middle
                                // page. Example: 10 pages with 2 start and 1 end page leave out
                                // pages 2 to 8.
                                if (isContentResult && contentMergePagesText && pageIndex == 0)
                                {
                                    // Merge contained page texts and install as content to first page
                                    clsResult = ClassifyMergedPagesTextContent(doc, subModule, subtreeResults, contentStartPagesToClassify, pageCount - 1 - contentEndPagesToClassify);
                                }
                                else
                                {
                                    clsResult = subModule.ClassifyPage(doc, pageIndex, subtreeResults);
                                    if (clsResult != null)
                                    {
                                        doc.Pages[pageIndex].AddClassificationResult(subModule.Name, clsResult);
                                    }
                                }
                            }

                            ClassificationInputData input = new ClassificationInputData(subtreeResults);
                            input.CurrentAbsoluteThreshold = subModule.AbsoluteThreshold;
                            input.CurrentRelativeThreshold = subModule.RelativeThreshold;
                            input.CurrentResult = clsResult;
                            input.CurrentResultIsContent = isContentResult;
                            input.CurrentResultIsLayout = !isContentResult;
                            input.PreviousResult = null;
                            input.SubtreeRootNode = subtreeRootNode;
                            // Evaluate result.
                            ClassificationOutputData output = EvaluateClassificationResult(input);

                            output = FireAfterPageClassificationEvent(doc, pageIndex, subModule.ClassifierType, isPageMode, output);

                            if (output.IsClassified)
                            {
                                // The result is held back so later modules can refine it within
                                // this doc type. If none does, it is taken after the module loop.
                                if (output.ContinueWithinSubtree)
                                {
                                    subtreeRootNode = output.ClassifiedDocumentTypeId;
                                    subtreeResult = output;
                                    continue;
                                }

                                doc.ClassificationResult = output.OutputResult;
                                doc.IsConfidentClassification = output.IsConfident;
                                doc.ClassifiedDocumentTypeId = output.ClassifiedDocumentTypeId;
                                doc.ClassifiedDocumentType = output.ClassifiedDocumentTypeName;
                                return;
                            }
                            // The last unaccepted evaluation becomes the base for the default
                            // result.
                            preliminaryClassificationResult = output.OutputResult;
                        }
                    }
                    if (subtreeResult != null)
                    {
                        doc.ClassificationResult = subtreeResult.OutputResult;
                        doc.IsConfidentClassification = subtreeResult.IsConfident;
                        doc.ClassifiedDocumentTypeId = subtreeResult.ClassifiedDocumentTypeId;
                        doc.ClassifiedDocumentType = subtreeResult.ClassifiedDocumentTypeName;
                        return;
                    }
                }
                // No module accepted any page.
                SetDefaultClassificationResult(doc, preliminaryClassificationResult);
            }
            finally
            {
                if (unloadDocument)
                {
                    doc.Unload();
                }
            }
        }

        /// <summary>
        /// Classifies a document as a whole, i.e. all pages of the document are processed, and evaluated by
        /// each classification module in turn.
        /// </summary>
        /// <param name="doc">The document to classify.</param>
        /// <param name="ocrCallback">An implementation of the IOCROnDemand interface or null.</param>
        /// <param name="isPageMode">A boolean indicating whether classification is performed for an entire document
        /// (false) or for a single page out of a document (true) (considered for scripting).</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void ClassifyDocumentWithCompleteDocumentProcessing(Document doc, IOCROnDemand ocrCallback, bool isPageMode)
        {
            int layoutStartPagesToClassify = this._layoutStartPagesToClassify;
            int layoutEndPagesToClassify = this._layoutEndPagesToClassify;
            int contentStartPagesToClassify = this._contentStartPagesToClassify;
            int contentEndPagesToClassify = this._contentEndPagesToClassify;
            bool contentMergePagesText = this._contentMergePagesText;

            bool unloadDocument = false;
            if (!doc.IsLoaded)
            {
                doc.Load();
                unloadDocument = true;
            }

            int pageCount = doc.Pages.Count;
            if (layoutStartPagesToClassify == -1)
            {
                layoutStartPagesToClassify = pageCount;
                layoutEndPagesToClassify = 0;
            }
            if (contentStartPagesToClassify == -1)
            {
                contentStartPagesToClassify = pageCount;
                contentEndPagesToClassify = 0;
            }

            // Same clamping as in single page processing.
            layoutStartPagesToClassify = Math.Min(pageCount, layoutStartPagesToClassify);
            layoutEndPagesToClassify = Math.Min(layoutEndPagesToClassify, pageCount - layoutStartPagesToClassify);
            contentStartPagesToClassify = Math.Min(pageCount, contentStartPagesToClassify);
            contentEndPagesToClassify = Math.Min(contentEndPagesToClassify, pageCount - contentStartPagesToClassify);

            try
            {
                ClassificationResult preliminaryClassificationResult = null;
                // One module runs over all pages before the next module starts, so module order
                // decides which module gets the first chance. Subtree continuation is not used
                // here; SubtreeRootNode stays 0.
                for (int i = 0; i < this._classificationModules.Count; ++i)
                {
                    IClassificationModule subModule = this._classificationModules[i];
                    bool isContentResult = subModule.RequiresTextRepresentation();

                    for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
                    {
                        // Site note: In most structural situations, this equation holds:
                        // (IsContentResult = true) <=> (classifier = textual/"content" classifier).
                        if (isContentResult && contentMergePagesText && pageIndex > 0)
                        {
                            // Skip content pages if option 'merge content' is set
                            // Only process the first page for content classification
                            continue;
                        }
                        if ((!isContentResult || contentMergePagesText || pageIndex < contentStartPagesToClassify || pageIndex >= pageCount - contentEndPagesToClassify) &&
                            (isContentResult || pageIndex < layoutStartPagesToClassify || pageIndex >= pageCount - layoutEndPagesToClassify))
                        {
                            if (isContentResult && ocrCallback != null)
                            {
                                bool hasPageText = doc.Pages[pageIndex].HasPageText;
                                if (isContentResult && !hasPageText)
                                {
                                    // Get text from current page by performing OCR on-demand.
                                    ocrCallback.RecognizePage(doc, pageIndex);
                                    if (pageIndex == 0 && contentMergePagesText)
                                    {
                                        // Also recognize OCR pages if option 'merge pages' is set
                                        // to merge the pages' text.
                                        int recognizeIndex;
                                        for (recognizeIndex = 1; recognizeIndex < pageCount && recognizeIndex < contentStartPagesToClassify; recognizeIndex++)
                                        {
                                            ocrCallback.RecognizePage(doc, recognizeIndex);
                                        }
                                        recognizeIndex = Math.Max(recognizeIndex, pageCount - contentEndPagesToClassify);
                                        for (; recognizeIndex < pageCount; recognizeIndex++)
                                        {
                                            // Perform OCR.
                                            ocrCallback.RecognizePage(doc, recognizeIndex);
                                        }
                                    }
                                }
                            }

                            ClassificationResult clsResult = null;
                            Dictionary<int, ClassificationResult> subtreeResults = new Dictionary<int, ClassificationResult>();
                            WorkflowStatus action = FireBeforePageClassificationEvent(doc, pageIndex, subModule.ClassifierType, isPageMode);
                            if (action == WorkflowStatus.StopClassification)
                            {
                                return;
                            }

                            if (action == WorkflowStatus.ContinueClassification)
                            {
                                if (isContentResult && contentMergePagesText && pageIndex == 0)
                                {
                                    // Merge contained page texts and install as content to first page
                                    clsResult = ClassifyMergedPagesTextContent(doc, subModule, subtreeResults, contentStartPagesToClassify, pageCount - 1 - contentEndPagesToClassify);
                                }
                                else
                                {
                                    clsResult = subModule.ClassifyPage(doc, pageIndex, subtreeResults);
                                    if (clsResult != null)
                                    {
                                        doc.Pages[pageIndex].AddClassificationResult(subModule.Name, clsResult);
                                    }
                                }
                            }

                            ClassificationInputData input = new ClassificationInputData(subtreeResults);
                            input.CurrentAbsoluteThreshold = subModule.AbsoluteThreshold;
                            input.CurrentRelativeThreshold = subModule.RelativeThreshold;
                            input.CurrentResult = clsResult;
                            input.CurrentResultIsContent = isContentResult;
                            input.CurrentResultIsLayout = !isContentResult;
                            input.PreviousResult = null;
                            input.SubtreeRootNode = 0;
                            // Evaluate result.
                            ClassificationOutputData output = EvaluateClassificationResult(input);

                            output = FireAfterPageClassificationEvent(doc, pageIndex, subModule.ClassifierType, isPageMode, output);

                            if (output.IsClassified)
                            {
                                doc.ClassificationResult = output.OutputResult;
                                doc.IsConfidentClassification = output.IsConfident;
                                doc.ClassifiedDocumentTypeId = output.ClassifiedDocumentTypeId;
                                doc.ClassifiedDocumentType = output.ClassifiedDocumentTypeName;
                                return;
                            }
                            preliminaryClassificationResult = output.OutputResult;
                        }
                    }
                }
                SetDefaultClassificationResult(doc, preliminaryClassificationResult);
            }
            finally
            {
                if (unloadDocument)
                {
                    doc.Unload();
                }
            }
        }

        /// <summary>
        /// Service implementation of multi-page content classification.
        /// </summary>
        /// <param name="doc">The (post-call) loaded document to classify.</param>
        /// <param name="classificationModule">The classification module to use for classification.</param>
        /// <param name="subtreeResults">The merged classification results. Empty dictionary if this document is first one in the module.</param>
        /// <param name="ignorePagesStartIndex">The starting index of pages to be ignored.</param>
        /// <param name="ignorePagesEndIndex">The ending (or last//inclusive) index of pages to be ignored.</param>
        /// <returns>The classification result.</returns>
        private static ClassificationResult ClassifyMergedPagesTextContent(Document doc, IClassificationModule classificationModule, Dictionary<int, ClassificationResult> subtreeResults, int ignorePagesStartIndex, int ignorePagesEndIndex)
        {
            int pageCount = doc.Pages.Count;
            // Marks the middle pages. The module is then called with page index -1 instead of a
            // real page. Example: indexes 2 to 8 on a 10-page document leave pages 0, 1 and 9
            // unmarked, and those receive the result.
            for (int pageIndex = ignorePagesStartIndex; pageIndex <= ignorePagesEndIndex; pageIndex++)
            {
                if (pageIndex > pageCount - 1)
                {
                    // Prevent overlapping if document occurs where ignore count is greater than
                    // the actual page count.
                    break;
                }
                doc.Pages[pageIndex].SkipContentClassification = true;
            }
            ClassificationResult classificationResult = null;
            try
            {
                classificationResult = classificationModule.ClassifyPage(doc, -1, subtreeResults);
                if (classificationResult != null)
                {
                    for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
                    {
                        Page page = doc.Pages[pageIndex];
                        if (!page.SkipContentClassification)
                        {
                            // Make sure the result is added to all pages, so every page
                            // has a result retaining the pages ocr and highlightings.
                            page.AddClassificationResult(classificationModule.Name, classificationResult);
                        }
                    }
                }
            }
            catch
            {
                // Only finally block required: unmark page skipping.
                throw;
            }
            finally
            {
                // Every page is reset, not only the ones marked above, so no page keeps a skip
                // flag after an exception.
                for (int pageIndex = 0; pageIndex < doc.Pages.Count; pageIndex++)
                {
                    doc.Pages[pageIndex].SkipContentClassification = false;
                }
            }
            return classificationResult;
        }

        /// <summary>
        /// Checks if no classification could be made and assigns default document type id if needed.
        /// </summary>
        /// <param name="doc">The document reference (used to set classification result properties).</param>
        /// <param name="clsDefault">
        /// The last classification result that was evaluated as non-result, used to set confidence for default type.
        /// </param>
        private void SetDefaultClassificationResult(Document doc, ClassificationResult clsDefault)
        {
            // 0 disables the default result.
            if (this._defaultClassificationResult > 0)
            {
                ClassificationResult clsResult = null;
                double confidence = 0.0;
                ClassificationStatus status =
                    ClassificationStatus.DefaultClassificationResult |
                    ClassificationStatus.IsFinalResult;
                // The default result builds on the last evaluated result and takes the default
                // type's own confidence and flags from it; without such an entry the confidence is
                // 0. The document is always marked confident.
                if (clsDefault != null)
                {
                    clsResult = new ClassificationResult(clsDefault);
                    ClassificationResultItem def = clsResult.GetSortedResults().FirstOrDefault(r => r.DocumentTypeId == _defaultClassificationResult);
                    if (def != null)
                    {
                        confidence = def.Confidence;
                        status |= def.ClassificationStatus;
                    }
                }
                else
                {
                    clsResult = new ClassificationResult();
                }
                clsResult.SetIndexedResult(_defaultClassificationResult, confidence, status);
                doc.ClassificationResult = clsResult;
                doc.IsConfidentClassification = true;
                doc.ClassifiedDocumentTypeId = _defaultClassificationResult;
                // Throws when the default ID no longer exists in the project.
                doc.ClassifiedDocumentType = GetDocumentTypeByID(_defaultClassificationResult).Name;
            }
        }

        /// <summary>
        /// Adds a new document type to this project.
        /// </summary>
        /// <param name="docTypeName">The name of the document type (must not be null).</param>
        /// <param name="docTypeId">The ID of the document type.</param>
        /// <param name="parentDocType">The parent document type (pass null for a new top level document type).</param>
        /// <returns>The new document type with its ID.</returns>
        private DocumentType AddDocumentType(string docTypeName, int docTypeId, DocumentType parentDocType)
        {
            DocumentType newDocType = new DocumentType(docTypeName, docTypeId, this);

            this.InternalInsertDocumentType(docTypeName, docTypeId, parentDocType, newDocType);
            return newDocType;
        }

        /// <summary>
        /// Inserts a DocumentType into the project.
        /// </summary>
        /// <param name="docTypeName">The name of the new document type.</param>
        /// <param name="docTypeId">The ID of the new document type.</param>
        /// <param name="parentDocType">The parent document type (pass null for a new top level document type).</param>
        /// <param name="newDocType">The new document type with its automatically generated document type ID.</param>
        private void InternalInsertDocumentType(string docTypeName, int docTypeId, DocumentType parentDocType, DocumentType newDocType)
        {
            if (parentDocType == null)
            {
                // Update the root node list
                _documentTypes.Add(newDocType);
            }
            else
            {
                parentDocType.AddChildDocType(newDocType);
            }
            newDocType.Parent = parentDocType;

            // Update the maps for ID and name lookup
            _name2DocTypeMap.Add(docTypeName, newDocType);
            // Dictionary.Add throws on a duplicate name or ID.
            _ID2DocTypeMap.Add(docTypeId, newDocType);

            // Remove doc type id from the released IDs, if found
            if (_releasedDocTypeIDs.Contains(docTypeId))
            {
                _releasedDocTypeIDs.Remove(docTypeId);
            }

            // With sorting on, every insert re-sorts the whole tree.
            if (this._sortDocumentTypes)
            {
                SortAllDocumentTypes();
            }
        }

        /// <summary>
        /// Removes the specified document type object if it is contained in this project.
        /// </summary>
        /// <param name="docType">The doc type to remove.</param>
        private void RemoveDocumentType(DocumentType docType)
        {
            // remove all child document types prior to removing the parent
            if (docType.ChildDocumentTypes != null)
            {
                // Children are removed last to first because each removal shrinks
                // ChildDocumentTypes.
                for (int i = docType.ChildDocumentTypes.Count - 1; i >= 0; --i)
                {
                    RemoveDocumentType(docType.ChildDocumentTypes[i]);
                }
            }

            if (docType.Parent == null)
            {
                // Handlers run while the doc type is still in the tree and in both maps.
                if (OnDocumentTypeRemoved != null)
                {
                    OnDocumentTypeRemoved(this, new DocTypeRemovedEventArgs { DocumentTypeName = docType.Name, IsRootDocumentType = true });
                }
            }
            else
            {
                if (OnDocumentTypeRemoved != null)
                {
                    OnDocumentTypeRemoved(this, new DocTypeRemovedEventArgs { DocumentTypeName = docType.Name, IsRootDocumentType = false });
                }
                docType.Parent.RaiseChildDocumentTypeRemovedEvent(docType);
            }

            // Remove this document type from all classifiers
            foreach (IClassifier clsBase in _classifierList)
            {
                // Any classifier that reports a change marks the project as needing training.
                _requiresTraining |= clsBase.RemoveDocumentType(docType.DocTypeID);
            }
            // A removed default result falls back to 0, meaning no default.
            if (this._defaultClassificationResult == docType.DocTypeID)
            {
                this._defaultClassificationResult = 0;
            }

            // Update ID and name lookup maps
            _name2DocTypeMap.Remove(docType.Name);
            // The ID goes to the released list and GetNextAvailableDocTypeID hands it out again.
            _ID2DocTypeMap.Remove(docType.DocTypeID);

            // Set document type id to the released IDs
            _releasedDocTypeIDs.Add(docType.DocTypeID);

            if (docType.Parent == null)
            {
                _documentTypes.Remove(docType);
            }
            else
            {
                docType.Parent.RemoveChildDocType(docType);
            }

            if (_sortDocumentTypes)
            {
                SortAllDocumentTypes();
            }
        }

        /// <summary>
        /// Gets the next available document type id.
        /// </summary>
        /// <returns>The document type id.</returns>
        private int GetNextAvailableDocTypeID()
        {
            int nextDocTypeID;
            // Released IDs are reused in the order they were released. Example: removing 3 and
            // then 7 gives the next two new doc types 3 and 7; only after that does _maxDocTypeID
            // grow.
            if (_releasedDocTypeIDs.Count > 0)
            {
                nextDocTypeID = _releasedDocTypeIDs[0];
                _releasedDocTypeIDs.RemoveAt(0);
            }
            else
            {
                ++_maxDocTypeID;
                nextDocTypeID = _maxDocTypeID;
            }
            return nextDocTypeID;
        }

        /// <summary>
        /// Sort all collections of document types lexicographically by the document type names.
        /// </summary>
        internal void SortAllDocumentTypes()
        {
            _documentTypes.Sort();
            SortChildDocumentTypes(this.DocumentTypes);
        }

        /// <summary>
        /// Sorts a collection of child doc types in the DocumentTypes collection.
        /// </summary>
        internal void SortChildDocumentTypes(ReadOnlyObservableCollection<DocumentType> docTypes)
        {
            foreach (DocumentType docType in docTypes)
            {
                docType.SortChildDocTypes();
                SortChildDocumentTypes(docType.ChildDocumentTypes);
            }
        }

        #endregion

        #region public properties

        /// <summary>
        /// Gets a read-only collection of all DocumentType nodes in the document type hierarchy.
        /// </summary>
        public ReadOnlyObservableCollection<DocumentType> DocumentTypes
        {
            get
            {
                return _readOnlyDocumentTypes;
            }
        }

        /// <summary>
        /// Gets a read-only collection of all classifiers in this project.
        /// </summary>
        public ReadOnlyObservableCollection<IClassifier> Classifiers
        {
            get
            {
                return _readOnlyClassifierList;
            }
        }

        /// <summary>
        /// Gets a read-only collection of all classification modules in this project.
        /// </summary>
        public ReadOnlyObservableCollection<IClassificationModule> ClassificationModules
        {
            get
            {
                return _readOnlyClassificationModules;
            }
        }

        /// <summary>
        /// Gets a boolean indicating whether this project requires training prior to classification.
        /// </summary>
        public bool RequireTraining
        {
            get
            {
                return this._requiresTraining;
            }
        }

        /// <summary>
        /// Gets or sets the page handling for classification.
        /// </summary>
        public ClassificationPageHandling PageHandling
        {
            get
            {
                return this._pageHandling;
            }
            set
            {
                this._pageHandling = value;
            }
        }

        /// <summary>
        /// Gets the maximum document type ID that is currently used.
        /// </summary>
        public int MaxDocumentTypeID
        {
            get
            {
                return this._maxDocTypeID;
            }
        }

        /// <summary>
        /// Gets or sets a boolean indicating whether document types are sorted lexicographically in
        /// all structures shared with the client (more precisely: the <see cref="DocumentType"/> name
        /// property is used).
        /// </summary>
        public bool SortDocumentTypes
        {
            get
            {
                return this._sortDocumentTypes;
            }
            set
            {
                this._sortDocumentTypes = value;
            }
        }

        /// <summary>
        /// Gets or sets the default classification result document type identifier.
        /// </summary>
        /// <remarks>
        /// <para>The default value is 0 and means that no default result will be set</para>
        /// <para>if a document type is set here it must have been added to the project before.</para>
        /// </remarks>
        /// <exception cref="System.ArgumentException">Thrown if value is less than zero or a doctype
        /// integer greater than zero and the doctype is not known in the project.</exception>
        public int DefaultClassificationResult
        {
            get
            {
                return _defaultClassificationResult;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException(Resources.Project_SetDefaultClassificationResult_DefaultClassificationResultLesserThanZero);
                }
                else if (value > 0 && !this.ContainsDocumentTypeID(value))
                {
                    throw new ArgumentException(Resources.Project_SetDefaultClassificationResult_DefaultClassificationResultNotInProject);
                }
                _defaultClassificationResult = value;
            }
        }

        /// <summary>
        /// Gets whether document separation is enabled or not.
        /// </summary>
        public bool EnableDocumentStructuring
        {
            get
            {
                return this._enableDocumentStructuring;
            }
        }

        /// <summary>
        /// Gets whether this project is trained with document separation.
        /// </summary>
        public bool IsTrainedWithDocumentStructuring
        {
            get
            {
                return this._isTrainedWithDocumentStructuring;
            }
        }

        /// <summary>
        /// Sets the document separation to be used for the current project.
        /// </summary>
        /// <param name="documentSeparator">A document separator (or null to disable document separation).</param>
        public void SetDocumentSeparator(ISeparator documentSeparator)
        {
            // A newly set separator always starts with the trained flag cleared.
            this.ClearSeparation();

            this._documentSeparator = documentSeparator;
            if (documentSeparator != null)
            {
                this._enableDocumentStructuring = true;
                this._isTrainedWithDocumentStructuring = false;
                this.ActivateSeparatorLicense(documentSeparator);
            }
        }

        private void ActivateSeparatorLicense(ISeparator documentSeparator)
        {
            // Same rule as in AfterClassifierAdded: a stored feature license and an unexpired end
            // user license are both required.
            if (documentSeparator.RequiresLicenseActivation())
            {
                // Check if the license is already activated
                int licenseFeature = documentSeparator.LicenseID;

                LicenseData licData;
                if ((this._activationLicenses.TryGetValue(licenseFeature, out licData)) && this._endUserExpirationDate > DateTime.Now)
                {
                    documentSeparator.ActivateSeparatorLicense(licData.Username, licData.Company, licData.ExpirationDate,
                                                               licData.Checksum1, licData.Checksum2);
                }
            }
        }

        /// <summary>
        /// Gets the document separatior for the current project.
        /// </summary>
        public ISeparator DocumentSeparator
        {
            get
            {
                return this._documentSeparator;
            }
        }

        /// <summary>
        /// Gets the current instance of the PageSequenceValidation.
        /// </summary>
        public PageSequenceValidation PageSequenceValidation
        {
            get
            {
                return this._pageSequenceValidation;
            }
        }

        /// <summary>
        /// Gets or sets the number of pages from the beginning of a document to feed into a classifier
        /// for textual training.
        /// </summary>
        public int ContentTrainingStartPages
        {
            get
            {
                return this._contentTrainingStartPages;
            }
            set
            {
                this._contentTrainingStartPages = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of pages from the end of a document to feed into a classifier
        /// for textual training.
        /// </summary>
        public int ContentTrainingEndPages
        {
            get
            {
                return this._contentTrainingEndPages;
            }
            set
            {
                this._contentTrainingEndPages = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of pages from the beginning of a document to feed into a classifier
        /// for layout training.
        /// </summary>
        public int LayoutTrainingStartPages
        {
            get
            {
                return this._layoutTrainingStartPages;
            }
            set
            {
                this._layoutTrainingStartPages = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of pages from the end of a document to feed into a classifier
        /// for layout training.
        /// </summary>
        public int LayoutTrainingEndPages
        {
            get
            {
                return this._layoutTrainingEndPages;
            }
            set
            {
                this._layoutTrainingEndPages = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of pages from the beginning of a document to feed into a classifier
        /// for content classification.
        /// </summary>
        public int ContentStartPagesToClassify
        {
            get
            {
                return this._contentStartPagesToClassify;
            }
            set
            {
                // -1 means all pages. Larger counts are clamped to the page count at
                // classification time.
                if (value < -1)
                {
                    throw new ArgumentException("The valid range is from -1 to int.MaxValue.");
                }
                this._contentStartPagesToClassify = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of pages from the end of a document to feed into a classifier
        /// for content classification.
        /// </summary>
        public int ContentEndPagesToClassify
        {
            get
            {
                return this._contentEndPagesToClassify;
            }
            set
            {
                // 0 means no pages taken from the end.
                if (value < 0)
                {
                    throw new ArgumentException("The valid range is from 0 to int.MaxValue.");
                }
                this._contentEndPagesToClassify = value;
            }
        }

        /// <summary>
        /// Gets or sets a boolean that indicates whether all pages of a document will be merged into a single
        /// pseudo page for content text classification.
        /// </summary>
        public bool ContentMergePagesText
        {
            get
            {
                return this._contentMergePagesText;
            }
            set
            {
                this._contentMergePagesText = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of pages from the beginning of a document to feed into a classifier
        /// for layout classification.
        /// </summary>
        public int LayoutStartPagesToClassify
        {
            get
            {
                return this._layoutStartPagesToClassify;
            }
            set
            {
                if (value < -1)
                {
                    throw new ArgumentException("The valid range is from -1 to int.MaxValue.");
                }
                this._layoutStartPagesToClassify = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of pages from the end of a document to feed into a classifier
        /// for layout classification.
        /// </summary>
        public int LayoutEndPagesToClassify
        {
            get
            {
                return this._layoutEndPagesToClassify;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("The valid range is from 0 to int.MaxValue.");
                }
                this._layoutEndPagesToClassify = value;
            }
        }

        /// <summary>
        /// Gets a string containing the username.
        /// </summary>
        public string EndUserName
        {
            get
            {
                return this._endUserName;
            }
        }

        /// <summary>
        /// Gets the IntegrationPropertyList for the Project.
        /// This is never null.
        /// </summary>
        public IntegrationPropertyList Properties
        {
            get
            {
                return _propertyList;
            }
        }

        #endregion

        #region Evaluation

        private ClassificationOutputData EvaluateSeparationResult(ClassificationInputData input)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }


            ClassificationOutputData output = new ClassificationOutputData();
            if (input.CurrentResult == null)
            {
                return output;
            }

            // Separation results are keyed by page type ID (see MapDocTypeIDToPageTypeID). Only
            // the absolute threshold applies; there is no relative check and no subtree descent.
            double minValue = input.CurrentAbsoluteThreshold;
            ClassificationResult newResult = new ClassificationResult(input.CurrentResult);

            // Filter the remaining results for our purpose: remove negative-marked results
            List<ClassificationResultItem> resultsAboveThreshold = this.FilterPageResultItems(newResult, minValue, double.MaxValue);

            if (resultsAboveThreshold.Count > 0)
            {
                ClassificationResultItem ci = resultsAboveThreshold.First();
                PageType pageType = this.GetPageTypeFromPageTypeID(ci.DocumentTypeId);
                int docTypeID = InternalMapPageTypeIDToDocTypeID(ci.DocumentTypeId);
                string pageTypeName = string.Empty;
                if (ContainsDocumentTypeID(docTypeID))
                {
                    pageTypeName = GetDocumentTypeByID(docTypeID).Name;
                }
                output.ClassifiedDocumentTypeName = pageTypeName;
                // ClassifiedDocumentTypeId holds the page type ID, while the name belongs to the
                // doc type it maps back to. Example: page type ID 7 belongs to doc type 2 at
                // position 2 of its block.
                output.ClassifiedDocumentTypeId = ci.DocumentTypeId;
                output.BestConfidence = ci.Confidence;
                output.BestPageType = pageType;
                output.ContinueWithinSubtree = false;
                output.IsClassified = true;
                output.IsConfident = true;
                output.OutputResult = newResult;
            }

            return output;
        }

        /// <summary>
        /// Filters the <see cref="ClassificationResult.GetIndexedResults">indexed results</see> from a
        /// <see cref="ClassificationResult"/> object.
        /// </summary>
        /// <param name="classificationResult">The result you want to evaluate.</param>
        /// <param name="minValue">Only results greater or equal this value will be considered.</param>
        /// <param name="maxValue">Only results less than this value will be considered.</param>
        /// <returns>The filtered results.</returns>
        private List<ClassificationResultItem> FilterPageResultItems(ClassificationResult classificationResult, double minValue, double maxValue)
        {
            classificationResult.SortMode = ClsResultSortMode.SortByConfidence;

            // Filters the results
            List<ClassificationResultItem> filtered = new List<ClassificationResultItem>();
            List<ClassificationResultItem> sorted = classificationResult.GetSortedResults();
            for (int j = 0; j < sorted.Count; j++)
            {
                ClassificationResultItem r = sorted[j];
                DocumentType docType;
                // The enabled check uses the doc type that the page type ID maps back to.
                int docTypeID = this.MapPageTypeIDToDocTypeID(r.DocumentTypeId);

                if ((r.ClassificationStatus & (ClassificationStatus.HasNegativePhrase | ClassificationStatus.HasNegativePhraseDerived)) == 0 &&  // Skip negatively filtered entries
                    _ID2DocTypeMap.TryGetValue(docTypeID, out docType) &&
                    !docType.IsDisabledForClassification &&
                    sorted[j].Confidence >= minValue && sorted[j].Confidence < maxValue)
                {
                    filtered.Add(sorted[j]);
                }
            }


            return filtered;
        }

        /// <summary>
        /// Evaluates a classification result.
        /// </summary>
        /// <param name="input">The input data of the evaluation.</param>
        /// <returns>The output data of the evaluation.</returns>
        private ClassificationOutputData EvaluateClassificationResult(ClassificationInputData input)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            ClassificationOutputData output = new ClassificationOutputData();
            if (input.CurrentResult == null)
            {
                return output;
            }

            // Evaluation runs in rounds. Each round takes the best result above the absolute
            // threshold and accepts it if no unrelated candidate lies within the relative
            // threshold, after which descendants may replace it. Otherwise it falls back to the
            // nearest common parent of the close candidates. If the accepted doc type has subtree
            // evaluation, the thresholds switch to that type's subtree values and another round
            // runs over its descendants only.
            bool isSubTreeStart = false;
            bool reEvaluate = false;

            ClassificationResultItem lastParentResult = null;
            ClassificationResultItem lastResult = null;
            ClassificationResultItem firstResult;
            double minValue = input.CurrentAbsoluteThreshold;
            double relValue = input.CurrentRelativeThreshold;
            DocumentType subtreeRootNode = null;
            // A non-zero SubtreeRootNode comes only from single page processing, where an earlier
            // module on the same page stopped at a doc type with subtree evaluation. The first
            // accepted item is then flagged SubtreeThresholdsApplied.
            if (input.SubtreeRootNode != 0)
            {
                subtreeRootNode = this.GetDocumentTypeByID(input.SubtreeRootNode);
                isSubTreeStart = true;
            }

            ClassificationResult newResult = new ClassificationResult(input.CurrentResult);
            // Children of doc types marked with a negative phrase get HasNegativePhraseDerived, so
            // the filters below drop the whole branch.
            this.SuppressNegativeResultsRecursive(newResult);

            // Filter the remaining results for our purpose: remove negative-marked results
            List<ClassificationResultItem> resultsAboveThreshold = this.FilterResultItems(newResult, subtreeRootNode, minValue, double.MaxValue);
            firstResult = resultsAboveThreshold.FirstOrDefault();
            if (firstResult != null) // documentId of the highest result
            {
                do
                {
                    // Example: a top confidence of 0.80 with a relative threshold of 0.10 collects
                    // every candidate at or above 0.70. VerifyRelativeThreshold then rejects the
                    // top one only if an unrelated candidate scored above 0.70.
                    List<ClassificationResultItem> resultsInRelativeDistance = this.FilterResultItems(newResult, subtreeRootNode, firstResult.Confidence - relValue, double.MaxValue);

                    reEvaluate = false;
                    if (this.VerifyRelativeThreshold(firstResult, resultsInRelativeDistance, relValue))
                    {
                        lastParentResult = firstResult;
                        if (isSubTreeStart)
                        {
                            // This result is from a subtree evaluation.
                            lastParentResult.ClassificationStatus |= ClassificationStatus.SubtreeThresholdsApplied;
                        }
                        // itemsToSkip 1 starts at the candidate just below the accepted one in
                        // confidence order.
                        lastParentResult = FindChildThatReplacesParent(lastParentResult, subtreeRootNode, resultsAboveThreshold, 1, newResult, minValue, relValue);
                    }
                    else
                    {
                        // The close candidates are unrelated, so the decision moves up to their
                        // nearest common ancestor that allows replacing competing children. Null
                        // means there is none inside the current subtree, and evaluation ends for
                        // this round.
                        lastParentResult = FindNearestCommonParent(resultsInRelativeDistance, subtreeRootNode);
                        if (lastParentResult != null)
                        {
                            if (lastResult != null && lastResult.DocumentTypeId == lastParentResult.DocumentTypeId)
                            {
                                // We don't want to start an infinite loop between this and the last step.
                                // So stop re-evaluation if the result is the same as the one already evaluated before.
                                lastParentResult = null;
                            }
                            else
                            {
                                // Use these values always, even if sub result will be accepted in future calls, it is good
                                // to have these values if no sub result is part of the classification.
                                newResult.SetIndexedResult(lastParentResult.DocumentTypeId, lastParentResult.Confidence, lastParentResult.ClassificationStatus);
                                // Refetch result item from the result object to have ensure that objects not equal but equal in content get a new instance.
                                lastParentResult = newResult.GetIndexedResults()[lastParentResult.DocumentTypeId];
                            }
                        }
                    }

                    if (lastParentResult != null)
                    {
                        lastResult = lastParentResult;
                        // If this doc type starts a subtree, the loop descends into it; otherwise
                        // the loop ends and lastResult is final.
                        DocumentType docType = this.GetDocumentTypeByID(lastParentResult.DocumentTypeId);
                        // Check if we need a second classifier level
                        if (docType.DoSubtreeEvaluation)
                        {
                            // Intermediate classification level.
                            lastParentResult.ClassificationStatus |= ClassificationStatus.SubtreeEvaluationStarted;

                            subtreeRootNode = docType;
                            if (input.CurrentResultIsLayout)
                            {
                                // Subtree thresholds are chosen by whether the current module is a
                                // layout or a content module.
                                minValue = docType.SubtreeLayoutAbsoluteTreshold;
                                relValue = docType.SubtreeLayoutRelativeTreshold;
                            }
                            else
                            {
                                minValue = docType.SubtreeContentAbsoluteTreshold;
                                relValue = docType.SubtreeContentRelativeTreshold;
                            }
                            isSubTreeStart = true;

                            // Subtree classifier results are keyed by subtree root. They are
                            // merged in only when the loop enters that root.
                            if (input.SubtreeResults.ContainsKey(subtreeRootNode.DocTypeID))
                            {
                                // Step into this root node and replace empty results by results in the specified subtree result
                                MergeSubtreeResults(newResult, input.SubtreeResults[subtreeRootNode.DocTypeID]);
                            }

                            // If nothing in the subtree clears the new absolute threshold, the
                            // loop ends and the subtree root itself remains the result.
                            resultsAboveThreshold = this.FilterResultItems(newResult, subtreeRootNode, minValue, double.MaxValue);
                            firstResult = resultsAboveThreshold.FirstOrDefault();
                            if (firstResult != null)
                            {
                                reEvaluate = true;
                            }
                        }
                    }
                    // Stop loop once we found an intermediate node and there is no result within relative range.
                } while (lastParentResult != null && reEvaluate);

                // lastResult is the deepest accepted candidate. It is null only when the first
                // round found neither a clear winner nor a common parent.
                output.IsClassified = (lastResult != null);
                if (lastResult != null)
                {
                    output.OutputResult = newResult;
                    DocumentType lastDocType = this.GetDocumentTypeByID(lastResult.DocumentTypeId);
                    double confidenceStart = 0.0d;
                    if (input.CurrentResultIsLayout)
                    {
                        confidenceStart = lastDocType.ImageDocumentTypeThreshold;
                    }
                    else if (input.CurrentResultIsContent)
                    {
                        confidenceStart = lastDocType.TextDocumentTypeThreshold;
                    }
                    // A doc type threshold of zero disables the confidence check. Example:
                    // threshold 0.6 and confidence 0.55 give a classified but not confident
                    // output.
                    if (confidenceStart == 0.0d || lastResult.Confidence >= confidenceStart)
                    {
                        output.IsConfident = true;
                    }
                    else
                    {
                        output.IsConfident = false;
                    }

                    // ContinueWithinSubtree lets single page processing hand the page to the
                    // following modules for refinement within this doc type. Complete document
                    // processing never reads it.
                    if (lastDocType.DoSubtreeEvaluation)
                    {
                        output.ContinueWithinSubtree = true;
                    }
                    else
                    {
                        output.ContinueWithinSubtree = false;
                    }

                    // The redirection target is reported with the same confidence as the matched
                    // doc type. A target ID that is not in the project leaves the result as it is.
                    if (lastDocType.RedirectionDocumentTypeID != 0)
                    {
                        int redirecteDocType = lastDocType.RedirectionDocumentTypeID;
                        if (this.ContainsDocumentTypeID(redirecteDocType))
                        {
                            // Redirect if target doc type id exists in project
                            lastResult.ClassificationStatus |= ClassificationStatus.RedirectionSource;
                            newResult.SetIndexedResult(redirecteDocType, lastResult.Confidence, ClassificationStatus.RedirectionTarget);
                            // Refetch the redirected result item
                            lastResult = newResult.GetIndexedResults()[redirecteDocType];
                            // Update data for event fired later
                            lastDocType = GetDocumentTypeByID(lastResult.DocumentTypeId);
                        }
                    }

                    lastResult.ClassificationStatus |= ClassificationStatus.IsFinalResult;
                    output.ClassifiedDocumentTypeId = lastResult.DocumentTypeId;
                    output.ClassifiedDocumentTypeName = lastDocType.Name;
                }
                else
                {
                    // Candidates existed but none was accepted, so the module's own result is
                    // passed on as the preliminary result.
                    output.OutputResult = input.CurrentResult;
                }
            }
            else
            {
                output.IsClassified = false;
                output.IsConfident = false;
                output.OutputResult = input.CurrentResult;
            }

            return output;
        }

        internal void ApplyRedirection(ClassificationResult clsResult)
        {
            if (clsResult == null)
            {
                throw new ArgumentNullException("clsResult");
            }

            // Works on a result that already has a final item, independently of the redirection
            // done during evaluation.
            ClassificationResultItem item = clsResult.GetFinalResult();
            if (item == null)
            {
                return; // No usable result
            }

            int currentDocTypeID = item.DocumentTypeId;
            if (!ContainsDocumentTypeID(currentDocTypeID))
            {
                return; // Not a valid doc type
            }

            DocumentType docType = GetDocumentTypeByID(item.DocumentTypeId);
            if (docType.RedirectionDocumentTypeID == 0)
            {
                return; // No redirection needed/configured.
            }

            double oldResult = item.Confidence;


            // Apply redirection
            item.ClassificationStatus &= ~(ClassificationStatus.RedirectionTarget | ClassificationStatus.IsFinalResult);
            item.ClassificationStatus |= ClassificationStatus.RedirectionSource;

            ClassificationResultItem targetClassification = null;
            List<ClassificationResultItem> indexedResults = clsResult.GetIndexedResults();
            // The target gets the higher of the source confidence and its own existing confidence.
            // Without an existing entry, it is created as a virtual result with the source
            // confidence.
            if (docType.RedirectionDocumentTypeID < indexedResults.Count)
            {
                targetClassification = indexedResults[docType.RedirectionDocumentTypeID];
            }

            double statusMax = oldResult;
            ClassificationStatus statusBit = ClassificationStatus.RedirectionTarget | ClassificationStatus.IsFinalResult | ClassificationStatus.Virtual;
            if (targetClassification != null)
            {
                statusMax = Math.Max(statusMax, targetClassification.Confidence);
                statusBit = targetClassification.ClassificationStatus | ClassificationStatus.IsFinalResult | ClassificationStatus.RedirectionTarget;
            }
            clsResult.SetIndexedResult(
                docType.RedirectionDocumentTypeID,
                    statusMax,
                    statusBit);
        }

        private static void MergeSubtreeResults(ClassificationResult newResult, ClassificationResult subtreeResults)
        {
            subtreeResults.SortMode = ClsResultSortMode.SortByConfidence;
            newResult.SortMode = ClsResultSortMode.SortByDocumentTypeId;
            List<ClassificationResultItem> subtreeItems = subtreeResults.GetSortedResults();
            List<ClassificationResultItem> newIndexedResults = newResult.GetIndexedResults();
            for (int i = 0; i < subtreeItems.Count; i++)
            {
                ClassificationResultItem subtreeItem = subtreeItems[i];
                // An existing entry keeps the higher confidence and the union of both status
                // flags. Example: 0.40 here and 0.65 from the subtree give 0.65.
                if (subtreeItem.DocumentTypeId < newIndexedResults.Count)
                {
                    ClassificationResultItem newItem = newIndexedResults[subtreeItem.DocumentTypeId];
                    newResult.SetIndexedResult(subtreeItem.DocumentTypeId, Math.Max(subtreeItem.Confidence, newItem.Confidence), subtreeItem.ClassificationStatus | newItem.ClassificationStatus);
                }
                else
                {
                    newResult.SetIndexedResult(subtreeItem.DocumentTypeId, subtreeItem.Confidence, subtreeItem.ClassificationStatus);
                }
            }
        }

        private void SuppressNegativeResultsRecursive(ClassificationResult newResult)
        {
            List<int> negativeIDs = new List<int>();
            newResult.SortMode = ClsResultSortMode.SortByDocumentTypeId;
            List<ClassificationResultItem> indexedResults = newResult.GetIndexedResults();

            // Only iterate doc type IDs that are available in project + 1.
            int limit = Math.Min(indexedResults.Count, _maxDocTypeID + 1);
            for (int i = 0; i < limit; i++)
            {
                // Only an item's own HasNegativePhrase starts suppression. The recursion below
                // then flags every descendant, not just direct children.
                if ((indexedResults[i].ClassificationStatus & ClassificationStatus.HasNegativePhrase) == ClassificationStatus.HasNegativePhrase)
                {
                    negativeIDs.Add(i);
                }
            }

            // Unindex results that are negatively marked
            foreach (int docTypeId in negativeIDs)
            {
                DocumentType docType;
                if (_ID2DocTypeMap.TryGetValue(docTypeId, out docType))
                {
                    SuppressSingleDocTypeRecursive(indexedResults, docType);
                }
            }
        }

        private void SuppressSingleDocTypeRecursive(List<ClassificationResultItem> indexedResults, DocumentType docType)
        {
            // Unindex results that are child document types of a negatively marked class.
            foreach (DocumentType child in docType.ChildDocumentTypes)
            {
                // Children beyond the indexed list have no entry to flag, but their own children
                // are still visited.
                if (child.DocTypeID < indexedResults.Count)
                {
                    indexedResults[child.DocTypeID].ClassificationStatus |= ClassificationStatus.HasNegativePhraseDerived;
                }
                SuppressSingleDocTypeRecursive(indexedResults, child);
            }
        }

        private ClassificationResultItem FindChildThatReplacesParent(ClassificationResultItem preliminaryResult, DocumentType subtreeRootNode, List<ClassificationResultItem> resultsAboveThreshold, int itemsToSkip, ClassificationResult newResult, double currentAbsoluteThreshold, double currentRelativeThreshold)
        {
            // Only the next candidate in confidence order is tried. A descendant further down the
            // list never replaces the parent if an unrelated candidate sits between them.
            if (resultsAboveThreshold.Count <= itemsToSkip)
            {
                return preliminaryResult;
            }

            ClassificationResultItem nextResult = resultsAboveThreshold[itemsToSkip];
            DocumentType preliminaryDoc = this.GetDocumentTypeByID(preliminaryResult.DocumentTypeId);
            DocumentType childDoc = this.GetDocumentTypeByID(nextResult.DocumentTypeId);
            // The child must also pass its own relative threshold check. On success the walk
            // continues one position further down. Example: parent 0.90, child 0.85 and grandchild
            // 0.82 with threshold 0.10 end at the grandchild.
            if (preliminaryDoc.IsParentOf(childDoc))
            {
                List<ClassificationResultItem> resultsInRelativeDistance = this.FilterResultItems(newResult, subtreeRootNode, nextResult.Confidence - currentRelativeThreshold, double.MaxValue);
                if (this.VerifyRelativeThreshold(nextResult, resultsInRelativeDistance, currentRelativeThreshold))
                {
                    preliminaryResult.ClassificationStatus |= ClassificationStatus.ReplacedByChild;
                    nextResult.ClassificationStatus |= ClassificationStatus.IsReplacingParent;
                    preliminaryResult = nextResult;
                    // Advance one more step down the tree to check if parent can be replaced again.
                    preliminaryResult = this.FindChildThatReplacesParent(preliminaryResult, subtreeRootNode, resultsAboveThreshold, itemsToSkip + 1, newResult, currentAbsoluteThreshold, currentRelativeThreshold);
                }
            }

            return preliminaryResult;
        }

        private ClassificationResultItem FindNearestCommonParent(List<ClassificationResultItem> resultsInRelativeDistance, DocumentType subtreeRootNode)
        {
            // An empty list yields null.
            if (resultsInRelativeDistance.Count <= 0)
            {
                return resultsInRelativeDistance.FirstOrDefault();
            }

            ClassificationResultItem firstItem = resultsInRelativeDistance[0];
            DocumentType descendandDoc = this.GetDocumentTypeByID(firstItem.DocumentTypeId);
            // Candidates are folded pairwise into one common ancestor. Any pair without a
            // qualifying ancestor ends the search with null.
            for (int i = 1; i < resultsInRelativeDistance.Count; ++i)
            {
                ClassificationResultItem currentItem = resultsInRelativeDistance[i];
                DocumentType currentDoc = this.GetDocumentTypeByID(currentItem.DocumentTypeId);

                descendandDoc = FindCommonParent(descendandDoc, currentDoc, subtreeRootNode);
                if (descendandDoc == null)
                {
                    return null;
                }
            }

            // Found a common parent
            ClassificationResultItem parentResultItem = null;
            // The common parent takes the confidence of the highest candidate. Example: children
            // at 0.70 and 0.66 give the parent 0.70. Every other candidate is flagged
            // ReplacedByParent.
            double maxConfidence = firstItem.Confidence;
            foreach (ClassificationResultItem idx in resultsInRelativeDistance)
            {
                if (idx.DocumentTypeId == descendandDoc.DocTypeID)
                {
                    parentResultItem = idx;
                }
                else
                {
                    idx.ClassificationStatus |= ClassificationStatus.ReplacedByParent;
                }
            }
            // Fixup or create an result for the common parent
            if (parentResultItem == null)
            {
                // If the parent was not among the candidates, a virtual item is created for it.
                // The caller writes that item into the result with SetIndexedResult.
                parentResultItem = new ClassificationResultItem(descendandDoc.DocTypeID, maxConfidence, ClassificationStatus.IsReplacingCompetingChildren | ClassificationStatus.Virtual);
            }
            else
            {
                // Real parent exists update values if required.
                parentResultItem.Confidence = maxConfidence;
                parentResultItem.ClassificationStatus |= ClassificationStatus.IsReplacingCompetingChildren;
            }

            return parentResultItem;
        }

        private static DocumentType FindCommonParent(DocumentType docType1, DocumentType docType2, DocumentType subtreeRootNode)
        {
            if (docType1 == docType2)
            {
                return docType1;
            }
            if (docType1.IsParentOf(docType2))
            {
                return docType1;
            }
            if (docType2.IsParentOf(docType1))
            {
                return docType2;
            }
            // Walks up from docType1 only. An ancestor counts when it has
            // EnableReplacingCompetingChildren and also contains docType2. Leaving the current
            // subtree ends the walk with null, and so does passing the top of the tree.
            DocumentType parentDocType = docType1.Parent;
            while (parentDocType != null)
            {
                // An ancestor that is neither the subtree root nor below it lies outside the
                // subtree.
                if (subtreeRootNode != null && !subtreeRootNode.IsParentOf(parentDocType) && subtreeRootNode != parentDocType)
                {
                    return null;
                }
                if (parentDocType.EnableReplacingCompetingChildren)
                {
                    if (parentDocType.IsParentOf(docType2))
                    {
                        return parentDocType;
                    }
                }
                parentDocType = parentDocType.Parent;
            }
            return parentDocType;
        }

        /// <summary>
        /// Verifies whether all options in the specified options from classification results are within the current relative threshold to the
        /// top result.
        /// </summary>
        /// <param name="topResult">The top result for which should be verified if its the top result.</param>
        /// <param name="allResults">All other results but the top result.</param>
        /// <param name="relThreshold">Relative threshold to be used for classification.</param>
        /// <returns>True if all results are within the defined relative threshold to the top result, false if not.</returns>
        private bool VerifyRelativeThreshold(ClassificationResultItem topResult, List<ClassificationResultItem> allResults, double relThreshold)
        {
            DocumentType doc = null;
            for (int i = 0; i < allResults.Count; ++i)
            {
                ClassificationResultItem idx = allResults[i];
                // Ancestors and descendants of the top doc type are not competitors, so a parent
                // and child scoring close together do not block each other. Example: top 0.80,
                // other 0.75, threshold 0.10: the gap of 0.05 fails the check unless the two are
                // related.
                if (idx.DocumentTypeId != topResult.DocumentTypeId &&
                    (topResult.Confidence - idx.Confidence) < relThreshold)
                {
                    DocumentType idxDocType = null;
                    if (doc == null)
                    {
                        doc = this.GetDocumentTypeByID(topResult.DocumentTypeId);
                    }
                    idxDocType = this.GetDocumentTypeByID(idx.DocumentTypeId);

                    // only apply threshold if child document types don't have parent child relationships among them.
                    if (!doc.IsParentOf(idxDocType) && !idxDocType.IsParentOf(doc))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Filters the <see cref="ClassificationResult.GetIndexedResults">indexed results</see> from a
        /// <see cref="ClassificationResult"/> object.
        /// </summary>
        /// <param name="classificationResult">The result you want to evaluate.</param>
        /// <param name="subtreeRootNode">The sub-tree you want to consider or null for considering all document types.</param>
        /// <param name="minValue">Only results greater or equal this value will be considered.</param>
        /// <param name="maxValue">Only results less than this value will be considered.</param>
        /// <returns>The filtered results.</returns>
        private List<ClassificationResultItem> FilterResultItems(ClassificationResult classificationResult, DocumentType subtreeRootNode, double minValue, double maxValue)
        {
            classificationResult.SortMode = ClsResultSortMode.SortByConfidence;

            // Filters the results
            List<ClassificationResultItem> filtered = new List<ClassificationResultItem>();
            List<ClassificationResultItem> sorted = classificationResult.GetSortedResults();
            for (int j = 0; j < sorted.Count; j++)
            {
                ClassificationResultItem r = sorted[j];
                DocumentType docType;
                if (((r.ClassificationStatus & (ClassificationStatus.HasNegativePhrase | ClassificationStatus.HasNegativePhraseDerived)) == 0) &&  // Skip negatively filtered entries
                    _ID2DocTypeMap.TryGetValue(r.DocumentTypeId, out docType) &&
                    !docType.IsDisabledForClassification)
                {
                    // A doc type with RequiredSubtreeParent set is eligible only while evaluating
                    // inside that exact subtree root, never at top level.
                    if ((subtreeRootNode == null || subtreeRootNode.IsParentOf(docType)) &&
                    (docType.RequiredSubtreeParent == 0 || (subtreeRootNode != null && docType.RequiredSubtreeParent == subtreeRootNode.DocTypeID)))
                    {
                        // minValue is inclusive and maxValue exclusive.
                        if (sorted[j].Confidence >= minValue && sorted[j].Confidence < maxValue)
                        {
                            filtered.Add(sorted[j]);
                        }
                    }
                }
            }


            return filtered;
        }
        #endregion

        #region Integration

        /// <summary>
        /// Specifies a JSON string describing you property schema. Integrators can use this method to initialize
        /// information about custom properties within the project file.
        /// </summary>
        /// <param name="jsonData">The serialized JSON data of your component.</param>
        /// <exception cref="ArgumentException">Thrown if the serialized JSON data is invalid.</exception>
        public void ImportIntegrationProperties(string jsonData)
        {
            if (string.IsNullOrEmpty(jsonData))
            {
                throw new ArgumentException("Invalid JSON string for integration properties provided");
            }
            // The schema is deserialized, validated and serialized again, so the stored JSON is
            // its normalized form.
            _propertySchema = JsonConvert.DeserializeObject<PropertySchema>(jsonData);

            // Validate Property Schema
            string errorMessage = _propertySchema.Validate();
            // On a validation error the schema is dropped and the previously stored JSON stays
            // unchanged.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                // Reset
                _propertySchema = null;
                throw new ArgumentException(string.Format("Error while validating property schema:\n{0}", errorMessage));
            }

            // The serialized string for later use in Save/Load methods.
            jsonData = JsonConvert.SerializeObject(_propertySchema);
            _propertySchemaJSON = jsonData;

            _propertyList.Initialize(_propertySchema.ProjectProperties, null, null);
            foreach (DocumentType documentType in _documentTypes)
            {
                documentType.InitializeIntegrationProperties(_propertySchema);
            }
        }

        /// <summary>
        /// Returns a JSON string describing you property schema. Integrators can use this method to initialize
        /// a "empty" project file with property information.
        /// </summary>
        /// <returns>The exported property schema as JSON string.</returns>
        public string ExportIntegrationProperties()
        {
            // Null is returned as an empty string.
            if (string.IsNullOrEmpty(_propertySchemaJSON))
            {
                return string.Empty;
            }
            return _propertySchemaJSON;
        }

        /// <summary>
        /// Determines whether the classifier has any integration properties.
        /// </summary>
        /// <returns>True or false.</returns>
        public bool HasIntegrationProperties()
        {
            // NOT _propertySchemaJSON because this may be null when a project is loaded that does not contain a property schema
            return (_propertySchema != null);
        }

        /// <summary>
        /// Links a scripting dll to the current project.
        /// </summary>
        /// <param name="dllFilename">The specified scripting dll filename.</param>
        /// <param name="includeDebugInformation">A boolean indicating if debug information shall be loaded.</param>
        /// <param name="storeCustomDllInProjectFolder">A boolean indicating whether the dll will be stored relative to the project dll folder (true) or packaged within the project (false).</param>
        /// <returns>A ScriptingInfo structure containing all version details from the dll.</returns>
        public ScriptingInfo AddScriptingDll(string dllFilename, bool includeDebugInformation, bool storeCustomDllInProjectFolder)
        {
            return _customExtensionExecutor.AddScriptingDll(dllFilename, includeDebugInformation, storeCustomDllInProjectFolder);
        }

        /// <summary>
        /// Removes a scripting DLL from the current project.
        /// </summary>
        public void RemoveScriptingDLL()
        {
            _customExtensionExecutor.RemoveScriptingDLL();
        }

        /// <summary>
        /// Enables scripting for this project.
        /// </summary>
        /// <remarks>The scripting code is executed for every classification step.</remarks>
        public void EnableScripting()
        {
            _customExtensionExecutor.EnableScripting();
        }

        /// <summary>
        /// Disables scripting for this project.
        /// </summary>
        /// <remarks>Disables the execution of the scripting code.</remarks>
        public void DisableScripting()
        {
            _customExtensionExecutor.DisableScripting();
        }

        /// <summary>
        /// Gets a boolean indicating if scripting is involved into the classification process.
        /// </summary>
        public bool IsScriptingEnabled
        {
            get
            {
                return _customExtensionExecutor.IsScriptingEnabled;
            }
        }

        /// <summary>
        /// Gets or sets the desired initialization parameter that is passed to your script during its initialization.
        /// </summary>
        /// <remarks>This can be used to parametrize your scripts.</remarks>
        public string CustomExtensionInitParameter
        {
            get
            {
                return _customExtensionExecutor.CustomExtensionInitParameter;
            }
            set
            {
                _customExtensionExecutor.CustomExtensionInitParameter = value;
            }
        }

        /// <summary>
        /// Gets a boolean value indicating whether a script should be loaded from a filename contained within this project.
        /// </summary>
        public bool LoadCustomDllFromProjectFolder
        {
            get
            {
                return _customExtensionExecutor.LoadCustomDllFromProjectFolder;
            }
        }

        /// <summary>
        /// Returns scripting information about the scripting dll linked to the current project.
        /// </summary>
        /// <returns>A ScriptingInfo structure containing all version details from the dll, or null if no dll is
        /// linked to the current project.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public ScriptingInfo GetScriptingInfo()
        {
            return _customExtensionExecutor.GetScriptingInfo();
        }

        #endregion

        #region Callbacks

        private bool FireBeforeClassificationEvent(Document doc)
        {
            bool result = false;
            if (this._customExtensionExecutor.IsScriptingEnabled)
            {
                result = _customExtensionExecutor.FireBeforeClassificationEvent(doc);
            }
            return result;
        }

        private void FireAfterClassificationEvent(Document doc)
        {
            if (this._customExtensionExecutor.IsScriptingEnabled)
            {
                _customExtensionExecutor.FireAfterClassificationEvent(doc);
            }
        }

        private WorkflowStatus FireBeforePageClassificationEvent(Document doc, int pageIndex, GeneralClassifierType classifierModuleType, bool isPageMode)
        {
            WorkflowStatus result = WorkflowStatus.ContinueClassification;
            if (this._customExtensionExecutor.IsScriptingEnabled)
            {
                result = this._customExtensionExecutor.FireBeforePageClassificationEvent(doc, pageIndex, classifierModuleType, isPageMode);
            }
            return result;
        }

        private ClassificationOutputData FireAfterPageClassificationEvent(Document doc, int pageIndex, GeneralClassifierType classifierModuleType, bool isPageMode, ClassificationOutputData clsOutput)
        {
            if (this._customExtensionExecutor.IsScriptingEnabled)
            {
                WorkflowStatus workflowActionResult = WorkflowStatus.ContinueClassification;
                // The expected action is Stop for a classified output and Continue otherwise. Only
                // a differing Continue or Stop flips IsClassified; any other action leaves it as
                // it is.
                if (clsOutput.IsClassified)
                {
                    workflowActionResult = WorkflowStatus.StopClassification;
                }
                WorkflowStatus action = _customExtensionExecutor.FireAfterPageClassificationEvent(doc, pageIndex, classifierModuleType, isPageMode, clsOutput);

                if (action != workflowActionResult)
                {
                    if (action == WorkflowStatus.ContinueClassification)
                    {
                        clsOutput.IsClassified = false;
                    }
                    else if (action == WorkflowStatus.StopClassification)
                    {
                        clsOutput.IsClassified = true;
                    }
                }
            }
            return clsOutput;
        }

        private void FireAfterPagesClassificationEvent(Document doc, GeneralClassifierType classifierModuleType)
        {
            if (this._customExtensionExecutor.IsScriptingEnabled)
            {
                for (int i = 0; i < doc.Pages.Count; i++)
                {
                    Page currentPage = doc.Pages[i];

                    // Rebuilds the output from each page's final result, so scripts see page
                    // results in the same form as during classification.
                    ClassificationOutputData clsOutput = new ClassificationOutputData()
                    {
                        OutputResult = currentPage.DocumentClassificationResult
                    };

                    ClassificationResultItem classificationResultItem = null;
                    if (currentPage.DocumentClassificationResult != null)
                    {
                        classificationResultItem = currentPage.DocumentClassificationResult.GetFinalResult();
                    }
                    if (classificationResultItem != null)
                    {
                        // Throws if the page's final result names a doc type missing from the
                        // project.
                        DocumentType docType = this.GetDocumentTypeByID(classificationResultItem.DocumentTypeId);
                        clsOutput.ClassifiedDocumentTypeId = classificationResultItem.DocumentTypeId;
                        clsOutput.ClassifiedDocumentTypeName = docType.Name;
                        clsOutput.IsClassified = true;
                        clsOutput.IsConfident = true;
                        clsOutput.ContinueWithinSubtree = false;
                    }
                    bool isConfident = clsOutput.IsConfident;
                    int classifiedDocumentTypeId = clsOutput.ClassifiedDocumentTypeId;
                    WorkflowStatus workflowActionResult = WorkflowStatus.ContinueClassification;
                    if (clsOutput.IsClassified)
                    {
                        workflowActionResult = WorkflowStatus.StopClassification;
                    }

                    // Page fields are written back only when the script changed the action, the
                    // confidence or the doc type ID.
                    WorkflowStatus action = _customExtensionExecutor.FireAfterPageClassificationEvent(doc, i, classifierModuleType, true, clsOutput);

                    // Changes are done?
                    if (action != workflowActionResult
                        || clsOutput.IsConfident != isConfident
                        || clsOutput.ClassifiedDocumentTypeId != classifiedDocumentTypeId)
                    {
                        currentPage.DocumentClassificationResult = clsOutput.OutputResult;
                        currentPage.IsConfidentDocumentClassificationResult = clsOutput.IsConfident;
                        currentPage.ClassifiedDocumentTypeId = clsOutput.ClassifiedDocumentTypeId;
                        currentPage.ClassifiedDocumentType = clsOutput.ClassifiedDocumentTypeName;
                    }
                }
            }
        }

        #endregion

        #region Static members
        /// <summary>
        /// Static field initializers run in declaration order. This one fills the factory
        /// dictionary, and the serializer fields below are set to null afterwards, so registration
        /// must not cache a serializer.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private static bool _dummyVar = RegisterClassificationModules();
        private static XmlSerializer _generalProjectDataSerializer = null;
        private static XmlSerializer _allDocumentTypesDataSerializer = null;
        #endregion

        #region Module registering
        /// <summary>
        /// Registers all classification modules.
        /// </summary>
        /// <returns>Dummy result for module registering.</returns>
        private static bool RegisterClassificationModules()
        {
            // Must exist before the Register calls below.
            _classificationModuleFactories = new Dictionary<string, CreateClassificationModuleHandler>();

            SimpleClassificationModule.Register();
            ParallelClassificationModule.Register();
            Content.ContentClassifier.Register();
            Layout.LayoutClassifier.Register();

            return true;
        }
        #endregion
    }
}
