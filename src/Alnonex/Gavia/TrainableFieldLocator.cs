namespace Alnonex.Gavia
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Represents a trainable named entity recognition (NER) content locator. 
    /// </summary>
    public sealed class TrainableFieldLocator : IContentLocatorMethod, IMethodStorage, IKnowledgeBaseMethod
    {
        private static string[] _initFields = new string[]{ "Person", "Company" };

        private static string _locatorMethodName = "TrainableFieldLocator";
        private static string _locatorDisplayName = "Trainable Field Locator";

        private const int _version = 3;
        private const uint _magicHeader = 2853830409u;

        private ObservableCollection<string> _fieldNames;
        private ReadOnlyObservableCollection<string> _readOnlyFieldNames;

        private ObservableCollection<string> _dictionaryNames;
        private ReadOnlyObservableCollection<string> _readOnlyDictionaryNames;

        private INamedEntityTagger _namedEntityTagger;
        private bool _rerunSearch;

        private object _ownerProject;
        private DocumentType _ownerDocumentType;
        private ContentLocator _ownerContentLocator;

        private TrainingProgressCallback _progressCallback = null;
        private bool _trainingWasCanceled = false;

        private bool _trainWithProject = true;
        private bool _updateConflictFiles = true;

        private List<Document> _trainingSnippets;
        private int _trainingDocCountForKB;
        private bool _createTrainingSnippets;

        /// <summary>
        /// Constructor
        /// </summary>
        public TrainableFieldLocator()
        {
            _fieldNames = new ObservableCollection<string>(_initFields);
            _readOnlyFieldNames = new ReadOnlyObservableCollection<string>(_fieldNames);

            _dictionaryNames = new ObservableCollection<string>();
            _readOnlyDictionaryNames = new ReadOnlyObservableCollection<string>(_dictionaryNames);

            this._rerunSearch = true;

            this._trainingSnippets = null;

            _trainWithProject = true;
            _updateConflictFiles = true;

        }

        /// <summary>
        /// Gets the locator method name.
        /// </summary>
        public static string LocatorMethodName
        {
            get
            {
                return _locatorMethodName;
            }
        }

        #region IContentLocatorMethod Members

        /// <summary>
        /// Returns the name that identifies the Content Locator method.
        /// This name is used by the Project to create new instances of the
        /// content locator.
        /// </summary>
        public string MethodName
        {
            get
            {
                return _locatorMethodName;
            }
        }
        /// <summary>
        /// Gets the display name for the locator method.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return _locatorDisplayName;
            }
        }
        /// <summary>
        /// Returns the storage version of the content locator method,
        /// which may differ form the storage version of the owner content locator.
        /// </summary>
        public int StorageVersion
        {
            get
            {
                return _version;
            }
        }

        /// <summary>
        /// Sets the parent project.
        /// </summary>
        /// <param name="ownerProject">The parent project.</param>
        public void SetOwnerProject(object ownerProject)
        {
            this._ownerProject = ownerProject;
        }
        /// <summary>
        /// Sets the parent document type.
        /// </summary>
        /// <param name="ownerDocumentType">The parent document type.</param>
        public void SetOwnerDocumentType(object ownerDocumentType)
        {
            this._ownerDocumentType = ownerDocumentType as DocumentType;
        }
        /// <summary>
        /// Sets the parent content locator
        /// </summary>
        /// <param name="ownerContentLocator">The parent content locator.</param>
        public void SetOwnerContentLocator(object ownerContentLocator)
        {
            this._ownerContentLocator = ownerContentLocator as ContentLocator;
        }
        /// <summary>
        /// Gets/sets the training filter.
        /// </summary>
        public SentenceTrainingFilter TrainingFilter
        {
            get
            {
                return this._namedEntityTagger != null
                    ? _namedEntityTagger.TrainingFilter
                    : SentenceTrainingFilter.TrainTaggedParagraphsOnly;
            }
            set
            {
                if (_namedEntityTagger != null)
                {
                    _namedEntityTagger.TrainingFilter = value;
                }
            }
        }
        /// <summary>
        /// Gets/sets whether to update the conflict fiels.
        /// </summary>
        public bool UpdateConflictFiles
        {
            get
            {
                return _updateConflictFiles;
            }
            set
            {
                _updateConflictFiles = value;
            }
        }
        /// <summary>
        /// Gets/sets whether to train with the project.
        /// </summary>
        public bool TrainWithProject
        {
            get
            {
                return _trainWithProject;
            }
            set
            {
                _trainWithProject = value;
            }
        }
        /// <summary>
        /// Runs the content locator method for a test configuration.
        /// </summary>
        /// <param name="document"></param>
        /// <param name="subfieldToTest"></param>
        public void ExtractForTest(Document document, string subfieldToTest)
        {
            this.Extract(document);
        }

        /// <summary>
        /// Runs the content locator method. This method assumes that the content locator.
        /// parent has been set.
        /// </summary>
        /// <param name="document">the document to process.</param>
        public void Extract(Document document)
        {
            if (_namedEntityTagger != null)
            {
                // initialize page limits
                PageLimitHelper.InitializePageLimits(_ownerContentLocator, document);

                _namedEntityTagger.RunNamedEntityRecognition(
                    document, this.ContentLocatorName,
                    _rerunSearch, this.AllowMatchOverlap, this.MatchOverlapPriority);
            }
        }

        /// <summary>
        /// Stores the inner content of the class in the given stream.
        /// </summary>
        /// <param name="outputStream"></param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when any stream parameter is null.
        /// </exception>
        public void Save(Stream outputStream)
        {
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            this.internalSaveProperties(outputStream);
            if (this._namedEntityTagger != null)
            {
                ((IMethodStorage)this._namedEntityTagger).Save(outputStream);
            }
        }
        /// <summary>
        /// Saves properties to the provided stream instead of using the 
        /// member objects.
        /// </summary>
        /// <param name="stream">the stream to write to</param>
        private void internalSaveProperties(Stream stream)
        {
            // write the method name
            using (BinaryWriter bw = new NCBinaryWriter(stream, Encoding.UTF8, true))
            {
                // write headerID
                bw.Write(_magicHeader);

                // write version
                bw.Write(_version);

                // write field names
                bw.Write(this._readOnlyFieldNames.Count);
                foreach (string fieldName in this._readOnlyFieldNames)
                {
                    bw.Write(fieldName);
                }

                bw.Write(this._readOnlyDictionaryNames.Count);
                foreach (string dictName in this._readOnlyDictionaryNames)
                {
                    bw.Write(dictName);
                }

                // write entity tagger name
                if (this._namedEntityTagger == null)
                {
                    bw.Write(string.Empty);
                }
                else
                {
                    bw.Write(((IMethodStorage)this._namedEntityTagger).MethodName);
                }

                // following fields were added in V3
                bw.Write(this._rerunSearch);

                bw.Write(_trainWithProject);
                bw.Write(_updateConflictFiles);
            }
        }
        /// <summary>
        /// Retrieves the inner content of the class from the given stream.
        /// </summary>
        /// <param name="inputStream"></param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when any stream parameter is null.
        /// </exception>
        public void Load(Stream inputStream)
        {
            if (inputStream == null)
            {
                throw new ArgumentNullException("inputStream");
            }

            // read property names
            string entityTaggerMethodName = null;

            _fieldNames.Clear();

            entityTaggerMethodName = this.InternalLoadProperties(inputStream);

            if (!string.IsNullOrEmpty(entityTaggerMethodName))
            {
                this.LoadNamedEntityTagger(inputStream, entityTaggerMethodName);
            }
        }
        private string InternalLoadProperties(Stream inputStream)
        {
            string entityTaggerMethodName = null;
            // read property names
            using (BinaryReader br = new NCBinaryReader(inputStream, Encoding.UTF8, true))
            {
                uint headerID = br.ReadUInt32();
                if (headerID != _magicHeader)
                {
                    throw new InvalidDataException(string.Format(
                        "Wrong data header ({0}) for trainable field locator detected.",
                        headerID));
                }

                int ver = br.ReadInt32();
                if (ver < 1 || ver > _version)
                {
                    throw new InvalidDataException(
                        string.Format("Invalid version ({0}) for trainable field locator detected.",
                        ver));
                }

                int count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string fieldName = br.ReadString();

                    if (!this.ContainsFieldName(fieldName))
                    {
                        this._fieldNames.Add(fieldName);
                    }
                }

                count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string dictName = br.ReadString();
                    if (!this._dictionaryNames.Contains(dictName))
                    {
                        this._dictionaryNames.Add(dictName);
                    }
                }

                entityTaggerMethodName = br.ReadString();

                // this property was added in V2
                if (ver >= 2)
                {
                    this._rerunSearch = br.ReadBoolean();
                }

                // this property was added in V3
                if (ver >= 3)
                {
                    _trainWithProject = br.ReadBoolean();
                    _updateConflictFiles = br.ReadBoolean();
                }
            }

            return entityTaggerMethodName;
        }

        internal void LoadNamedEntityTagger(Stream inputStream, string entityTaggerMethodName)
        {
            this._namedEntityTagger =
                MethodFactory.CreateNamedEntityTagger(entityTaggerMethodName);
            ((IMethodStorage)_namedEntityTagger).Load(inputStream);
        }

        #endregion
        #region IExtractionMethod Members

        /// <summary>
        /// Gets the extracted field names list.
        /// </summary>
        public List<string> Subfields
        {
            get
            {
                return new List<string>(_readOnlyFieldNames);
            }
        }
        /// <summary>
        /// Initializes the extracted subfields names.
        /// </summary>
        /// <param name="subfields">The subfield names; must not be null.</param>
        public void InitializeSubfields(IList<string> subfields)
        {
            if (subfields == null)
            {
                throw new ArgumentNullException();
            }

            _fieldNames.Clear();
            foreach (string fieldName in subfields)
            {
                _fieldNames.Add(fieldName);
            }
        }

        /// <summary>
        /// Returns whether the method supports subfields.
        /// </summary>
        public bool SupportsSubfields
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Returns whether the method supports field groups.
        /// </summary>
        public bool SupportsFieldGroups
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Returns whether the subfield supports field groups.
        /// </summary>
        public bool SupportFieldGroupsInSubfield(string subfieldName)
        {
            return false;
        }
        /// <summary>
        /// Returns whether the subfield supports field groups.
        /// </summary>
        public List<string> GetSubfieldFieldGroup(string subfieldName)
        {
            return null;
        }

        /// <summary>
        /// Gets whether the method supports training.
        /// </summary>
        public bool SupportsTraining
        {
            get
            {
                return this._trainWithProject;
            }
        }

        /// <summary>
        /// Train the content locator method using the provided labeled training documents.
        /// Training will default to the settings provided by the content locator method
        /// representation.
        /// </summary>
        /// <param name="trainingDocuments">a set of labeled training documents.</param>
        /// <param name="trainingSnippets">additional training snippets; may be null.</param>
        /// <param name="progressCallback">a callback to provide the status of training.</param>
        /// <returns>a result indicating the outcome of training.</returns>
        /// <seealso cref="TrainingResult"/>
        public TrainingResult Train(
            IList<Document> trainingDocuments,
            IList<Document> trainingSnippets,
            TrainingProgressCallback progressCallback)
        {
            _trainingWasCanceled = false;

            // initialize labels for training along with getting mappings for the labels
            IList<Document> docsToReload = this.InitializeTrainingLabels(trainingDocuments);

            // now setup page limits, using the now initialized TrainedEntityType labels on the words.
            PageLimitHelper.SetAutomaticPageLimits(_ownerContentLocator, trainingDocuments,
                new Func<Word, bool>(isFirstWordTrained));

            // report any conflicts in page limits
            PageLimitHelper.ReportConflicts(_ownerContentLocator, trainingDocuments,
                new Func<Word, bool>(isFirstWordTrained));

            // initialize page limits
            PageLimitHelper.InitializePageLimits(_ownerContentLocator, trainingDocuments);

            if (_createTrainingSnippets)
            {
                this.CreateTrainingSnippets(trainingDocuments);
            }

            int totalDocCount = trainingDocuments.Count;
            if (trainingSnippets != null)
            {
                totalDocCount += trainingSnippets.Count;
            }

            List<Document> docList = new List<Document>(totalDocCount);
            docList.AddRange(trainingDocuments);

            if (trainingSnippets != null)
            {
                docList.AddRange(trainingSnippets);
            }

            // We need to train with the content locator itself so we can spell check and
            // dictionary lookup the entire set of documents objects.
            this.StartTraining(docList, null, progressCallback);

            if (_trainingWasCanceled)
            {
                return TrainingResult.Cancelled;
            }

            // documents with merged sentences are reloaded
            foreach (Document doc in docsToReload)
            {
                doc.Reload();
            }

            return TrainingResult.Ok;
        }

        private Dictionary<string, string> GetEntityMapping()
        {
            Dictionary<string, string> entToSubfieldMap = new Dictionary<string, string>();

            for (int i = 0; i < this._ownerDocumentType.Entities.Count; i++)
            {
                EntityType entType = this._ownerDocumentType.Entities[i];

                // if the subfield is one we are training to find, then we need to map the
                // possible source entity with the subfield name
                if (entType.SourceLocatorName == this._ownerContentLocator.Name &&
                    !string.IsNullOrEmpty(entType.SourceSubField) &&
                    _fieldNames.Contains(entType.SourceSubField))
                {
                    entToSubfieldMap.Add(entType.Name, entType.SourceSubField);
                }
            }

            return entToSubfieldMap;
        }

        private void CreateTrainingSnippets(IList<Document> trainingDocuments)
        {
            foreach (Document doc in trainingDocuments)
            {
                this.CreateTrainingSnippets(doc);
            }
        }

        private void CreateTrainingSnippets(Document trainingDocument)
        {
            foreach (Page page in trainingDocument.Pages)
            {
                if (this.TrainingFilter == SentenceTrainingFilter.TrainAllSentences ||
                    (this.TrainingFilter == SentenceTrainingFilter.TrainTaggedSentencesOnly &&
                    this.HasLabeledFields(page)))
                {
                    Document snippetClone = trainingDocument.CreateDocumentFromPage(page.PageNumber);
                    this._trainingSnippets.Add(snippetClone);
                    continue;
                }

                foreach (Paragraph para in page.Paragraphs)
                {
                    if (this.HasLabeledFields(para))
                    {
                        Document snippetClone = trainingDocument.CreateDocumentFromParagraph(para);
                        this._trainingSnippets.Add(snippetClone);
                    }
                }
            }
        }

        private bool HasLabeledFields(Page page)
        {
            foreach (Paragraph para in page.Paragraphs)
            {
                if (this.HasLabeledFields(para))
                {
                    return true;
                }
            }
            return false;
        }

        private bool HasLabeledFields(Paragraph paragraph)
        {
            foreach (Sentence sentence in paragraph.Sentences)
            {
                if (this.HasLabeledFields(sentence))
                {
                    return true;
                }
            }
            return false;
        }

        private bool HasLabeledFields(Sentence sentence)
        {
            foreach (Word word in sentence.Words)
            {
                if (!string.IsNullOrEmpty(word.TrainedEntityType))
                {
                    return true;
                }
            }

            return false;
        }
        #endregion.
        #region IProjectItemReferencer Members.
        /// <summary>
        /// Gets whether a project item is referenced by this class.
        /// </summary>
        /// <param name="projectItemType"></param>
        /// <param name="projectItemName"></param>
        /// <returns></returns>
        public bool IsProjectItemReferenced(ProjectItemType projectItemType,
            string projectItemName)
        {
            if (projectItemType == ProjectItemType.Dictionary &&
                this.ContainsDictionaryName(projectItemName))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Asks object to remove the referenced project item.
        /// </summary>
        /// <param name="projectItemType"></param>
        /// <param name="dictionaryName"></param>
        public void RemoveReferencedProjectItem(ProjectItemType projectItemType,
            string dictionaryName)
        {
            if (projectItemType == ProjectItemType.Dictionary &&
                this.ContainsDictionaryName(dictionaryName))
            {
                RemoveDictionary(dictionaryName);
            }
        }
        /// <summary>
        /// Asks object to change the referenced project item.
        /// </summary>
        /// <param name="itemType"></param>
        /// <param name="renameInformation"></param>
        public void AdjustReferencedProjectItem(
            ProjectItemType itemType,
            ProjectItemInformation renameInformation)
        {
            switch (itemType)
            {
                case ProjectItemType.ContentLocatorSubfield:
                    if (renameInformation.ParentName == this._ownerContentLocator.Name &&
                        renameInformation.SourceItem != this)
                    {
                        switch (renameInformation.ChangeAction)
                        {
                            case ProjectChangeAction.Rename:
                                // ignore if the old name does not exist
                                if (!this.ContainsFieldName(renameInformation.OldItemName))
                                {
                                    return;
                                }

                                int index =
                                    this._fieldNames.IndexOf(renameInformation.OldItemName);

                                if (index > -1)
                                {
                                    this._fieldNames[index] = renameInformation.NewItemName;
                                }
                                break;
                            case ProjectChangeAction.Add:
                                // ignore if the new name already exists
                                if (this.ContainsFieldName(renameInformation.NewItemName))
                                {
                                    return;
                                }

                                this._fieldNames.Add(renameInformation.NewItemName);
                                break;
                            case ProjectChangeAction.Delete:
                                // ignore if the old name does not exist
                                if (this.ContainsFieldName(renameInformation.OldItemName))
                                {
                                    this._fieldNames.Remove(renameInformation.OldItemName);
                                }
                                break;
                        }
                    }
                    break;
                case ProjectItemType.Dictionary:
                    if (this._dictionaryNames.Contains(
                        renameInformation.OldItemName))
                    {
                        this._dictionaryNames.Remove(
                            renameInformation.OldItemName);
                        if (!this._dictionaryNames.Contains(
                            renameInformation.NewItemName))
                        {
                            _dictionaryNames.Add(renameInformation.NewItemName);
                        }
                    }
                    break;
            }
        }

        #endregion

        #region ITrainingUIConfiguration Members

        /// <summary>
        /// Gets extraction phase when the training settings are used.
        /// </summary>
        public ContentLocatorExtractionPhase ExtractionPhase
        {
            get
            {
                return ContentLocatorExtractionPhase.Phase2;
            }
        }
        /// <summary>
        /// Gets if whether allow match overlap should be allowed.
        /// </summary>
        public bool AllowMatchOverlapDefault
        {
            get
            {
                return false;
            }
        }

        #endregion

        #region ITrainableFieldLocator Members (Public Interface)

        /// <summary>
        /// Gets the list of field names.
        /// </summary>
        public ReadOnlyObservableCollection<string> FieldNames
        {
            get { return _readOnlyFieldNames; }
        }

        /// <summary>
        /// Gets whether the method is defined to perform training. A method
        /// that is not defined means there is no data to run the method.
        /// </summary>
        public bool IsDefined
        {
            get { return this._namedEntityTagger != null; }
        }

        internal string ContentLocatorName
        {
            get
            {
                if (_ownerContentLocator != null)
                {
                    return this.OwnerContentLocator.Name;
                }

                return null;
            }
        }

        private bool AllowMatchOverlap
        {
            get
            {
                if (_ownerContentLocator != null)
                {
                    return _ownerContentLocator.AllowMatchOverlap;
                }

                return this.AllowMatchOverlapDefault;
            }
        }
        private MatchOverlapPriority MatchOverlapPriority
        {
            get
            {
                if (_ownerContentLocator != null)
                {
                    return _ownerContentLocator.MatchOverlapPriority;
                }

                return MatchOverlapPriority.Normal;
            }
        }

        /// <summary>
        /// Adds a new field name.
        /// </summary>
        /// <param name="newName">The new field name.</param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when the new field name parameter is null or invalid.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when the new field name parameter is null or invalid.
        /// </exception>
        public void AddField(string newName)
        {
            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new ArgumentNullException("newName");
            }

            if (this._fieldNames.Contains(newName))
            {
                throw new ArgumentException("The specified field name already exists.");
            }

            this._fieldNames.Add(newName);

            if (this._ownerContentLocator != null && this._ownerDocumentType != null)
            {
                ProjectItemInformation pii = new ProjectItemInformation(
                    null, newName, this.ContentLocatorName, this, ProjectChangeAction.Add);

                OwnerDocumentType.AdjustReferencedProjectItem(
                    ProjectItemType.ContentLocatorSubfield,
                    pii,
                    true);
            }
        }
        /// <summary>
        /// Removes the designated field name.
        /// </summary>
        /// <param name="fieldName">The name to remove.</param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when the name parameter is null or invalid.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when the name parameter is null or invalid.
        /// </exception>
        public void RemoveField(string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                throw new ArgumentNullException("fieldName");
            }

            if (!this._fieldNames.Contains(fieldName))
            {
                throw new ArgumentException("The specified field name does not exist.");
            }

            this._fieldNames.Remove(fieldName);

            if (this._ownerContentLocator != null && this._ownerDocumentType != null)
            {
                OwnerDocumentType.RemoveReferencedProjectItem(
                    ProjectItemType.ContentLocatorSubfield,
                    string.Format("{0}.{1}", this.ContentLocatorName, fieldName),
                    true);

                ProjectItemInformation pii = new ProjectItemInformation(
                    fieldName, null, this.ContentLocatorName, this, ProjectChangeAction.Delete);

                OwnerDocumentType.AdjustReferencedProjectItem(
                    ProjectItemType.ContentLocatorSubfield,
                    pii,
                    true);
            }
        }
        /// <summary>
        /// Removes all field names.
        /// </summary>
        public void RemoveAllFields()
        {
            this._fieldNames.Clear();
        }
        /// <summary>
        /// Renames a field name.
        /// </summary>
        /// <param name="oldName">The old name.</param>
        /// <param name="newName">The new name</param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when the old field name does not exist.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when either field name is invalid.
        /// </exception>
        public void RenameField(string oldName, string newName)
        {
            if (!this.ContainsFieldName(oldName))
            {
                throw new ArgumentException("The specified old field name does not exist.");
            }

            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new ArgumentNullException("newName");
            }

            string newNameTrim = newName.Trim();

            if (this.ContainsFieldName(newNameTrim))
            {
                throw new ArgumentException("The specified new field name already exists.");
            }

            char[] invalidPathChars = Path.GetInvalidPathChars();
            char[] invalidNameChars = Path.GetInvalidFileNameChars();

            if (newNameTrim.Intersect(invalidPathChars).Any() ||
                newNameTrim.Intersect(invalidNameChars).Any())
            {
                throw new ArgumentException(
                    string.Format("The field name {0} contains invalid characters.",
                    newNameTrim));
            }

            if (newNameTrim.Contains('.')) // contains is overloaded, isnt an issue here
            {
                throw new ArgumentException("Dot is an invalid character.");
            }

            int index = this._fieldNames.IndexOf(oldName);

            if (index > -1)
            {
                this._fieldNames[index] = newNameTrim;

                if (this._ownerContentLocator != null && this._ownerDocumentType != null)
                {
                    ProjectItemInformation pii = new ProjectItemInformation(
                        oldName, newNameTrim, this.ContentLocatorName, this,
                        ProjectChangeAction.Rename);

                    OwnerDocumentType.AdjustReferencedProjectItem(
                        ProjectItemType.ContentLocatorSubfield, 
                        pii,
                        true);
                }
            }
        }
        /// <summary>
        /// Checks if a Field Name name exists.
        /// </summary>
        /// <param name="fieldName">the Field Name name to check.</param>
        /// <returns>True if the name exists.</returns>
        public bool ContainsFieldName(string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName) ||
                !this._fieldNames.Contains(fieldName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the list of dictionary names.
        /// </summary>
        public ReadOnlyObservableCollection<string> DictionaryNames
        {
            get { return _readOnlyDictionaryNames; }
        }

        /// <summary>
        /// Adds a new dictionary name.
        /// </summary>
        /// <param name="newName">The new dictionary name.</param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when the new dictionary name parameter is null or invalid.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when the new dictionary name parameter is null or invalid.
        /// </exception>
        public void AddDictionary(string newName)
        {
            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new ArgumentNullException("newName");
            }

            if (this._dictionaryNames.Contains(newName))
            {
                throw new ArgumentException("The specified dictionary name already exists.");
            }

            this._dictionaryNames.Add(newName);
        }
        /// <summary>
        /// Removes the designated dictionary name.
        /// </summary>
        /// <param name="dictionaryName">The name to remove.</param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when the name parameter is null or invalid.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when the name parameter is null or invalid.
        /// </exception>
        public void RemoveDictionary(string dictionaryName)
        {
            if (string.IsNullOrWhiteSpace(dictionaryName))
            {
                throw new ArgumentNullException("dictionaryName");
            }

            if (!this._dictionaryNames.Contains(dictionaryName))
            {
                throw new ArgumentException("The specified dictionary name does not exist.");
            }

            this._dictionaryNames.Remove(dictionaryName);
        }

        /// <summary>
        /// Checks if a dictionary name exists.
        /// </summary>
        /// <param name="dictionaryName">the dictionary name to check.</param>
        /// <returns>True if the name exists.</returns>
        public bool ContainsDictionaryName(string dictionaryName)
        {
            if (string.IsNullOrWhiteSpace(dictionaryName) ||
                !this._dictionaryNames.Contains(dictionaryName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the parent DocumentType, if any.
        /// </summary>
        public DocumentType OwnerDocumentType
        {
            get { return _ownerDocumentType; }
        }

        /// <summary>
        /// Gets the parent ContentLocator, if any.
        /// </summary>
        public ContentLocator OwnerContentLocator
        {
            get { return _ownerContentLocator; }
        }

        /// <summary>
        /// Gets the named entity tagger, if any.
        /// </summary>
        public INamedEntityTagger NamedEntityTagger
        {
            get { return _namedEntityTagger; }
        }

        /// <summary>
        /// Gets/sets whether to rerun search when extracting. Intended for pipeline
        /// content locators where preceding methods have already been run.
        /// </summary>
        public bool RerunSearch
        {
            get { return _rerunSearch; }
            set { _rerunSearch = value; }
        }

        /// <summary>
        /// Sets the named entity tagger to perform extraction.
        /// </summary>
        /// <param name="newMethod">The new method to assign.</param>
        public void SetNamedEntityTagger(INamedEntityTagger newMethod)
        {
            this._namedEntityTagger = newMethod;
        }

        /// <summary>
        /// Starts named entity recognition training for the document set.
        /// </summary>
        /// <param name="trainingDocuments">The document set to train with.</param>
        /// <param name="settings">
        /// Training settings. Provide null for default settings.
        /// The settings type must match the method type.
        /// </param>
        public void StartTraining(
            IList<Document> trainingDocuments,
            ITrainingSettings settings,
            TrainingProgressCallback progressCallback)
        {
            if (_namedEntityTagger == null)
            {
                throw new ArgumentException(
                    "SetNamedEntityTagger must be called before.");
            }

            if (settings == null)
            {
                settings = _namedEntityTagger.CreateTrainingSettings();
            }

            _trainingWasCanceled = false;

            InternalPrepareTrainingDocuments(trainingDocuments, progressCallback);

            if (_trainingWasCanceled)
            {
                // abort
                return;
            }

            // build label definition from the ordinal, canonical subfields
            LabelDefinition labelDef = new LabelDefinition(LabelEncoding.BIOEncoding);

            foreach (string fieldNames in this._fieldNames)
            {
                labelDef.AddLabel(fieldNames);
            }

            settings.SetDictionaryList(this._dictionaryNames);

            _namedEntityTagger.OnTrainingIteration += new TrainingIteration(_namedEntityTagger_OnTrainingIteration);
            _progressCallback = progressCallback;

            try
            {
                _namedEntityTagger.Train(trainingDocuments, labelDef, settings);
            }
            finally
            {
                _progressCallback = null;
                _namedEntityTagger.OnTrainingIteration -= new TrainingIteration(_namedEntityTagger_OnTrainingIteration);
            }
        }
        private void _namedEntityTagger_OnTrainingIteration(object sender, TrainingCallbackParam e)
        {
            if (_progressCallback != null)
            {
                if (_progressCallback(e.Message, TrainingProgressStatus.RunFeatureOptimization, e.Iteration, e.MaxCount))
                {
                    _trainingWasCanceled = true;
                    e.CancelTraining = true;
                }
            }
        }
        private void InternalPrepareTrainingDocuments(
            IList<Document> trainingDocuments,
            TrainingProgressCallback progressCallback)
        {
            DocumentType docType = _ownerDocumentType;
            if (docType == null)
            {
                throw new ArgumentNullException("docType", "must call SetOwnerDocumentType()");
            }

            string progressMessage = "Prepare documents for training";

            for (int i = 0; i < trainingDocuments.Count; i++)
            {
                if (progressCallback != null)
                {
                    // progress reporting
                    if (progressCallback(progressMessage, TrainingProgressStatus.PrepareDocuments,
                        i, trainingDocuments.Count))
                    {
                        _trainingWasCanceled = true;
                        return; // stop processing, canceled
                    }
                }

                Document doc = trainingDocuments[i];

                docType.ResetDocument(doc, true);

                // run format search for _all locations in the document
                docType.RunFormatSearch(doc);

                docType.RunSpellChecking(doc);

                docType.RunDictionarySearch(doc);

                docType.RunPOSTagging(doc);
            }
        }

        private IList<Document> InitializeTrainingLabels(IList<Document> trainingDocuments)
        {
            IList<Document> docsToReload = new List<Document>();

            // get mapping of entity names to subfield names
            Dictionary<string, string> entityToSubfieldMapping = this.GetEntityMapping();

            foreach (Document trainingDocument in trainingDocuments)
            {
                if (this.InitializeTrainingLabels(trainingDocument, entityToSubfieldMapping))
                {
                    docsToReload.Add(trainingDocument);
                }
            }
            return docsToReload;
        }
        private bool InitializeTrainingLabels(
            Document trainingDocument,
            Dictionary<string, string> entityToSubfieldMapping)
        {
            bool reloadRequired = false;

            // remove any old labels
            foreach (Page page in trainingDocument.Pages)
            {
                foreach (Paragraph para in page.Paragraphs)
                {
                    foreach (Sentence sentence in para.Sentences)
                    {
                        foreach (Word word in sentence.Words)
                        {
                            word.TrainedEntityType = string.Empty;
                        }
                    }
                }
            }

            // add labels from fields.
            foreach (FieldCategory category in trainingDocument.FieldCategories)
            {
                foreach (Field field in category.Fields)
                {
                    if (InitializeTrainingLabel(field, entityToSubfieldMapping))
                    {
                        reloadRequired = true;
                    }

                    if (field.HasSubfields)
                    {
                        foreach (Subfield subfield in field.Subfields)
                        {
                            InitializeTrainingLabel(subfield, entityToSubfieldMapping);
                        }
                    }
                }
            }

            foreach (Field field in trainingDocument.AdditionalTrainedFields.Fields)
            {
                if (string.IsNullOrEmpty(field.SourceEntityType))
                {
                    InitializeAsNegativeSample(field);
                    continue;
                }

                InitializeTrainingLabel(field, entityToSubfieldMapping);
            }

            return reloadRequired;
        }

        private static void InitializeAsNegativeSample(Field field)
        {
            EntityLocation el = field.Locations.FirstOrDefault();
            if (el != null)
            {
                string tag = "O";
                for (int i = 0; i < el.TextItems.Count; i++)
                {
                    Word word = el.TextItems[i] as Word;
                    if (word != null)
                    {
                        word.TrainedEntityType = tag;
                    }
                }
            }
        }

        private static bool CheckForSentenceBreakInsideField(Field field, out bool isMerged)
        {
            isMerged = false;
            EntityLocation el = field.Locations.FirstOrDefault();
            if (el == null)
            {
                return false;
            }

            if (el.TextItems.Count <= 1)
            {
                return true;
            }

            Sentence firstSentence = el.TextItems[0].OwnerSentence;

            for (int i = 1; i < el.TextItems.Count; i++)
            {
                Sentence sentence = el.TextItems[i].OwnerSentence;
                if (sentence != firstSentence)
                {
                    if (firstSentence.OwnerParagraph != sentence.OwnerParagraph)
                    {
                        // cant merge sentence from different paragraphs, bail here
                        return false;
                    }

                    // merge sentences together, starting with the first
                    Paragraph para = firstSentence.OwnerParagraph;

                    int firstIndex = para.Sentences.IndexOf(firstSentence);
                    int nextIndex = para.Sentences.IndexOf(sentence);

                    if (firstIndex < 0 || firstIndex + 1 != nextIndex)
                    {
                        // sentences must be sequential, bail here
                        return false;
                    }

                    para.MergeNextSentence(firstSentence);
                    isMerged = true;
                }
            }

            return true;
        }

        private static bool InitializeTrainingLabel(
            Field field, Dictionary<string, string> entityToSubfieldMapping)
        {
            string subfieldName = null;
            bool reloadRequired = false;

            if (string.IsNullOrEmpty(field.SourceEntityType))
            {
                return reloadRequired;
            }

            // if the subfield is in this locator being trained
            entityToSubfieldMapping.TryGetValue(field.SourceEntityType, out subfieldName);
            if (string.IsNullOrEmpty(subfieldName))
            {
                return reloadRequired;
            }

            // a sentence break inside a field causes problems. try to fix it here.
            if (!CheckForSentenceBreakInsideField(field, out reloadRequired))
            {
                return reloadRequired;
            }

            if (!string.IsNullOrEmpty(subfieldName))
            {
                string beginTag = "B-" + subfieldName;
                string inTag = "I-" + subfieldName;

                EntityLocation el = field.Locations.FirstOrDefault();
                if (el == null)
                {
                    return reloadRequired;
                }

                bool beginTagAssigned = true;

                for (int i = 0; i < el.TextItems.Count; i++)
                {
                    Word word = el.TextItems[i] as Word;
                    if (word != null)
                    {
                        if (beginTagAssigned)
                        {
                            word.TrainedEntityType = beginTag;
                            beginTagAssigned = false;
                        }
                        else
                        {
                            word.TrainedEntityType = inTag;
                        }
                    }
                }
            }

            return reloadRequired;
        }
        private static void InitializeTrainingLabel(
            Subfield subfield, Dictionary<string, string> entityToSubfieldMapping)
        {
            string subfieldName = null;

            if (string.IsNullOrEmpty(subfield.SourceEntityType))
            {
                return;
            }

            // if the subfield is in this TrainableFieldLocator being trained
            entityToSubfieldMapping.TryGetValue(subfield.SourceEntityType, out subfieldName);
            if (string.IsNullOrEmpty(subfieldName))
            {
                return;
            }

            if (!string.IsNullOrEmpty(subfieldName))
            {
                string beginTag = "B-" + subfieldName;
                string inTag = "I-" + subfieldName;

                EntityLocation el = subfield.Locations.FirstOrDefault();
                if (el == null)
                {
                    return;
                }

                bool beginTagAssigned = true;

                for (int i = 0; i < el.TextItems.Count; i++)
                {
                    Word word = el.TextItems[i] as Word;
                    if (word != null)
                    {
                        if (beginTagAssigned)
                        {
                            word.TrainedEntityType = beginTag;
                            beginTagAssigned = false;
                        }
                        else
                        {
                            word.TrainedEntityType = inTag;
                        }
                    }
                }
            }
        }

        private static bool isFirstWordTrained(Word word)
        {
            return 
                word.TrainedEntityType != null &&
                word.TrainedEntityType.StartsWith("B-");
        }

        #endregion

        #region ContentLocator Registration Methods (Private and Static)
        /// <summary>
        /// Register this TrainableFieldLocator with the MethodFactory.
        /// </summary>
        public static void Register()
        {
            MethodFactory.RegisterContentLocatorFactory(_locatorMethodName,
                TrainableFieldLocator._locatorDisplayName,
                new CreateContentLocatorHandler(ContentLocatorMethodFactory));
        }

        /// <summary>
        /// Creates the model content locator method.
        /// </summary>
        /// <returns>the model locator method.</returns>
        public static IContentLocatorMethod ContentLocatorMethodFactory()
        {
            return new TrainableFieldLocator();
        }
        #endregion

        #region IKnowledgeBaseMethod Members

        /// <summary>
        /// Gets the knowledge base method type.
        /// </summary>
        public KnowledgeBaseMethodType MethodType
        {
            get { return KnowledgeBaseMethodType.ContentLocator; }
        }

        /// <summary>
        /// Returns whether the method has subfields - content locator methods
        /// return true, while classifier methods return false.
        /// </summary>
        public bool HasSubfields
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the list of subfields that are defined for the method.
        /// </summary>
        public List<KBSubfield> KBSubfields
        {
            get
            {
                List<KBSubfield> kbSubfields = new List<KBSubfield>();
                foreach (string subfield in this._fieldNames)
                {
                    kbSubfields.Add(new KBSubfield() { Name = subfield, ID = 0 });
                }
                return kbSubfields;
            }
        }

        /// <summary>
        /// Trains and prepares the method for storage into the knowledge base.
        /// </summary>
        /// <param name="trainingDocuments">the training documents to use.</param>
        /// <param name="progressCallback">the progress callback.</param>
        /// <returns>True if training and preparation was successful.</returns>
        public bool PrepareKnowledgeBase(IList<Document> trainingDocuments,
            TrainingProgressCallback progressCallback)
        {
            this._trainingSnippets = new List<Document>();
            this._createTrainingSnippets = true;
            this._trainingDocCountForKB = trainingDocuments.Count;

            TrainingResult result = this.Train(trainingDocuments, null, progressCallback);
            this._createTrainingSnippets = false;

            return result == TrainingResult.Ok;
        }

        IKnowledgeBaseMethod IKnowledgeBaseMethod.Clone()
        {
            TrainableFieldLocator method = new TrainableFieldLocator();
            MemoryStream ms = new MemoryStream();

            this.Save(ms);
            MemoryStream ms2 = new MemoryStream(ms.ToArray());
            method.Load(ms2);

            if (this._ownerDocumentType != null)
            {
                method.SetOwnerDocumentType(this._ownerDocumentType);
            }

            if (this._ownerContentLocator != null)
            {
                method.SetOwnerContentLocator(this._ownerContentLocator);
            }

            return method;
        }

        /// <summary>
        /// Stores the method properties to the provided stream.
        /// </summary>
        /// <param name="stream">the stream to write to.</param>
        public void StoreMethodProperties(System.IO.Stream stream)
        {
            this.internalSaveProperties(stream);
        }

        /// <summary>
        /// Gets the current statistics of the knowledge base method.
        /// </summary>
        /// <returns></returns>
        public KnowledgeBaseStatistics GetKBStatistics()
        {
            KnowledgeBaseStatistics stats = new KnowledgeBaseStatistics();
            stats.AverageConflictLevel = 0.0d;
            stats.ExtractionPatternCount = 0;
            stats.IsTrained = this._namedEntityTagger != null;
            stats.ModelSize = 0;
            stats.TrainingDocumentCount = this._trainingDocCountForKB;
            stats.TrainingSnippetCount = 0;

            if (this._trainingSnippets != null)
            {
                stats.TrainingSnippetCount = this._trainingSnippets.Count;
            }

            return stats;
        }

        /// <summary>
        /// Gets the training snippet set that was utilized by the most recent training sesssion.
        /// </summary>
        /// <returns>The current set of snippets.</returns>
        public IList<Document> GetTrainingSnippets()
        {
            return this._trainingSnippets;
        }

        /// <summary>
        /// Gets the set of extraction patterns the method is responsible for.
        /// </summary>
        /// <returns></returns>
        public IList<IExtractionPattern> GetExtractionPatterns()
        {
            // not used
            return null;
        }

        /// <summary>
        /// Stores the model data to the provided stream.
        /// </summary>
        /// <param name="stream">the stream to write to.</param>
        public void StoreModelData(System.IO.Stream stream)
        {
            // persist the trained entity tagger model
            if (this._namedEntityTagger != null)
            {
                ((IMethodStorage)this._namedEntityTagger).Save(stream);
            }
        }

        /// <summary>
        /// Imports the method data from a knowledge base.
        /// </summary>
        /// <param name="propertyStream">the properties to load</param>
        /// <param name="modelStream">the model data to load.</param>
        public void ImportFromKnowledgeBase(
            System.IO.Stream propertyStream,
            System.IO.Stream modelStream)
        {
            string entityTaggerMethodName = null;

            entityTaggerMethodName = this.InternalLoadProperties(propertyStream);

            if (!string.IsNullOrEmpty(entityTaggerMethodName) && modelStream != null)
            {
                this.LoadNamedEntityTagger(modelStream, entityTaggerMethodName);
            }
        }

        /// <summary>
        /// Merges extraction patterns with this method. All merged patterns will
        /// map the specified KBID.
        /// </summary>
        /// <param name="extractionPatterns">the patterns to merge.</param>
        /// <param name="fieldIDMapping">subfield ID mappings.</param>
        public void MergeExtractionPatterns(
            IList<IExtractionPattern> extractionPatterns,
            Dictionary<int, int> fieldIDMapping)
        {
            // not used
        }

        /// <summary>
        /// Removes all extraction patterns mapping to the specified KBID.
        /// </summary>
        /// <param name="KBID">The KBID of the patterns to remove.</param>
        /// <returns>The number of patterns removed.</returns>
        public int RemoveExtractionPatterns(int KBID)
        {
            return 0;
        }

        /// <summary>
        /// Loads an extraction method from a binary reader.
        /// </summary>
        /// <param name="binReader">the binary reader to utilize.</param>
        /// <param name="version">the storage version of the extraction method.</param>
        /// <returns>a constructed extraction pattern.</returns>
        public IExtractionPattern LoadExtractionPattern(BinaryReader binReader, int version)
        {
            // not used.
            return null;
        }

        /// <summary>
        /// Gets the storage version of the locator method.
        /// </summary>
        public int ExtractionPatternStorageVersion
        {
            get
            {
                return 0;
            }
        }

        #endregion
    }
}
