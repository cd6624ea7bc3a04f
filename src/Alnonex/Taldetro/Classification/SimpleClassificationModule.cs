using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Alnonex.Taldetro.Classification.ProjectDLL.Properties;
using System.IO;
using System.IO.Packaging;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// SimpleClassificationModule specifies the simplest type of classification module.
    /// </summary>
    public class SimpleClassificationModule : IClassificationModule
    {
        private string _moduleName = null;
        private string _moduleDescription = null;
        private Collection<IdMappingItem> _moduleMappingItems = null;
        private ObservableCollection<IClassifier> _classifierList = null;
        private ReadOnlyObservableCollection<IClassifier> _readOnlyClassifierList = null;
        private IClassificationModuleCallback _projectCallback = null;
        private Dictionary<Int32, IClassifier> _separationClassifiers = null;
        private Dictionary<Int32, Int32> _pageIDLookupDictionary = null;
        private Dictionary<Int32, Int32> _docIDLookupDictionary = null;
        private double _absoluteThreshold;
        private double _relativeThreshold;
        private IDMappingType _IDMapping;

        private const string _moduleTypeName = "SimpleClassificationModule";
        private const string _xmlClassifierPropertiesFile = "clsProperties{0}.xml";
        private const string _xmlClassifierDataFile = "clsData{0}.bin";
        private const string _xmlSeparationClassifierPropertiesFile = "sepClsProperties{0}.xml";
        private const string _xmlSeparationClassifierDataFile = "sepClsData{0}.bin";
        private static XmlSerializer _simpleClsModuleDataSerializer = null;


        #region Package Management

        /// <summary>
        /// Constructor for class SimpleClassificationModule
        /// </summary>
        /// <param name="projectCallback">
        /// A callback interface to be used to notify the project of events internal to
        /// this module
        /// </param>
        internal SimpleClassificationModule(IClassificationModuleCallback projectCallback)
        {
            _classifierList = new ObservableCollection<IClassifier>();
            // The wrapper is created once over the same list, so Classifiers reflects every later
            // add and remove.
            _readOnlyClassifierList = new ReadOnlyObservableCollection<IClassifier>(
                _classifierList);

            _projectCallback = projectCallback;
            _separationClassifiers = new Dictionary<Int32, IClassifier>();
            _IDMapping = IDMappingType.OriginalDocumentTypeIDs;
            _pageIDLookupDictionary = null;
            _docIDLookupDictionary = null;
        }

        /// <summary>
        /// Create an instance of structure _SimpleClsModuleData from this
        /// SimpleClassificationModule instance.
        /// </summary>
        /// <returns>
        /// An instance of structure _SimpleClsModuleData that can be serialized as XML
        /// consistently both in 32-bit and 64-bit process environments
        /// </returns>
        private _SimpleClsModuleData GetXmlData()
        {
            _SimpleClsModuleData clsModuleData = new _SimpleClsModuleData();
            clsModuleData.AbsThreshold = AbsoluteThreshold;
            clsModuleData.RelThreshold = RelativeThreshold;
            clsModuleData.Name = Name;
            clsModuleData.Description = Description;
            clsModuleData.MappingList = _moduleMappingItems;
            clsModuleData.IDMapping = _IDMapping;
            // Only the type name is stored, not trained data. An empty name makes
            // InitializePropertiesFromXml skip creating the classifier.
            if (_classifierList.Count() > 0)
            {
                clsModuleData.ClassifierTypeName = _classifierList[0].ClassifierType;
            }
            else
            {
                clsModuleData.ClassifierTypeName = "";
            }
            // Only the first separation classifier's type is written, so all separation
            // classifiers must share one type to round-trip. With none, the ID list stays null and
            // loading adds none.
            if (_separationClassifiers.Count > 0)
            {
                KeyValuePair<Int32, IClassifier> separationClassifierItem = _separationClassifiers.First();
                clsModuleData.SeparationClassifierTypename = separationClassifierItem.Value.ClassifierType;
                clsModuleData.SeparationClassifierIDs = new List<Int32>(_separationClassifiers.Count);
                foreach (KeyValuePair<Int32, IClassifier> item in _separationClassifiers)
                {
                    clsModuleData.SeparationClassifierIDs.Add(item.Key);
                }
            }
            return clsModuleData;
        }

        /// <summary>
        /// Uses the information in a _SimpleClsModuleData structure to initialize
        /// internal module variables.
        /// </summary>
        /// <param name="clsModuleData">
        /// The instance of structure _SimpleClsModuleData that contains information
        /// restored from a serialized XML document.
        /// </param>
        private void ApplyXmlData(_SimpleClsModuleData clsModuleData)
        {
            AbsoluteThreshold = clsModuleData.AbsThreshold;
            RelativeThreshold = clsModuleData.RelThreshold;
            Name = clsModuleData.Name;
            Description = clsModuleData.Description;
            // The field is assigned directly, so the cached lookups are not cleared here.
            _moduleMappingItems = clsModuleData.MappingList;
            // When the stored data carries no IDMapping, the type is inferred from the mapping
            // list. A non-empty list means external IDs, and otherwise the original IDs are used.
            if (clsModuleData.IDMapping.HasValue)
            {
                // Set the value we load from disk
                _IDMapping = clsModuleData.IDMapping.Value;
            }
            else
            {
                if ((_moduleMappingItems != null) && (_moduleMappingItems.Count > 0))
                {
                    // This was an external project, and we need to upgrade this now
                    _IDMapping = IDMappingType.ExternalDocumentTypeIDs;
                }
                else
                {
                    _IDMapping = IDMappingType.OriginalDocumentTypeIDs;
                }
            }
        }

        /// <summary>
        /// Returns a string containing the XML data that defines this module's
        /// attributes - without trained classifier data.
        /// </summary>
        /// <returns>
        /// A string containing the XML data defining the module's setup
        /// </returns>
        public string SavePropertiesAsXml()
        {
            _SimpleClsModuleData clsModuleData = GetXmlData();

            XmlSerializer xmlSerClsModuleData = GetSimpleClsModuleDataSerializer();

            string result;
            using (StringWriter writer = new StringWriter())
            {
                xmlSerClsModuleData.Serialize(writer, clsModuleData);
                result = writer.ToString();
            }
            return result;
        }

        /// <summary>
        /// Save the classifier engines to the given package within the given path.
        /// It will add two parts to the package using the given uri path as basic path.
        /// </summary>
        /// <param name="package">
        /// Package to save the classifier for
        /// </param>
        /// <param name="packageBasePath">
        /// The uri path within the package where the classifier should be stored
        /// </param>
        public void SaveClassifierData(Package package, String packageBasePath)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            if (_classifierList.Count > 0)
            {
                string xmlDataPath = packageBasePath + "clsProperties.xml";
                string binaryDataPath = packageBasePath + "clsData.xml";
                SaveSingleClassifier(package, xmlDataPath, binaryDataPath, _classifierList[0]);
            }

            foreach (var separationClassifier in _separationClassifiers)
            {
                IClassifier classifierEngine = separationClassifier.Value;
                Int32 classifierDocTypeID = separationClassifier.Key;

                // The base path is concatenated as it is, so it must end with a separator. For
                // example, "/cls/" with document type 7 gives "/cls/sepClsProperties7.xml".
                string xmlDataPath = packageBasePath + String.Format(_xmlSeparationClassifierPropertiesFile, classifierDocTypeID);
                string binaryDataPath = packageBasePath + String.Format(_xmlSeparationClassifierDataFile, classifierDocTypeID);
                SaveSingleClassifier(package, xmlDataPath, binaryDataPath, classifierEngine);
            }
        }

        private static void SaveSingleClassifier(Package package, string xmlDataPath, string binaryDataPath, IClassifier classifier)
        {
            Uri xmlDataUri = new Uri(xmlDataPath, UriKind.Relative);
            Uri binaryDataUri = new Uri(binaryDataPath, UriKind.Relative);

            // CreatePart throws if a part with this URI already exists, so each classifier can be
            // saved only once into a package.
            PackagePart xmlPart = package.CreatePart(xmlDataUri, "text/xml", CompressionOption.Normal);
            PackagePart binaryPart = package.CreatePart(binaryDataUri, "application/zip", CompressionOption.Normal);
            // Both streams stay open together because Save writes the properties and the data in
            // one call.
            using (Stream xmlStream = xmlPart.GetStream(FileMode.Create, FileAccess.Write))
            {
                using (Stream binaryStream = binaryPart.GetStream(FileMode.Create, FileAccess.Write))
                {
                    classifier.Save(xmlStream, binaryStream);
                }
            }
        }

        /// <summary>
        /// Method used to initialize the project properties from an XML document
        /// </summary>
        /// <param name="xmlData">
        /// XML document containing the module properties
        /// </param>
        public void InitializePropertiesFromXml(String xmlData)
        {
            StringReader sReader = null;
            try
            {
                _SimpleClsModuleData clsModuleData;
                XmlSerializer xmlSerClsModuleData = GetSimpleClsModuleDataSerializer();

                sReader = new StringReader(xmlData);
                using (XmlTextReader reader = new XmlTextReader(sReader))
                {
                    // From here on the XmlTextReader owns the StringReader. The finally block
                    // disposes it only if the XmlTextReader constructor threw.
                    sReader = null;
                    // With DTDs prohibited, input that contains a DTD makes Deserialize throw an
                    // XmlException.
                    reader.DtdProcessing = DtdProcessing.Prohibit;

                    clsModuleData = 
                        (_SimpleClsModuleData)
                        xmlSerClsModuleData.Deserialize(reader);
                }

                // ApplyXmlData runs before the engines are added. AddClassifier throws if the
                // module already holds a classifier, so this must run on a module without one,
                // such as a new or cleared module.
                ApplyXmlData(clsModuleData);
                if (!String.IsNullOrEmpty(clsModuleData.ClassifierTypeName))
                {
                    // These engines start untrained. LoadClassifierData later loads their data,
                    // using the same separation IDs to name the parts.
                    IClassifier clsEngine =
                        ClassifierFactory.CreateClassifier(clsModuleData.ClassifierTypeName);
                    AddClassifier(clsEngine);
                }

                if (clsModuleData.SeparationClassifierIDs != null && !String.IsNullOrEmpty(clsModuleData.SeparationClassifierTypename))
                {
                    // Every separation classifier is created from the single stored type name. A
                    // repeated ID makes AddSeparationClassifier throw.
                    foreach (Int32 id in clsModuleData.SeparationClassifierIDs)
                    {
                        IClassifier sepClsEngine =
                            ClassifierFactory.CreateClassifier(clsModuleData.SeparationClassifierTypename);
                        AddSeparationClassifier(id, sepClsEngine);
                    }
                }
            }
            finally
            {
                if (sReader != null)
                {
                    sReader.Dispose();
                }
            }
        }

        /// <summary>
        /// Load the classifier engines from the given package within the given path.
        /// </summary>
        /// <param name="package">
        /// Package to load the classifier for
        /// </param>
        /// <param name="packageBasePath">
        /// The uri path within the package where the classifier should be stored
        /// </param>
        public void LoadClassifierData(Package package, String packageBasePath)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            if (_classifierList.Count > 0)
            {
                // These part names must match those written by SaveClassifierData, or GetPart
                // cannot find the parts.
                string xmlDataPath = packageBasePath + "clsProperties.xml";
                string binaryDataPath = packageBasePath + "clsData.xml";
                LoadSingleClassifier(package, xmlDataPath, binaryDataPath, _classifierList[0]);
            }

            foreach (var separationClassifier in _separationClassifiers)
            {
                IClassifier classifierEngine = separationClassifier.Value;
                Int32 classifierDocTypeID = separationClassifier.Key;

                string xmlDataPath = packageBasePath + String.Format(_xmlSeparationClassifierPropertiesFile, classifierDocTypeID);
                string binaryDataPath = packageBasePath + String.Format(_xmlSeparationClassifierDataFile, classifierDocTypeID);
                LoadSingleClassifier(package, xmlDataPath, binaryDataPath, classifierEngine);
            }
        }

        private static void LoadSingleClassifier(Package package, string xmlDataPath, string binaryDataPath, IClassifier classifier)
        {
            Uri xmlDataUri = new Uri(xmlDataPath, UriKind.Relative);
            Uri binaryDataUri = new Uri(binaryDataPath, UriKind.Relative);

            // GetPart throws if either part is missing from the package.
            PackagePart xmlPart = package.GetPart(xmlDataUri);
            PackagePart binaryPart = package.GetPart(binaryDataUri);
            using (Stream xmlStream = xmlPart.GetStream(FileMode.Open, FileAccess.Read))
            {
                using (Stream binaryStream = binaryPart.GetStream(FileMode.Open, FileAccess.Read))
                {
                    classifier.Load(xmlStream, binaryStream);
                }
            }
        }

        #endregion

        #region Training Methods and Members

        /// <summary>
        /// The name of this classification module.
        /// </summary>
        public String Name
        {
            get
            {
                return _moduleName;
            }

            set
            {
                _moduleName = value;
            }
        }

        /// <summary>
        /// Method required to support the IClassificationModule interface.
        /// Used to specify the name of the associated module type name.
        /// </summary>
        /// <returns>The name of the module type handled by this instance that
        /// should be used to create a classification module using the
        /// ClassificationModuleFactory.</returns>
        public String ModuleTypeName
        {
            get { return _moduleTypeName; }
        }

        /// <summary>
        /// If required by the classifier type, this method registers the
        /// classification module type with the ClassificationModuleFactory.
        /// It must be called before any classification modules can be created
        /// from the factory.
        /// </summary>
        internal static void Register()
        {
            Project.RegisterClassificationModuleFactory(_moduleTypeName, 
                ClassificationModuleFactory);
        }

        /// <summary>
        /// Property that holds the module's short description.
        /// </summary>
        public String Description
        {
            get
            {
                return _moduleDescription;
            }

            set
            {
                _moduleDescription = value;
            }
        }
        
        /// <summary>
        /// Read-only property that returns the module's type specified as an
        /// Enumeration (instead of a custom string). This must return a value in all
        /// legal implementations.
        /// </summary>
        public GeneralClassifierType ClassifierType
        {
            get
            {
                // Since we ensure only one classifier engine per module this is acceptable
                return _classifierList.Count > 0 ? _classifierList[0].GeneralClassifierType : GeneralClassifierType.Unknown; 
            }
        }

        /// <summary>
        /// Read-only list of the classifier engines of this module.
        /// </summary>
        public ReadOnlyObservableCollection<IClassifier> Classifiers
        {
            get
            {
                return _readOnlyClassifierList;
            }
        }

        /// <summary>
        /// Method used to create an instance of a classification module.
        /// </summary>
        /// <param name="projectCallback">The callback interface used to notify the
        /// project of module actions.</param>
        /// <returns>A new instance that implements the IClassificationModule
        /// interface.</returns>
        internal static IClassificationModule ClassificationModuleFactory(
            IClassificationModuleCallback projectCallback)
        {
            return new SimpleClassificationModule(projectCallback);
        }

        /// <summary>
        /// Used to add a classifier engine to _classifierList.
        /// </summary>
        /// <remarks>
        /// The SimpleClassificationModule only supports one classifier.
        /// </remarks>
        /// <param name="newClassifier">The new IClassifier instance to be added to the
        /// module classifier types.</param>
        public void AddClassifier(IClassifier newClassifier)
        {
            if (newClassifier == null)
            {
                throw new ArgumentException(@"A classifier must not be null.");
            }

            // This Module functions with only one classifier engine
            if (_classifierList.Count == 1)
            {
                throw new InvalidOperationException(Resources.SimpleClassificationModule_AddClassifier_SimpleClassificationModuleSingleClassifierAssigned);
            }
            _classifierList.Add(newClassifier);

            // Notify project of new Module
            _projectCallback.AfterClassifierAdded(this, newClassifier);
        }
        
        /// <summary>
        /// Used to remove a classifier engine at a specified index from
        /// _classifierList.
        /// </summary>
        /// <param name="index"></param>
        public void RemoveClassifierAt(Int32 index)
        {
            if (index < 0 || index >= _classifierList.Count)
            {
                throw new ArgumentException(
                    "Invalid index " + index + " specified.");
            }

            // The project is notified while the classifier is still loaded and still in the list.
            _projectCallback.BeforeClassifierRemoved(this, _classifierList[index]);

            if (_classifierList[index].SupportsUnload())
            {
                _classifierList[index].Unload();
            }

            _classifierList.RemoveAt(index);
        }

        /// <summary>
        /// Used to remove a classifier engine from _classifierList.
        /// </summary>
        /// <param name="classifier">The classifier engine that is to be removed.</param>
        public void RemoveClassifier(IClassifier classifier)
        {
            if (classifier == null) 
            {
                throw new ArgumentNullException("classifier");
            }

            if (!_classifierList.Contains(classifier))
            {
                throw new ArgumentException(Resources.Global_ClassifierNotContainedInClassificationModule);
            }

            _projectCallback.BeforeClassifierRemoved(this, classifier);

            if (classifier.SupportsUnload())
            {
                classifier.Unload();
            }

            _classifierList.Remove(classifier);
        }


        /// <summary>
        /// Clears all trained contents of this module
        /// </summary>
        public void Clear()
        {
            // The mapping list and the ID mapping type are kept. Only the engines and the cached
            // lookups are dropped.
            if (_classifierList.Count == 1)
            {
                if (_classifierList[0].SupportsUnload())
                {
                    _classifierList[0].Unload();
                }
                _classifierList[0].Clear();
                _classifierList.Clear();
            }

            ResetSeparationClassifiers();

            _pageIDLookupDictionary = null;
            _docIDLookupDictionary = null;
        }

        /// <summary>
        /// Clears all classifier engines that are used for separated documents
        /// </summary>
        public void ResetSeparationClassifiers()
        {
            // Here each engine is unloaded before the project is notified. This is the reverse of
            // the order used in RemoveClassifier.
            foreach (var separationClsEngine in _separationClassifiers)
            {
                if (separationClsEngine.Value.SupportsUnload())
                {
                    separationClsEngine.Value.Unload();
                }
                _projectCallback.BeforeClassifierRemoved(this, separationClsEngine.Value);
            }
            // The dictionary is replaced rather than cleared, so a dictionary obtained earlier
            // from SeparationClassifiers keeps its old entries.
            _separationClassifiers = new Dictionary<Int32, IClassifier>();
        }

        /// <summary>
        /// Add a classifier engine for separated documents
        /// </summary>
        /// <param name="docTypeID">Document type ID where this classifier should be used</param>
        /// <param name="separationClassifier">Classifier to use document separation on pages of document type</param>
        public void AddSeparationClassifier(Int32 docTypeID, IClassifier separationClassifier)
        {
            // Dictionary.Add throws on a docTypeID that is already present, and in that case the
            // project is not notified.
            _separationClassifiers.Add(docTypeID, separationClassifier);

            // Notify project of new classifier
            _projectCallback.AfterClassifierAdded(this, separationClassifier);
        }

        /// <summary>
        /// List of document types of separated documents and their respective classifiers.
        /// </summary>
        public Dictionary<Int32, IClassifier> SeparationClassifiers
        {
            get { return _separationClassifiers; }
        }

        /// <summary>
        /// Threshold to define an absolute confidence value that qualifies an extraction
        /// as successful.
        /// </summary>
        public double AbsoluteThreshold
        {
            get 
            {
                return _absoluteThreshold;
            }

            set
            {
                _absoluteThreshold = value;
            }
        }

        /// <summary>
        /// Threshold to define a relative confidence value that that qualifies an extraction
        /// as successful.
        /// </summary>
        public double RelativeThreshold
        {
            get
            {
                return _relativeThreshold;
            }

            set
            {
                _relativeThreshold = value;
            }
        }

        /// <summary>
        /// Property that describes whether or not the document needs a text representation
        /// to be extracted.
        /// </summary>
        /// <returns></returns>
        public Boolean RequiresTextRepresentation()
        {
            if (_classifierList.Count > 0)
            {
                // Without a classifier neither representation is required.
                return _classifierList[0].RequiresTextRepresentation();
            }
            return false;
        }

        /// <summary>
        /// Property that describes whether or not the document needs a image representation
        /// to be extracted.
        /// </summary>
        /// <returns></returns>
        public Boolean RequiresImageRepresentation()
        {
            if (_classifierList.Count > 0)
            {
                return _classifierList[0].RequiresImageRepresentation();
            }
            return false;
        }

        /// <summary>
        /// Property that specifies the kind of mapping that must be used between Classifier ID
        /// and document type ids
        /// </summary>
        public IDMappingType IDMapping
        {
            get
            {
                return _IDMapping;
            }
            set
            {
                // Both lookups depend on the mapping type, so they are rebuilt on next use.
                _IDMapping = value;
                _pageIDLookupDictionary = null;
                _docIDLookupDictionary = null;
            }
        }

        /// <summary>
        /// The list of ID mappings to be used when classifing a page.
        /// A returned value of null indicates that no ID mapping has been defined for a classifier,
        /// in this case the document type ids of the classifier will be used.
        /// </summary>
        public IList<IdMappingItem> IdMappingList
        {
            get
            {
                // Reset used dictionary, so it will be recreated with the correct values
                _pageIDLookupDictionary = null;
                _docIDLookupDictionary = null;
                // This is the live collection, not a copy. The lookups are dropped on every read
                // because edits made through it would otherwise not reach them.
                return _moduleMappingItems;
            }
        }

        public Boolean SupportsHierarchicalTraining
        {
            get
            {
                return false;
            }
        }

        public void ResetSubtreeClassifiers()
        {
            // Not supported by this KC
        }

        public void AddSubtreeClassifier(int docTypeID, IClassifier subtreeClassifier)
        {
            // Not supported by this KC
        }

        public Dictionary<int, IClassifier> SubtreeClassifiers
        {
            get
            {
                // Not supported by this KC
                return new Dictionary<int, IClassifier>();
            }
        }

        /// <summary>
        /// Replaces the list of ID mappings with a copy of the given list.
        /// </summary>
        /// <param name="mappingList">The new mapping list, or null to remove the mapping</param>
        public void SetIDMappingList(IList<IdMappingItem> mappingList)
        {
            if (mappingList != null)
            {
                // The list is copied, so later changes to the caller's list do not affect the
                // module.
                _moduleMappingItems = new Collection<IdMappingItem>(mappingList.ToList());
            }
            else
            {
                _moduleMappingItems = null;
            }
            _pageIDLookupDictionary = null;
            _docIDLookupDictionary = null;
        }
        #endregion
        /// <summary>
        /// Executes the classification on one page from the specified
        /// document.
        /// </summary>
        /// <param name="doc">The document data structure containing the
        /// document data that is to be classified despite its format (raster
        /// or raster2). If the module requires an image then the document
        /// must have the appropriate representation.</param>
        /// <param name="pageIndex">Index of the page in the Pages collection
        /// of the Document that is to be classified.</param>
        /// <param name="subtreeResults">
        /// Not used here.
        /// </param>
        /// <returns>An instance of ClassificationResult containing relevant
        /// scoring information.</returns>
        public ClassificationResult ClassifyPage(
            Document doc, 
            Int32 pageIndex, 
            Dictionary<Int32, ClassificationResult> subtreeResults)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }

            ClassificationResult clsResult = null;
            // With no classifier the result is null. With the original IDs the classifier result
            // is returned unmapped.
            if (_classifierList.Count > 0)
            {
                IClassifier classifier = _classifierList[0];
                clsResult = classifier.ClassifyPage(doc, pageIndex);
                if (_IDMapping == IDMappingType.ExternalDocumentTypeIDs || _IDMapping == IDMappingType.PageTypeIDs)
                {
                    if ((_moduleMappingItems != null) && (_moduleMappingItems.Count > 0) && (clsResult != null))
                    {
                        // Create lookup dictionary for mapping ID fast, so we do not have to iterate
                        // through the complete list every time
                        Dictionary<Int32, Int32> mappingDict = GetDocMappingDictionary();

                        // Create a new result with the mapped result IDs contained in it
                        ClassificationResult orgResult = clsResult;
                        // This path runs only when the mapping list is non-null and non-empty.
                        // GetDocMappingDictionary iterates the list without a null check.
                        clsResult = new ClassificationResult(clsResult, mappingDict);

                        // Since the image will be associated with the document, we need to
                        // take care of mapping the document type IDs here manually as well.
                        // Otherwise the page might not be shown when switching the current page
                        // with a mapped ID.
                        IFeatureHighlighting featureHl = doc.Pages[pageIndex].GetFeatureHighlighting(classifier.FeatureHighlightingKey);
                        if (featureHl != null)
                        {
                            if (_IDMapping == IDMappingType.ExternalDocumentTypeIDs)
                            {
                                // Mapping is a Document Type ID mapping
                                featureHl.ConvertDocTypeIds(mappingDict);
                            }
                            else if (_IDMapping == IDMappingType.PageTypeIDs)
                            {
                                // Mapping is a Page Type ID mapping
                                Dictionary<Int32, Int32> mappingDictPageType = GetFeatureMappingDictionary(orgResult);
                                featureHl.ConvertDocTypeIds(mappingDictPageType);
                            }
                        }
                    }
                    else
                    {
                        // ID mapping hasn't been defined yet, we can't use this classifier result.
                        // Return empty result to deactivate document this time
                        // We need to return one entry here otherwise it would be considered a bad result
                        clsResult = new ClassificationResult(1);
                    }
                }
            }

            return clsResult;
        }

        /// <summary>
        /// Image mapping helper structure that allows us to save the source ID and the
        /// mapping confidence in one array entry for fast mapping access through array
        /// indexer
        /// </summary>
        struct MappingItem
        {
            /// <summary>
            /// The source id from the classification result
            /// </summary>
            public Int32 SourceID { get; set; }

            /// <summary>
            /// The confidence of this mapping from source ID to Page Type/Document Type ID
            /// where the target ID is the array index of this item in the mapping array
            /// </summary>
            public double Confidence { get; set; }
        }

        private static Dictionary<Int32, Int32> GetFeatureMappingDictionary(ClassificationResult res)
        {
            Dictionary<Int32, Int32> mappingDict = new Dictionary<Int32, Int32>();
            // This changes the sort mode of the result passed in. ClassifyPage passes the unmapped
            // result and returns the mapped one.
            res.SortMode = ClsResultSortMode.SortByDocumentTypeId;  // Sorted by ID
            IList<ClassificationResultItem> results = res.GetIndexedResults();
            // The array is indexed by the value InternalMapPageTypeIDToDocTypeID returns, so it
            // must be longer than any index that call produces. With 9 results, for example, the
            // size is (9 + 3) / 4 + 1 = 4, and slot 0 stays unused.
            int dictSize = (results.Count + 3) / 4 + 1;

            MappingItem[] mappingDictPageType = new MappingItem[dictSize];

            for (int resultIndex = 1; resultIndex < results.Count; resultIndex++)
            {
                ClassificationResultItem resultItem = results[resultIndex];
                int dictIndex = Project.InternalMapPageTypeIDToDocTypeID(resultIndex);

                // Each slot keeps only the source with the highest confidence. The comparison is
                // strict, so on a tie the lower result index wins. An untouched slot keeps
                // confidence 0 and is skipped below.
                if (mappingDictPageType[dictIndex].Confidence < resultItem.Confidence)
                {
                    // Fill dictionary with target id and source id/confidence
                    // Since the target IDs start at 1 instead of 0, we do not need to subtract 1
                    mappingDictPageType[dictIndex].Confidence = resultItem.Confidence;
                    mappingDictPageType[dictIndex].SourceID = resultIndex;
                }
            }

            int maxDocTypeIndex = mappingDictPageType.Length;
            for (int docTypeID = 1; docTypeID < maxDocTypeIndex; docTypeID++)
            {
                // In this mapping we consider documents to map that have a 
                // confidence of > 0, because we need every document in the scaling
                // else we will get the wrong confidence values
                if (mappingDictPageType[docTypeID].Confidence > 0)
                {
                    Int32 sourceID = mappingDictPageType[docTypeID].SourceID;
                    // Each result index is written into at most one slot, so no source ID can be
                    // added twice here.
                    mappingDict.Add(sourceID, docTypeID);
                }
            }

            return mappingDict;
        }

        public ClassificationResult ClassifyPageForSeparation(
            Document doc, 
            Int32 pageIndex)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }

            // No classifier gives null rather than an exception. The check for the original ID
            // mapping comes after it.
            if (_classifierList.Count == 0)
            {
                return null;
            }

            // The result is mapped only for ExternalDocumentTypeIDs. For PageTypeIDs the
            // classifier output is returned unchanged.
            if (_IDMapping == IDMappingType.OriginalDocumentTypeIDs)
            {
                throw new InvalidOperationException("Please enable document separation and retrain the project before executing document separation.");
            }

            ClassificationResult clsResult = null;

            IClassifier classifier = _classifierList[0];
            clsResult = classifier.ClassifyPage(doc, pageIndex);

            if (clsResult != null)
            {
                // Only map the returned result if we have a list. Otherwise
                // the result can be used directly.
                Dictionary<Int32, Int32> mappingDict = null;
                switch (_IDMapping)
                {
                    case IDMappingType.ExternalDocumentTypeIDs:
                        // Create lookup dictionary for mapping ID fast, so we do not have to iterate
                        // through the complete list every time
                        mappingDict = GetPageMappingDictionary();

                        // Create a new result with the mapped result IDs contained in it
                        clsResult = new ClassificationResult(clsResult, mappingDict);

                        // Since the image will be associated with the document, we need to
                        // take care of mapping the document type IDs here manually as well.
                        // Otherwise the page might not be shown when switching the current page
                        // with a mapped ID.
                        IFeatureHighlighting featureHl = doc.Pages[pageIndex].GetFeatureHighlighting(classifier.FeatureHighlightingKey);
                        if (featureHl != null)
                        {
                            featureHl.ConvertDocTypeIds(mappingDict);
                        }
                        break;
                    case IDMappingType.PageTypeIDs:
                    case IDMappingType.OriginalDocumentTypeIDs:
                    default:
                        break;
                }
            }

            return clsResult;
        }

        private Dictionary<Int32, Int32> GetPageMappingDictionary()
        {
            if (_pageIDLookupDictionary == null)
            {
                // The dictionary is cached until IDMapping, SetIDMappingList, the IdMappingList
                // getter or Clear drop it. With no mapping items it stays empty, and results then
                // pass through the mapping constructor with an empty dictionary.
                _pageIDLookupDictionary = new Dictionary<Int32, Int32>();

                switch (_IDMapping)
                {
                    case IDMappingType.ExternalDocumentTypeIDs:
                        // The created mapping items are external document type IDs, thise need to be
                        // mapped to page type IDs
                        if (_moduleMappingItems != null)
                        {
                            foreach (IdMappingItem idMapItem in _moduleMappingItems)
                            {
                                Int32 pageTypeIdFrom = idMapItem.FromID;
                                // The target is a document type ID, so it is converted to the page
                                // type used for single pages before it goes into the lookup.
                                Int32 pageTypeIdTo = Project.InternalMapDocTypeIDToPageTypeID(idMapItem.ToID,
                                    PageType.SinglePageType);
                                // A repeated FromID makes Add throw here as well.
                                _pageIDLookupDictionary.Add(pageTypeIdFrom, pageTypeIdTo);
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

            return _pageIDLookupDictionary;
        }

        private Dictionary<Int32, Int32> GetDocMappingDictionary()
        {
            if (_docIDLookupDictionary == null)
            {
                _docIDLookupDictionary = new Dictionary<Int32, Int32>();

                switch (_IDMapping)
                {
                    case IDMappingType.ExternalDocumentTypeIDs:
                    case IDMappingType.PageTypeIDs:
                        // Is this case the created mapping items are external document type
                        // Or page type IDs, no conversion needed, since classifieres output result
                        // is the document type/page type ID
                        foreach (IdMappingItem idMapItem in _moduleMappingItems)
                        {
                            Int32 fromDocTypeId = idMapItem.FromID;
                            Int32 toDocTypeId = idMapItem.ToID;
                            // Dictionary.Add throws on a repeated FromID, so every FromID in the
                            // mapping list must be unique.
                            _docIDLookupDictionary.Add(fromDocTypeId, toDocTypeId);
                        }
                        break;
                    default:
                        break;
                }
            }

            return _docIDLookupDictionary;
        }

        /// <summary>
        /// Releases all unmanaged resources acquired during the document
        /// classification process.
        /// </summary>
        public void UnloadEngines()
        {
            foreach (var autoClsEngine in _classifierList)
            {
                if (autoClsEngine.SupportsUnload())
                {
                    autoClsEngine.Unload();
                }
            }
        }

        #region xml serialization

        /// <summary>
        /// Returns the cached serializer for the module's properties.
        /// </summary>
        /// <returns>serializer for the module's properties</returns>
        private static XmlSerializer GetSimpleClsModuleDataSerializer()
        {
            if (_simpleClsModuleDataSerializer == null)
            {
                // Serializers built with FromTypes are not cached by the framework, so the
                // instance is kept in a static field to avoid generating it again on every call.
                _simpleClsModuleDataSerializer = XmlSerializer.FromTypes(new Type[] { typeof(_SimpleClsModuleData) })[0];
            }
            return _simpleClsModuleDataSerializer;
        }

        #endregion

    }
}
