/*
 * Finds entities in document text by running an ordered list of regular expressions over word
 * sequences and attaching each hit to the first matched word. The list can be entered by hand,
 * filled with built-in date and amount patterns, or learned from labelled training documents.
 * During extraction, the text of each sentence, text line or snippet is built while character
 * offsets are mapped back to word indexes, and only matches whose start and end land on mapped
 * offsets are kept. Training labels the first word of each annotated field value, encodes the
 * values as character classes and merges phrases of the same shape while widening run lengths.
 * Groups seen at least FrequencyThreshold times become new trained regexes appended after the kept
 * ones. Settings and regexes are stored as a versioned gzip stream, which Clone reuses, and
 * training needs an owner document type set beforehand because label setup reads its entities and
 * fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Alnonex.Gavia.Matching;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Keeps one content locator's regex list and settings, and serves the locator, storage and
    /// knowledge-base contracts from that shared state.
    /// </summary>
    public class FormatLocator : IContentLocatorMethod, IMethodStorage, IKnowledgeBaseMethod
    {
        /// <summary>
        /// Used as the registration key in Register, returned by MethodName and LocatorMethodName,
        /// and stamped as LocatorMethod on every match this class creates.
        /// </summary>
        static string _formatLocatorMethodName = "FormatLocator";
        static string _formatLocatorDisplayName = "Format Locator";

        #region Fields

        /// <summary>
        /// Selects where the regex list comes from: the two predefined values make the EntityFormat
        /// setter replace the list with built-in patterns, and AddFormat, RemoveFormatAt,
        /// ClearFormats and MoveFormat throw unless this is CustomRegEx.
        /// </summary>
        private EntityFormat _entityFormat;

        /// <summary>
        /// Copied onto each regex's IsCaseSensitive right before that regex is used for matching,
        /// and onto the kept regexes at the start of training, so a change takes effect on the next
        /// run without rebuilding the list.
        /// </summary>
        private bool _matchingIsCaseSensitive;

        /// <summary>
        /// Ordered list used for matching; manual, predefined, trained and knowledge-base entries
        /// all live here side by side and are told apart only by their own flags such as IsTrained,
        /// IsExcluded and KBID.
        /// </summary>
        private ObservableCollection<CustomRegEx> _customRegEx;
        /// <summary>
        /// Read-only view over the same collection, so readers of Formats see every change while
        /// edits have to go through the methods that enforce the CustomRegEx check.
        /// </summary>
        private ReadOnlyObservableCollection<CustomRegEx> _readOnlyCustomRegEx;

        private Project _ownerProject;

        private DocumentType _ownerDocumentType;
        private ContentLocator _ownerContentLocator;

        private bool _trainWithProject;
        /// <summary>
        /// Set by train and persisted with the properties; GetKBStatistics does not read it and
        /// instead asks whether any regex in the list is trained.
        /// </summary>
        private bool _isTrained;

        /// <summary>
        /// Defaults to 2: a learned pattern needs at least this reference count to become a regex,
        /// and GetMatchingConfidenceFromRegEx uses the same value and its double as the band in
        /// which confidence rises from 0.8 to 1.
        /// </summary>
        private int _frequencyThreshold; // minimum reference count for training regexes

        /// <summary>
        /// Decides in Extract whether text is assembled per sentence, per text line or per text
        /// snippet; it is written by every save but read back only from storage version 8 on.
        /// </summary>
        private FormatSearchScope _searchScope; // scope in which entities are searched

        /// <summary>
        /// Null until PrepareKnowledgeBase creates it; extractTrainingPhrases adds one paragraph
        /// document per paragraph that holds a labelled word, but only while
        /// _createTrainingSnippets is set.
        /// </summary>
        private List<Document> _trainingSnippets;
        private int _trainingDocCountForKB;
        private bool _createTrainingSnippets; // used for snippet creation

        /// <summary>
        /// Written by every save and used as the upper bound accepted on load; streams carrying a
        /// lower version are read with only the fields that version wrote.
        /// </summary>
        internal const int _version = 8;
        /// <summary>
        /// Written first by InternalSaveProperties and compared on load, so a stream of another
        /// kind is rejected with InvalidDataException before any setting is read.
        /// </summary>
        private const uint _magicHeader = 1415181584u;

        #endregion

        /// <summary>
        /// Creates a new FormatLocator instance
        /// </summary>
        public FormatLocator()
        {
            // New instances start in CustomRegEx mode with an empty list, a state that IsDefined
            // reports as not usable yet.
            _entityFormat = EntityFormat.CustomRegEx;
            _customRegEx = new ObservableCollection<CustomRegEx>();
            _readOnlyCustomRegEx = new ReadOnlyObservableCollection<CustomRegEx>(_customRegEx);
            _frequencyThreshold = 2; 
            _matchingIsCaseSensitive = true;

            _trainingSnippets = null;
        }

        #region Properties
        public EntityFormat EntityFormat
        {
            get
            {
                return _entityFormat;
            }
            set
            {
                _entityFormat = value;
                // Choosing a predefined format discards the whole current list, including manual
                // and trained entries, and refills it; choosing CustomRegEx leaves the list as it
                // is, so previously generated predefined patterns stay until they are edited.
                if (_entityFormat == EntityFormat.PredefinedDate)
                {
                    _customRegEx.Clear();

                    // The three date patterns differ only in field order; each accepts '-', space,
                    // '/' or '.' as separator and years 1900 to 2099, so a text like 01-02-2020 is
                    // matched by both the mm-dd-yyyy and the dd-mm-yyyy pattern, each of which
                    // runs separately during extraction.
                    _customRegEx.Add(new CustomRegEx(@"(19|20)\d\d[- /.](0[1-9]|1[012])[- /.](0[1-9]|[12][0-9]|3[01])")); // yyyy-mm-dd
                    _customRegEx.Add(new CustomRegEx(@"(0[1-9]|1[012])[- /.](0[1-9]|[12][0-9]|3[01])[- /.](19|20)\d\d")); // mm-dd-yyyy
                    _customRegEx.Add(new CustomRegEx(@"(0[1-9]|[12][0-9]|3[01])[- /.](0[1-9]|1[012])[- /.](19|20)\d\d")); // dd-mm-yyyy
                }
                if (_entityFormat == EntityFormat.PredefinedAmount)
                {
                    _customRegEx.Clear();
                    
                    // The integer part is either grouped in thousands with commas or ungrouped,
                    // and exactly two decimals follow after '.' or ','; "1,234.56" is taken as
                    // "1,234" plus ".56", and "12,50" as "12" with no thousands group plus ",50".
                    _customRegEx.Add(new CustomRegEx(@"(([1-9]\d{0,2}(,\d{3})*)|(([1-9]\d*)?\d))([\.,]\d\d)"));
                }
            }
        }

        public ReadOnlyObservableCollection<CustomRegEx> Formats
        {
            get
            {
                return _readOnlyCustomRegEx;
            }
        }

        /// <summary>
        /// Checks the current use type and reports if the settings are sufficient for extraction use.
        /// E.g. CustomRegex use requries at least one regex property to be valid.
        /// </summary>
        public bool IsDefined
        {
            // Predefined formats count as defined whatever the list holds, while CustomRegEx needs
            // at least one entry; a list whose entries all have errors or are excluded still
            // counts as defined even though matching will skip every one of them.
            get
            {
                // custom regex requires at least one regex
                if (_entityFormat == EntityFormat.CustomRegEx && _customRegEx.Count > 0
                    || (_entityFormat == EntityFormat.PredefinedAmount || _entityFormat == EntityFormat.PredefinedDate))
                {
                    return true;
                }

                return false;
            }
        }

        public bool IsMatchingCaseSensitive
        {
            get
            {
                return _matchingIsCaseSensitive;
            }
            set
            {
                _matchingIsCaseSensitive = value;
            }
        }

        public bool IsTrained
        {
            get
            {
                return _isTrained;
            }
            set
            {
                _isTrained = value;
            }
        }
        public int FrequencyThreshold
        {
            get
            {
                return _frequencyThreshold;
            }
            set
            {
                _frequencyThreshold = value;
            }
        }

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
        /// Null when no owner content locator is set; the value is stamped as LocatorName on every
        /// match and compared with each entity's SourceLocatorName when training decides which
        /// fields belong to this locator.
        /// </summary>
        internal string ContentLocatorName
        {
            get
            {
                if (_ownerContentLocator != null)
                    return _ownerContentLocator.Name;
                return null;
            }
        }

        private bool AllowMatchOverlap
        {
            get
            {
                // Without an owner the matches fall back to AllowMatchOverlapDefault, which is
                // false.
                return _ownerContentLocator == null ? AllowMatchOverlapDefault : _ownerContentLocator.AllowMatchOverlap;
            }
        }

        private MatchOverlapPriority MatchOverlapPriority
        {
            get
            {
                // Without an owner a default-constructed priority is attached to the matches
                // instead.
                return _ownerContentLocator == null ? new MatchOverlapPriority() : _ownerContentLocator.MatchOverlapPriority;
            }
        }
        #endregion

        public CustomRegEx AddFormat(string newFormat)
        {
            // New regexes go to the end of the list and therefore run after all existing ones; the
            // returned object is the stored one, so later edits to it change matching directly.
            if (_entityFormat != EntityFormat.CustomRegEx)
                throw new ArgumentException("Cannot change regular expressions while EntityFormat != EntityFormat.CustomRegEx");

            CustomRegEx newRegEx = new CustomRegEx(newFormat);
            _customRegEx.Add(newRegEx);

            return newRegEx;
        }

        public void RemoveFormatAt(int formatIndex)
        {
            if (_entityFormat != EntityFormat.CustomRegEx)
                throw new ArgumentException("Cannot change regular expressions while EntityFormat != EntityFormat.CustomRegEx");

            // Index must address an existing entry; -1 or Count raise ArgumentOutOfRangeException
            // before the list is touched.
            if (formatIndex < 0 || formatIndex >= _customRegEx.Count)
                throw new ArgumentOutOfRangeException("formatIndex");

            _customRegEx.RemoveAt(formatIndex);
        }

        public void ClearFormats()
        {
            if (_entityFormat != EntityFormat.CustomRegEx)
                throw new ArgumentException("Cannot change regular expressions while EntityFormat != EntityFormat.CustomRegEx");

            _customRegEx.Clear();
        }

        /// <summary>
        /// Both indexes must address existing entries; ObservableCollection.Move takes the item out
        /// at oldIndex and reinserts it at newIndex, so moving 0 to 2 in [a, b, c] gives [b, c, a]
        /// and changes the order in which matching runs them.
        /// </summary>
        public void MoveFormat(int oldIndex, int newIndex)
        {
            if (_entityFormat != EntityFormat.CustomRegEx)
                throw new ArgumentException("Cannot change regular expressions while EntityFormat != EntityFormat.CustomRegEx");

            if (oldIndex < 0 || oldIndex >= _customRegEx.Count)
                throw new ArgumentOutOfRangeException("oldIndex");

            if (newIndex < 0 || newIndex >= _customRegEx.Count)
                throw new ArgumentOutOfRangeException("newIndex");

            _customRegEx.Move(oldIndex, newIndex);
        }

        #region IContentLocatorMethod Members

        public static string LocatorMethodName
        {
            get
            {
                return _formatLocatorMethodName;
            }
        }

        public string MethodName
        {
            get
            {
                return _formatLocatorMethodName;
            }
        } 

        public string DisplayName
        {
            get { return _formatLocatorDisplayName; }
        }

        public int StorageVersion
        {
            get
            {
                return _version;
            }
        }

        /// <summary>
        /// The casts throw InvalidCastException for an object of another type; training reads
        /// _ownerDocumentType and both training and extraction read _ownerContentLocator, so the
        /// owners are set before Train or Extract is called.
        /// </summary>
        public void SetOwnerProject(object ownerProject)
        {
            _ownerProject = (Project)ownerProject;
        }

        public void SetOwnerDocumentType(object ownerDocumentType)
        {
            _ownerDocumentType = (DocumentType)ownerDocumentType;
        }

        public void SetOwnerContentLocator(object ownerContentLocator)
        {
            _ownerContentLocator = (ContentLocator)ownerContentLocator;
        }

        /// <summary>
        /// The subfield argument is not used; a test run performs a full Extract of the document.
        /// </summary>
        public void ExtractForTest(Document document, String subfieldToTest)
        {
            Extract(document);
        }

        /// <summary>
        /// Nothing is returned: matchFormat attaches each hit to its first matched word, so results
        /// are read from the document's words afterwards. Pages that PageLimitHelper rejects for
        /// this locator are skipped entirely.
        /// </summary>
        public void Extract(Document document)
        {
            foreach (Page page in document.Pages)
            {
                if (PageLimitHelper.CanUsePage(_ownerContentLocator, page, document))
                {
                    // A scope value outside the three handled cases matches nothing on the page.
                    switch(_searchScope)
                    {
                        case FormatSearchScope.Sentence:
                            foreach (Paragraph paragraph in page.Paragraphs)
                            {
                                foreach (Sentence sentence in paragraph.Sentences)
                                {
                                    matchFormat(sentence.Words, ContentLocatorName);
                                }
                            }
                            break;
                        case FormatSearchScope.Textline:
                            // One list is reused for every text line and cleared per line; this is
                            // workable because matchSingleRegularExpression copies the matched
                            // words into new lists before storing them.
                            List<Word> words = new List<Word>();
                            // Words of all snippets in a line are joined into one sequence, so a
                            // regex can span snippet boundaries inside a line but never two lines.
                            foreach (TextLine textLine in page.TextLines)
                            {
                                words.Clear();
                                foreach (TextSnippet textSnippet in textLine.Snippets)
                                {
                                    words.AddRange(textSnippet.Words);
                                }
                                matchFormat(words, ContentLocatorName);
                            }
                            break;
                            // The narrowest scope: each snippet's words are matched on their own,
                            // so a value split across snippets cannot be found.
                            case FormatSearchScope.TextSnippet:
                            foreach (TextLine textLine in page.TextLines)
                            {
                                foreach (TextSnippet textSnippet in textLine.Snippets)
                                {
                                    matchFormat(textSnippet.Words, ContentLocatorName);
                                }                              
                            }
                            break;
                            
                    }
                }
            }
        }

        /// <summary>
        /// Labels the training words first, then sets page limits, then joins documents and
        /// snippets into one learning set. NoEntity returns at once when no field maps to this
        /// locator; NoTrainedWords stops training only when no snippets are given either.
        /// </summary>
        public TrainingResult Train(IList<Document> trainingDocuments, IList<Document> trainingSnippets, TrainingProgressCallback progressCallback)
        {
            TrainingResult tmpRes = initializeTrainingLabels(trainingDocuments);
            if (tmpRes == TrainingResult.NoEntity 
                || (tmpRes == TrainingResult.NoTrainedWords && (trainingSnippets == null || trainingSnippets.Count == 0)))
            {
                return tmpRes;
            }

            // Page limits are derived from the full training documents only, before the snippet
            // documents join the set.
            PageLimitHelper.SetAutomaticPageLimits(_ownerContentLocator, trainingDocuments);
            PageLimitHelper.ReportConflicts(_ownerContentLocator, trainingDocuments);
            PageLimitHelper.InitializePageLimits(_ownerContentLocator, trainingDocuments);

            // The list is sized for both sets; snippets follow the documents, so their phrases
            // come after those of the documents in every later step.
            int cap = trainingDocuments.Count;
            if (trainingSnippets != null) cap += trainingSnippets.Count;

            List<Document> trainingDocs = new List<Document>(cap);
            trainingDocs.AddRange(trainingDocuments);
            if (trainingSnippets != null) trainingDocs.AddRange(trainingSnippets);

            // train always reports Ok, so once the checks above pass, Train reports Ok as well.
            tmpRes = train(trainingDocs);
            return tmpRes;
        }

        /// <summary>
        /// Properties and then regexes go into one gzip stream; the trailing true leaves the
        /// caller's stream open, and the compressed data is complete only once the using block
        /// disposes the GZipStream.
        /// </summary>
        public void Save(Stream outputStream)
        {
            if (outputStream == null)
                throw new ArgumentNullException("outputStream");

            using (GZipStream compressionStream = new GZipStream(outputStream, CompressionMode.Compress, true))
            {
                InternalSaveProperties(compressionStream);
                InternalSaveRegEx(compressionStream);
            }
        }

        /// <summary>
        /// internal part of the Save operation: Saving the properties
        /// </summary>
        /// <param name="stream">stream to save to</param>
        private void InternalSaveProperties(Stream stream)
        {
            // Each writer block passes true so the shared gzip stream survives the writer's
            // disposal and the next block can append to it; the field order here must stay in step
            // with InternalLoadProperties.
            using (BinaryWriter bw = new NCBinaryWriter(stream, Encoding.UTF8, true))
            {
                bw.Write(_magicHeader);
                bw.Write(_version);

                bw.Write((int)_entityFormat);

                bw.Write(_matchingIsCaseSensitive);
                bw.Write(_isTrained);
                bw.Write(_frequencyThreshold);
                bw.Write(_trainWithProject);
                // The scope is written last because it was the last field added; readers of older
                // versions stop before it.
                bw.Write((int)_searchScope);
            }
        }

        /// <summary>
        /// internal part of the Save operation: Saving the regular expressions
        /// </summary>
        /// <param name="stream">stream to save to</param>
        private void InternalSaveRegEx(Stream stream)
        {
            using (BinaryWriter bw = new NCBinaryWriter(stream, Encoding.UTF8, true))
            {
                // Count is read through the read-only view, which covers the same collection the
                // loop enumerates, so the count and the written entries agree.
                bw.Write(_readOnlyCustomRegEx.Count);
                foreach (CustomRegEx cr in _customRegEx)
                {
                    cr.Save(bw);
                }
            }
        }

        /// <summary>
        /// internal part of the Load operation: Loading the properties
        /// </summary>
        /// <param name="stream">stream to load from</param>
        private int InternalLoadProperties(Stream stream)
        {
            int version;
            using (BinaryReader br = new NCBinaryReader(stream, Encoding.UTF8, true))
            {
                uint magicHeader = br.ReadUInt32();
                if (magicHeader != _magicHeader)
                {
                    throw new InvalidDataException(string.Format("Wrong data header ({0}) for format locator detected.", magicHeader));
                }

                version = br.ReadInt32();
                // Versions 1 to _version are accepted; 0, negative and newer values raise
                // InvalidDataException.
                if (version < 1 || version > _version)
                {
                    // ports are not backward compatible between different versions
                    throw new InvalidDataException(string.Format("Invalid version ({0}) for format locator detected.", version));
                }

                // Assigned to the field directly, bypassing the EntityFormat setter, so predefined
                // patterns are not regenerated here; they come back from the stored regex list
                // instead.
                _entityFormat = (EntityFormat)br.ReadInt32();
                // A stored 0 is read as CustomRegEx.
                if ((int)_entityFormat == 0)
                {
                    _entityFormat = EntityFormat.CustomRegEx;
                }

                // Up to version 5 the regex list sat inside the property block, between the entity
                // format and the case flag.
                if (version <= 5)
                {
                    int count = br.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        CustomRegEx cr = new CustomRegEx(br, version);
                        _customRegEx.Add(cr);
                    }
                }

                // Each later version appended fields; a field a stream does not carry keeps its
                // current value, which on a fresh instance is the constructor default (case
                // sensitive, threshold 2).
                if (version >= 2)
                {
                    _matchingIsCaseSensitive = br.ReadBoolean();
                }
                if (version >= 3)
                {
                    _isTrained = br.ReadBoolean();
                    _frequencyThreshold = br.ReadInt32();
                }
                if (version >= 5)
                {
                    _trainWithProject = br.ReadBoolean();
                }
                if (version >= 8)
                {
                    _searchScope = (FormatSearchScope)br.ReadInt32();
                }
            }

            return version;
        }

        /// <summary>
        /// Regexes are appended to whatever the list already holds; nothing is cleared first, so
        /// loading into a fresh instance, as Clone does, yields exactly the stored list.
        /// </summary>
        private void InternalLoadRegularExpressions(Stream stream, int version)
        {
            using (BinaryReader br = new NCBinaryReader(stream, Encoding.UTF8, true))
            {
                int count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    CustomRegEx cr = new CustomRegEx(br, version);
                    _customRegEx.Add(cr);
                }
            }
        }

        /// <summary>
        /// From version 6 the regexes follow in their own block; older streams already filled the
        /// list inside InternalLoadProperties. Owners are not part of the stream and need to be set
        /// again after loading.
        /// </summary>
        public void Load(Stream inputStream)
        {
            if (inputStream == null)
                throw new ArgumentNullException("inputStream");

            using (GZipStream compressionStream = new GZipStream(inputStream, CompressionMode.Decompress, true))
            {
                int version = InternalLoadProperties(compressionStream);
                if (version >= 6)
                {
                    InternalLoadRegularExpressions(compressionStream, version);
                }
            }
        }

        public List<string> Subfields
        {
            get { return null; } // no subfields suppored
        }
        public void InitializeSubfields(IList<string> subfields)
        {
            // not supporting subfields
        }
        public bool SupportsSubfields
        {
            get { return false; } // no subfields supported
        }
        public bool SupportsFieldGroups 
        {
            get { return false; } // no field groups supported
        }
        public bool SupportFieldGroupsInSubfield(string subfieldName)
        {
            return false; // no subfields supported
        }
        public List<string> GetSubfieldFieldGroup(string subfieldName)
        {
            return null; // no subfields supported
        }
        public bool SupportsTraining
        {
            // Training support follows the persisted TrainWithProject flag instead of a fixed
            // value.
            get { return _trainWithProject; }
        }
        public FormatSearchScope SearchScope
        {
            get { return _searchScope; }
            set { _searchScope = value; }
        }
        /// <summary>
        /// No project items are referenced, so the rename and removal hooks below have nothing to
        /// update.
        /// </summary>
        public bool IsProjectItemReferenced(ProjectItemType itemType, string itemName)
        {
            return false;
        }
        public void RemoveReferencedProjectItem(ProjectItemType itemType, string itemName)
        {
            // nothing to do (no dictionaries or regular expressions allowed)
        }

        public void AdjustReferencedProjectItem(ProjectItemType itemType, ProjectItemInformation renameInformation)
        {
            // nothing to do (no dictionaries or regular expressions allowed)
        }

        public ContentLocatorExtractionPhase ExtractionPhase
        {
            get { return ContentLocatorExtractionPhase.Phase1; }
        }
        #endregion

        public bool AllowMatchOverlapDefault
        {
            get
            {
                return false;
            }
        }

        // Register/Factory to create FormatLocator for MethodFactory
        public static void Register()
        {
            // Each factory call creates a fresh instance in CustomRegEx mode with no owners, which
            // the caller then configures.
            MethodFactory.RegisterContentLocatorFactory(_formatLocatorMethodName, _formatLocatorDisplayName, ContentLocatorMethodFactory);
        }

        public static IContentLocatorMethod ContentLocatorMethodFactory()
        {
            return new FormatLocator();
        }

        #region Training

        /// <summary>
        /// Walks every paragraph of each page not marked SkipPage and takes each word labelled by
        /// InitializeTrainingLabels as one training phrase. A phrase fully matched by a kept regex
        /// is counted on that regex and not learned again, so training does not duplicate patterns
        /// the list already has.
        /// </summary>
        internal List<TrainingPhrase> extractTrainingPhrases(IList<Document> trainingDocuments, List<CustomRegEx> excludedRegexes)
        {
            List<TrainingPhrase> result = new List<TrainingPhrase>();
            foreach (Document doc in trainingDocuments)
            {
                string filename = doc.DisplayFilename;
                foreach (Page page in doc.Pages)
                {
                    if (page.SkipPage) continue;
                    foreach (Paragraph paragraph in page.Paragraphs)
                    {
                        bool isEntityInParagraph = false;
                        foreach (Sentence sentence in paragraph.Sentences)
                        {
                            foreach (Word firstWord in sentence.Words)
                            {
                                if (firstWord.TrainedEntityType != null)
                                {
                                    string phrase = firstWord.TrainedEntityType;
                                    if (!isMatchAgainstExcludedRegexes(excludedRegexes, phrase, filename))
                                    {
                                        // entities that are already matched by a manual excluded regex are not added to training phrases
                                        if (!string.IsNullOrEmpty(phrase))
                                        {
                                            result.Add(new TrainingPhrase() { Phrase = phrase, Filename = filename, FirstWord = firstWord });
                                        }
                                    }
                                    // The paragraph is marked even when the phrase was absorbed by
                                    // a kept regex or is empty, so a knowledge-base snippet is
                                    // still created for it.
                                    isEntityInParagraph = true;
                                }
                            }
                        }
                        if (_createTrainingSnippets & isEntityInParagraph)
                        {
                            // for KB creation: also identify training snippets that contain entities
                            Document snippet = doc.CreateDocumentFromParagraph(paragraph);
                            _trainingSnippets.Add(snippet);
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Clears the collected original phrases of each kept regex and aligns its case sensitivity
        /// with the locator, so isMatchAgainstExcludedRegexes counts from an empty list; the same
        /// list instance is returned.
        /// </summary>
        internal static List<CustomRegEx> initializeRegexesForTraining(List<CustomRegEx> excludedCustomRegexes, bool isMatchingCaseSensitive)
        {
            foreach (CustomRegEx cr in excludedCustomRegexes)
            {
                cr.OriginalPhrases = new List<Tuple<string, string>>();
                cr.IsCaseSensitive = isMatchingCaseSensitive;
            }
            return excludedCustomRegexes;
        }

        internal static bool isMatchAgainstExcludedRegexes(List<CustomRegEx> excludedRegexes, string phrase, string filename)
        {
            bool isMatchesExcludedRegexes = false;
            foreach (CustomRegEx excludedRegex in excludedRegexes)
            {
                // Matches come from Regex1 only; a match as long as the whole phrase has to start
                // at 0 and end at its end, so "AB-12" is counted by a regex matching "AB-12" but
                // not by one matching only "12".
                foreach (Match or in excludedRegex.Regex1.Matches(phrase))
                {
                    // regex must match the whole phrase, therefore check the length as well
                    if (or.Length == phrase.Length)
                    {
                        // if phrase matches any excluded regex, it won't be added to result
                        isMatchesExcludedRegexes = true;
                        // The scan over regexes continues after a hit, so a phrase matched in full
                        // by two regexes raises both reference counts and is recorded on both.
                        excludedRegex.TrainingReferenceCount++; // increase ref count
                        excludedRegex.OriginalPhrases.Add(new Tuple<string, string>(phrase, filename));
                        break;
                    }
                }
            }
            return isMatchesExcludedRegexes;
        }

        /// <summary>
        /// Gives each phrase an encoding of identical length, so every encoded position maps to one
        /// original character; "Inv-42" becomes Ⓐⓐⓐ-⓵⓵. Only ASCII letters and digits are replaced,
        /// while accented letters, other digits, spaces and punctuation stay as themselves.
        /// </summary>
        internal static List<StringEnc> createEncodedPhrases(List<TrainingPhrase> phrases)
        {
            /* 
             * 
             * endoding rules:
             * - each Capital Letter (english) is represented by Ⓐ
             * - each lower letter (english) is represented by ⓐ
             * - each digit is represented by ⓵
             * - all other chars are represented as themselves
             */
            List<StringEnc> encodedPhrases = new List<StringEnc>(phrases.Count);
            foreach (TrainingPhrase tph in phrases)
            {
                char[] chs = tph.Phrase.ToCharArray();
                char[] encodedChs = new char[chs.Length];
                for (int i = 0; i < chs.Length; i++)
                {
                    char c = chs[i];
                    if (isUpperEnglish(c))
                    {
                        encodedChs[i] = 'Ⓐ';
                    }
                    else if (isLowerEnglish(c))
                    {
                        encodedChs[i] = 'ⓐ';
                    }
                    else if (isDigit(c))
                    {
                        encodedChs[i] = '⓵';
                    }
                    else
                    {
                        encodedChs[i] = c;
                    }
                }
                encodedPhrases.Add(new StringEnc(tph, new string(encodedChs)));
            }
            return encodedPhrases;
        }

        private static bool isUpperEnglish(char c)
        {
            return c >= 'A' && c <= 'Z';
        }

        private static bool isLowerEnglish(char c)
        {
            return c >= 'a' && c <= 'z';
        }

        private static bool isDigit(char c)
        {
            return c >= '0' && c <= '9';
        }

        private static bool isPunctuation(char c)
        {
            return (char.IsWhiteSpace(c) || char.IsPunctuation(c));
        }

        /// <summary>
        /// True for every character createEncodedPhrases leaves as itself; fillSnippets uses it so
        /// literal characters never join into runs.
        /// </summary>
        internal static bool isNotEncoded(char c)
        {
            return c != 'ⓐ' && c != 'Ⓐ' && c != '⓵';
        }

        /// <summary>
        /// Merges each other member of a letter-pattern cluster into the first one when both have
        /// the same number of digit runs, pairing the runs by position and widening their bounds.
        /// With digit bounds 3..3 on the seed and 2..2 on a member, the seed ends with 2..3, which
        /// convertToRegex writes as \d{2,3}. Merged members are removed from the shared phrase
        /// list.
        /// </summary>
        private static bool mergeLetterCluster(StringEnc seed, List<StringEnc> cluster, List<StringEnc> allEncodedPhrases)
        {
            // A cluster of one has nothing to merge; that phrase stays in the list for the
            // pairwise pass.
            if (cluster.Count < 2) return false;
            var seedSnippets = (from s in seed.Snippets where s.EncCode == '⓵' select s).ToList();
            bool merged = false;
            foreach (var s in cluster)
            {
                if (seed == s) continue;
                var sSnippets = (from ss in s.Snippets where ss.EncCode == '⓵' select ss).ToList();
                // A member with a different number of digit runs is skipped and remains in the
                // phrase list for the pairwise pass.
                if (seedSnippets.Count != sSnippets.Count) continue;

                for (int i = 0; i < seedSnippets.Count; i++)
                {
                    seedSnippets[i].CharCountMin = Math.Min(seedSnippets[i].CharCountMin, sSnippets[i].CharCountMin);
                    seedSnippets[i].CharCountMax = Math.Max(seedSnippets[i].CharCountMax, sSnippets[i].CharCountMax);
                }
                seed.Merge(s);
                allEncodedPhrases.Remove(s);
                merged = true;
            }
            // the letters shared by the whole cluster are kept as literal characters
            if (merged == true)
            {
                // replace each SnippetEnc of letter encoding
                // by a Snippet of its original characters
                List<SnippetEnc> newSnippetList = new List<SnippetEnc>();
                // After a merge every letter run of the seed is split into one-character snippets
                // of the seed's own text, so the letters become literals in the regex while digit
                // runs keep their class and widened bounds; merged members were grouped with the
                // seed only by the letter-pattern key.
                foreach (var snippet in seed.Snippets)
                {
                    if ((snippet.EncCode == 'Ⓐ') || (snippet.EncCode == 'ⓐ'))
                    {
                        foreach (char c in snippet.Original.ToCharArray())
                        {
                            newSnippetList.Add(new SnippetEnc(c, 1, null));
                        }
                    }
                    else
                    {
                        newSnippetList.Add(snippet);
                    }
                }
                seed.Snippets = newSnippetList;
            }

            return merged;
        }

        /// <summary>
        /// Create enc-snippets from encoded phrases (anomalies are handled by SnippetEnc constructor)
        /// </summary>
        /// <param name="encodedPhrases">List of StringEnc containing encode strings</param>
        private static void fillSnippets(List<StringEnc> encodedPhrases)
        {
            // Splits each encoded string into runs: consecutive equal class characters form one
            // snippet with their count and the matching slice of the original, and each literal
            // character is a snippet of its own even when repeated. For "Inv-42" this gives
            // (Ⓐ,1,"I"), (ⓐ,2,"nv"), ('-',1,"-") and (⓵,2,"42").
            foreach (var stringEnc in encodedPhrases)
            {
                string original = stringEnc.Original;
                string enc = stringEnc.Enc;
                // Empty phrases get no snippets.
                if (enc.Length == 0) continue;

                char lastChar = enc[0];
                int charCount = 1;
                int start = 0;

                for (int i = 1; i < enc.Length; i++)
                {
                    char c = enc[i];
                    if (c != lastChar || isNotEncoded(c))
                    {
                        SnippetEnc snip = new SnippetEnc(lastChar, charCount, original.Substring(start, charCount));
                        stringEnc.Snippets.Add(snip);
                        charCount = 1;
                        start = i;
                    }
                    else if (c == lastChar)
                    {
                        charCount++;

                    }
                    lastChar = c;
                }

                // The loop only closes a run when the next character starts a new one, so the
                // final run is closed here.
                stringEnc.Snippets.Add(new SnippetEnc(lastChar, charCount, original.Substring(start, charCount)));
            }
        }

        /// <summary>
        /// Runs two passes: letter-pattern clusters are merged by mergeLetterCluster and moved to
        /// the result, then the remaining phrases are merged pairwise when every snippet has the
        /// same code and a similar length. Both passes change encodedPhrases, the list passed in.
        /// </summary>
        internal static List<StringEnc> mergeEncodedPhrases(List<StringEnc> encodedPhrases, bool isMergingCaseSensitive)
        {
            /*
             * - merge letter clusters with same letter-pattern
             * - simple agglomerative method to merge decoded phrases making use of the encoded snippets of the Enc phrases
             */
            List<StringEnc> result = new List<StringEnc>();
            fillSnippets(encodedPhrases); // each decoded phrase is projected to its enc string snippets


            // cluster the letter clusters of enc phrases  
            Dictionary<string, List<StringEnc>> letterCluster = new Dictionary<string, List<StringEnc>>();
            foreach (var item in encodedPhrases)
            {
                // create snippet encoded phrase with numbers instead of cluster sizes, that means only the alphabetical structure is encoded
                string letterPattern = item.CreateLetterPattern();
                // use or-list with same letter pattern for agglomerative merging
                string key = isMergingCaseSensitive ? letterPattern : letterPattern.ToLower();
                List<StringEnc> orList;
                if (letterCluster.TryGetValue(key, out orList))
                {
                    orList.Add(item);
                }
                else
                {
                    letterCluster.Add(key, new List<StringEnc> { item });
                }
            }

            // Only the phrase list changes inside this loop, not the dictionary, so enumerating
            // its values stays valid; a seed that merged nothing stays in the list for the next
            // pass.
            foreach (List<StringEnc> orList in letterCluster.Values)
            {
                // merge first the letter clusters of phrases
                StringEnc seed = orList[0];
                if (mergeLetterCluster(seed, orList, encodedPhrases))
                {
                    result.Add(seed);
                    // remove the seed from the clusters
                    encodedPhrases.Remove(seed);
                }
            }

            // j runs from the end down to si + 1, so RemoveAt(j) only shifts entries already
            // visited, and the bound Count - 1 is re-read every round as the list shrinks; each
            // seed absorbs every later phrase of the same shape.
            for (int si = 0; si < encodedPhrases.Count - 1; si++)
            {
                StringEnc seedEnc = encodedPhrases[si];
                for (int j = encodedPhrases.Count - 1; j > si; j--)
                {
                    StringEnc sEnc = encodedPhrases[j];
                    // Different snippet counts can never be aligned position by position.
                    if (seedEnc.Snippets.Count != sEnc.Snippets.Count) continue;
                    bool allsame = true;
                    for (int k = 0; k < seedEnc.Snippets.Count; k++)
                    {
                        if (!seedEnc.Snippets[k].EqualsEncCode(sEnc.Snippets[k], isMergingCaseSensitive))
                        {
                            allsame = false;
                            break;
                        }
                    }
                    if (allsame)
                    {
                        bool hasSimilarLengths = true;
                        for (int k = 0; k < seedEnc.Snippets.Count; k++)
                        {
                            if (!seedEnc.Snippets[k].HaveSimilarLength(sEnc.Snippets[k]))
                            {
                                // if the alphabetical encoded structure is the same, we try to merge the
                                // non-alphabetically encoded snippets as well if they have similar length
                                hasSimilarLengths = false;
                                break;
                            }
                        }
                        if (hasSimilarLengths)
                        {
                            // the same: merge the numbers
                            for (int k = 0; k < seedEnc.Snippets.Count; k++)
                            {
                                // Bounds widen per position; a seed run of 2..2 and another of
                                // 4..4 give 2..4.
                                seedEnc.Snippets[k].CharCountMin = Math.Min(seedEnc.Snippets[k].CharCountMin, sEnc.Snippets[k].CharCountMin);
                                seedEnc.Snippets[k].CharCountMax = Math.Max(seedEnc.Snippets[k].CharCountMax, sEnc.Snippets[k].CharCountMax);
                            }
                            // merge the stringEncs: increase the reference counts and merge original texts
                            seedEnc.Merge(sEnc);

                            // now remove this encoded phrase from the list of remaining encoded phrases
                            encodedPhrases.RemoveAt(j);

                        }

                    }
                }
            }

            // finally add the merged decoded phrases to result
            result.AddRange(encodedPhrases);

            return result;
        }

        /// <summary>
        /// Turns each merged phrase whose Count reaches frequencyThreshold into a regex with one
        /// token and an optional quantifier per snippet; with threshold 2, a shape seen only once
        /// produces nothing. Snippets Ⓐ 1..1, ⓐ 2..2, '-' and ⓵ 2..4 yield [A-Z][a-z]{2}, then '-'
        /// as escaped by Regex.Escape, then \d{2,4}.
        /// </summary>
        internal static List<CustomRegEx> convertToRegex(List<StringEnc> sourceEncodedPhrases, int frequencyThreshold)
        {

            List<CustomRegEx> result = new List<CustomRegEx>();


            foreach (StringEnc se in sourceEncodedPhrases)
            {
                if (se.Count >= frequencyThreshold)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (SnippetEnc s in se.Snippets)
                    {
                        if (s.EncCode == 'Ⓐ')
                        {
                            sb.Append(@"[A-Z]");
                        }
                        else if (s.EncCode == 'ⓐ')
                        {
                            sb.Append(@"[a-z]");
                        }
                        else if (s.EncCode == '⓵')
                        {
                            sb.Append(@"\d");
                        }
                        else if (s.EncCode == ' ')
                        {
                            sb.Append(@" ");
                        }
                        else if (s.EncCode == '⦅')
                        {
                            sb.Append(@"(");
                        }
                        else if (s.EncCode == '⦆')
                        {
                            sb.Append(@")");
                        }
                        else
                        {
                            // The codes ⦅ and ⦆ are written as an unescaped group; any other code,
                            // including literal letters from letter clusters, goes through
                            // Regex.Escape so characters like '.' match literally.
                            sb.Append(Regex.Escape(s.EncCode.ToString()));
                        }

                        // No quantifier is written when the maximum is 1; equal bounds give a
                        // fixed {n}, different bounds give {min,max}.
                        if (s.CharCountMax > 1)
                        {
                            sb.Append(@"{");
                            sb.Append(s.CharCountMin.ToString());
                            if (s.CharCountMin != s.CharCountMax)
                            {
                                sb.Append(@",");
                                sb.Append(s.CharCountMax.ToString());
                            }
                            sb.Append(@"}");
                        }
                    }

                    // The new regex is marked trained and gets Count as its reference count, which
                    // drives its confidence and makes the next training run replace it; the merged
                    // originals are copied pair by pair into OriginalPhrases.
                    CustomRegEx cre = new CustomRegEx(sb.ToString());
                    cre.IsTrained = true;
                    cre.TrainingReferenceCount = se.Count;
                    cre.OriginalPhrases = new List<Tuple<string, string>>();
                    foreach (KeyValuePair<string, string> originalContext in se.Originals)
                    {
                        cre.OriginalPhrases.Add(new Tuple<string, string>(originalContext.Key, originalContext.Value));
                    }
                    result.Add(cre);
                }
            }

            return result;
        }

        /// <summary>
        /// Collects entities located by this locator, then extends the set for grouped entities: if
        /// group Invoice has input source Date fed by such an entity, "Invoice.Date" and Invoice
        /// are added. Fields mapped to a collected entity contribute their name, and fields mapped
        /// to such a group contribute "Field.Subfield" for each subfield whose name matches a
        /// mapped source.
        /// </summary>
        private TrainingResult initializeTrainingLabels(IList<Document> trainingDocuments)
        {
            HashSet<string> mappedSingleFields = new HashSet<string>();
            HashSet<string> mappedGroupedFields = new HashSet<string>();
            foreach (EntityType et in _ownerDocumentType.Entities)
            {
                if (!et.IsGroupedEntity && et.SourceLocatorName == ContentLocatorName)
                {
                    mappedSingleFields.Add(et.Name);
                }
            }
            foreach (EntityType et in _ownerDocumentType.Entities)
            {
                if (et.IsGroupedEntity)
                {
                    foreach (EntityGroupInputSource egis in et.EntityGroupInputSources)
                    {
                        foreach (FieldResultMapping frm in egis.FieldResultMappings)
                        {
                            if (mappedSingleFields.Contains(frm.EntityTypeName))
                            {
                                mappedSingleFields.Add(et.Name + "." + egis.Name);
                                mappedGroupedFields.Add(et.Name);
                            }
                        }
                    }
                }
            }

            // NoEntity when no entity is sourced from this locator, even indirectly through a
            // group.
            if (mappedSingleFields.Count == 0) 
                return TrainingResult.NoEntity;

            HashSet<string> fieldTypeNames = new HashSet<string>();
            foreach (FieldType ft in _ownerDocumentType.Fields)
            {
                foreach (FieldResultMapping frm in ft.FieldResultMappings)
                {
                    if (mappedSingleFields.Contains(frm.EntityTypeName))
                    {
                        fieldTypeNames.Add(ft.Name);
                        continue;
                    }
                    else if (mappedGroupedFields.Contains(frm.EntityTypeName))
                    {
                        // this includes the subfields
                        foreach (SubfieldType sft in ft.SubFields)
                        {
                            string sftname = frm.EntityTypeName + "." + sft.Name;
                            if (mappedSingleFields.Contains(sftname))
                            {
                                fieldTypeNames.Add(ft.Name + "." + sft.Name);
                            }
                        }
                    }

                }
            }

            // NoEntity as well when entities exist but no field or subfield maps to them.
            if (fieldTypeNames.Count == 0)
                return TrainingResult.NoEntity;

            if (!InitializeTrainingLabels(trainingDocuments, fieldTypeNames, mappedGroupedFields, mappedSingleFields))
                return TrainingResult.NoTrainedWords;

            return TrainingResult.Ok;
        }

        /// <summary>
        /// Initialize TrainedEntityType on first matching words that reflect the first entity occurrences (no global entities)
        /// </summary>
        /// <param name="trainingDocuments">List of training documents</param>
        private bool InitializeTrainingLabels(IList<Document> trainingDocuments, HashSet<string> fieldNames, HashSet<string> groupedFields, HashSet<string> mappedEntitySubfields)
        {
            // Clears every word's label first, so labels from earlier runs cannot leak into this
            // one, then labels the first word of each matching field or subfield. The three sets
            // are the field names, the grouped entity names and the entity names built by
            // initializeTrainingLabels.
            bool success = false;
            foreach (Document doc in trainingDocuments)
            {
                // clear all first
                foreach (Page page in doc.Pages)
                {
                    foreach (Paragraph paragraph in page.Paragraphs)
                    {
                        foreach (Sentence sentence in paragraph.Sentences)
                        {
                            foreach (Word word in sentence.Words)
                            {
                                word.TrainedEntityType = null;
                            }
                        }
                    }
                }
                foreach (FieldCategory fieldCategory in doc.FieldCategories)
                {
                    if (fieldNames.Contains(fieldCategory.CategoryName))
                    {
                        foreach (Field field in fieldCategory.Fields)
                        {
                            EntityLocation startLocation = field.Locations.FirstOrDefault();
                            // Only the first location of each field is labelled, and |= keeps
                            // success true once any one word received a label.
                            success |= SetWordAsFieldStart(field.Text, startLocation);
                        }
                    }

                    if (groupedFields.Contains(fieldCategory.CategoryName))
                    {
                        foreach (Field field in fieldCategory.Fields)
                        {
                            if (field.HasSubfields)
                            {
                                foreach (Subfield subfield in field.Subfields)
                                {
                                    string sfname = fieldCategory.CategoryName + "." + subfield.Name;
                                    if (fieldNames.Contains(sfname))
                                    {
                                        EntityLocation startLocation = subfield.Locations.FirstOrDefault();
                                        success |= SetWordAsFieldStart(subfield.Text, startLocation);
                                    }
                                }
                            }
                            else
                            {
                                if (mappedEntitySubfields.Contains(field.SourceEntityType))
                                {
                                    EntityLocation startLocation = field.Locations.FirstOrDefault();
                                    success |= SetWordAsFieldStart(field.Text, startLocation);
                                }
                            }
                        }

                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Stores the field text as the label of the first Word among the location's text items;
        /// newlines become spaces and the ends are trimmed, so "\nINV-42\n" becomes "INV-42". A
        /// missing location or a location without words gives false and labels nothing.
        /// </summary>
        private static bool SetWordAsFieldStart(string fieldText, EntityLocation location)
        {
            Word firstWord = null;
            bool success = false;
            if (location != null)
            {
                // get start of formatted text (this must not be a phrase but should be a word)

                firstWord = location.TextItems.FirstOrDefault(t => t is Word) as Word;
            }

            if (firstWord != null)
            {
                firstWord.TrainedEntityType = fieldText.Replace("\n", " ").Trim();
                success = true;
            }
            return success;
        }

        private TrainingResult train(IList<Document> trainingDocuments)
        {
            // get manual regexes

            for (int i = _customRegEx.Count - 1; i >= 0; i--)
            {
                if (_customRegEx[i].IsTrained && !_customRegEx[i].IsExcluded)
                {
                    _customRegEx.RemoveAt(i);
                }
                else if (_customRegEx[i].HasError)
                {
                    _customRegEx.RemoveAt(i);
                }
            }
            // Counts restart so the kept regexes reflect only this run's phrases.
            foreach (CustomRegEx cre in _customRegEx)
            {
                cre.TrainingReferenceCount = 0;
            }


            // The kept entries are manual or excluded trained regexes; they are not regenerated
            // but absorb phrases they already match in full.
            List<CustomRegEx> newCustomRegEx = 
                initializeRegexesForTraining((from CustomRegEx r in _customRegEx where r.IsExcluded || !r.IsTrained
                                              select r).ToList(), _matchingIsCaseSensitive);
            List<TrainingPhrase> tphs = extractTrainingPhrases(trainingDocuments, newCustomRegEx);
            List<StringEnc> encPhrases = createEncodedPhrases(tphs);
            // Merging is always case sensitive here, whatever IsMatchingCaseSensitive says.
            encPhrases = mergeEncodedPhrases(encPhrases, true);

            // New regexes are appended after the kept ones, so manual patterns still run first
            // during extraction.
            foreach (CustomRegEx cre in convertToRegex(encPhrases, _frequencyThreshold))
            {
                _customRegEx.Add(cre);
            }
            IsTrained = true;

            return TrainingResult.Ok;

        }

        #endregion

        #region Matching
        /// <summary>
        /// Builds the text and offset map once and runs each regex over it in list order.
        /// </summary>
        private void matchFormat(IList<Word> words, String contentLocatorName)
        {
            //get sentence from exiting words
            Dictionary<int, int> offsetToIndexMapping = new Dictionary<int, int>();
            String sentenceText = GetTextFromWordList(words, offsetToIndexMapping);

            foreach (var customRegEx in _readOnlyCustomRegEx)
            {
				//match customRegEx
                matchSingleRegularExpression(words, sentenceText, offsetToIndexMapping, customRegEx, contentLocatorName);
            }
        }

        /// <summary>
        /// Maps the start of every word and of every inserted space to a word index, plus the end
        /// to words.Count. For "Total" followed by whitespace and "12.50" without, the text is
        /// "Total 12.50" and the map is {0:0, 5:1, 6:1, 11:2}; the space offset points at the next
        /// word.
        /// </summary>
        internal static String GetTextFromWordList(IList<Word> words, Dictionary<int, int> offsetToIndexMapping)
        {
            StringBuilder sb = new StringBuilder();

            int offset = 0;
            for (int i = 0; i < words.Count; i++)
            {
                Word word = words[i];
                sb.Append(word.Text);

                offsetToIndexMapping.Add(offset, i);
                offset += word.Text.Length;

                if (word.FollowingWhitespaces.Count > 0)
                {
                    sb.Append(" ");
                    offsetToIndexMapping.Add(offset, i + 1);
                    offset += 1;
                }
            }

            offsetToIndexMapping.Add(offset, words.Count);

            return sb.ToString();
        }

        /// <summary>
        /// '\n' is replaced by ' ', which keeps the length, so the offsets taken from each item's
        /// WordOffset and the sentence's TextLength stay valid for the returned text.
        /// </summary>
        internal static String GetTextFromSentence(Sentence sentence, Dictionary<int, int> offsetToIndexMapping)
        {
            // Replacing \n for the sake of backwards compatibility, this can not be done at the .Test level as it would break backwards compat
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < sentence.TextItems.Count; i++)
            {
                TextItem item = sentence.TextItems[i];
                sb.Append(item.Text);
                offsetToIndexMapping.Add(item.WordOffset, i);
            }
            offsetToIndexMapping.Add(sentence.TextLength, sentence.TextItems.Count);
            return sb.ToString().Replace("\n", " ");
        }

        /// <summary>
        /// Skips regexes with errors or marked excluded; excluded ones take part only in training.
        /// Every span found by Regex1 or Regex2 that starts and ends on mapped word offsets becomes
        /// a match on its first word.
        /// </summary>
        private void matchSingleRegularExpression(IList<Word> words, String sentenceText, Dictionary<int, int> offsetToIndexMapping, CustomRegEx customRegEx, String formatName)
        {
            if (customRegEx.HasError)
                return;

            if (customRegEx.IsExcluded)
                return;

            // Set on every call, before Regex1 and Regex2 are read, so the current locator setting
            // applies.
            customRegEx.IsCaseSensitive = _matchingIsCaseSensitive;
            Regex regex = customRegEx.Regex1;
            if (regex  == null) return;

            // Spans from both regexes share one set, keyed by start in the upper 32 bits and
            // length in the lower ones, so a span found by both is handled once; start 6 with
            // length 5 is stored as (6 << 32) | 5.
            var matchedSpans = new HashSet<long>();
            foreach (Match m in regex.Matches(sentenceText))
            {
                matchedSpans.Add(((long)m.Index << 32) | (uint)m.Length);
            }

            regex = customRegEx.Regex2;
            foreach (Match m in regex.Matches(sentenceText))
            {
                matchedSpans.Add(((long)m.Index << 32) | (uint)m.Length);
            }

            foreach (long mm in matchedSpans)
            {
                var startPos = (int)(mm >> 32);
                // (int)mm keeps the low 32 bits, the length, so the example above gives start 6
                // and end 11.
                var endPos = startPos + (int)mm;

                // A span starting or ending inside a word has no map entry and yields null, so
                // only spans aligned to word starts, word ends or the single inserted space
                // survive.
                List<Word> words2 = GetWordsFromOffset(startPos, endPos, offsetToIndexMapping, words);

                if(words2 == null || words2.Count <= 0)
                    continue;

                // extraction adds statistical information (reference count)
                customRegEx.IncrementUsage();

                // The target phrase used to "pick up" this match.
                Word firstWord = null;
                List<Word> matchedWords = new List<Word>();

                foreach (Word word in words2)
                {
                    if(firstWord == null)
                    {
                        firstWord = word;
                    }

                    matchedWords.Add(word);
                }

                // Don't add the match if the first fhraseword entirely contains the match.
                // #1022: The words list contains a phrase where in reality only a single word was matched.
                //        The ContentLocatorMatch was all over the place over several words which is wrong.
                if (firstWord is Phrase && firstWord.Text.Length > (endPos - startPos))
                {
                    // The span is then discarded, although its usage has already been counted.
                    firstWord = null;
                }

                // ignore if no target phrase was found or specified
                if (firstWord != null)
                {
                    ContentLocatorMatch contentLocatorMatch = new ContentLocatorMatch();
                    contentLocatorMatch.Words = matchedWords;
                    contentLocatorMatch.LocatorName = formatName;
                    contentLocatorMatch.LocatorMethod = _formatLocatorMethodName;
                    // Confidence comes from the regex's training reference count and the locator
                    // threshold.
                    contentLocatorMatch.Confidence = GetMatchingConfidenceFromRegEx(customRegEx);
                    // Set AllowMatchOverlap to the behavior of current content locator
                    contentLocatorMatch.AllowMatchOverlap = AllowMatchOverlap;
                    contentLocatorMatch.MatchOverlapPriority = MatchOverlapPriority;

                    // The match is added only when the first word does not already hold one that
                    // ContainsEqualContentLocatorMatch treats as equal.
                    if (!firstWord.ContainsEqualContentLocatorMatch(contentLocatorMatch))
                    {
                        firstWord.AddContentLocatorMatch(contentLocatorMatch);
                    }
                }
            }
        }

        /// <summary>
        /// Untrained regexes and a threshold of 0 or below give 1; a reference count up to the
        /// threshold gives 0.8, one at twice the threshold or more gives 1, and counts in between
        /// lie on the line through both points. With threshold 2 and count 3: m = -0.2 / -2 = 0.1,
        /// c = 1 - 0.1 * 4 = 0.6, so 0.1 * 3 + 0.6 = 0.9.
        /// </summary>
        private double GetMatchingConfidenceFromRegEx(CustomRegEx regEx)
        {
            // Not trained yet
            if (!regEx.IsTrained || _frequencyThreshold <= 0)
            {
                return 1d;
            }

            int refCount = regEx.TrainingReferenceCount;

            // Reference count within threshold tolerance
            if (refCount <= _frequencyThreshold)
            {
                return 0.8;
            }

            // Refcount beyond 2 * threshold
            if (refCount >= 2 * _frequencyThreshold)
            {
                return 1d;
            }
                 
            // Inside threshold tolerance
            double m = (0.8 - 1d) / (_frequencyThreshold - 2 * _frequencyThreshold);
            double c = 1d - m * 2 * _frequencyThreshold;
            return m * refCount + c;
        }

        /// <summary>
        /// Returns the words from the index at startPos up to, but not including, the index at
        /// endPos; with map {0:0, 5:1, 6:1, 11:2}, span 6..11 and span 5..11 both give only
        /// words[1]. Either end missing from the map gives null.
        /// </summary>
        internal static List<Word> GetWordsFromOffset(int startPos, int endPos, Dictionary<int, int> offsetToIndexMapping, IList<Word> words)
        {
            int indexStart = -1;
            int indexEnd = -1;

            // Find all words inside the match
            if (!offsetToIndexMapping.TryGetValue(startPos, out indexStart))
                return null;

            if (!offsetToIndexMapping.TryGetValue(endPos, out indexEnd))
                return null;

            List<Word> words2 = new List<Word>();

            for (int i = indexStart; i < indexEnd; i++)
            {
                words2.Add(words[i]);
            }

            return words2;
        }

        /// <summary>
        /// Same lookup for the text items of a sentence, using a map built by GetTextFromSentence;
        /// either end missing gives null.
        /// </summary>
        internal static List<TextItem> GetTextItemsFromOffset(int startPos, int endPos, Dictionary<int, int> offsetToIndexMapping, Sentence sentence)
        {
            int indexStart = -1;
            int indexEnd = -1;

            // Find all words inside the match
            if (!offsetToIndexMapping.TryGetValue(startPos, out indexStart))
                return null;

            if (!offsetToIndexMapping.TryGetValue(endPos, out indexEnd))
                return null;

            List<TextItem> items = new List<TextItem>();
            for (int i = indexStart; i < indexEnd; i++)
            {
                items.Add(sentence.TextItems[i]);
            }

            return items;
        }

        #endregion

        #region IKnowledgeBaseMethod Members

        public KnowledgeBaseMethodType MethodType
        {
            get {
                return KnowledgeBaseMethodType.ContentLocator; 
            }
        }

        public bool HasSubfields
        {
            get { 
                // no subfields used by this kind of content locator method
                return false;
            }
        }

        public List<KBSubfield> KBSubfields
        {
            get { 
                return null;
            }
        }

        /// <summary>
        /// Turns snippet collection on for one training run over the documents alone, so each
        /// paragraph holding a labelled word is kept as a snippet; a new snippet list replaces any
        /// earlier one, and only TrainingResult.Ok counts as success.
        /// </summary>
        public bool PrepareKnowledgeBase(IList<Document> trainingDocuments, TrainingProgressCallback progressCallback)
        {
            // collect training snippets for potential annotation
            _trainingSnippets = new List<Document>();
            _createTrainingSnippets = true;
            _trainingDocCountForKB = trainingDocuments.Count;
            TrainingResult tRes = Train(trainingDocuments, null, progressCallback);
            _createTrainingSnippets = false;
            return (tRes == TrainingResult.Ok);
        }

        /// <summary>
        /// Clone FormatLocator by saving and reloading
        /// </summary>
        /// <returns></returns>
        public IKnowledgeBaseMethod Clone()
        {
            // A save and load round trip copies settings and regexes into a fresh instance; the
            // owner document type and content locator are attached afterwards because the stream
            // does not hold them.
            FormatLocator cloner = new FormatLocator();
            MemoryStream msSave = new MemoryStream();
            Save(msSave);
            MemoryStream msLoad = new MemoryStream(msSave.ToArray());
            cloner.Load(msLoad);
            cloner.SetOwnerDocumentType(_ownerDocumentType);
            cloner.SetOwnerContentLocator(_ownerContentLocator);
            return cloner;
        }

        /// <summary>
        /// Writes the property block uncompressed and without the regexes; ImportFromKnowledgeBase
        /// reads the same block back with InternalLoadProperties.
        /// </summary>
        public void StoreMethodProperties(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            // should be already initialized and associated (does not serialize the regualar expressions, only the settings and version info)
            InternalSaveProperties(stream);
        }

        /// <summary>
        /// Reports trained when any regex in the list is trained; the training document count is
        /// the one recorded by PrepareKnowledgeBase.
        /// </summary>
        public KnowledgeBaseStatistics GetKBStatistics()
        {
            KnowledgeBaseStatistics stats = new KnowledgeBaseStatistics();
            stats.AverageConflictLevel = 0; // no conflicts
            stats.ExtractionPatternCount = _customRegEx.Count;
            stats.IsTrained = _customRegEx.Any(cre => cre.IsTrained);
            stats.ModelSize = 0; // no underlying model
            stats.TrainingDocumentCount = _trainingDocCountForKB;
            stats.TrainingSnippetCount = 0;
            if (_trainingSnippets != null)
            {
                stats.TrainingSnippetCount = _trainingSnippets.Count;
            }
            return stats;
        }

        public IList<Document> GetTrainingSnippets()
        {
            return _trainingSnippets;
        }

        /// <summary>
        /// A new list holding the same regex objects, so changes to an entry are seen by this
        /// locator too.
        /// </summary>
        public IList<IExtractionPattern> GetExtractionPatterns()
        {
            // can copy over the reference since this function is called for cloner only
            var customRegExList = new List<IExtractionPattern>(_customRegEx.Count);
            customRegExList.AddRange(_customRegEx);
            return customRegExList;
        }

        public void StoreModelData(Stream stream)
        {
            // method not existing
        }

        /// <summary>
        /// The model stream is not read; for property blocks of version 5 or lower, the regexes
        /// stored inside them are appended as well.
        /// </summary>
        public void ImportFromKnowledgeBase(Stream propertyStream, Stream modelStream)
        {
            if (propertyStream == null)
                throw new ArgumentNullException("propertyStream");

            // initializes own properties
            InternalLoadProperties(propertyStream);
        }

        /// <summary>
        /// Indexes the current list by HashCode, keeping the first entry per hash; an incoming
        /// regex with a known hash merges its statistics into that entry, and any other is
        /// appended.
        /// </summary>
        public void MergeExtractionPatterns(IList<IExtractionPattern> extractionPatterns, Dictionary<int, int> fieldIDMapping)
        {
            if (extractionPatterns == null || extractionPatterns.Count == 0)
                return;

            // build up hashbuckets per hashkey
            Dictionary<long, CustomRegEx> regExHashtable = new Dictionary<long, CustomRegEx>();
            for (int i = 0; i < _customRegEx.Count; i++)
            {
                CustomRegEx cr = _customRegEx[i];
                if(!regExHashtable.ContainsKey(cr.HashCode))
                    regExHashtable.Add(cr.HashCode, cr);
            }

            for (int i = 0; i < extractionPatterns.Count; i++)
            {
                // A pattern that is not a CustomRegEx throws, after the earlier patterns of the
                // batch have already been merged or added.
                CustomRegEx cr = extractionPatterns[i] as CustomRegEx;
                if (cr == null)
                    throw new ArgumentException("Invalid extraction pattern passed for merging");

                CustomRegEx matchingRegEx = null;
                if (regExHashtable.TryGetValue(cr.HashCode, out matchingRegEx)) 
                {
                    // try merge if match found
                    matchingRegEx.MergeStatistics(cr);
                }
                else
                {
                    // add new regular expression
                    _customRegEx.Add(cr);
                    // Indexing the newly added entry lets later duplicates in the same batch merge
                    // into it instead of being added twice.
                    regExHashtable.Add(cr.HashCode, cr);
                }
            }
        }

        /// <summary>
        /// KBID 0 is rejected with ArgumentException; entries are checked from the end so RemoveAt
        /// does not shift those still to be visited, and the number removed is returned.
        /// </summary>
        public int RemoveExtractionPatterns(int KBID)
        {
            if (KBID == 0)
                throw new ArgumentException("KBID");


            int nrRemovedItems = 0;
            for (int i = _readOnlyCustomRegEx.Count - 1; i >=0 ; i--)
            {
                if (_readOnlyCustomRegEx[i].KBID == KBID)
                {
                    _customRegEx.RemoveAt(i);
                    nrRemovedItems++;
                }
            }
            return nrRemovedItems;
        }

        /// <summary>
        /// Reads one regex with the caller's storage version, in the same way
        /// InternalLoadRegularExpressions reads each entry.
        /// </summary>
        public IExtractionPattern LoadExtractionPattern(BinaryReader binReader, int version)
        {
            return new CustomRegEx(binReader, version);
        }

        public int ExtractionPatternStorageVersion
        {
            get { return _version; }
        }


        #endregion
    }
}
