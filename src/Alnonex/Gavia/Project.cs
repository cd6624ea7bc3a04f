using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Text;
using System.Xml.Serialization;
using System.Xml;
using Alnonex.Gavia.DB.DBEntities;
using Alnonex.Gavia.DB;
using System.Linq;
using System.Threading;
using System.Reflection;

using Alnonex.Gavia;
using Alnonex.Gavia.Integration;
using Newtonsoft.Json;
using DocTypeRemovedEventArgs = Alnonex.Taldetro.Classification.DocTypeRemovedEventArgs;

namespace Alnonex.Gavia
{
    /// <summary>
    /// General project for a customized document extraction solution.
    /// </summary>
    public class Project : IDisposable
    {
        #region Private Fields
        /// <summary>
        /// The root document type is always present. The constructor, Clear and Load all insert
        /// one.
        /// </summary>
        private NamedItemList<DocumentType> _documentTypes; // List of all document types in hierarchy tree format, with root document type being the first object.
        private NamedItemList<DictionaryDefinition> _dictionaryList; //List of project's dictionaries.
        private NamedItemList<OCRSettings> _ocrSettings; // List of all OCR settings which have to be restored on a new DocumentConverterEngine instance.
        private string _defaultOcrEngineName = null; // Name of the default OCR settings to use.

        private bool _dictionaryModified; // Set to true if any modification in the dictionaries is done.
        private String _componentModelPath; // Path to the location of where to store and load the ML models.
        /// <summary>
        /// Must stay in step with _documentTypes. Every place that replaces the list's root
        /// reassigns this field as well.
        /// </summary>
        private DocumentType _rootDocumentType; // Points to the first object in _documentTypes. If _documentTypes is empty, _rootDocumentType is null.
        /// <summary>
        /// Holds the next free id, not the highest used one. FindNewDocTypeID returns this value
        /// and then increments it. It starts at 1 because the root document type always has id 0.
        /// After a database load it becomes the larger of the highest id in the tree plus one and
        /// the stored value. For example, tree ids 0, 3 and 7 with a stored 5 give 8.
        /// </summary>
        private int _maxDocTypeID = 1; // maximal used doc type ID, that is used for parsing external documents and stored in _mapProtoIdToDocType

        private DB.Connection _dbConnection; // open database connection to use or null if not initialized    
        private Dictionary<string, LanguageAlgorithms> _languageAlgorithms; // Dictionary of all language algorithms, for each language key a LanguageAlgorithms object. 
        private Dictionary<string, LanguageAlgorithms> _deletedLanguages; // Dictionary of all deleted language algorithms, for each language key a LanguageAlgorithms object, which has to be deleted from the database on the next save operation. 

        // Identifyier of the LanguageAlgorithms Dictionary entry that is the default language
        private String _defaultLanguage;

        /// <summary>
        /// Shared between TrainContentLocator, TrainRoleDetection and TrainingProgressCallback. The
        /// callback writes into whichever instance the current method created last. That instance
        /// is only created when a handler is attached to OnTrainingProgress.
        /// </summary>
        MethodTrainingProgressEventArgs _trainingProgressEventArg;

        // List of project-wide properties attached to this project
        PropertySchema _propertySchema = null;
        IntegrationPropertyList _propertyList = null;
        /// <summary>
        /// Property values read from a package before the schema is known.
        /// LoadIntegrationProperties consumes them and sets this back to null.
        /// </summary>
        List<_PropertyData> _tmpProperties = null;

        private bool _ignoreLoadErrors = false;
        private List<ProjectLoadWarning> _loadWarnings;

        /// <summary>
        /// A Mutex is owned by the thread that acquired it, so every WaitOne must be paired with
        /// ReleaseMutex on that same thread. This also applies to MutexWaitOne and MutexRelease.
        /// </summary>
        private Mutex _structureMutex; // Synchronizes modifications of the project structure.

        #endregion Private Fields

        #region Public Events

        public event EventHandler<DocTypeRemovedEventArgs> OnDocumentTypeRemoved;
        public event EventHandler<MethodTrainingProgressEventArgs> OnTrainingProgress;

        #endregion Public Events

        #region Constructor/Destructor

        /// <summary>
        /// Registers the built-in content locator methods, which a project names by method name when it is loaded.
        /// </summary>
        static Project()
        {
            // A static constructor runs once, before the first instance is created or a static
            // member is used. The methods are therefore registered before any load resolves them
            // by name.
            MethodRegistryHelper.RegisterAll();
        }

        /// <summary>
        /// Creates an instance of the extraction project.
        /// </summary>
        public Project()
        {
            _documentTypes = new NamedItemList<DocumentType>();
            // Hooked before the root is inserted, so document types created through the list take
            // their ids from FindNewDocTypeID.
            _documentTypes.OnCreateNamedItem += _documentTypes_OnCreateNamedItem;
            _dictionaryList = new NamedItemList<DictionaryDefinition>();
            _dictionaryList.OnCreateNamedItem += _dictionaryList_OnCreateNamedItem;
            _ocrSettings = new NamedItemList<OCRSettings>();
            _structureMutex = new Mutex();
            _languageAlgorithms = new Dictionary<string, LanguageAlgorithms>();
            _deletedLanguages = new Dictionary<string, LanguageAlgorithms>();
            // Empty means no default language. The DefaultLanguage setter stores null instead, and
            // DefaultAlgorithms treats both as unset.
            _defaultLanguage = "";

            // Create root doc type by default and insert it into doc type colleciton
            _rootDocumentType = new DocumentType("", 0, this);
            _documentTypes.InsertItem(_rootDocumentType, true);
            _propertyList = new IntegrationPropertyList();

            _maxDocTypeID = 1;
            _loadWarnings = new List<ProjectLoadWarning>();
        }

        /// <summary>
        /// Convenience constructor that initializes a project for a presented database connection.
        /// </summary>
        /// <param name="dbConnection">The database connection.</param>
        public Project(DB.Connection dbConnection)
            : this(dbConnection, false)
        {
        }

        /// <summary>
        /// Convenience constructor that initializes a project for a presented database connection.
        /// </summary>
        /// <param name="dbConnection">The database connection.</param>
        /// <param name="ignoreLoadErrors">Flag that allows ignoring any project parsing errors with the consequence that parts of the project's data will be lost.</param>
        public Project(DB.Connection dbConnection, bool ignoreLoadErrors)
            : this()
        {
            // These checks run after the parameterless constructor has already built an empty
            // project.
            if (dbConnection == null)
                throw new ArgumentNullException("dbConnection");

            //storing connection info; 
            if (!dbConnection.IsValidDatabase)
                throw new ArgumentException("The dbConnection parameter is not connected to a valid database.");

            _dbConnection = dbConnection;
            _ignoreLoadErrors = ignoreLoadErrors;

            // Load project persistance store
            if (_dbConnection.SelectedRevision != null && _dbConnection.SelectedRevision.ProjectID > 0)
            {
                Load();
                // Recomputed after Load, because loading replaces the tree and its ids.
                _maxDocTypeID = this.GetMaxDocumentTypeID();
            }
        }

        /// <summary>
        /// Factory method called by the document type list to create a new document type object.
        /// </summary>
        /// <param name="itemName">The object name.</param>
        /// <returns>The created document type.</returns>
        private INamedItem _documentTypes_OnCreateNamedItem(string itemName)
        {
            int id = FindNewDocTypeID();
            DocumentType docType = new DocumentType(itemName, id, this);
            return docType;
        }

        /// <summary>
        /// Finds the maximum value of doc type IDs used in the whole project. Takes into account the persisted value (if any) and the max value found in the hierarchical structure.
        /// </summary>
        private int GetMaxDocumentTypeID()
        {
            // Stays at 1 when no value is stored in the database or when there is no connection.
            int maxDocTypeID = 1;
            int maxValFromHierarch = 1;

            // Determine maximum already used ID in the hierarchical structure
            maxValFromHierarch = FindMaxDocTypeIDRecursive(_rootDocumentType) + 1;
            if (_dbConnection != null)
            {
                using (DB.GaviaDBRepository dbRepo = _dbConnection.Connect())
                {
                    DBGlobalProperty gpMaxDT = dbRepo.Select<DBGlobalProperty>().Where(p => p.Key == DB_PROPERTY_MAX_DOCTYPE_ID).FirstOrDefault();
                    if (gpMaxDT != null)
                        maxDocTypeID = gpMaxDT.IntValue.Value;
                }
            }

            // Return potential max of DB stored value and max determined from structure
            return Math.Max(maxValFromHierarch, maxDocTypeID);
        }

        /// <summary>
        /// Key of the MaxDocTypeId property for use with DB.
        /// </summary>
        private static string DB_PROPERTY_MAX_DOCTYPE_ID = "MaxDocTypeID";

        /// <summary>
        /// Key of the Integration Properties definition JSON string in the DB.
        /// </summary>
        private static string DB_PROPERTY_INTEGRATION_PROPERTIES = "IntegrationProperties";

        /// <summary>
        /// Saves the persisted maximum document type id in the database
        /// </summary>
        /// <param name="dbRepo">Already open DB repository to use</param>
        /// <param name="maxDocTypeID">Current maximum document type ID</param>
        private void SaveMaxDocTypeID(DB.GaviaDBRepository dbRepo, int maxDocTypeID)
        {
            // One row per key: an existing row is updated in place, otherwise one is inserted.
            DBGlobalProperty gpMaxDT = dbRepo.Select<DBGlobalProperty>().Where(p => p.Key == DB_PROPERTY_MAX_DOCTYPE_ID).FirstOrDefault();
            if (gpMaxDT != null)
            {
                gpMaxDT.IntValue = maxDocTypeID;
                dbRepo.Update<DBGlobalProperty>(gpMaxDT);
            }
            else
            {
                gpMaxDT = new DBGlobalProperty();
                gpMaxDT.Key = DB_PROPERTY_MAX_DOCTYPE_ID;
                gpMaxDT.IntValue = maxDocTypeID;
                dbRepo.Insert<DBGlobalProperty>(gpMaxDT);
            }
        }

        /// <summary>
        /// Recursively determines the maximum document type id of the already defined doc types in the project structure.
        /// </summary>
        /// <param name="docType">Document type to start with</param>
        /// <returns>The maximum doc type id found.</returns>
        private int FindMaxDocTypeIDRecursive(DocumentType docType)
        {
            // Starts from the node's own id, so a type without children returns its own id.
            int maxProtoID = docType.DocTypeID;
            foreach (DocumentType childDocType in docType.ChildDocumentTypes)
            {
                maxProtoID = Math.Max(maxProtoID, FindMaxDocTypeIDRecursive(childDocType));
            }
            return maxProtoID;
        }

        /// <summary>
        /// Finds the next valid non-persisted id of document types.
        /// </summary>
        /// <returns>A new document type id.</returns>
        private int FindNewDocTypeID()
        {
            // Post-increment, so the caller gets the current value and the field moves on. For
            // example, with the field at 8 the new type gets id 8 and the field becomes 9. The
            // advanced counter reaches the database only through SaveMaxDocTypeID, which stores
            // the result of GetMaxDocumentTypeID rather than this field.
            return _maxDocTypeID++;
        }

        /// <summary>
        /// Factory method called by the dictionary list to create a new document type object.
        /// </summary>
        /// <param name="itemName">The object name.</param>
        /// <returns>The created dictionary definition.</returns>
        private INamedItem _dictionaryList_OnCreateNamedItem(string itemName)
        {
            DictionaryDefinition dictDef = new DictionaryDefinition(itemName, this);
            return dictDef;
        }
        #endregion Constructor/Destructor

        #region IDisposable Implementation

        protected virtual void Dispose(bool disposing)
        {
            // With disposing false nothing is released. The mutex is a managed object and must not
            // be touched from a finalizer.
            if (!disposing)
                return;

            // Dispose of managed resources
            _structureMutex.Close();
        }


        /// <summary>
        /// Release all resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The class has no finalizer. The call still covers derived types that add one.
            GC.SuppressFinalize(this);
        }


        #endregion IDisposable Implementation

        #region Public Properties

        /// <summary>
        /// Returns the list of dictionaries in this project. The items returned are of type <see cref="DictionaryDefinition"/>.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyObservableCollection<DictionaryDefinition> Dictionaries
        {
            get { return _dictionaryList.ReadOnlyItems; }
        }

        /// <summary>
        /// Returns the base (root) document type used in this project.
        /// </summary>
        public DocumentType RootDocumentType
        {
            get { return _rootDocumentType; }
        }

        /// <summary>
        /// Provides access to the LanguageAlgorithm instance of the default language of this project.
        /// </summary>
        public LanguageAlgorithms DefaultAlgorithms
        {
            get
            {
                if (String.IsNullOrEmpty(_defaultLanguage))
                    return null;

                // Throws KeyNotFoundException for a key not in the dictionary. The setter and
                // RemoveLanguage keep the default either unset or a configured key.
                return _languageAlgorithms[_defaultLanguage];
            }
        }

        /// <summary>
        /// Gets or sets the default language key used in this project. Returns null, if no default language has been set.
        /// </summary>
        public String DefaultLanguage
        {
            get { return _defaultLanguage; }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    // Clearing stores null here, whereas Clear and RemoveLanguage store an empty
                    // string, so readers must treat both as unset.
                    _defaultLanguage = null;
                    return;
                }

                // Only a configured language can become the default, so AddLanguage must come
                // first.
                if (!_languageAlgorithms.ContainsKey(value))
                    throw new ArgumentException("Invalid language key specified. No such language configured in this project.");

                _defaultLanguage = value;
            }
        }

        /// <summary>
        /// Returns a list of <see cref="OCRSettings"/> that are defined within this project. 
        /// OCRSettings specify recognition language and document rotation settings for the OCR engine.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyObservableCollection<OCRSettings> OCRSettings
        {
            get { return _ocrSettings.ReadOnlyItems; }
        }

        /// <summary>
        /// Gets or sets the default OCR configuration name to use on OCR. If no default configuration is defined, the first one in the 
        /// list of registered OCR configurations is used.
        /// </summary>
        public string DefaultOcrEngineName
        {
            get { return _defaultOcrEngineName; }
            set { _defaultOcrEngineName = value; }
        }

        /// <summary>
        /// Returns the database connection used in this instance. Could be null, if the stream-based Load/Save methods were used.
        /// </summary>
        public DB.Connection Connection { get { return _dbConnection; } }

        /// <summary>
        /// The list of integration properties attached to this project. Use <see cref="Alnonex.Gavia.Project.ImportIntegrationProperties(string)"/> to import a list of properties.
        /// </summary>
        public IntegrationPropertyList Properties { get { return _propertyList; } }

        /// <summary>
        /// The property schema definition for the properties on project level and on document type level, if any has been imported. Use <see cref="Alnonex.Gavia.Project.ImportIntegrationProperties(String)"/> to import such a definition.
        /// </summary>
        internal PropertySchema PropertySchema { get { return _propertySchema; } }

        /// <summary>
        /// Sets whether at least one dictionary item has been loaded or modified.
        /// </summary>
        internal bool DictionaryModified { set { _dictionaryModified = value; } }

        /// <summary>
        /// Gets the flag whether to allow errors during the loading of data (during data migration).
        /// </summary>
        internal bool IgnoreLoadErrors { get { return _ignoreLoadErrors; } }

        public List<ProjectLoadWarning> LoadWarnings { get { return _loadWarnings; } }

        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// Returns the list of defined language keys of this project
        /// </summary>
        /// <returns>List of language keys.</returns>
        public IList<string> GetLanguageKeys()
        {
            return _languageAlgorithms.Keys.ToList();
        }

        /// <summary>
        /// Adds a new language key to this project
        /// </summary>
        /// <param name="languageKey">The new language key to add.</param>
        /// <param name="languageDisplayName">The display name of the newly added language.</param>
        /// <returns>The newly created LanguageAlgorithms instance for this key. All algorithms required to extract data for this language should be added to the returned instance.</returns>
        public LanguageAlgorithms AddLanguage(string languageKey, string languageDisplayName)
        {
            // Key and display name are both required, and an empty string counts as missing. The
            // exception carries no parameter name.
            if (String.IsNullOrEmpty(languageKey) || String.IsNullOrEmpty(languageDisplayName))
                throw new ArgumentNullException();

            if (_languageAlgorithms.ContainsKey(languageKey))
                throw new ArgumentException("The specified language key exists already in this project.");

            // check, if a language algorithm object is flagged for deletion in _deletedLanguages
            LanguageAlgorithms la = null;
            // Re-adding a key removed with deleteModelFromDB revives the old instance and cancels
            // its pending deletion. The display name passed in is then not applied.
            if (_deletedLanguages.ContainsKey(languageKey))
            {
                la = _deletedLanguages[languageKey];

                // Remove it from _deletedLanguages
                _deletedLanguages.Remove(languageKey);
            }

            // If not, create a new one
            if (la == null)
            {
                la = new LanguageAlgorithms(languageKey, languageDisplayName);
                // Only a newly created instance receives the current model path here.
                la.SetModelPath(this._componentModelPath);
            }

            // register new LanguageAlgorithm object 
            _languageAlgorithms.Add(languageKey, la);

            return la;
        }

        /// <summary>
        /// Removes a language key from this project, optionally deleting it from the database.
        /// </summary>
        /// <param name="languageKey">The language key to remove.</param>
        /// <param name="deleteModelFromDB">Whether to delete all models used in this language from the database upon the next Save operation.</param>
        public void RemoveLanguage(String languageKey, bool deleteModelFromDB)
        {
            if (String.IsNullOrEmpty(languageKey))
                throw new ArgumentNullException("languageKey");

            if (!_languageAlgorithms.ContainsKey(languageKey))
                throw new ArgumentException("The specified language key doesn't exist in this project.");

            // Without the flag, the language leaves the project but its stored models are not
            // deleted from the database.
            if (deleteModelFromDB)
            {
                LanguageAlgorithms la = _languageAlgorithms[languageKey];

                // Save old instance in _deletedLanguages list to delete 
                // its model instances from DB upon next Save operation.
                if (!_deletedLanguages.ContainsKey(languageKey))
                    _deletedLanguages.Add(languageKey, la);
            }

            // Remove assigned LanguageAlgorithm
            _languageAlgorithms.Remove(languageKey);
            // Removing the default language leaves the project with no default.
            if (languageKey == _defaultLanguage)
                _defaultLanguage = "";
        }

        /// <summary>
        /// Provides access to the LanguageAlgorithm instance of the specified language key. Returns null, if no such language key is used in this project.
        /// </summary>
        /// <param name="languageKey">The language key to get the <see cref="LanguageAlgorithms"/> for.</param>
        /// <returns>The <see cref="LanguageAlgorithms"/> object or null, if no such language</returns>
        public LanguageAlgorithms GetLanguageAlgorithms(string languageKey)
        {
            // A null key throws ArgumentNullException from the dictionary.
            if (!_languageAlgorithms.ContainsKey(languageKey))
                return null;

            return _languageAlgorithms[languageKey];
        }

        /// <summary>
        /// This method converts a text-based dictionary file (Txt) to the internal dictionary format and imports it into the database.
        /// </summary>
        /// <param name="dictionaryFilenameSource">Source dictionary file to convert.</param>
        /// <param name="dictionaryValueColumnIndex">Index of the 0-based value column separated with the tab control character or
        /// -1 if the dictionary file consists of only one column.</param>
        /// <param name="optionalIdColumnIndex">Index of the 0-based ID column separated with the tab control character. Optional, set to -1 if not available.</param>
        /// <param name="ignoreFirstLine">Whether is to ignore the first line of the input dictionary file.</param>
        /// <param name="dictionaryName">Name of the dictionary to use in the generated dictionary data.</param>
        /// <param name="newVersion">Version of the dictionary to use in the generated dictionary data.</param>
        public void ImportTxtDictionary(string dictionaryFilenameSource, int dictionaryValueColumnIndex,
            int optionalIdColumnIndex, bool ignoreFirstLine, String dictionaryName, int newVersion)
        {
            byte[] data = null;

            // The whole file is converted in memory before any database work, so a conversion
            // error leaves the database untouched.
            using (Stream src = File.OpenRead(dictionaryFilenameSource))
                data = DictionaryDefinition.ConvertTxtDictionary(src, dictionaryValueColumnIndex, optionalIdColumnIndex, ignoreFirstLine);

            // Any non-negative id column gives data format 2, with values and ids. The value -1
            // gives format 1, values only. Binary imports use format 0.
            bool hasIdColumn = (optionalIdColumnIndex >= 0);

            // Needs a database connection. Projects loaded from a file or stream have none.
            using (var dbRepo = Connection.Connect())
            {
                DB.DBEntities.DBDictionary dict = new DB.DBEntities.DBDictionary();
                dict.Version = newVersion;
                dict.Name = dictionaryName;
                dict.Created = DateTime.Now;
                dict.DataFormat = hasIdColumn ? 2 : 1;
                dict.Data = data;
                dbRepo.Insert(dict);
            }

            // Marks dictionaries as modified, so the next package save prunes rows that are no
            // longer referenced.
            _dictionaryModified = true;
        }

        /// <summary>
        /// This method imports a binary dictionary file into the database.
        /// </summary>
        /// <param name="dbRepo">An already open <see cref="Alnonex.Gavia.DB.GaviaDBRepository"/> object.</param>
        /// <param name="dictPath">Path to the dictionary file.</param>
        /// <param name="dictName">The name of the dictionary in the database.</param>
        public void ImportBinaryDictionary(DB.GaviaDBRepository dbRepo, string dictPath, String dictName)
        {
            // A missing file is skipped silently. Nothing is inserted and the modified flag is
            // unchanged.
            if (File.Exists(dictPath))
            {
                DB.DBEntities.DBDictionary dict = new DB.DBEntities.DBDictionary();
                // Binary imports always get version 1 and data format 0.
                dict.Version = 1;
                dict.Name = dictName;
                dict.Created = DateTime.Now;
                dict.DataFormat = 0;
                dict.Data = File.ReadAllBytes(dictPath);
                dbRepo.Insert(dict);
                _dictionaryModified = true;
            }
        }

        /// <summary>
        /// This method imports a binary dictionary file into the database.
        /// </summary>
        /// <param name="dictPath">Path to the dictionary file.</param>
        /// <param name="dictName">The name of the dictionary in the database.</param>
        public void ImportBinaryDictionary(string dictPath, String dictName)
        {
            using (var dbRepo = Connection.Connect())
            {
                ImportBinaryDictionary(dbRepo, dictPath, dictName);
            }
        }

        /// <summary>
        /// Deletes dictionaries which are unused in this project and not used in other projects.
        /// This method can be safely called after all dictionaries were assigned to this project.
        /// </summary>
        void deleteUnusedDictionaries()
        {
            // A dictionary row is deleted only when neither this project's definitions nor any
            // other stored project row references its name and version pair. That includes
            // snapshots of other revisions. Matching uses both values, so version 2 can be pruned
            // while version 1 stays.
            using (var dbRepo = Connection.Connect())
            {
                // go through all dictionaries in database
                var dbDictionaries = dbRepo.Select<DB.DBEntities.DBDictionary>().Select(b => new { b.Name, b.Version });
                List<DictionaryItem> unusedDictionaries = new List<DictionaryItem>();
                foreach (var db in dbDictionaries)
                {
                    unusedDictionaries.Add(new DictionaryItem { Name = db.Name, Version = db.Version });
                }

                // walk the definitions, if current dictionary is referenced, remove it from unusedDictionaries
                foreach (DictionaryDefinition dict in Dictionaries)
                {
                    foreach (DictionaryItem dictItem in dict.DictionaryItems)
                    {
                        // Iterates backwards so RemoveAt does not skip entries. Every duplicate
                        // row with the same name and version is removed.
                        for (int i = unusedDictionaries.Count - 1; i >= 0; i--)
                            if (unusedDictionaries[i].Name == dictItem.Name && unusedDictionaries[i].Version == dictItem.Version)
                                unusedDictionaries.RemoveAt(i);
                    }
                }

                // search other projects for referenced dictionaries and delete them from assumed unused dictionaries
                if (unusedDictionaries.Count > 0)
                {
                    // Needs a selected revision. Every project row except the current one counts,
                    // including this project's older snapshots.
                    int currentProjectID = Connection.SelectedRevision.ProjectID;
                    var otherProjectDataList = dbRepo.Select<DBProject>().Where(x => x.ID != currentProjectID);
                    foreach (var otherProjectData in otherProjectDataList)
                    {
                        // Each other row is opened as a package to read its dictionary definitions
                        // part. A row without data or without that part throws, which ends
                        // pruning.
                        using (MemoryStream data = new MemoryStream(otherProjectData.Data))
                        {
                            using (Package package = Package.Open(data))
                            {
                                Uri dictDefUri = new Uri(DictionaryDefPartURL, UriKind.Relative);
                                PackagePart dictDefPart = package.GetPart(dictDefUri);
                                _AllDictionaryDefinitionData dictData = InternalGetDictionaryDefinitions(dictDefPart, package);

                                foreach (_DictionaryDefinitionData dict in dictData.AllDictionaryDefs)
                                {
                                    foreach (_DictionaryItemData dictItem in dict.DictionaryItems)
                                    {
                                        for (int i = unusedDictionaries.Count - 1; i >= 0; i--)
                                            if (unusedDictionaries[i].Name == dictItem.Name && unusedDictionaries[i].Version == dictItem.Version)
                                                unusedDictionaries.RemoveAt(i);
                                    }
                                }
                            }
                        }
                    }
                }

                // delete all unsued dictionaries
                foreach (DictionaryItem unused in unusedDictionaries)
                {
                    var unusedDB = dbRepo.Select<DB.DBEntities.DBDictionary>().First(x => x.Name == unused.Name && x.Version == unused.Version);
                    dbRepo.Delete(unusedDB);
                }
            }
        }
        /// <summary>
        /// Clears this project by removing all document types and dictionaries.
        /// </summary>
        public void Clear()
        {
            // _maxDocTypeID is not reset, so ids handed out after Clear continue from the earlier
            // counter. The OCR default name, integration properties and dictionary flag are kept
            // too.
            _structureMutex.WaitOne();
            try
            {
                _documentTypes.Clear();
                _dictionaryList.Clear();
                _ocrSettings.Clear();
                _languageAlgorithms = new Dictionary<string, LanguageAlgorithms>();
                // Pending language deletions are dropped, so a later Save will not delete those
                // models.
                _deletedLanguages = new Dictionary<string, LanguageAlgorithms>();
                _defaultLanguage = "";

                // Create root doc type by default
                _rootDocumentType = new DocumentType("", 0, this);
                _documentTypes.InsertItem(_rootDocumentType, true);
            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Adds a new OCR configuration to this project.
        /// </summary>
        /// <param name="name">A unique name of the OCR configuration to add.</param>
        /// <param name="id">The unique id of the OCR configuration to add.</param>
        public void UpdateOCRSettings(string name, int id)
        {
            // Replace by name: an entry with this name is removed before the new one is inserted,
            // so the name stays unique and the id is updated. No mutex is taken here, unlike the
            // document type and dictionary edits.
            var ocrObj = _ocrSettings.GetItemByName(name);
            if (ocrObj != null)
                _ocrSettings.RemoveItem(ocrObj, true);

            _ocrSettings.InsertItem(new OCRSettings() { Name = name, Id = id}, true);
        }
        
        /// <summary>
        /// Creates a new document type.
        /// </summary>
        /// <param name="documentTypeName">The document type name.</param>
        /// <param name="parentDocumentType">An optional parent document type to register the newly created document type at, or null if it should be the base document type of the project.</param>
        /// <returns>A reference to the newly created document type.</returns>
        /// <exception cref="System.ArgumentException">Occurs if a document type with the same name already exists in this project or if an invalid parent document type is passed.</exception>
        public DocumentType AddDocumentType(String documentTypeName, DocumentType parentDocumentType)
        {
            // Ownership is checked before locking, and a parent from another project is rejected.
            // A null parent means the new type goes under the root.
            if (parentDocumentType != null && parentDocumentType.OwnerProject != this)
                throw new ArgumentException("Invalid parent document type passed. It doesn't belong to this project.");

            try
            {
                _structureMutex.WaitOne();

                if (parentDocumentType == null)
                    parentDocumentType = _rootDocumentType;

                DocumentType docType = _documentTypes.CreateItem(documentTypeName, false);
                parentDocumentType.AddChildDocumentType(docType, true);

                //Propagate Property Schema to new child DocumentType
                if (_propertySchema != null)
                    docType.InitializeIntegrationProperties(_propertySchema);

                return docType;
            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Renames a new document type.
        /// </summary>
        /// <param name="oldName">The document type name.</param>
        /// <param name="newName">The new document type name.</param>
        /// <exception cref="System.ArgumentException">Occurs if there's no such document type in this project or if the new name is not valid.</exception>
        public void RenameDocumentType(String oldName, String newName)
        {
            try
            {
                _structureMutex.WaitOne();
                // Only the list entry is renamed. Unlike RenameDictionaryDefinition, references
                // are not adjusted.
                _documentTypes.RenameItem(oldName, newName);
            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Deletes a document type with inheritance rules.
        /// </summary>
        /// <param name="documentTypeName">The document type name of the document type to delete.</param>
        /// <exception cref="System.ArgumentException">Occurs if no document type with the specified name exists in this project or on an attempt to delete the root document type.</exception>
        public void RemoveDocumentType(String documentTypeName)
        {
            string errMessage;
            if (!_documentTypes.IsValidName(documentTypeName, out errMessage))
                throw new ArgumentException(errMessage);

            try
            {
                _structureMutex.WaitOne();

                DocumentType docType = _documentTypes.Dictionary[documentTypeName];
                // The root has the empty name and cannot be removed, since the project always
                // keeps one root.
                if (docType == _rootDocumentType)
                    throw new ArgumentException("Cannot delete the root document type.");

                // Removes the whole subtree below the type as well.
                RemoveDocumentType(docType);
            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Internal method to modify a loaded document type. Only used by DocumentProject class.
        /// </summary>
        /// <param name="newDocumentType"></param>
        /// <param name="parentDocumentType"></param>
        internal void InternalInsertDocumentType(DocumentType newDocumentType, DocumentType parentDocumentType)
        {
            // A null parent marks the inserted type as the root. Types must be inserted parent
            // before child, so that a parent exists when its children are attached.
            bool needRootDocTypeOverload = (parentDocumentType == null);

            _documentTypes.InsertItem(newDocumentType, needRootDocTypeOverload);
            if (parentDocumentType != null)
            {
                //Add to parent's child doc type list
                parentDocumentType.AddChildDocumentType(newDocumentType, false);
            }
        }

        /// <summary>
        /// Function that recursively removes a document type and its sub-tree document types.
        /// </summary>
        /// <param name="docType">The document type to be removed together with its child document types.</param>
        void RemoveDocumentType(DocumentType docType)
        {
            //1. First recursively remove all child document types and their children too.   
            if (docType.ChildDocumentTypes != null)
            {
                // Children are removed first, walking backwards because each removal takes the
                // child out of this list. Deeper types therefore notify before their parents. For
                // example, A with child B raises the event for B, then for A.
                for (int i = docType.ChildDocumentTypes.Count - 1; i >= 0; i--)
                    RemoveDocumentType(docType.ChildDocumentTypes[i]);
            }
            //Notify potential references on removed document type
            if ((OnDocumentTypeRemoved != null) && (docType.Parent == _rootDocumentType))
            {
                OnDocumentTypeRemoved(this, new DocTypeRemovedEventArgs()
                {
                    DocumentTypeName = docType.Name,
                    IsRootDocumentType = true
                });
            }
            else if (OnDocumentTypeRemoved != null)
            {
                OnDocumentTypeRemoved(this, new DocTypeRemovedEventArgs()
                {
                    DocumentTypeName = docType.Name,
                    IsRootDocumentType = false
                });
            }
            // Taken out of the name list only after the event, so handlers can still look the type
            // up by name.
            _documentTypes.RemoveItem(docType, false);

            if (docType.Parent != null)
                docType.Parent.RemoveChildDocumentType(docType);
        }

        /// <summary>
        /// Retrieves a document type by its name.
        /// </summary>
        /// <param name="documentTypeName">The document type name.</param>
        /// <returns>An instance of the document type class.</returns>
        /// <exception cref="System.ArgumentException">Occurs if no document type with the specified name exists in this project.</exception>
        public DocumentType GetDocumentTypeByName(String documentTypeName)
        {
            // Throws rather than returning null. Use ContainsDocumentTypeName to test for a name.
            DocumentType docType = _documentTypes.GetItemByName(documentTypeName);
            if (docType != null)
                return docType;

            throw new ArgumentException(String.Format("There is no document type with the name {0} in this project.", documentTypeName));
        }

        /// <summary>
        /// Indicates whether a document type with the specified name exists in this project.
        /// </summary>
        /// <param name="documentTypeName">The document type name to search for.</param>
        /// <returns>True if found. False otherwise.</returns>
        public bool ContainsDocumentTypeName(String documentTypeName)
        {
            return _documentTypes.Dictionary.ContainsKey(documentTypeName);
        }

        /// <summary>
        /// Returns the total number of document types defined in this project.
        /// </summary>
        public int TotalDocumentTypeCount
        {
            // The root is counted too, so a new project returns 1.
            get { return _documentTypes.Dictionary.Count; }
        }

        /// <summary>
        /// Creates a dictionary definition.
        /// </summary>
        /// <param name="dictionaryName">The dictionary name.</param>
        /// <returns>An instance of the dictionary definition class.</returns>
        /// <exception cref="System.ArgumentException">On attempt to add a dictionary definition with an already existing name in this project or on using an invalid name.</exception>
        public DictionaryDefinition AddDictionaryDefinition(String dictionaryName)
        {
            try
            {
                _structureMutex.WaitOne();
                return _dictionaryList.CreateItem(dictionaryName, true);
            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Renames an existing dictionary definition.
        /// </summary>
        /// <param name="oldName">The old dictionary name.</param>
        /// <param name="newName">The new dictionary name.</param>
        /// <exception cref="System.ArgumentException">On attempt to rename a dictionary definition to an already existing name in this project or on using an invalid name.</exception>
        public void RenameDictionaryDefinition(String oldName, String newName)
        {
            try
            {
                _structureMutex.WaitOne();
                _dictionaryList.RenameItem(oldName, newName);

                // References in the whole document type tree are rewritten, starting from the
                // root, after the list entry is renamed.
                ProjectItemInformation projectItemInformation = new ProjectItemInformation(oldName, newName);
                _rootDocumentType.AdjustReferencedProjectItem(ProjectItemType.Dictionary, projectItemInformation, true);
            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Removes a dictionary definition from the project definitions (and all references to it).
        /// </summary>
        /// <param name="dictionaryName">The dictionary name.</param>
        /// <exception cref="System.ArgumentException">On attempt to remove a dictionary definition for which there is no item with the specified name in this project.</exception>
        public void RemoveDictionaryDefinition(String dictionaryName)
        {
            string errMessage;
            if (!_dictionaryList.IsValidName(dictionaryName, out errMessage))
                throw new ArgumentException(errMessage);

            try
            {
                _structureMutex.WaitOne();

                DictionaryDefinition dictionaryDefinition = _dictionaryList.Dictionary[dictionaryName];
                // References are removed from all document types before the definition itself
                // leaves the list.
                _rootDocumentType.RemoveReferencedProjectItem(ProjectItemType.Dictionary, dictionaryName, true);
                _dictionaryList.RemoveItem(dictionaryDefinition, true);
            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns a reference to a dictionary definition instance.
        /// </summary>
        /// <param name="dictionaryName">The dictionary name of which to return a reference.</param>
        /// <returns>An instance of the dictionary definition class with the specified name.</returns>
        /// <exception cref="System.ArgumentException">Occurs if no dictionary definition exists with the specified name in this project.</exception>
        public DictionaryDefinition GetDictionaryDefinitionByName(String dictionaryName)
        {
            DictionaryDefinition dictionaryDefinition = _dictionaryList.GetItemByName(dictionaryName);
            if (dictionaryDefinition != null)
                return dictionaryDefinition;

            throw new ArgumentException(String.Format("There is no dictionary definition with the name '{0}' in this project.", dictionaryName));
        }

        /// <summary>
        /// Returns a value indicating whether a dictionary definition with the specified name exists on this project.
        /// </summary>
        /// <param name="dictionaryName">The dictionary name.</param>
        /// <returns>True if a dictionary definition with the specified name exists on this project. False otherwise.</returns>
        public bool ContainsDictionaryDefinition(String dictionaryName)
        {
            return _dictionaryList.Dictionary.ContainsKey(dictionaryName);
        }

        internal void AddLoadWarning(ProjectLoadWarning loadWarning)
        {
            _loadWarnings.Add(loadWarning);
        }
        #endregion

        /// <summary>
        /// Tries to detect a possible version upgrade of method software with all the currently used methods in this project.
        /// </summary>
        /// <returns>VersionUpgradeInfo object with all available information about version upgrades</returns>
        public VersionUpgradeInfo DetectVersionUpgrades()
        {
            // Needs a database connection to read the stored versions.
            var currentVersionInfo = GetCurrentVersionInfo();
            var dbVersionInfo = LoadDBVersionInfo();
            return CompareVersionInfos(currentVersionInfo, dbVersionInfo);
        }

        /// <summary>
        /// Compares the currently loaded version infos against the version infos stored in the DB
        /// </summary>
        /// <param name="currentVersionInfo">Version info loaded from the currently loaded methods</param>
        /// <param name="dbVersionInfo">Version info loaded from the DB</param>
        /// <returns>VersionUpgradeInfo object which summarizes all the found version upgrades</returns>
        private VersionUpgradeInfo CompareVersionInfos(Dictionary<string, MethodVersionInfo> currentVersionInfo, Dictionary<string, MethodVersionInfo> dbVersionInfo)
        {
            VersionUpgradeInfo versionUpgradeInfo = null;
            // Only names present both in the project and in the database are compared. New methods
            // and database-only entries are ignored. The result is null when nothing differs. The
            // first difference found supplies both display versions.
            foreach (var currentInfo in currentVersionInfo.Values)
            {
                MethodVersionInfo dbInfo = null;
                if (dbVersionInfo.TryGetValue(currentInfo.Name, out dbInfo))
                {
                    if (currentInfo.VersionNumber != dbInfo.VersionNumber)
                    {
                        if (versionUpgradeInfo == null)
                            versionUpgradeInfo = new VersionUpgradeInfo(dbInfo.DisplayVersion, currentInfo.DisplayVersion);

                        versionUpgradeInfo.AddVersionInfo(currentInfo);
                    }
                }
            }
            return versionUpgradeInfo;
        }

        /// <summary>
        /// Determines all loaded version infos of the methods of this project
        /// </summary>
        /// <returns>MethodVersionInfo loaded from all methods loaded in this project</returns>
        private Dictionary<string, MethodVersionInfo> GetCurrentVersionInfo()
        {
            Dictionary<string, MethodVersionInfo> dictVersionInfo = new Dictionary<string, MethodVersionInfo>();

            // The project format counts as a method named "Project", so a changed project version
            // shows up as an upgrade.
            MethodVersionInfo projVerInfo = new MethodVersionInfo();
            projVerInfo.DisplayVersion = DisplayVersion;
            projVerInfo.MethodType = ProjectVersion_MethodType;
            projVerInfo.Name = ProjectVersion_Name;
            projVerInfo.VersionNumber = ProjectVersion;
            dictVersionInfo.Add(projVerInfo.Name, projVerInfo);
            // The indexer lets a later entry with the same name replace an earlier one, so a
            // method used in several types is listed once.
            GetVersionInfo(_rootDocumentType, dictVersionInfo);

            return dictVersionInfo;
        }

        /// <summary>
        /// Update the DB with the current version of all methods in the project
        /// </summary>
        /// <param name="dbRepo">Open DB repository</param>
        /// <param name="dbVersionInfo">Infos to write into the DB</param>
        private void UpdateDBVersionInfo(DB.GaviaDBRepository dbRepo, Dictionary<string, MethodVersionInfo> dbVersionInfo)
        {
            // Remove old version infos of this project from various collections, which are merged together with version infos from new layout engine
            var itemsToDelete = dbRepo.Select<DBVersion>().Where(ver => ver.MethodType == "ContentLocator").ToList();
            if (itemsToDelete.Count > 0)
                dbRepo.DeleteItems(itemsToDelete);

            itemsToDelete = dbRepo.Select<DBVersion>().Where(ver => ver.MethodType == "RoleSchema").ToList();
            if (itemsToDelete.Count > 0)
                dbRepo.DeleteItems(itemsToDelete);

            itemsToDelete = dbRepo.Select<DBVersion>().Where(ver => ver.MethodType == "Project").ToList();
            if (itemsToDelete.Count > 0)
                dbRepo.DeleteItems(itemsToDelete);

            foreach (var info in dbVersionInfo.Values)
            {
                DBVersion dbVersion = new DBVersion()
                {
                    Name = info.Name,
                    DisplayVersion = info.DisplayVersion,
                    MethodType = info.MethodType,
                    VersionNumber = info.VersionNumber
                };

                // Rows are queued and written together by the single Commit.
                dbRepo.InsertNoSave(dbVersion);
            }
            dbRepo.Commit();
        }

        /// <summary>
        /// Loads the currently stored version infos from the DB
        /// </summary>
        /// <returns>Version infos loaded from DB. Dictionary keys are the MethodVersionInfo.Name.</returns>
        private Dictionary<string, MethodVersionInfo> LoadDBVersionInfo()
        {
            Dictionary<string, MethodVersionInfo> dictVersionInfo = new Dictionary<string, MethodVersionInfo>();

            using (DB.GaviaDBRepository dbRepo = _dbConnection.Connect())
            {
                // Read without tracking because the rows are only copied.
                foreach (var dbVersion in dbRepo.SelectAsNoTracking<DBVersion>().ToList())
                {
                    MethodVersionInfo info = new MethodVersionInfo();
                    info.Name = dbVersion.Name;
                    info.MethodType = dbVersion.MethodType;
                    info.DisplayVersion = dbVersion.DisplayVersion;
                    info.VersionNumber = dbVersion.VersionNumber;
                    // For duplicate names, the first row read is kept.
                    if (!dictVersionInfo.ContainsKey(info.Name))
                        dictVersionInfo.Add(info.Name, info);
                }
            }
            return dictVersionInfo;
        }

        /// <summary>
        /// Loads the versions of the methods of this document type and recursively all child document types
        /// </summary>
        /// <param name="docType">The document type to get the version information from</param>
        /// <param name="dictVersionInfo">Dictionary of version infos the collected information is stored in</param>
        private void GetVersionInfo(DocumentType docType, Dictionary<string, MethodVersionInfo> dictVersionInfo)
        {
            foreach (var contLoc in docType.ContentLocators)
            {
                var info = contLoc.GetVersionInfo();
                if (info != null)
                    dictVersionInfo[info.Name] = info;
            }
            
            foreach (var roleSchema in docType.RoleSchemas)
            {
                var info = roleSchema.GetVersionInfo();
                if (info != null)
                    dictVersionInfo[info.Name] = info;
            }

            foreach (DocumentType childDocType in docType.ChildDocumentTypes)
            {
                GetVersionInfo(childDocType, dictVersionInfo);
            }
        }

        #region Version Upgrade
        /// <summary>
        /// Identifier to distinguish methods of type project from other methods that were loaded in this project. 
        /// This identifier is used to distinguish them in the version information table in the database.
        /// </summary>
        private const string ProjectVersion_MethodType = "Project";

        /// <summary>
        /// Name of the method with the concrete version number (to be distinguished from the display version)
        /// </summary>
        private const string ProjectVersion_Name = "Project";
        #endregion Version Upgrade


        #region Gavia Project and Training Model Serialization
        #region Public Constants
        /// <summary>
        /// Version display string for the gavia project file format.
        /// </summary>
        public const string DisplayVersion = "1.3 Beta 1";
        #endregion Public Constants

        #region Private Constants
        /// <summary>
        /// Numeric project version of GaviaProject
        /// </summary>
        private const int ProjectVersion = 12;

        /// <summary>
        /// URL of General Project Settings(XML Part)
        /// </summary>
        private const string ProjectSettingsURL = "/ProjectSettings.xml";

        /// <summary>
        /// URL of Format Definition(XML Part)
        /// </summary>
        private const string EntityTypePartURL = "/EntityTypes.xml";

        /// <summary>
        /// URL of Dictionary Definition(XML Part)
        /// </summary>
        private const string DictionaryDefPartURL = "/DictionaryDefs.xml";

        /// <summary>
        /// URL of Classification Defnitions
        /// </summary>
        private const string ClassifictionDefPartURL = "/ClassificationDefs.xml";
        
        /// <summary>
        /// URL of Entity Role Defnitions
        /// </summary>
        private const string EntityRoleDefPartURL_v2 = "EntityRoleDefs.xml";

        /// <summary>
        /// URL of OCR Settings
        /// </summary>
        private const string OCRSettingsPartURL = "/OCRSettings.xml";

        /// <summary>
        /// URL of the model folder of the GaviaClassify type
        /// </summary>
        private const string ClsProjectPackagePath = "/ClassificationProjects";

        /// <summary>
        /// URL of the Dictionary Definition(XML Part). Only used during deserialization and version update, during serialization, 
        /// it is saved into the EntityTypePartURL.
        /// </summary>
        private const string FormatDefPartURL = "/FormatDefs.xml";

        /// <summary>
        /// URL of the Trainable Field Definition (XML Part). Only used during deserialization and version update, during serialization, 
        /// it is saved into the ClassificationDefinitionPartURL.
        /// </summary>
        private const string TrainableFieldDefPartURL = "/TrainableFieldDefs.xml";

        /// <summary>
        /// URL of trainer for Trainable dictionaries. Only used during deserialization and version update, during serialization, 
        /// the same folder is used, but without dictionaries in path.
        /// </summary>
        private const string TaggerModelPackagePath = "/TaggerProjects";

        /// <summary>
        /// URL of the model folder of the GaviaExtractor type
        /// </summary>
        private const string EntityRoleModelPackagePath_v2 = "EntityRoleProjects";

        /// <summary>
        /// Default X resolution to use in case the training document was not written with GetDoc!=true .
        /// </summary>
        internal const double DefaultXResolution = 200;

        /// <summary>
        /// Default Y resolution to use in case the training document was not written with GetDoc!=true .
        /// </summary>
        internal const double DefaultYResolution = 200;
        #endregion Private Constants

        #region Constants
        /// <summary>
        /// Written as MajorVersion into every saved package, and Load branches on it. Below 3,
        /// entity types and role schemas are read the old way. From 2 on, dictionary definitions
        /// are read. Below 4, format, dictionary and trainable field definitions are converted into
        /// content locators. Because saving always writes 4, a loaded package is converted only
        /// once.
        /// </summary>
        const int ProjectMajorVersion = 4;
        const int ProjectMinorVersion = 0;

        /// <summary>
        /// Base path for all language algorithms. Each language algorithms gets stored in one subfolder below this folder.
        /// </summary>
        const string languageBasePath = @"/Methods/";

        /// <summary>
        /// Deprecated. The default folder used for backward compatibility. Can be removed after the test period.
        /// </summary>
        const string defaultLanguagePath = @"/Methods/Default";
        #endregion

        #region Serialization Framework
        /// <summary>
        /// Contains the XML Serializer for general project data.
        /// </summary>
        private static XmlSerializer _generalProjectDataSerializer = null;

        /// <summary>
        /// Created once and cached. XmlSerializer.FromTypes does not cache generated serializers
        /// the way the single-type constructor does, so calling it on every save or load would
        /// generate a new assembly each time.
        /// </summary>
        private static XmlSerializer GetGeneralProjectDataSerializer()
        {
            if (_generalProjectDataSerializer == null)
            {
                _generalProjectDataSerializer = XmlSerializer.FromTypes(new Type[] { typeof(_GeneralProjectData) })[0];
            }
            return _generalProjectDataSerializer;
        }

        private static XmlSerializer _allFormatDefinitionsDataSerializer = null;

        private static XmlSerializer GetAllFormatDefinitionsDataSerializer()
        {
            if (_allFormatDefinitionsDataSerializer == null)
            {
                Type[] serializableTypes = new Type[] { typeof(_AllFormatDefinitionData) };
                _allFormatDefinitionsDataSerializer = XmlSerializer.FromTypes(serializableTypes)[0];
            }

            return _allFormatDefinitionsDataSerializer;
        }

        private static XmlSerializer _allDictionaryDefinitionsDataSerializer = null;

        private static XmlSerializer GetAllDictionaryDefinitionsDataSerializer()
        {
            if (_allDictionaryDefinitionsDataSerializer == null)
            {
                Type[] serializableTypes = new Type[] { typeof(_AllDictionaryDefinitionData) };
                _allDictionaryDefinitionsDataSerializer = XmlSerializer.FromTypes(serializableTypes)[0];
            }

            return _allDictionaryDefinitionsDataSerializer;
        }

        private static XmlSerializer _allOCRSettingsDataSerializer = null;

        private static XmlSerializer GetAllOCRSettingsDataSerializer()
        {
            if (_allOCRSettingsDataSerializer == null)
            {
                Type[] serializableTypes = new Type[] { typeof(_AllOCRSettingsData) };
                _allOCRSettingsDataSerializer = XmlSerializer.FromTypes(serializableTypes)[0];
            }

            return _allOCRSettingsDataSerializer;
        }

        private static XmlSerializer _allTrainableFieldsDefinitionsDataSerializer = null;

        private static XmlSerializer GetAllTrainableFieldsDefinitionsDataSerializer()
        {
            if (_allTrainableFieldsDefinitionsDataSerializer == null)
            {
                Type[] serializableTypes = new Type[] { typeof(_AllTrainableFieldsData) };
                _allTrainableFieldsDefinitionsDataSerializer = XmlSerializer.FromTypes(serializableTypes)[0];
            }

            return _allTrainableFieldsDefinitionsDataSerializer;
        }
        #endregion Serialization Framework

        #region Save Methods
        /// <summary>
        /// Saves the project into the selected work-in-progress revision of the attached database.
        /// </summary>
        public void Save()
        {
            // A database save needs a connection, a selected revision, and a revision marked as
            // work in progress.
            if (_dbConnection == null)
                throw new InvalidProgramException("Cannot save into a database, because there is no database connection attached to this Project instance.");

            if (_dbConnection.SelectedRevision == null)
                throw new InvalidProgramException("Cannot save into a database without a selected revision");

            if (!_dbConnection.SelectedRevision.IsWorkInProgress)
                throw new InvalidProgramException("Cannot save into a revision that is not marked to be in progress.");

            // Version info is gathered before serializing and written only after the project row
            // has been stored.
            Dictionary<string, MethodVersionInfo> currentVersionInfo = GetCurrentVersionInfo();
            MemoryStream projectStream = new MemoryStream();
            // The stream overload never stores models in place.
            Save(projectStream);

            using (var dbRepo = _dbConnection.Connect())
            {
                int projectID = 0;
                if (_dbConnection.SelectedRevision != null)
                    projectID = _dbConnection.SelectedRevision.ProjectID;

                // A ProjectID of 0 means the revision has no project row yet.
                if (projectID == 0)
                {
                    // First save of this revision: create a new project record
                    DBProject dbProject = new DBProject() { Data = projectStream.ToArray() };
                    dbProject.ComputeHash();
                    dbRepo.Insert(dbProject);
                    // Links the new row to the revision, so later saves take the update branch.
                    _dbConnection.SelectedRevision.UpdateProjectID(dbProject.ID, dbRepo);
                }
                else
                {
                    DBProject dbProject = dbRepo.Select<DBProject>().Where(p => p.ID == projectID).FirstOrDefault();
                    byte[] projectData = projectStream.ToArray();
                    // Identical bytes end the save here. Neither the stored maximum id nor the
                    // version table is written in that case.
                    byte[] projectHash = DBProject.ComputeHash(projectData);

                    // Nothing to do, if the stored project is unchanged
                    if (DBProject.AreEqualHashes(dbProject.DataHash, projectHash))
                        return;

                    dbProject.Data = projectData;
                    dbProject.DataHash = projectHash;
                    dbRepo.Update(dbProject);
                }

                // GetMaxDocumentTypeID opens a second repository while this one is still open, and
                // it reads the previously stored maximum.
                SaveMaxDocTypeID(dbRepo, GetMaxDocumentTypeID());
                // The version table is only rewritten when the project data changed.
                UpdateDBVersionInfo(dbRepo, currentVersionInfo);
            }
        }

        /// <summary>
        /// Saves the project as a new revision in the attached database and updates the working copy.
        /// </summary>
        /// <param name="comment">The comment of the new revision.</param>
        public void SaveRevision(string comment)
        {
            // Unlike Save, this does not require the selected revision to be work in progress.
            if (_dbConnection == null)
                throw new InvalidProgramException("Cannot save revision, because there is no database connection attached to this Project instance.");

            bool noWorkingCopy = false;
            // Passed to CreateRevision. It is true only when a non-work-in-progress revision is
            // selected and WorkingProjectHasCopy returns false.
            if (_dbConnection.SelectedRevision != null && !_dbConnection.SelectedRevision.IsWorkInProgress && !WorkingProjectHasCopy())
                noWorkingCopy = true;

            // Serialize the revision without models stored in place
            MemoryStream projectStream = new MemoryStream();
            // Two serializations are made: the revision snapshot without models in place, and the
            // working copy with them. Both run Save(Package), so pending language deletions happen
            // on the first pass. Dictionary pruning runs on both passes, because
            // _dictionaryModified is never reset.
            InternalSave(projectStream, false);
            byte[] revisionData = projectStream.ToArray();
            byte[] revisionHash = DBProject.ComputeHash(revisionData);
            projectStream.Dispose();
            projectStream = null;

            using (var dbRepo = _dbConnection.Connect())
            {
                DBProject revisionProject = new DBProject();
                revisionProject.Data = revisionData;
                revisionProject.DataHash = revisionHash;
                dbRepo.Insert(revisionProject);

                // Serialize the working copy with models stored in place
                projectStream = new MemoryStream();
                InternalSave(projectStream, true);
                byte[] workingData = projectStream.ToArray();
                byte[] workingHash = DBProject.ComputeHash(workingData);
                projectStream.Dispose();
                projectStream = null;

                // When the returned revision has ProjectID 0, a new working copy row is inserted
                // for it. Otherwise the existing row is updated.
                DB.Revision commentRevision = _dbConnection.CreateRevision(dbRepo, comment, revisionProject.ID, noWorkingCopy);
                if (commentRevision.ProjectID == 0)
                {
                    DBProject workingProject = new DBProject();
                    workingProject.Data = workingData;
                    workingProject.DataHash = workingHash;
                    dbRepo.Insert(workingProject);
                    commentRevision.UpdateProjectID(workingProject.ID, dbRepo);
                }
                else
                {
                    DBProject workingProject = dbRepo.Select<DBProject>().Where(p => p.ID == commentRevision.ProjectID).FirstOrDefault();
                    // An unchanged working copy ends the method here, so the stored maximum id is
                    // not written.
                    if (DBProject.AreEqualHashes(workingProject.DataHash, workingHash))
                        return;

                    workingProject.Data = workingData;
                    workingProject.DataHash = workingHash;
                    dbRepo.Update(workingProject);
                }

                SaveMaxDocTypeID(dbRepo, GetMaxDocumentTypeID());
            }
        }

        /// <summary>
        /// Saves the project into the specified stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        public void Save(System.IO.Stream stream)
        {
            InternalSave(stream, false);
        }

        void InternalSave(System.IO.Stream stream, bool storeModelsInPlace)
        {
            // FileMode.Create replaces any package content already in the stream.
            using (Package package = Package.Open(stream, FileMode.Create))
            {
                Save(package, storeModelsInPlace);
            }
        }

        /// <summary>
        /// Saves the project into the specified file.
        /// </summary>
        /// <param name="path">The path of the GProj file to be written.</param>
        public void Save(String path)
        {
            // FileMode.Create overwrites an existing file at the path.
            using (Package package = Package.Open(path, FileMode.Create))
            {
                Save(package, false);
            }
        }

        /// <summary>
        /// Writes all settings of this project instance into the specified Package.
        /// </summary>
        /// <param name="package">The package</param>
        /// <param name="storeModelsInPlace">Whether the models are stored inside the package.</param>
        void Save(Package package, bool storeModelsInPlace)
        {
            if (package == null)
                throw new ArgumentNullException("package");

            // Project Settings
            Uri projectSettingsUri = new Uri(ProjectSettingsURL, UriKind.Relative);
            // Each part is created with a fixed URI, so a package can only be saved into once.
            PackagePart projectSettingsPart = package.CreatePart(projectSettingsUri, "text/xml", CompressionOption.Normal);
            InternalSaveProjectSettings(projectSettingsPart);

            // Document types
            _rootDocumentType.Save(package);

            // Dictionary Definitions
            Uri dictDefsUri = new Uri(DictionaryDefPartURL, UriKind.Relative);
            PackagePart dictDefsPart = package.CreatePart(dictDefsUri, "text/xml", CompressionOption.Normal);
            InternalSaveDictionaryDefs(dictDefsPart, package);

            // OCR Settings
            Uri ocrSettingsUri = new Uri(OCRSettingsPartURL, UriKind.Relative);
            PackagePart ocrSettingsPart = package.CreatePart(ocrSettingsUri, "text/xml", CompressionOption.Normal);
            InternalSaveOCRSettings(ocrSettingsPart, package);

            InternalSaveLanguageMethods(package, storeModelsInPlace);

            // Delete models of removed languages from the database
            if (_dbConnection != null)
            {
                // Pending language deletions reach the database on every package save while a
                // connection is attached, including saves to a file or stream.
                foreach (LanguageAlgorithms la in _deletedLanguages.Values)
                    la.DeleteFromDB(_dbConnection);

                // Emptied so later saves do not repeat the deletions.
                _deletedLanguages.Clear();
            }

            // Pruning errors are discarded, so a save never fails because of them. The flag is not
            // reset here, so every later save prunes again.
            if (_dictionaryModified)
            {
                try
                {
                    deleteUnusedDictionaries();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Serializes General Project Settings(XML Part) into the supplied Package Part.
        /// </summary>
        /// <param name="packagePartProjectSettings">The package part where to save the project settings data.</param>
        void InternalSaveProjectSettings(PackagePart packagePartProjectSettings)
        {
            _GeneralProjectData genData = GetProjectData();
            using (Stream outStream = packagePartProjectSettings.GetStream(FileMode.Create, FileAccess.Write))
            {
                XmlSerializer generalProjectDataSerializer = GetGeneralProjectDataSerializer();
                using (StringWriter writer = new StringWriter())
                {
                    generalProjectDataSerializer.Serialize(writer, genData);

                    string xml = writer.ToString();
                    UnicodeEncoding uniEncoding = new UnicodeEncoding();
                    byte[] tmpData = uniEncoding.GetBytes(xml);
                    // The XML is stored as UTF-16 little-endian bytes with no byte order mark,
                    // matching the utf-16 declaration that StringWriter produces.
                    // ReadXmlFromStream decodes with the same encoding, so every part writer and
                    // reader must keep to it.
                    outStream.Write(tmpData, 0, tmpData.Length);
                }
            }
        }

        /// <summary>
        /// Sets up the data to serialize from general project data.
        /// </summary>
        _GeneralProjectData GetProjectData()
        {
            _GeneralProjectData genData = default(_GeneralProjectData);
            genData.MajorVersion = ProjectMajorVersion;
            genData.MinorVersion = ProjectMinorVersion;
            
            //Setting the fields of the _GeneralProjectData object with the format definition data that must be written.          
            genData.HasDefaultLanguageData = false;
            genData.DefaultLanguage = _defaultLanguage;
            // Keys are saved in dictionary enumeration order, and on load the languages are
            // re-added in that order.
            genData.LanguageKeys = _languageAlgorithms.Keys.ToList<String>();

            // Properties stay null in the saved data when the list is empty.
            if ((_propertyList != null) && (_propertyList.Count > 0))
            {
                genData.Properties = new List<_PropertyData>();
                for (int i = 0; i < _propertyList.Count; i++)
                {
                    genData.Properties.Add(_propertyList[i].GetPropertyData());
                }
            }

            return genData;
        }

        void InternalSaveLanguageMethods(Package package, bool storeModelsInPlace)
        {
            foreach(LanguageAlgorithms la in _languageAlgorithms.Values)
            {
                string languageKey = la.LanguageKey;
                // For example, key "de" gives "/Methods/de". InternalLoadLanguageMethods builds
                // the same path, so the two formats must stay identical.
                string folderPath = String.Format("{0}{1}", languageBasePath, languageKey);

                InternalSaveSingleLanguageAlgorithm(package, folderPath, la, storeModelsInPlace);
            }
        }

        void InternalSaveSingleLanguageAlgorithm(Package package, string languagePath, LanguageAlgorithms languageAlgorithms, bool storeModelsInPlace)
        {
            languageAlgorithms.Save(package, languagePath, storeModelsInPlace);
        }
        #endregion Save Methods

        #region Load Methods
        void InternalLoadLanguageMethods(_GeneralProjectData projectData, Package package)
        {
            // Migrate old english-only single methods definition to new language algorithm setup
            if (projectData.HasDefaultLanguageData)
            {
                // Create new default language algorithm
                var la = new LanguageAlgorithms("en", "English");
                // Migration of old packages: the single method set stored under /Methods/Default
                // becomes language "en" and the default. LanguageKeys are then ignored.
                InternalLoadSingleLanguageAlgorithm(package, defaultLanguagePath, la);
                
                _languageAlgorithms.Add(la.LanguageKey, la);
                _defaultLanguage = la.LanguageKey;

                return;
            }

            if (projectData.LanguageKeys != null)
            {
                foreach (String languageKey in projectData.LanguageKeys)
                {
                    // Created with an empty display name before its algorithms are loaded from the
                    // package.
                    LanguageAlgorithms la = new LanguageAlgorithms(languageKey, "");

                    string languagePath = String.Format("{0}{1}", languageBasePath, languageKey);
                    InternalLoadSingleLanguageAlgorithm(package, languagePath, la);
                    
                    _languageAlgorithms.Add(la.LanguageKey, la);

                    // The saved default is adopted only if it is among the saved keys. Otherwise
                    // the default stays empty, as set by Clear.
                    if (languageKey == projectData.DefaultLanguage)
                        _defaultLanguage = projectData.DefaultLanguage;
                }
            }
        }

        void InternalLoadSingleLanguageAlgorithm(Package package, string languagePath, LanguageAlgorithms languageAlgorithms)
        {
            // The model path is set before Load, so the algorithms load against the configured
            // model folder.
            languageAlgorithms.SetModelPath(this._componentModelPath);
            languageAlgorithms.Load(package, languagePath, _dbConnection);
        }

        /// <summary>
        /// Restores all settings from deserialized general project data to current project instance.
        /// </summary>
        /// <param name="projData">The deserialized general project data.</param>
        void ApplyProjectData(_GeneralProjectData projData)
        {
            // Property values are held until the schema is known. Only the database load path
            // calls LoadIntegrationProperties, so loads from a file or stream keep them pending.
            _tmpProperties = projData.Properties;
        }

        /// <summary>
        /// Serializes Dictionary Definitions(XML Part) into the supplied Package Part.
        /// </summary>
        /// <param name="packagePart">The package part where to store the dictionary definitions.</param>
        /// <param name="package">The package object.</param>
        void InternalSaveDictionaryDefs(PackagePart packagePart, Package package)
        {
            // The struct is passed by value. Its contents still reach the caller because the list
            // inside it is a shared reference.
            _AllDictionaryDefinitionData allDictDefData = default(_AllDictionaryDefinitionData);
            allDictDefData.AllDictionaryDefs = new List<_DictionaryDefinitionData>();
            CreateAllDictionaryDefData(this._dictionaryList.ReadOnlyItems, allDictDefData);
            using (Stream outStream = packagePart.GetStream(FileMode.Create, FileAccess.Write))
            {
                XmlSerializer allDictionaryDefinitionsDataSerializer = GetAllDictionaryDefinitionsDataSerializer();
                using (StringWriter writer = new StringWriter())
                {
                    allDictionaryDefinitionsDataSerializer.Serialize(writer, allDictDefData);
                    string xml = writer.ToString();
                    UnicodeEncoding uniEncoding = new UnicodeEncoding();
                    byte[] tmpData = uniEncoding.GetBytes(xml);
                    outStream.Write(tmpData, 0, tmpData.Length);
                }
            }
        }

        /// <summary>
        /// Serializes OCR Settings (XML Part) into the supplied Package Part.
        /// </summary>
        /// <param name="packagePart">The package part where to store the OCR Settings.</param>
        /// <param name="package">The package object.</param>
        void InternalSaveOCRSettings(PackagePart packagePart, Package package)
        {
            _AllOCRSettingsData allOCRSettingsData = default(_AllOCRSettingsData);
            allOCRSettingsData.AllOcrSettings = new List<_OCRSettingsData>();
            allOCRSettingsData.DefaultOcrEngine = this._defaultOcrEngineName;
            foreach(Alnonex.Gavia.OCRSettings cfg in this._ocrSettings.Items)
            {
                _OCRSettingsData cfgData = new _OCRSettingsData();
                cfgData.Name = cfg.Name;
                cfgData.Id = cfg.Id;
                allOCRSettingsData.AllOcrSettings.Add(cfgData);
            }

            using (Stream outStream = packagePart.GetStream(FileMode.Create, FileAccess.Write))
            {
                XmlSerializer allOCRSettingsDataSerializer = GetAllOCRSettingsDataSerializer();
                using (StringWriter writer = new StringWriter())
                {
                    allOCRSettingsDataSerializer.Serialize(writer, allOCRSettingsData);
                    string xml = writer.ToString();
                    UnicodeEncoding uniEncoding = new UnicodeEncoding();
                    byte[] tmpData = uniEncoding.GetBytes(xml);
                    outStream.Write(tmpData, 0, tmpData.Length);
                }
            }
        }

        private void CreateAllDictionaryDefData(IEnumerable<DictionaryDefinition> dictionaryDefs, _AllDictionaryDefinitionData allDictionaryDefData)
        {
            foreach (DictionaryDefinition dictDef in dictionaryDefs)
            {
                allDictionaryDefData.AllDictionaryDefs.Add(dictDef.GetDictionaryDefData());
            }
        }

        /// <summary>
        /// Loads all project settings into the current instance from the specified database connection. The previous project instance is cleared.
        /// </summary>
        private void Load()
        {
            int projectID = _dbConnection.SelectedRevision.ProjectID;
            DBProject dbProject = null;
            using (var dbRepo = _dbConnection.Connect())
            {
                dbProject = dbRepo.Select<DBProject>().Where(p => p.ID == projectID).FirstOrDefault();
                if (dbProject == null)
                    throw new InvalidDataException("The specified project version could not be found in the database.");
            }

            //project was empty
            if (dbProject.Data == null || dbProject.Data.Length == 0)
                return;

            using (MemoryStream stream = new MemoryStream(dbProject.Data))
            {
                Load(stream);
            }

            // Load integration properties
            LoadIntegrationProperties();
        }

        /// <summary>
        /// Load project settings from the specified path.
        /// </summary>
        /// <param name="path">The path of the GProj file to be loaded.</param>
        public void Load(String path)
        {
            using (Package package = Package.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Load(package);
            }
        }

        /// <summary>
        /// Load project settings from the specified stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        public void Load(System.IO.Stream stream)
        {
            using (Package package = Package.Open(stream))
            {
                Load(package);
            }
        }

        /// <summary>
        /// Restores all settings from the specified Package to this project instance. Current settings are cleared.
        /// </summary>
        /// <param name="package">The package</param>
        void Load(Package package)
        {
            // Clear takes and releases the mutex itself, and only then does the load take it for
            // the rest of the work.
            if (package == null)
                throw new ArgumentNullException("package");

            //Clean up current settings
            Clear();

            _structureMutex.WaitOne();
            try
            {
               _GeneralProjectData projectData;
                
                // Get Project Settings
                Uri projectDataUri = new Uri(ProjectSettingsURL, UriKind.Relative);
                PackagePart projectDataPart = package.GetPart(projectDataUri);
                projectData = InternalLoadProjectSettings(projectDataPart);

                // Load document type definitions from XML document part
                if (projectData.MajorVersion >= 3)
                {
                    _documentTypes.Clear();
                    _rootDocumentType = new DocumentType(0, package, this, projectData.MajorVersion);
                    _documentTypes.InsertItem(_rootDocumentType, true);
                }
                else
                {
                    // Keep this, because upgrade code depends on it.
                    _rootDocumentType.LoadEntityTypes(package, projectData.MajorVersion, "/");
                    _rootDocumentType.LoadRoleSchemas(package, "/", EntityRoleDefPartURL_v2, EntityRoleModelPackagePath_v2);
                }

                // Major version 1 packages have no dictionary definitions part.
                if (projectData.MajorVersion > 1)
                {
                    // Get Dictionary Definitions
                    Uri dictDefsUri = new Uri(DictionaryDefPartURL, UriKind.Relative);
                    PackagePart dictDefsPart = package.GetPart(dictDefsUri);
                    InternalLoadDictionaryDefinitions(dictDefsPart, package);

                    //Get Ocr Settings
                    Uri ocrSettingsUri = new Uri(OCRSettingsPartURL, UriKind.Relative);
                    // The OCR settings part is optional, and a package without it leaves the OCR
                    // list empty.
                    if (package.PartExists(ocrSettingsUri))
                    {
                        PackagePart ocrSettingsPart = package.GetPart(ocrSettingsUri);
                        InternalLoadOcrSettings(ocrSettingsPart, package);
                    }
                    
                    // The dictionary definitions part is read a second time here. Its non-language
                    // entries also become "Dictionary_" content locators on the root.
                    if (projectData.MajorVersion < 4)
                    {
                        // Get Format Definitions
                        Uri formatDefsUri = new Uri(FormatDefPartURL, UriKind.Relative);
                        PackagePart formatDefsPart = package.GetPart(formatDefsUri);
                        InternalLoadAndConvertFormatDefinitions(formatDefsPart, package);

                        // Convert old Dictionary Definitions
                        Uri oldDictDefsUri = new Uri(DictionaryDefPartURL, UriKind.Relative);
                        PackagePart oldDictDefsPart = package.GetPart(oldDictDefsUri);
                        InternalLoadAndConvertDictionaryDefinitions(oldDictDefsPart, package);

                        // Convert old Trainable Field Definitions
                        Uri trainableFieldDefsUri = new Uri(TrainableFieldDefPartURL, UriKind.Relative);
                        // The trainable field definitions part is optional in old packages.
                        if (package.PartExists(trainableFieldDefsUri))
                        {
                            PackagePart trainableFieldDefsPart = package.GetPart(trainableFieldDefsUri);
                            InternalLoadAndConvertTrainableFieldDefinitions(trainableFieldDefsPart, package);
                        }
                    }
                }

                // Languages are loaded last, after the document types and dictionaries.
                InternalLoadLanguageMethods(projectData, package);
            }
            finally
            {
                _structureMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Deserializes General Project Settings(XML Part) and retrieves it into general project data.
        /// </summary>
        /// <param name="packagePartProjectSettings">The package part for general project data.</param>
        /// <returns>The deserialized general project data.</returns>
        _GeneralProjectData InternalLoadProjectSettings(PackagePart packagePartProjectSettings)
        {
            _GeneralProjectData genData;
            string xml = null;
            using (Stream inStream = packagePartProjectSettings.GetStream(FileMode.Open, FileAccess.Read))
            {
                xml = ReadXmlFromStream(inStream);
            }
            StringReader reader = null;
            try
            {
                XmlSerializer generalProjectDataSerializer = GetGeneralProjectDataSerializer();
                reader = new StringReader(xml);
                using (XmlTextReader textReader = new XmlTextReader(reader))
                {   // the xml StringReader must not be disposed prior to the text reader
                    reader = null;
                    // With no resolver, no external entities or DTDs are fetched while reading
                    // package XML.
                    textReader.XmlResolver = null;
                    genData = (_GeneralProjectData)generalProjectDataSerializer.Deserialize(textReader);
                }
            }
            finally
            {
                if (reader != null)
                    reader.Dispose();
            }
            // Applies the pending property values as a side effect before the settings are
            // returned.
            ApplyProjectData(genData);

            return genData;
        }

        private static string ReadXmlFromStream(Stream stream)
        {
            byte[] xmlData;
            UnicodeEncoding uniEncoding = new UnicodeEncoding();
            // A seekable stream is read for Length bytes from its current position. The
            // BinaryReader is not disposed, so the caller's using block still owns and closes the
            // stream.
            if (stream.CanSeek)
            {
                xmlData = new BinaryReader(stream).ReadBytes((int)stream.Length);
            }
            else
            {
                using (MemoryStream cache = new MemoryStream())
                {
                    stream.CopyTo(cache);
                    xmlData = cache.ToArray();
                }
            }
            // Decodes UTF-16 little-endian, the encoding every part writer here uses.
            return uniEncoding.GetString(xmlData);
        }

        /// <summary>
        /// Deserializes Dictionary Definitions(XML Part) and retrieves it into DictionaryDefinitionList.
        /// </summary>
        /// <param name="packagePart">The package part for dictionary definitions.</param>
        /// <param name="package">The package object.</param>
        void InternalLoadDictionaryDefinitions(PackagePart packagePart, Package package)
        {
            _AllDictionaryDefinitionData dictDefData = InternalGetDictionaryDefinitions(packagePart, package);
            InitializeDictionaryDefinitions(dictDefData);
        }

        /// <summary>
        /// Used both for loading this project and by deleteUnusedDictionaries to read other stored
        /// projects.
        /// </summary>
        private _AllDictionaryDefinitionData InternalGetDictionaryDefinitions(PackagePart packagePart, Package package)
        {
            _AllDictionaryDefinitionData dictDefData;
            string xml = null;
            using (Stream inStream = packagePart.GetStream(FileMode.Open, FileAccess.Read))
            {
                xml = ReadXmlFromStream(inStream);
            }

            StringReader reader = null;
            try
            {
                XmlSerializer allDictionaryDefinitionsDataSerializer = GetAllDictionaryDefinitionsDataSerializer();
                reader = new StringReader(xml);
                using (XmlTextReader textReader = new XmlTextReader(reader))
                {   // the xml StringReader must not be disposed prior to the text reader
                    reader = null;
                    textReader.XmlResolver = null;
                    dictDefData = (_AllDictionaryDefinitionData)allDictionaryDefinitionsDataSerializer.Deserialize(textReader);
                }
            }
            finally
            {
                if (reader != null)
                    reader.Dispose();
            }
            return dictDefData;
        }

        /// <summary>
        /// Deserializes Ocr Settings(XML Part) and retrieves it into OcrSettingsList.
        /// </summary>
        /// <param name="packagePart">The package part for OCR settings.</param>
        /// <param name="package">The package object.</param>
        void InternalLoadOcrSettings(PackagePart packagePart, Package package)
        {
            _AllOCRSettingsData ocrSettingsData;
            string xml = null;
            using (Stream inStream = packagePart.GetStream(FileMode.Open, FileAccess.Read))
            {
                xml = ReadXmlFromStream(inStream);
            }

            StringReader reader = null;
            try
            {
                XmlSerializer allOCRSettingsDataSerializer = GetAllOCRSettingsDataSerializer();
                reader = new StringReader(xml);
                using (XmlTextReader textReader = new XmlTextReader(reader))
                {   // the xml StringReader must not be disposed prior to the text reader
                    reader = null;
                    textReader.XmlResolver = null;
                    ocrSettingsData = (_AllOCRSettingsData)allOCRSettingsDataSerializer.Deserialize(textReader);
                }
            }
            finally
            {
                if (reader != null)
                    reader.Dispose();
            }

            foreach (_OCRSettingsData cfgData in ocrSettingsData.AllOcrSettings)
            {
                Gavia.OCRSettings ocrCfg = new OCRSettings()
                {
                    Name = cfgData.Name,
                    Id = cfgData.Id
                };

                _ocrSettings.InsertItem(ocrCfg, true);                
            }

            // The default name is taken as stored and not checked against the loaded entries.
            _defaultOcrEngineName = ocrSettingsData.DefaultOcrEngine;
        }

        /// <summary>
        /// Deserializes the old Format Definitions(XML Part) and converts it into content locators.
        /// </summary>
        /// <param name="packagePart">The package part with the format definitions.</param>
        /// <param name="package">The package object.</param>
        void InternalLoadAndConvertFormatDefinitions(PackagePart packagePart, Package package)
        {
            _AllFormatDefinitionData formatDefsData;
            string xml = null;
            using (Stream inStream = packagePart.GetStream(FileMode.Open, FileAccess.Read))
            {
                xml = ReadXmlFromStream(inStream);
            }

            StringReader reader = null;
            try
            {
                XmlSerializer allFormatDefinitionsDataSerializer = GetAllFormatDefinitionsDataSerializer();
                reader = new StringReader(xml);
                using (XmlTextReader textReader = new XmlTextReader(reader))
                {   // the xml StringReader must not be disposed prior to the text reader
                    reader = null;
                    textReader.XmlResolver = null;
                    formatDefsData = (_AllFormatDefinitionData)allFormatDefinitionsDataSerializer.Deserialize(textReader);
                }
            }
            finally
            {
                if (reader != null)
                    reader.Dispose();
            }

            convertFormatDefinitions(formatDefsData);
        }

        /// <summary>
        /// Deserializes the old Dictionary Definitions(XML Part) and converts it into content locators.
        /// </summary>
        /// <param name="packagePart">The package part with the dictionary definitions.</param>
        /// <param name="package">The package object.</param>
        void InternalLoadAndConvertDictionaryDefinitions(PackagePart packagePart, Package package)
        {
            _AllDictionaryDefinitionData dictDefsData;
            string xml = null;
            using (Stream inStream = packagePart.GetStream(FileMode.Open, FileAccess.Read))
            {
                xml = ReadXmlFromStream(inStream);
            }

            StringReader reader = null;
            try
            {
                XmlSerializer allDictionaryDefinitionsDataSerializer = GetAllDictionaryDefinitionsDataSerializer();
                reader = new StringReader(xml);
                using (XmlTextReader textReader = new XmlTextReader(reader))
                {   // the xml StringReader must not be disposed prior to the text reader
                    reader = null;
                    textReader.XmlResolver = null;
                    dictDefsData = (_AllDictionaryDefinitionData)allDictionaryDefinitionsDataSerializer.Deserialize(textReader);
                }
            }
            finally
            {
                if (reader != null)
                    reader.Dispose();
            }

            convertDictionaryDefinitions(dictDefsData);
        }

        void InternalLoadAndConvertTrainableFieldDefinitions(PackagePart packagePart, Package package)
        {
            _AllTrainableFieldsData trainableFieldsData;
            string xml = null;
            using (Stream inStream = packagePart.GetStream(FileMode.Open, FileAccess.Read))
            {
                xml = ReadXmlFromStream(inStream);
            }

            StringReader reader = null;
            try
            {
                XmlSerializer allTrainableFieldsDefinitionsDataSerializer = GetAllTrainableFieldsDefinitionsDataSerializer();
                reader = new StringReader(xml);
                using (XmlTextReader textReader = new XmlTextReader(reader))
                {   // the xml StringReader must not be disposed prior to the text reader
                    reader = null;
                    textReader.XmlResolver = null;
                    trainableFieldsData = (_AllTrainableFieldsData)allTrainableFieldsDefinitionsDataSerializer.Deserialize(textReader);
                }
            }
            finally
            {
                if (reader != null)
                    reader.Dispose();
            }

            convertTrainableFieldDefinitions(trainableFieldsData, package);
        }
        #endregion Load methods

        #region Version Conversion

        /// <summary>
        /// Converts old trainable field definitions (with models inside project and tagger configuration)
        /// to new Named Entity Content Locators
        /// </summary>
        /// <param name="allTrainableFieldDefsData">All trainable field definition data</param>
        /// <param name="package">Project package to load tagger models from</param>
        void convertTrainableFieldDefinitions(_AllTrainableFieldsData allTrainableFieldDefsData, Package package)
        {
            foreach (_TrainableFieldDefinitionData trainableFieldDefData in allTrainableFieldDefsData.AllTrainableFieldsDefs)
            {
                // Conversions use the prefixes "NamedEntity_", "Dictionary_" and "Format_" and
                // skip names that already exist, so running a conversion twice adds nothing.
                string cloName = "NamedEntity_" + trainableFieldDefData.Name;
                if (!_rootDocumentType.ContainsContentLocator(cloName))
                {
                    ContentLocator contLoc = _rootDocumentType.AddContentLocator(cloName);
                    TrainableFieldLocator trAlgorithm = new TrainableFieldLocator();
                    // Fields are cleared first, so the locator holds exactly the fields of the old
                    // definition.
                    trAlgorithm.RemoveAllFields();

                    foreach (string fieldName in trainableFieldDefData.FieldNames)
                        trAlgorithm.AddField(fieldName);

                    if (!string.IsNullOrEmpty(trainableFieldDefData.NETaggerMethodName))
                    {
                        // For example, a definition named Invoice loads
                        // "/TaggerProjects/Invoice.mod".
                        Uri taggerPackageUri = new Uri(String.Format("{0}/{1}.mod", TaggerModelPackagePath, trainableFieldDefData.Name), UriKind.Relative);
                        using (Stream modelStream = package.GetPart(taggerPackageUri).GetStream(
                            FileMode.Open, FileAccess.Read))
                        {
                            trAlgorithm.LoadNamedEntityTagger(modelStream, trainableFieldDefData.NETaggerMethodName);
                        }
                    }

                    foreach (string dictionaryName in trainableFieldDefData.DictionaryNames)
                    {
                        trAlgorithm.AddDictionary(dictionaryName);
                    }

                    contLoc.SetMethod(trAlgorithm);
                }
            }
        }
        /// <summary>
        /// Converts old dictionary definitions with custom classifiers into new ContentLocators in the document type.
        /// </summary>
        /// <param name="allDictionaryDefsData">All old dictionary definition data</param>
        void convertDictionaryDefinitions(_AllDictionaryDefinitionData allDictionaryDefsData)
        {
            foreach (_DictionaryDefinitionData dictDefData in allDictionaryDefsData.AllDictionaryDefs)
            {
                // Language dictionaries do not become content locators.
                if (dictDefData.IsLanguageDict != true) // only include dictionaries, which are not language dictionaries
                {
                    string setName = "Dictionary_" + dictDefData.Name;

                    if (!_rootDocumentType.ContainsContentLocator(setName))
                    {
                        ContentLocator contLoc = _rootDocumentType.AddContentLocator(setName);
                        DictionaryLocator clDictionary = new DictionaryLocator();
                        clDictionary.DictionaryName = dictDefData.Name;
                        contLoc.SetMethod(clDictionary);
                    }
                }
            }
        }

        void convertFormatDefinitions(_AllFormatDefinitionData allFormatDefsData)
        {
            foreach (_FormatDefinitionData formatDefData in allFormatDefsData.AllFormatDefs)
            {
                string setName = "Format_" + formatDefData.Name;

                if (!_rootDocumentType.ContainsContentLocator(setName))
                {
                    ContentLocator contLoc = _rootDocumentType.AddContentLocator(setName);
                    FormatLocator format = new FormatLocator();
                    format.EntityFormat = formatDefData.EntityFormat;
                    foreach (string formatData in formatDefData.Formats)
                        format.AddFormat(formatData);

                    contLoc.SetMethod(format);
                }

            }
        }

        /// <summary>
        /// Initializes project dictionaries from the result of the dictionary file.
        /// </summary>
        /// <param name="allDictionaryDefsData">Deserialized dictionary definitions data.</param>
        void InitializeDictionaryDefinitions(_AllDictionaryDefinitionData allDictionaryDefsData)
        {
            foreach (_DictionaryDefinitionData dictDefData in allDictionaryDefsData.AllDictionaryDefs)
            {
                // Each definition is built from its deserialized data.
                DictionaryDefinition dictDef = new DictionaryDefinition(dictDefData.Name, this, dictDefData);
                _dictionaryList.InsertItem(dictDef, true);
            }
        }
        #endregion
        #endregion Gavia Project and Training Model Serialization

        #region Working Copy Update
        /// <summary>
        /// Retrieves whether a working copy has been changed compared to the MasterVersion/last snapshot.
        /// </summary>
        /// <returns></returns>
        public bool WorkingProjectHasCopy()
        {
            // Needs a database connection.
            using (var dbRepo = _dbConnection.Connect())
            {
                //Check master version reference has already been not been changed since a revision has more than version 1 in production version structure.
                DBRevision workRevision = dbRepo.Select<DBRevision>().Where(r => r.IsWorkInProgress == true).FirstOrDefault();
                if ((workRevision == null) || (workRevision.ProjectID < 2))
                    return false;

                byte[] workingHash = dbRepo.Select<DBProject>().Where(p => p.ID == workRevision.ProjectID).Select(p => p.DataHash).FirstOrDefault();
                // True also for a working copy without a stored hash.
                if ((workingHash == null) || (workingHash.Length == 0))
                    return true; // Kept to not violate downward compatibility.

                // True when any other project row carries exactly the same data hash.
                return dbRepo.Select<DBProject>().Any(p => p.ID != workRevision.ProjectID && p.DataHash == workingHash);
            }
        }
        #endregion Working Copy Update

        #region Mutex Wait and Release Handling
        // used by UI
        internal void MutexWaitOne()
        {
            // The release must follow on the same thread, because a Mutex is owned by the
            // acquiring thread.
            _structureMutex.WaitOne();
        }

        internal void MutexRelease()
        {
            _structureMutex.ReleaseMutex();
        }
        #endregion

        #region Integration Properties Schema

        /// <summary>
        /// Imports a schema for exchange of project-wide and document type-wide data. The schema is used to type check 
        /// the data, so in case of a type error, an exception will be thrown.
        /// </summary>
        /// <param name="jsonData">The complete JSON string of the schema as returned by the Integration Project tool.</param>
        public void ImportIntegrationProperties(String jsonData)
        {
            // Null and empty strings are rejected.
            if (String.IsNullOrEmpty(jsonData))
                throw new ArgumentException("Invalid JSON string for integration properties provided");


            // Convert JSON type defitions
            this._propertySchema = Newtonsoft.Json.JsonConvert.DeserializeObject<PropertySchema>(jsonData);
            String errors = this._propertySchema.Validate();
            if (!String.IsNullOrEmpty(errors))
            {
                this._propertySchema = null;
                throw new ArgumentException(String.Format("Error while validating property schema:\n{0}", errors));
            }

            // The re-serialized schema is stored, not the input text.
            jsonData = JsonConvert.SerializeObject(this._propertySchema);
            // Save to project 
            using (var dbRepo = Connection.Connect())
            {
                DBGlobalProperty dbPropertySchema = dbRepo.Select<DBGlobalProperty>().Where(p => p.Key == DB_PROPERTY_INTEGRATION_PROPERTIES).FirstOrDefault();
                if (dbPropertySchema != null)
                {
                    dbPropertySchema.StringValue = jsonData;
                    dbRepo.Update(dbPropertySchema);
                }
                else
                {
                    dbPropertySchema = new DBGlobalProperty();
                    dbPropertySchema.Key = DB_PROPERTY_INTEGRATION_PROPERTIES;
                    dbPropertySchema.StringValue = jsonData;
                    dbRepo.Insert(dbPropertySchema);
                }
            }

            // Project properties start without values, and the document type tree follows from the
            // root.
            this._propertyList.Initialize(this._propertySchema.ProjectProperties, null, null);
            this._rootDocumentType.InitializeIntegrationProperties(this._propertySchema);
        }

        /// <summary>
        /// Returns the imported schema in JSON format or NULL if no schema is loaded.
        /// </summary>
        /// <returns>Returns the schema in JSON format or NULL.</returns>
        public String ExportIntegrationProperties()
        {
            // Reads the database, not the schema held in memory.
            using (var dbRepo = Connection.Connect())
            {
                DBGlobalProperty dbPropertySchema = dbRepo.Select<DBGlobalProperty>().Where(p => p.Key == DB_PROPERTY_INTEGRATION_PROPERTIES).FirstOrDefault();
                if (dbPropertySchema != null)
                {
                    return dbPropertySchema.StringValue;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Returns whether an integration property schema is defined in this project.
        /// </summary>
        /// <returns></returns>
        public bool HasIntegrationProperties()
        {
            return (this._propertySchema != null);
        }

        private void LoadIntegrationProperties()
        {
            // Load schema from DB
            using (var dbRepo = Connection.Connect())
            {
                DBGlobalProperty dbPropertySchema = dbRepo.Select<DBGlobalProperty>().Where(p => p.Key == DB_PROPERTY_INTEGRATION_PROPERTIES).FirstOrDefault();
                if (dbPropertySchema != null)
                {
                    String jsonData = dbPropertySchema.StringValue;
                    try
                    {
                        // Unparseable stored JSON leaves the schema as it was and keeps the
                        // pending property values.
                        this._propertySchema = JsonConvert.DeserializeObject<PropertySchema>(jsonData);
                    }
                    catch (Exception) { }
                }
                else
                    this._propertySchema = null;
            }

            if (this._propertySchema != null)
            {
                // Restores the values read from the package against the schema, then drops them.
                this._propertyList.Initialize(this._propertySchema.ProjectProperties, null, this._tmpProperties);
                this._tmpProperties = null;
                this._rootDocumentType.InitializeIntegrationProperties(this._propertySchema);
            }
        }

        /// <summary>
        /// Removes the schema definition for integration properties.
        /// </summary>
        public void ClearIntegrationProperties()
        {
            // Memory is cleared before the database row is deleted, so a database error still
            // leaves the project without a schema.
            this._propertySchema = null;
            this._propertyList.Clear();
            this._rootDocumentType.ClearIntegrationProperties();

            using (var dbRepo = Connection.Connect())
            {
                DBGlobalProperty dbPropertySchema = dbRepo.Select<DBGlobalProperty>().Where(p => p.Key == DB_PROPERTY_INTEGRATION_PROPERTIES).FirstOrDefault();
                if (dbPropertySchema != null)
                    dbRepo.Delete(dbPropertySchema);
            }
        }
        #endregion

        public void SetModelPath(String componentPath)
        {
            if (String.IsNullOrEmpty(componentPath))
            {
                // if empty use the "Models" folder that is at the same location as the progran folder
                string path = Assembly.GetExecutingAssembly().Location;
                FileInfo fi = new FileInfo(path);
                if (fi.Exists)
                    path = fi.DirectoryName;

                // Defaults to a "Models" folder beside the executing assembly.
                componentPath = Path.Combine(path, "Models");
            }
           
            _componentModelPath = componentPath;
            // Existing languages follow the new path. Languages created later get it in
            // AddLanguage.
            foreach (LanguageAlgorithms la in _languageAlgorithms.Values)
            {
                la.SetModelPath(_componentModelPath);
            }
        }

        public void AnalyzeDocument(Document document)
        {
            _rootDocumentType.AnalyzeDocument(document);
        }

        public void Train()
        {
            // Training reads its documents and snippets from the database.
            if (_dbConnection == null)
                throw new InvalidOperationException("Cannot train a project which is not connected to a database");

            int totalTrainableMethodCount = 0;
            int totalMethodIndex = 0;

            // Determine total count of trainable methods
            totalTrainableMethodCount = CountTrainableMethods(_rootDocumentType);

            // Starting at the root with no supplied documents means every method loads its
            // training set from the database, recursing through the whole tree.
            TrainDocumentType(_rootDocumentType, null, true, ref totalMethodIndex, totalTrainableMethodCount);
        }

        /// <summary>
        /// Trains only the given type, with the supplied documents for all of its methods. The bool
        /// result of the private overload is not passed back, so a caller cannot tell a cancelled
        /// run from a completed one.
        /// </summary>
        public void TrainDocumentType(DocumentType documentType, List<Document> trainingDocuments, ref int currentMethodIndex, int totalTrainableMethodCount)
        {
            TrainDocumentType(documentType, trainingDocuments, false, ref currentMethodIndex, totalTrainableMethodCount);
        }

        private bool TrainDocumentType(DocumentType documentType, List<Document> inputTrainingDocuments, bool recursive, ref int currentMethodIndex, int totalTrainableMethodCount)
        {
            // One instance per document type is shared by all of its methods. The local training
            // documents are loaded from the database once and reused for every method of this
            // type.
            AggregatedTrainingDocuments documents = new AggregatedTrainingDocuments();

            // Train all methods of this document type
            foreach (ContentLocator contentLocator in documentType.ContentLocators)
            {
                // Undefined methods are skipped. So are derived methods that use their parent's
                // detection: the parent collects these children's documents through
                // getTrainsetChildrenDocTypes and trains for them. These filters must stay
                // identical to CountTrainableMethods, otherwise the index no longer ends at the
                // total count.
                if (!contentLocator.IsDefined) continue;
                if (contentLocator.IsDerived && contentLocator.UseParentContentDetection) continue;

                if (contentLocator.Method.SupportsTraining)
                {
                    List<Document> localTrainingDocuments = new List<Document>();

                    // Use provided training documents in case they were provided, otherwise load them from DB
                    if (inputTrainingDocuments == null)
                    {
                        // Load training documents if required
                        if (!LoadTrainingDocuments(documentType, contentLocator.AggregateTrainset, contentLocator.Name, ProjectItemType.ContentLocator, currentMethodIndex, totalTrainableMethodCount, documents))
                            return false;
                        // The local documents always come first and the child documents follow.
                        // The child list is empty unless the method aggregates its training set.
                        localTrainingDocuments.AddRange(documents.LocalTrainingDocuments);
                        localTrainingDocuments.AddRange(documents.ChildTrainingDocuments);
                    }
                    else
                    {
                        // A supplied list is used unchanged for every trainable method of this
                        // type. No documents are loaded from the database in that case.
                        localTrainingDocuments = inputTrainingDocuments;
                    }

                    // Train content locator with provided training set
                    if (!TrainContentLocator(documentType, contentLocator, localTrainingDocuments, currentMethodIndex, totalTrainableMethodCount))
                        return false;
                    // The overall index advances only after a method has trained without
                    // cancellation.
                    currentMethodIndex++;
                }
            }

            // Train all role schemas of this document type
            foreach (var roleSchema in documentType.RoleSchemas)
            {
                if (!roleSchema.IsDefined) continue;
                if (roleSchema.IsDerived && roleSchema.UseParentRoleDetection) continue;

                if (roleSchema.EntityRoleDetection.SupportsTraining)
                {
                    List<Document> localTrainingDocuments = new List<Document>();

                    // Use provided training documents in case they were provided, otherwise load them from DB
                    if (inputTrainingDocuments == null)
                    {
                        // Load training documents if any defined for this role schema            
                        if(!LoadTrainingDocuments(documentType, roleSchema.AggregateTrainset, roleSchema.Name, ProjectItemType.RoleSchema, currentMethodIndex, totalTrainableMethodCount, documents))
                            return false;
                        localTrainingDocuments.AddRange(documents.LocalTrainingDocuments);
                        localTrainingDocuments.AddRange(documents.ChildTrainingDocuments);
                    }
                    else
                    {
                        localTrainingDocuments = inputTrainingDocuments;
                    }

                    // Train role schema with provided training set
                    if (!TrainRoleDetection(documentType, roleSchema, localTrainingDocuments, currentMethodIndex, totalTrainableMethodCount))
                        return false;
                    currentMethodIndex++;
                }
            }

            // Train Methods in child document types
            if (recursive)
            {
                foreach (DocumentType childDocType in documentType.ChildDocumentTypes)
                {
                    // A false result from any child stops the whole run, including the remaining
                    // siblings.
                    if (!TrainDocumentType(childDocType, null, recursive, ref currentMethodIndex, totalTrainableMethodCount))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Trains the content locator with the given training documents and, if available, with the training snippets
        /// stored in the DB for this content locator.
        /// </summary>
        /// <param name="documentType"></param>
        /// <param name="contentLocator"></param>
        /// <param name="trainingDocuments"></param>
        private bool TrainContentLocator(DocumentType documentType, ContentLocator contentLocator, List<Document> trainingDocuments, int currentMethodIndex, int totalTrainableMethodCount)
        {
            List<Document> usedTrainingDocuments = null;

            // Load a training set specific for this ContentLocator from the DB, if available            
            using (var dbRepo = _dbConnection.Connect())
            {
                IList<int> trainingSnippetIDs = null;
                // Snippets are used only when the method has a database id above 0.
                int methodId = DBExtractionMethod.GetExtractionMethodID(dbRepo, contentLocator.Guid);
                if (methodId > 0)
                    trainingSnippetIDs = DBTrainingSnippet.GetTrainingSnippetIDs(dbRepo, methodId);

                if (trainingSnippetIDs != null)
                {
                    // Snippet documents are passed to the locator separately from the training
                    // documents.
                    usedTrainingDocuments = new List<Document>(trainingSnippetIDs.Count);

                    MethodTrainingProgressEventArgs progressEvent = null;
                    progressEvent = new MethodTrainingProgressEventArgs(documentType.CombinedDisplayName, currentMethodIndex, totalTrainableMethodCount);
                    progressEvent.DisplayMessage = "Loading training snippets...";
                    progressEvent.CurrentMethodName = contentLocator.Name;
                    progressEvent.Status = TrainingProgressStatus.PrepareDocuments;
                    int counter = 0;

                    foreach (int snippetID in trainingSnippetIDs)
                    {
                        byte[] snippetData = DBTrainingSnippet.LoadTrainingSnippetData(dbRepo, snippetID);
                        if ((snippetData != null) && (snippetData.Length > 0))
                        {
                            Document snippetDocument = Document.LoadFromXml(new MemoryStream(snippetData));
                            usedTrainingDocuments.Add(snippetDocument);

                            // Progress is raised only for snippets with data, and the counter
                            // advances only for those. If empty snippets are skipped, CurrentIndex
                            // never reaches CurrentMaxValue. For example, 5 ids with one empty
                            // snippet end at index 3 of 5.
                            if (OnTrainingProgress != null)
                            {
                                progressEvent.CurrentMaxValue = trainingSnippetIDs.Count;
                                progressEvent.CurrentIndex = counter++;
                                OnTrainingProgress(this, progressEvent);
                                // Cancelling while snippets load returns before the method is
                                // trained. The snippets already loaded are discarded.
                                if (progressEvent.Cancel)
                                    return false;
                            }
                        }

                    }
                }
            } // using

            // Call training of content locator with training set, if any context locator training snippets are defined
            if (OnTrainingProgress != null)
            {
                // Created fresh for each method so that TrainingProgressCallback reports progress
                // against this method and this document type.
                _trainingProgressEventArg = new MethodTrainingProgressEventArgs(documentType.CombinedDisplayName, currentMethodIndex, totalTrainableMethodCount);
                _trainingProgressEventArg.CurrentMethodName = contentLocator.Name;
                _trainingProgressEventArg.DisplayMessage = "Start training for content locator";
                if (!String.IsNullOrEmpty(documentType.CombinedDisplayName))
                    _trainingProgressEventArg.CurrentDocumentType = documentType.CombinedDisplayName;
                _trainingProgressEventArg.Status = TrainingProgressStatus.PrepareDocuments;
                OnTrainingProgress(this, _trainingProgressEventArg);
                if (_trainingProgressEventArg.Cancel == true)
                    return false;
            }

            //Call training of content locator
            contentLocator.TrainLocatorMethod(trainingDocuments, usedTrainingDocuments, TrainingProgressCallback);

            // Picks up a Cancel that a handler set during the training callbacks. When no handler
            // was attached for this method, the result depends only on the instance left from an
            // earlier method, or on null.
            return _trainingProgressEventArg == null || !_trainingProgressEventArg.Cancel;
        }

        /// <summary>
        /// The return value is inverted compared to the Train methods: true asks the method to
        /// cancel, and false lets it continue. With no handler attached, training is never
        /// cancelled from here.
        /// </summary>
        private bool TrainingProgressCallback(String progressMessage, TrainingProgressStatus status, int progressIndex, int maxProgressCount)
        {
            if (OnTrainingProgress != null)
            {
                _trainingProgressEventArg.DisplayMessage = progressMessage;
                _trainingProgressEventArg.CurrentIndex = progressIndex;
                _trainingProgressEventArg.CurrentMaxValue = maxProgressCount;
                _trainingProgressEventArg.Status = status;
                OnTrainingProgress(this, _trainingProgressEventArg);
                if (_trainingProgressEventArg.Cancel == true)
                    return true;
                else
                    return false;
            }
            return false;
        }

        private bool TrainRoleDetection(DocumentType documentType, RoleSchema roleSchema, List<Document> trainingDocuments, int currentMethodIndex, int totalTrainableMethodCount)
        {
            List<Document> usedTrainingDocuments = null;

            // Load a training set specific for this role schema from the DB, if available            
            using (var dbRepo = _dbConnection.Connect())
            {
                IList<int> trainingSnippetIDs = null;
                int methodId = DBExtractionMethod.GetExtractionMethodID(dbRepo, roleSchema.Guid);
                if (methodId > 0)
                    trainingSnippetIDs = DBTrainingSnippet.GetTrainingSnippetIDs(dbRepo, methodId);

                if (trainingSnippetIDs != null)
                {
                    usedTrainingDocuments = new List<Document>(trainingSnippetIDs.Count);

                    MethodTrainingProgressEventArgs progressEvent = null;
                    progressEvent = new MethodTrainingProgressEventArgs(documentType.CombinedDisplayName, currentMethodIndex, totalTrainableMethodCount);
                    progressEvent.DisplayMessage = "Loading training snippets...";
                    progressEvent.CurrentMethodName = roleSchema.Name;
                    progressEvent.Status = TrainingProgressStatus.PrepareDocuments;
                    int counter = 0;

                    foreach (int snippetID in trainingSnippetIDs)
                    {
                        byte[] snippetData = DBTrainingSnippet.LoadTrainingSnippetData(dbRepo, snippetID);
                        if ((snippetData != null) && (snippetData.Length > 0))
                        {
                            Document snippetDocument = Document.LoadFromXml(new MemoryStream(snippetData));
                            usedTrainingDocuments.Add(snippetDocument);

                            if (OnTrainingProgress != null)
                            {
                                progressEvent.CurrentMaxValue = trainingSnippetIDs.Count;
                                progressEvent.CurrentIndex = counter++;
                                OnTrainingProgress(this, progressEvent);
                                if (progressEvent.Cancel)
                                    return false;
                            }
                        }

                    }
                }
            } // using

            if (OnTrainingProgress != null)
            {
                // Created fresh for each role schema, so the callback reports against this one.
                _trainingProgressEventArg = new MethodTrainingProgressEventArgs(documentType.CombinedDisplayName, currentMethodIndex, totalTrainableMethodCount);
                _trainingProgressEventArg.CurrentMethodName = roleSchema.Name;
                _trainingProgressEventArg.DisplayMessage = "Start training for role schema";
                _trainingProgressEventArg.CurrentDocumentType = documentType.CombinedDisplayName;
                _trainingProgressEventArg.Status = TrainingProgressStatus.PrepareDocuments;
                OnTrainingProgress(this, _trainingProgressEventArg);
                if (_trainingProgressEventArg.Cancel == true)
                    return false;
            }

            // Role schemas get null in place of the snippet documents loaded above.
            roleSchema.Train(trainingDocuments, null, TrainingProgressCallback);

            return _trainingProgressEventArg == null || !_trainingProgressEventArg.Cancel;
        }

        private Document UpdateTrainingDocument(Document doc, DocumentType documentType)
        {
            // Run layout analysis upgrade
            bool docNeedsSaving = documentType.RunLayoutAnalysisUpgrade(doc);

            // Convert tag-based fieldmapping to entity category-based features
            if ((doc.Categories.Count > 0) && (documentType.Fields.Count > 0) && (doc.FieldCategories.Count == 0))
            {
                // remove any extraction results
                documentType.ResetDocument(doc, true);

                // manually fill tags from category mapping
                documentType.FillFieldsFromEntities(doc);

                docNeedsSaving = true;
            }

            // Automatically correct invalid content in the training documents. Content has previously been changed, 
            // so content groups are sometimes not valid anymore and training snippets are invalid
            if (documentType.RepairFieldMapping(doc) > 0)
            {
                docNeedsSaving = true;
            }

            // Save new version of document into database
            if (docNeedsSaving)
                doc.Update(_dbConnection);

            return doc;
        }

        /// <summary>
        /// Loads the training documents for a selected document type from the database
        /// </summary>
        /// <param name="documentType">Current document type to load training documents for</param>
        /// <param name="aggregateTrainset">Is set to true, if the training documents from child document types should be loaded as well</param>
        /// <param name="currentMethodName">Current method that is currently being trained</param>
        /// <param name="currentMethodType">Current type of method that is currently being trained. Can be either Content Locator or Role Schema</param>
        /// <param name="currentMethodIndex">Index of the current method in the overall training process which is used for training</param>
        /// <param name="totalTrainableMethodCount">Total count of all trainable methods in all document type </param>
        /// <param name="documents">Object that is used to communicate the loaded training documents and do not load the documents again unnecessarily</param>
        /// <returns>Flag if the training was successful</returns>
        private bool LoadTrainingDocuments(DocumentType documentType, bool aggregateTrainset, string currentMethodName, ProjectItemType currentMethodType, int currentMethodIndex, int totalTrainableMethodCount, AggregatedTrainingDocuments documents)
        {
            MethodTrainingProgressEventArgs progressEvent = null;

            // The event object is created only when a handler is attached, and it is reused for
            // all loading progress of this method.
            if (OnTrainingProgress != null)
            {
                progressEvent = new MethodTrainingProgressEventArgs(documentType.CombinedDisplayName, currentMethodIndex, totalTrainableMethodCount);
                progressEvent.DisplayMessage = "Loading training documents...";
                progressEvent.CurrentMethodName = currentMethodName;
                progressEvent.Status = TrainingProgressStatus.PrepareDocuments;
                OnTrainingProgress(this, progressEvent);
                if (progressEvent.Cancel)
                    return false;
            }

            TrainingDocumentList docList = new TrainingDocumentList(_dbConnection);
            // Local documents are loaded only for the first method of a document type. Later
            // methods reuse them through the shared AggregatedTrainingDocuments.
            if (!documents.HasLocalTrainingDocuments)
            {
                // Load local training documents
                docList.LoadTrainingSet(documentType.DocTypeID);

                if (progressEvent != null)
                    progressEvent.DisplayMessage = "Loading training documents...";
                documents.LocalTrainingDocuments.Clear();
                for (int i = 0; i < docList.Count; i++)
                {
                    // progressEvent is non-null whenever a handler was attached when this method
                    // began.
                    if (OnTrainingProgress != null)
                    {
                        progressEvent.CurrentMaxValue = docList.Count;
                        progressEvent.CurrentIndex = i;
                        OnTrainingProgress(this, progressEvent);
                        if (progressEvent.Cancel)
                            return false;
                    }

                    Document doc = docList.LoadDocument(i);
                    // Each loaded document may be upgraded and written back to the database before
                    // it is used for training.
                    doc = UpdateTrainingDocument(doc, documentType);

                    documents.LocalTrainingDocuments.Add(doc);
                }

                documents.HasLocalTrainingDocuments = true;
            }
            // Child documents depend on the method name, because only children that use parent
            // detection for this method take part. They are therefore reloaded for every
            // aggregating method and emptied for a non-aggregating one, so a previous method's set
            // never carries over.
            if (!aggregateTrainset)
                documents.ChildTrainingDocuments.Clear();
            if (aggregateTrainset)
            {
                // Load all training documents of child document types as well
                List<int> childDocTypes = new List<int>();
                // skipCurrLevel is true so that this type's own id is left out, since its
                // documents are already in the local list.
                getTrainsetChildrenDocTypes(documentType, currentMethodName, currentMethodType, true, childDocTypes);

                // Load child training documents
                docList.LoadTrainingSet(childDocTypes);

                if (progressEvent != null)
                    progressEvent.DisplayMessage = "Loading training documents from child document types...";
                documents.ChildTrainingDocuments.Clear();
                for (int i = 0; i < docList.Count; i++)
                {
                    if (OnTrainingProgress != null)
                    {
                        // Child progress continues after the local documents. For example, 10
                        // local and 5 child documents report indices 10 to 14 of 15.
                        progressEvent.CurrentMaxValue = docList.Count + documents.LocalTrainingDocuments.Count;
                        progressEvent.CurrentIndex = i + documents.LocalTrainingDocuments.Count;
                        OnTrainingProgress(this, progressEvent);
                        if (progressEvent.Cancel)
                            return false;
                    }

                    Document doc = docList.LoadDocument(i);
                    doc = UpdateTrainingDocument(doc, documentType);

                    documents.ChildTrainingDocuments.Add(doc);
                }
            }

            return true;
        }

        /// <summary>
        /// Determines the number of trainable methods in this document type and all child document types
        /// </summary>
        /// <param name="documentType">The document type to count the training methods for</param>
        /// <returns>Total count of trainable methods in this document types and all its hierarchical children</returns>
        private int CountTrainableMethods(DocumentType documentType)
        {
            int methodCount = 0;

            // Count all methods of this document type
            foreach (ContentLocator contentLocator in documentType.ContentLocators)
            {
                // Same filters as TrainDocumentType, so that the counted total matches the indices
                // it reports.
                if (!contentLocator.IsDefined) continue;
                if (contentLocator.IsDerived && contentLocator.UseParentContentDetection) continue;

                if (contentLocator.Method.SupportsTraining)
                {
                    methodCount++;
                }
            }

            foreach (var roleSchema in documentType.RoleSchemas)
            {
                if (!roleSchema.IsDefined) continue;
                if (roleSchema.IsDerived && roleSchema.UseParentRoleDetection) continue;

                if (roleSchema.EntityRoleDetection.SupportsTraining)
                {
                    methodCount++;
                }
            }

            // Count methods in child document types
            foreach (DocumentType childDocType in documentType.ChildDocumentTypes)
            {
                methodCount += CountTrainableMethods(childDocType);
            }

            return methodCount;
        }
        /// <summary>
        /// prepares the list of child document types for the getTrainingDocuments function
        /// </summary>
        /// <param name="documentType">Document type to retrieve children for</param>
        /// <param name="methodName">Name of the method to retrieve the training documents for</param>
        /// <param name="methodType">Type of the method to retrieve the training documents for</param>
        /// <param name="skipCurrLevel">Determines whether current document type should be skipped over in the result array. E.g. necessary when starting in the root doc type where there isn't any training.</param>
        /// <param name="childDocTypes">Array that is used for collecting the document type ids. Later used in getTrainingDocuments to limit the search to these corresponding document types</param>                            
        void getTrainsetChildrenDocTypes(DocumentType documentType, String methodName, ProjectItemType methodType, bool skipCurrLevel, List<int> childDocTypes)
        {
            if (!skipCurrLevel)
                childDocTypes.Add(documentType.DocTypeID);

            foreach (DocumentType childDocType in documentType.ChildDocumentTypes)
            {
                // A child is included only if its method with the same name uses the parent's
                // detection. A child that does not is skipped together with its whole subtree.
                // Every child must have a content locator or role schema of that name, because the
                // result is used without a null check. For example, root with children A (uses
                // parent) and B (its own) gives [A], plus A's children that use parent detection.
                if (methodType == ProjectItemType.ContentLocator)
                {
                    if (!childDocType.GetContentLocatorByName(methodName).UseParentContentDetection)
                        continue;
                }
                else if (methodType == ProjectItemType.RoleSchema)
                {
                    if (!childDocType.GetRoleSchemaByName(methodName).UseParentRoleDetection)
                        continue;
                }
                getTrainsetChildrenDocTypes(childDocType, methodName, methodType, false, childDocTypes);
            }

        }
    }
}
