namespace Alnonex.Gavia
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using Alnonex.Taldetro.Classification;
    using Alnonex.Taldetro.Classification.Content;

    /// <summary>
    ///  General paragraph Locator Method
    /// 
    ///  This locator is able to:
    ///      Classify entire paragraphs contents (with multiple lines)
    ///      Classify sentences inside paragraphs
    ///      Classify titles (paragraphs with a few words, no point at end, etc.)
    /// 
    /// 
    ///  The origins of this locator are the background translation locators which
    ///  only classified paragraphs and sentences depending on the topic. The 
    ///  classification was based on Alnonex specific classifiers and the corresponding
    ///  locator configuration.
    /// 
    ///  In addition, the titles were also handled by the background translation locators
    ///  and extracted based on heuristics.
    /// 
    ///  For several reasons, we decided to refactor both locator methods into a single
    ///  one, which can include also generic classification algorithms based on the
    ///  Alnonex classifier component. When creating the merge project, we also tried to
    ///  to leave the original locators intact to be able to compare results properly.
    ///  When we are confident that the new locator can perform better than the original
    ///  locators for all classification tasks, it can be adopted.
    /// 
    ///  One important aspect of the merged locator is that it combines paragraph-level
    ///  classification (title data is included in this term) with SA&E training. This 
    ///  leads to a new solution for the training problem of this locator, because during
    ///  runtime, it can either extract based on the paragraph-level classification (using
    ///  the SA&E rule files) or based on the paragraph-level classifiers trained on the fly.
    /// </summary>
    public sealed class ParagraphLocator
        : IContentLocatorMethod, IMethodStorage, IKnowledgeBaseMethod, IDisposable
    {
        /// <summary>
        /// Topic names encountered from the training data
        /// </summary>
        private ObservableCollection<string> _topicNames;

        /// <summary>
        /// Read-only topic names (for public access)
        /// </summary>
        private ReadOnlyObservableCollection<string> _readOnlyTopicNames;

        /// <summary>
        /// Dictionary to find out topic-ID for a given topic name
        /// </summary>
        private Dictionary<string, int> _topicName2ID;
        private int _unknownDocTypeID;

        /// <summary>
        /// Global list of locator method names which will be used as initial for topics
        /// </summary>
        private static string[] _initTopics = new string[] { "DefaultTopic" };

        /// <summary>
        /// The project which owns this locator (irrespective of the method type)
        /// </summary>
        private object _ownerProject;

        /// <summary>
        /// The document type, owner of the content locator configuration containing this locator
        /// </summary>
        private DocumentType _ownerDocumentType;

        /// <summary>
        /// The content locator configuration containing this locator
        /// </summary>
        private ContentLocator _ownerContentLocator;

        /// <summary>
        /// The classification project used for extraction
        /// </summary>
        private Alnonex.Taldetro.Classification.Project _clsProject = null;

        /// <summary>
        /// Processing mode for the locator
        /// </summary>
        private DocumentProcessingMode _documentProcessingMode;

        /// <summary>
        /// Public flag to set if we want to check minimum sizes of the found coherent texts
        /// </summary>
        private bool _checkMinTextSize = true;

        /// <summary>
        /// Public flag to set if we want to check maximum sizes of the found coherent texts
        /// </summary>
        private bool _checkMaxTextSize = true;

        /// <summary>
        /// Configured minimum number of words in text bodies (used if we process paragraphs or trianable titles)
        /// </summary>
        private int _minBodyWordCount = 5;

        /// <summary>
        /// Configured minimum number of lines in text bodies (used if we process paragraphs or trianable titles)
        /// </summary>
        private int _minBodyLineCount = 1;

        /// <summary>
        /// Configured maximum number of lines in text bodies (used if we process  paragraphs or trianable titles)
        /// </summary>
        private int _maxBodyLineCount = 10;

        /// <summary>
        /// Property indicating if prefix match is required or not
        /// </summary>
        private bool _requirePrefixMatch;

        /// <summary>
        /// Property indicating if suffix match is required or not
        /// </summary>
        private bool _requireSuffixMatch;

        /// <summary>
        /// List of configured prefixes for this content locator
        /// </summary>
        private ObservableCollection<ParagraphLocatorPhrase> _prefixList;

        /// <summary>
        /// List of configured suffixes for this content locator
        /// </summary>
        private ObservableCollection<ParagraphLocatorPhrase> _suffixList;

        /// <summary>
        /// Read-only property of the prefix list (for public access)
        /// </summary>
        private ReadOnlyObservableCollection<ParagraphLocatorPhrase> _readOnlyPrefixList;

        /// <summary>
        /// Read-only property of the suffix list (for public access)
        /// </summary>
        private ReadOnlyObservableCollection<ParagraphLocatorPhrase> _readOnlySuffixList;

        /// <summary>
        /// Flag to indicate if the traing process was canceled by the user
        /// If this flag is set, the internal state of the locator must be initialized again
        /// </summary>
        private bool _trainingWasCanceled;

        /// <summary>
        /// Flag to indicate if we want to use project based (runtime training) locator method
        /// </summary>
        private bool _trainWithProject;

        /// <summary>
        /// Flag to indicate if we want to set conflict files after training
        /// </summary>
        private bool _updateConflictFiles;

        /// <summary>
        /// Flag to indicate the user intention that we merge all results with at least 2% confidence
        /// into the locator matches.
        /// </summary>
        private bool _enableMultiTopicResults;

        /// <summary>
        /// Threshold to filter results: no result will be returned which is below the absoluteThreshold
        /// </summary>
        private double _absoluteThreshold = 0.5;

        /// <summary>
        /// Threshold to filter results: the best result must be higher than the difference to the
        /// second-best result raltiveThreshold
        /// </summary>
        private double _relativeThreshold = 0.1;

        /// <summary>
        /// With this flag it can be configured if a unknown result can be counter as a result at all
        /// (best unknown result = no result)
        /// </summary>
        private bool _strictMode = true;

        /// <summary>
        /// Flag to indicate, whether we want to export the training set for debYugging purposes during training
        /// </summary>
        ///
        private bool _exportTrainingSet;

        /// <summary>
        /// List of training snippets, containing all paragraphs/sentences which were recognized as a known topic based
        /// on the training documents
        /// </summary>
        private List<Document> _trainingSnippets;


        /// <summary>
        /// Property holding the number of training documents which are processed using this locator method
        /// </summary>
        private int _trainingDocCountForKB;

        /// <summary>
        /// Flag to indicate if we want to create the training snippets if we are in training mode 
        /// (e.g. during knowledge base creation). We are overwriging the training procedure because 
        /// we want to generate the training snippets.
        /// </summary>
        private bool _createTrainingSnippets;

        /// <summary>
        /// The progress callback used while the classification project is trained
        /// </summary>
        private TrainingProgressCallback _progressCallback;

        /// <summary>
        /// A short info structure which is used during reloading of previously stored locator data
        /// </summary>
        private struct LoadInfo
        {
            /// <summary>
            /// Version and project flag read from the properties block; they decide how the rest of
            /// the stream is read.
            /// </summary>
            public int Version;
            public bool HasClsProject;
        }

        /// <summary>
        /// Class to describe the conflict details which are collected during training.
        /// This class is used to return such details from classification of training documents.
        /// </summary>
        private class PLConflictDetails
        {
            public PLConflictDetails()
            {
            }

            /// <summary>
            /// Get the conflict level which is a normalized double value indicating how high
            /// the potential conflict is
            /// </summary>
            public double ConflictLevel { get; set; }

            /// <summary>
            /// Get the conflict label which is the recognized topic name. It is used for
            /// ConflictLabel information in the XML output.
            /// </summary>
            public string ConflictLabel { get; set; }

            /// <summary>
            /// Get a value indicating if the found conflict is the missing label conflict
            /// </summary>
            public bool IsUnlabeled { get; set; }
        }


        /// <summary>
        /// Class to hold results for quality evaluation
        /// </summary>
        private class TitleExtractionResult
        {
            /// <summary>
            /// Get or set the words of this result
            /// </summary>
            public List<Word> Words { get; set; }

            /// <summary>
            /// The classification for this set of words
            /// </summary>
            public ClassificationResult TopicResult { get; set; }

            /// <summary>
            /// Confidence in this result
            /// </summary>
            public double Confidence { get; set; }

            /// <summary>
            /// Create a new instance of TitleExtractionResult
            /// </summary>
            public TitleExtractionResult()
            {
                Words = new List<Word>();
            }

            /// <summary>
            /// Determine if this result overlaps the given result
            /// </summary>
            /// <param name="other">The other result to check</param>
            /// <returns>True if both results overlap</returns>
            public bool Overlaps(TitleExtractionResult other)
            {
                // Words are expected in reading order: the first word gives the top and the last
                // word the bottom.
                int top1 = this.Words.First().Top;
                int top2 = other.Words.First().Top;
                int bottom1 = this.Words.Last().Bottom;
                int bottom2 = other.Words.Last().Bottom;

                // Candidates that are vertically apart never overlap.
                if (bottom1 < top2 || bottom2 < top1)
                {
                    return false;
                }

                // Vertical overlap alone is not enough: the two must share a Word instance.
                foreach (Word word in this.Words)
                {
                    if (other.Words.Contains(word))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Class to hold results for quality evaluation
        /// </summary>
        private class PLDocumentConflictInfo
        {
            /// <summary>
            /// Create a new instance of a PLDocumentConflictInfo based on the given training document
            /// </summary>
            /// <param name="trainingDocument">The training document</param>
            /// <param name="processingMode">The locator method processing mode</param>
            public PLDocumentConflictInfo(Document trainingDocument, DocumentProcessingMode processingMode)
            {
                // Only the list for the given mode is created; the others stay null.
                // CreateSingleConflictInfo tests for null to pick the mode.
                TrainingDocument = trainingDocument;
                if (processingMode == DocumentProcessingMode.ProcessParagraphs)
                {
                    ParagraphList = new List<KeyValuePair<Alnonex.Taldetro.Classification.Document, Paragraph>>();
                }
                else if (processingMode == DocumentProcessingMode.ProcessSentences)
                {
                    SentenceList = new List<KeyValuePair<Alnonex.Taldetro.Classification.Document, Sentence>>();
                }
                else if (processingMode == DocumentProcessingMode.ProcessTitles)
                {
                    TitleList = new List<KeyValuePair<Alnonex.Taldetro.Classification.Document, TextSnippet>>();
                }
            }

            /// <summary>
            /// Get the training document used for this conflict detection
            /// </summary>
            public Document TrainingDocument
            {
                get;
                private set;
            }

            /// <summary>
            /// Get the paragraph list used to detect training conflicts
            /// </summary>
            public List<KeyValuePair<Alnonex.Taldetro.Classification.Document, Paragraph>> ParagraphList
            {
                get;
                private set;
            }

            /// <summary>
            /// Get the sentence list used to detect training conflicts
            /// </summary>
            public List<KeyValuePair<Alnonex.Taldetro.Classification.Document, Sentence>> SentenceList
            {
                get;
                private set;
            }

            /// <summary>
            /// Get the title list used to detect training conflicts
            /// </summary>
            public List<KeyValuePair<Alnonex.Taldetro.Classification.Document, TextSnippet>> TitleList
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Create a new instance of the ParagraphLocator
        /// </summary>
        public ParagraphLocator()
        {
            _topicNames = new ObservableCollection<string>(_initTopics);
            _readOnlyTopicNames = new ReadOnlyObservableCollection<string>(_topicNames);
            _requirePrefixMatch = false;
            _requireSuffixMatch = false;
            _prefixList = new ObservableCollection<ParagraphLocatorPhrase>();
            _readOnlyPrefixList = new ReadOnlyObservableCollection<ParagraphLocatorPhrase>(_prefixList);
            _suffixList = new ObservableCollection<ParagraphLocatorPhrase>();
            _readOnlySuffixList = new ReadOnlyObservableCollection<ParagraphLocatorPhrase>(_suffixList);
            _trainWithProject = true;
            _updateConflictFiles = true;
            _clsProject = null;
            // Load does not set this value. After loading, extraction and conflict detection rely
            // on the stored project's unknown type having this ID. A freshly trained project sets
            // it in InternalCreateClassificationProject.
            _unknownDocTypeID = 1;
        }

        /// <summary>
        /// Dispose this instance
        /// </summary>
        /// <param name="disposing">True to indicate an explicit dispose call</param>
        private void Dispose(bool disposing)
        {
            // Only the classification project needs releasing. The finalizer passes false and
            // releases nothing.
            if (disposing)
            {
                if (_clsProject != null)
                {
                    _clsProject.Dispose();
                    _clsProject = null;
                }
            }
        }

        /// <summary>
        /// Dispose all resources - dispose the used project instance
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destruct this instance
        /// </summary>
        ~ParagraphLocator()
        {
            Dispose(false);
        }

        /// <summary>
        /// Get the locator method name which is used during registration at the method factory
        /// </summary>
        /// <value>Locator method name</value>
        public static string LocatorMethodName
        {
            get
            {
                return _locatorMethodName;
            }
        }

        /// <summary>
        /// Locator method name (for internal use)
        /// </summary>
        private static string _locatorMethodName = "ParagraphLocator";

        /// <summary>
        /// Locator Display name (for internal use)
        /// </summary>
        private static string _locatorDisplayName = "Paragraph Locator";

        /// <summary>
        /// Get the locator method name which is used during registration at the method factory
        /// </summary>
        /// <value>Locator method name</value>
        public string MethodName
        {
            get
            {
                return _locatorMethodName;
            }
        }

        /// <summary>
        /// Get the locator display name to be used in TaldetroStudio or other applications
        /// </summary>
        /// <value>Display name of this locator</value>
        public string DisplayName
        {
            get
            {
                return _locatorDisplayName;
            }
        }

        /// <summary>
        /// Get the actual storage version of this locator
        /// </summary>
        /// <value>Locator storage version</value>
        public int StorageVersion
        {
            get
            {
                return _version;
            }
        }

        /// <summary>
        /// Extract the locator result for the given document
        /// </summary>
        /// <param name="document"></param>
        public void Extract(Document document)
        {
            // Without a trained or loaded project, extraction adds no matches.
            if (_clsProject == null)
            {
                return;
            }

            InternalExtract(document);
        }

        /// <summary>
        /// The real extraction entry function
        /// </summary>
        /// <param name="document">The document to perform the locator on</param>
        private void InternalExtract(Document document)
        {
            // Go over all pages in the document, we do the processing on a page-by-page manner
            // because only selected pages are used for research.
            foreach (Page page in document.Pages)
            {
                // Only pages allowed by the content locator's page limits are processed.
                if (PageLimitHelper.CanUsePage(_ownerContentLocator, page, document))
                {
                    if (_documentProcessingMode == DocumentProcessingMode.ProcessTitles)
                    {
                        extractTitles(page);
                    }
                    else
                    {
                        // In paragraph/sentence mode we achieve the document object via the 
                        // standard API calls
                        foreach (Paragraph paragraph in page.Paragraphs)
                        {
                            if (paragraph.Sentences.Count == 0)
                            {
                                continue;
                            }

                            if (_documentProcessingMode == DocumentProcessingMode.ProcessParagraphs)
                            {
                                // Paragraphs outside the configured line and word limits are not
                                // classified.
                                if (this.HasValidTextLength(paragraph))
                                {
                                    Alnonex.Taldetro.Classification.Document testDoc = CreateDocumentFromParagraph(paragraph);
                                    ClassificationResult topicResult = ClassifyTestDoc(testDoc, _absoluteThreshold, _relativeThreshold);
                                    if (topicResult != null)
                                    {
                                        StoreTopicResult(paragraph, topicResult);
                                    }
                                }
                            }
                            else
                            {
                                foreach (Sentence sentence in paragraph.Sentences)
                                {
                                    if (this.HasValidTextLength(sentence))
                                    {
                                        Alnonex.Taldetro.Classification.Document testDoc = CreateDocumentFromSentence(sentence);
                                        ClassificationResult topicResult = ClassifyTestDoc(testDoc, _absoluteThreshold, _relativeThreshold);
                                        if (topicResult != null)
                                        {
                                            StoreTopicResult(sentence, topicResult);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void StoreTopicResult(Paragraph paragraph, ClassificationResult topicResult)
        {
            // Callers skip paragraphs without sentences, so this index exists.
            Word firstWord = paragraph.Sentences[0].Words[0];
            string resultName;
            double resultConfidence;

            List<ClassificationResultItem> sortedResults = topicResult.GetSortedResults();
            for (int i = 0; i < sortedResults.Count; i++)
            {
                ClassificationResultItem it = sortedResults[i];
                // The sort order comes from ClassifyTestDoc, which set SortMode before returning
                // the result.
                if (it.DocumentTypeId == _unknownDocTypeID)
                {
                    if (_strictMode)
                    {
                        // In strict mode reaching unknown ends storing. In multi-topic mode this
                        // also drops any lower-ranked topics after it.
                        return;
                    }

                    continue;
                }
                else
                {
                    // Items are sorted by confidence, so the first one below the threshold ends
                    // the walk.
                    if (it.Confidence < _absoluteThreshold)
                    {
                        break;
                    }

                    resultConfidence = it.Confidence;
                    resultName = _clsProject.GetDocumentTypeByID(it.DocumentTypeId).Name;
                    ContentLocatorMatch cm = new ContentLocatorMatch();

                    // For the paragraph mode, all words of the paragraph are stored
                    cm.Words = getAllWords(paragraph);
                    // Example: locator "Body" and topic "Summary" give the match name
                    // "Body.Summary".
                    cm.LocatorName = string.Format("{0}.{1}", ContentLocatorName, resultName);
                    cm.LocatorMethod = LocatorMethodName;
                    cm.Confidence = resultConfidence;
                    cm.AllowMatchOverlap = AllowMatchOverlap;
                    cm.MatchOverlapPriority = MatchOverlapPriority;
                    // The match is attached to the first word of the paragraph.
                    firstWord.AddContentLocatorMatch(cm);
                    // Without multi-topic results, only the best qualifying topic is stored.
                    if (!_enableMultiTopicResults)
                    {
                        break;
                    }
                }
            }
        }

        private void StoreTopicResult(Sentence sentence, ClassificationResult topicResult)
        {
            Word firstWord = sentence.Words[0];
            string resultName;
            double resultConfidence;

            List<ClassificationResultItem> sortedResults = topicResult.GetSortedResults();
            for (int i = 0; i < sortedResults.Count; i++)
            {
                ClassificationResultItem it = sortedResults[i];
                if (it.DocumentTypeId == _unknownDocTypeID)
                {
                    if (_strictMode)
                    {
                        return;
                    }

                    continue;
                }
                else
                {
                    if (it.Confidence < _absoluteThreshold)
                    {
                        break;
                    }

                    resultConfidence = it.Confidence;
                    resultName = _clsProject.GetDocumentTypeByID(it.DocumentTypeId).Name;
                    ContentLocatorMatch cm = new ContentLocatorMatch();
                    // The sentence's words are copied into a new list.
                    cm.Words = new List<Word>(sentence.Words);
                    cm.LocatorName = string.Format("{0}.{1}", ContentLocatorName, resultName);
                    cm.LocatorMethod = LocatorMethodName;
                    cm.Confidence = resultConfidence;
                    cm.AllowMatchOverlap = AllowMatchOverlap;
                    cm.MatchOverlapPriority = MatchOverlapPriority;
                    firstWord.AddContentLocatorMatch(cm);
                    if (!_enableMultiTopicResults)
                    {
                        break;
                    }
                }
            }
        }

        private void StoreTopicResult(List<Word> words, ClassificationResult topicResult)
        {
            string resultName;
            double resultConfidence;

            List<ClassificationResultItem> sortedResults = topicResult.GetSortedResults();
            for (int i = 0; i < sortedResults.Count; i++)
            {
                ClassificationResultItem it = sortedResults[i];
                if (it.DocumentTypeId == _unknownDocTypeID)
                {
                    if (_strictMode)
                    {
                        return;
                    }

                    continue;
                }
                else
                {
                    if (it.Confidence < _absoluteThreshold)
                    {
                        break;
                    }

                    resultConfidence = it.Confidence;
                    resultName = _clsProject.GetDocumentTypeByID(it.DocumentTypeId).Name;
                    // The match is attached to the first word of the candidate.
                    Word firstWord = words.First();
                    ContentLocatorMatch cm = new ContentLocatorMatch();
                    // The candidate's own list is stored in the match.
                    cm.Words = words;
                    cm.LocatorName = string.Format("{0}.{1}", ContentLocatorName, resultName);
                    cm.LocatorMethod = LocatorMethodName;
                    cm.Confidence = resultConfidence;
                    cm.AllowMatchOverlap = AllowMatchOverlap;
                    cm.MatchOverlapPriority = MatchOverlapPriority;
                    firstWord.AddContentLocatorMatch(cm);
                    if (!_enableMultiTopicResults)
                    {
                        break;
                    }
                }
            }
        }

        private List<Word> getAllWords(Paragraph paragraph)
        {
            List<Word> allWords = new List<Word>();

            foreach (Sentence sentence in paragraph.Sentences)
            {
                allWords.AddRange(sentence.Words);
            }

            return allWords;
        }

        private Alnonex.Taldetro.Classification.ClassificationResult
            ClassifyTestDoc(Alnonex.Taldetro.Classification.Document testDoc,
            double absThreshold, double relThreshold)
        {
            _clsProject.ClassifyDocument(testDoc);

            ClassificationResult topicResult =
                testDoc.ClassificationResult;
            if (topicResult == null)
            {
                return null;
            }

            topicResult.SortMode = ClsResultSortMode.SortByConfidence;

            List<ClassificationResultItem> sortedResults = topicResult.GetSortedResults();
            ClassificationResultItem firstValid = null;
            ClassificationResultItem secondValid = null;
            for (int i = 0; i < sortedResults.Count; i++)
            {
                // In non-strict mode the unknown type is skipped, so the best known type is tested
                // even if unknown ranks above it. In strict mode unknown can become firstValid and
                // is then rejected below.
                if (!_strictMode && sortedResults[i].DocumentTypeId == _unknownDocTypeID)
                {
                    continue;
                }

                // Try to find the best two known results
                // (if the first result is the unknown result and the second result is
                // known, we accept it)
                if (firstValid == null)
                {
                    firstValid = sortedResults[i];
                    // With multi-topic results off, the loop keeps going to pick up a second
                    // candidate for the relative-threshold test. With it on, the loop stops here,
                    // secondValid stays null and the relative threshold is never applied.
                    if (!_enableMultiTopicResults)
                    {
                        continue;
                    }

                    break;
                }

                secondValid = sortedResults[i];
                break;
            }

            if (firstValid == null)
            {
                return null;
            }

            if (firstValid.Confidence < absThreshold)
            {
                return null;
            }

            // Only strict mode reaches this with an unknown first result, because non-strict mode
            // skipped unknown items in the loop.
            if (_strictMode && firstValid.DocumentTypeId == _unknownDocTypeID)
            {
                return null;
            }

            if (secondValid != null)
            {
                // Example: best 0.62 and second 0.55 give 0.07, which is below the default
                // relative threshold of 0.1, so the whole result is dropped.
                double confRel = firstValid.Confidence - secondValid.Confidence;
                if (confRel < relThreshold)
                {
                    return null;
                }
            }

            // The full result is returned rather than firstValid. The StoreTopicResult overloads
            // then re-walk the sorted items and apply their own unknown and threshold rules.
            return topicResult;
        }

        /// <summary>
        /// Public interface for the locator-specific content extractor interface implementation
        /// with an additional parameter indicating the subfield to extract
        /// </summary>
        /// <param name="document">Document to be used for extraction</param>
        /// <param name="subfieldToTest">Subfield to test</param>
        public void ExtractForTest(Document document, string subfieldToTest)
        {
            // This is not a full implementation of the testing feature, because it is
            // only called from the content locator instance. A full implementation
            // would have to support train-time/create-time multiple subfield support
            // and multiple subfield support for the knowledge base.
            Extract(document);
        }

        /// <summary>
        /// Helper function to handle  training for paragraph locator and titles locator or
        /// classifier based titles extraction. This function obtains a list of training
        /// documents, loads the markup and trains the classifiers.
        /// </summary>
        /// <param name="trainingDocuments">The list of provided training documents</param>
        /// <param name="trainingSnippets">Processed training snippets</param>
        /// <param name="progressCallback">The progress update delegate</param>
        /// <returns>Indication of the training result</returns>
        public TrainingResult Train(IList<Document> trainingDocuments, IList<Document> trainingSnippets,
            TrainingProgressCallback progressCallback)
        {
            // The flag is reset here, so only a cancel during this run is reported.
            _trainingWasCanceled = false;
            // With no topics there is nothing to train, and the existing project is kept.
            if (_topicNames.Count == 0)
            {
                return TrainingResult.NoField;
            }
            // Labels are cleared and re-set on every word before the training set is built,
            // because CreateClassificationTrainingSet reads TrainedEntityType from the first word
            // of each paragraph, sentence or snippet.
            InitializeTrainingLabels(trainingDocuments);

            // Create training snippets for document pages that have checked attribute UsePage
            // Every document in trainingSnippets contains the training entities for the pages
            // which are obtained from the corresponding training document
            PageLimitHelper.SetAutomaticPageLimits(_ownerContentLocator, trainingDocuments);
            PageLimitHelper.ReportConflicts(_ownerContentLocator, trainingDocuments);
            PageLimitHelper.InitializePageLimits(_ownerContentLocator, trainingDocuments);

            // Build a global list of documents - consisting of the training documents (which are whole 
            // rep documents usually) and the training snippets (which are also entire pages)
            int allTrainingCount = trainingDocuments.Count;
            if (trainingSnippets != null)
            {
                allTrainingCount += trainingSnippets.Count;
            }

            List<Document> mergedTrainingSet = new List<Document>(allTrainingCount);
            mergedTrainingSet.AddRange(trainingDocuments);
            if (trainingSnippets != null)
            {
                mergedTrainingSet.AddRange(trainingSnippets);
            }

            // Create a classification project instance which is used for runtime classification only
            Alnonex.Taldetro.Classification.Project newClsProject = InternalCreateClassificationProject();
            // The project must exist before the training set is created, because creating it
            // rebuilds _topicName2ID and _unknownDocTypeID, which the set creation reads.
            ActiviateClassifierLicense(newClsProject);

            // Create an internal training set and get training conflict information
            List<PLDocumentConflictInfo> conflictInfos = null;
            if (_updateConflictFiles)
            {
                conflictInfos = new List<PLDocumentConflictInfo>();
            }

            // conflictInfos stays null when conflict files are off; in that case no per-document
            // snippet lists are collected.
            Alnonex.Taldetro.Classification.DocumentSet trainingSet = CreateClassificationTrainingSet(mergedTrainingSet, conflictInfos);

            if (_exportTrainingSet)
            {
                InternalExportTrainingSet(trainingSet, newClsProject);
                // The flag is cleared, so the export runs only for the next training.
                _exportTrainingSet = false;
            }


            // The handler forwards progress to _progressCallback and sets _trainingWasCanceled
            // when the callback returns true. The finally block detaches both even if training
            // throws.
            newClsProject.DocumentTrained += _clsProject_DocumentTrained;
            _progressCallback = progressCallback;
            try
            {
                newClsProject.TrainClassification(trainingSet);
            }
            finally
            {
                _progressCallback = null;
                newClsProject.DocumentTrained -= _clsProject_DocumentTrained;
            }

            // Replace old project with the new one
            _clsProject = newClsProject;

            // Create conflict information for training documents
            if (_updateConflictFiles)
            {
                // The conflict group is named after the content locator, so each locator keeps its
                // own group in a document's conflict info. This step needs the new project to be
                // assigned already, because DetectTrainingConflict classifies with _clsProject.
                string conflictGroupName = ContentLocatorName;
                CreateConflictInformation(conflictInfos, conflictGroupName, progressCallback);
            }

            // After a cancel the new project has still replaced the old one and conflict
            // information has still been written; only the result code differs.
            if (_trainingWasCanceled)
            {
                return TrainingResult.Cancelled;
            }

            return TrainingResult.Ok;
        }

        private void CreateConflictInformation(List<PLDocumentConflictInfo> conflictInfos, string conflictGroupName, TrainingProgressCallback progressCallback)
        {
            int conflictInfoIndex = 0;
            foreach (PLDocumentConflictInfo docInfo in conflictInfos)
            {
                if (progressCallback != null)
                {
                    // Progress is reported before each document is processed, so the last report
                    // shows count - 1.
                    progressCallback("Detecting training set conflicts", TrainingProgressStatus.PrepareDocuments,
                                    conflictInfoIndex, conflictInfos.Count);
                }

                CreateSingleConflictInfo(docInfo, conflictGroupName);
                conflictInfoIndex++;
            }
        }

        private void CreateSingleConflictInfo(PLDocumentConflictInfo documentConflictInfo, string conflictGroupName)
        {
            ConflictInfo documentInfo = null;
            ConflictGroup conflictGroup = null;
            Document trainingDoc = documentConflictInfo.TrainingDocument;
            bool modified = false;
            bool existingConflictInfo = false;

            // Load already existing conflict information
            documentInfo = trainingDoc.LoadConflictInfo();
            // Without an existing file, documentInfo stays null until the first conflict word
            // appears, so documents without conflicts get no new file.
            if (documentInfo != null)
            {
                conflictGroup = documentInfo.GetGroupByName(conflictGroupName);
                if (conflictGroup == null)
                {
                    conflictGroup = new ConflictGroup(conflictGroupName);
                    documentInfo.AddGroup(conflictGroup);
                }
                else
                {
                    // Items the user did not ignore are removed before new ones are added, so
                    // repeated training does not pile up stale conflicts. modified is set so the
                    // cleaned group is saved even if no new conflict appears.
                    conflictGroup.CleanNonIgnoredItems();
                    modified = true;
                }

                existingConflictInfo = true;
            }

            // Conflict detection for paragraph based training
            if (documentConflictInfo.ParagraphList != null)
            {
                foreach (KeyValuePair<Alnonex.Taldetro.Classification.Document, Paragraph> kvp in documentConflictInfo.ParagraphList)
                {
                    // Detect conflicting classification result information for the examined snippet
                    PLConflictDetails conflictDetails = DetectTrainingConflict(kvp.Key);
                    if (conflictDetails == null)
                    {
                        // no conflict detected
                        continue;
                    }

                    // Set conflict information on all words in the snippet
                    // Use the first sentence only, because we are in paragraph processing mode
                    Sentence paragraphSentence = kvp.Value.Sentences[0];
                    // In paragraph mode only words on the first text line of the first sentence
                    // are marked, and only words with TextType.Letters.
                    Word firstWord = paragraphSentence.Words[0];
                    for (int wordIdx = 0; wordIdx < paragraphSentence.Words.Count; wordIdx++)
                    {
                        Word currWord = paragraphSentence.Words[wordIdx];
                        // Marking stops at the first word on a different text line; later lines of
                        // the snippet get no conflict item.
                        if (currWord.TextLineIndex != firstWord.TextLineIndex)
                        {
                            break;
                        }

                        // Only paragraph mode filters by TextType; the sentence and title branches
                        // below mark every word on the first line.
                        if (currWord.TextType == TextType.Letters)
                        {
                            // Check if the conflict was ignored previously by the user. In this case, do not create this
                            // actual conflict info.
                            if (conflictGroup != null && conflictGroup.ContainsIgnoredWordId(currWord.ID))
                            {
                                continue;
                            }

                            // The group is created lazily here. Ignored word IDs can only be
                            // checked when a group was loaded, so with a new file every word on
                            // the line is marked.
                            if (documentInfo == null)
                            {
                                documentInfo = new ConflictInfo();
                                conflictGroup = new ConflictGroup(conflictGroupName);
                                documentInfo.AddGroup(conflictGroup);
                            }

                            ConflictItem ci = new ConflictItem(currWord.ID, conflictDetails.ConflictLevel, conflictDetails.ConflictLabel, conflictDetails.IsUnlabeled);
                            conflictGroup.AddConflictItem(ci);
                            modified = true;
                        }
                    }
                }
            }

            // Conflict detection for sentence based training
            if (documentConflictInfo.SentenceList != null)
            {
                foreach (KeyValuePair<Alnonex.Taldetro.Classification.Document, Sentence> kvp in documentConflictInfo.SentenceList)
                {
                    PLConflictDetails conflictDetails = DetectTrainingConflict(kvp.Key);
                    if (conflictDetails == null)
                    {
                        // no conflict detected
                        continue;
                    }

                    Sentence currSentence = kvp.Value;
                    Word firstWord = currSentence.Words[0];
                    for (int wordIdx = 0; wordIdx < currSentence.Words.Count; wordIdx++)
                    {
                        Word currWord = currSentence.Words[wordIdx];
                        if (currWord.TextLineIndex != firstWord.TextLineIndex)
                        {
                            break;
                        }

                        // Check if the conflict was ignored previously by the user. In this case, do not create this
                        // actual conflict info.
                        if (conflictGroup != null && conflictGroup.ContainsIgnoredWordId(currWord.ID))
                        {
                            continue;
                        }

                        if (documentInfo == null)
                        {
                            documentInfo = new ConflictInfo();
                            conflictGroup = new ConflictGroup(conflictGroupName);
                            documentInfo.AddGroup(conflictGroup);
                        }

                        ConflictItem ci = new ConflictItem(currWord.ID, conflictDetails.ConflictLevel, conflictDetails.ConflictLabel, conflictDetails.IsUnlabeled);
                        conflictGroup.AddConflictItem(ci);
                        modified = true;
                    }
                }
            }

            // Conflict detection for title based training
            if (documentConflictInfo.TitleList != null)
            {
                foreach (KeyValuePair<Alnonex.Taldetro.Classification.Document, TextSnippet> kvp in documentConflictInfo.TitleList)
                {
                    PLConflictDetails conflictDetails = DetectTrainingConflict(kvp.Key);
                    if (conflictDetails == null)
                    {
                        // no conflict detected
                        continue;
                    }

                    TextSnippet currSnippet = kvp.Value;
                    Word firstWord = currSnippet.Words[0];
                    for (int wordIdx = 0; wordIdx < currSnippet.Words.Count; wordIdx++)
                    {
                        Word currWord = currSnippet.Words[wordIdx];
                        if (currWord.TextLineIndex != firstWord.TextLineIndex)
                        {
                            break;
                        }

                        // Check if the conflict was ignored previously by the user. In this case, do not create this
                        // actual conflict info.
                        if (conflictGroup != null && conflictGroup.ContainsIgnoredWordId(currWord.ID))
                        {
                            continue;
                        }

                        if (documentInfo == null)
                        {
                            documentInfo = new ConflictInfo();
                            conflictGroup = new ConflictGroup(conflictGroupName);
                            documentInfo.AddGroup(conflictGroup);
                        }

                        ConflictItem ci = new ConflictItem(currWord.ID, conflictDetails.ConflictLevel, conflictDetails.ConflictLabel, conflictDetails.IsUnlabeled);
                        conflictGroup.AddConflictItem(ci);
                        modified = true;
                    }
                }
            }


            // Remove old stale files and modify data if required
            if (existingConflictInfo)
            {
                // An existing file whose groups ended up empty is deleted rather than saved empty.
                if (documentInfo.IsEmpty())
                {
                    // The document info is empty and has to be deleted
                    trainingDoc.DeleteConflictInfo();
                    return;
                }
            }

            // modified is false only when there was no existing file and no conflict was found;
            // nothing is written then.
            if (modified)
            {
                trainingDoc.SaveConflictInfo(documentInfo);
            }
        }

        private PLConflictDetails DetectTrainingConflict(Alnonex.Taldetro.Classification.Document document)
        {
            // AssignedDocumentTypeId was set from _topicName2ID or _unknownDocTypeID when the
            // training set was built. It is used both as a type ID and as an index into the
            // indexed results.
            int labelIndex = document.AssignedDocumentTypeId;

            _clsProject.ClassifyDocument(document);
            ClassificationResult result = document.ClassificationResult;
            if (result == null)
            {
                return null;
            }

            // Get raw results which are indexed
            List<ClassificationResultItem> indexedResults = result.GetIndexedResults();
            double targetTopicConf = 0;
            double unlabeledConf = 0;
            double conflictConf = 0;
            int conflictId = 0;

            // Indexed results are addressed by document type ID. A label outside the list leaves
            // the target confidence at 0, so any conflict above the threshold counts.
            if (labelIndex < indexedResults.Count)
            {
                targetTopicConf = indexedResults[labelIndex].Confidence;
            }

            if (_unknownDocTypeID < indexedResults.Count)
            {
                unlabeledConf = indexedResults[_unknownDocTypeID].Confidence;
            }

            // Get first sorted results - the conflict info class is only storing one conflict
            // which is by definition the best conflict
            // Note, the unlabeled may not be included in this list (hence use the sorted version)
            List<ClassificationResultItem> sortedResults = result.GetSortedResults();

            // The first sorted item that is neither the label nor unknown is the strongest
            // competing topic; only that one is reported.
            for (int i = 0; i < sortedResults.Count; i++)
            {
                if (sortedResults[i].DocumentTypeId != labelIndex && sortedResults[i].DocumentTypeId != _unknownDocTypeID)
                {
                    conflictConf = sortedResults[i].Confidence;
                    conflictId = sortedResults[i].DocumentTypeId;
                    break;
                }
            }

            // Check for significant unlabeled conflict (missing label)
            const double threshold = 0.5;

            // Currently, we calculate conflicts only if the confidence of the classification result
            // is accepted and there is a conflict result
            if (labelIndex == _unknownDocTypeID && conflictConf > threshold)
            {
                // We have a significant unlabeled detection which we report as a missing label
                if (conflictConf > unlabeledConf)
                {
                    // A snippet labeled unknown whose best known topic exceeds both 0.5 and the
                    // unknown confidence is reported as a missing label. Example: unknown 0.3 and
                    // Summary 0.6 give IsUnlabeled with level 0.6.
                    PLConflictDetails unlabeledConflict = new PLConflictDetails();
                    unlabeledConflict.IsUnlabeled = true;
                    unlabeledConflict.ConflictLevel = conflictConf;
                    unlabeledConflict.ConflictLabel = _clsProject.GetDocumentTypeByID(conflictId).Name;
                    return unlabeledConflict;
                }
            }
            else
            {
                // Check for regular conflict
                // Make sure this is supported by the confidence in this snippet
                if (targetTopicConf < conflictConf && conflictConf > threshold)
                {
                    // For a labeled snippet, a conflict needs a competing topic above 0.5 that
                    // also beats the labeled topic. Example: label 0.4 and other 0.7 give a
                    // conflict with level 0.7.
                    PLConflictDetails conflict = new PLConflictDetails();
                    conflict.IsUnlabeled = false;
                    conflict.ConflictLevel = conflictConf;
                    conflict.ConflictLabel = _clsProject.GetDocumentTypeByID(conflictId).Name;
                    return conflict;
                }
            }

            // No conflict is returned when no competitor passes 0.5, or when the label still wins.
            return null;
        }

        private void InternalExportTrainingSet(
            DocumentSet trainingSet,
            Alnonex.Taldetro.Classification.Project newClsProject)
        {
            string tempPath = Path.GetTempPath();
            tempPath = Path.Combine(tempPath, "ExportedTrainingSet");
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            // Export individual document types
            List<int> docTypeIDs = trainingSet.GetAllDocumentTypeIDs();
            // Each type gets a subfolder named after the topic; RenameTopic rejects path-invalid
            // characters, which keeps these names usable as folder names.
            foreach(int docTypeID in docTypeIDs)
            {
                string topicName = newClsProject.GetDocumentTypeByID(docTypeID).Name;
                string topicPath = Path.Combine(tempPath, topicName);
                ExportSingleDocTypeTrainingSet(topicPath, trainingSet.GetDocumentsByDocumentTypeID(docTypeID));
            }
        }

        private void ExportSingleDocTypeTrainingSet(string topicPath, List<Alnonex.Taldetro.Classification.Document> documents)
        {
            if (!Directory.Exists(topicPath))
            {
                Directory.CreateDirectory(topicPath);
            }

            for (int i = 0; i < documents.Count; i++)
            {
                // Example: the first document becomes 000000.txt. Existing files with the same
                // name are overwritten.
                string exportName = string.Format("{0}.txt", i.ToString("000000"));
                exportName = Path.Combine(topicPath, exportName);

                Alnonex.Taldetro.Classification.Document doc = documents[i];

                // Assume we have a single page
                using (StreamWriter sw = new StreamWriter(exportName, false, Encoding.Unicode))
                {
                    // Only page 0 is written; the documents created in this class always have
                    // exactly one page.
                    sw.WriteLine(doc.Pages[0].GetPageText());
                }
            }
        }

        private void extractTitles(Page page)
        {
            // With the maximum size check off, up to 10 lines are still tried per snippet.
            int maxLineCount = _checkMaxTextSize ? _maxBodyLineCount : 10;
            int titleStartTextLineIndex = 0, titleEndTextLineIndex = 0, titleAlphaWordCount = 0;
            List<TitleExtractionResult> results = new List<TitleExtractionResult>();

            // Go over all text lines and extract those text snippets that could be titles.
            // There are two approaches: 
            // i) The simple approach creates a single feature set from each title candidate.
            // ii) The way more complext, but also more acurrate way is to create additional feature sets based on 
            // the title candidate by omitting one text from the beginning and end of the candidate.
            // Tests confirm that way ii is way better than option i.
            for (int textLineIndex = 0; textLineIndex < page.TextLines.Count; textLineIndex++)
            {
                // Every snippet of every line starts its own candidate, so candidates from
                // neighbouring lines can share words; they are merged after this loop.
                foreach (TextSnippet snippet in page.TextLines[textLineIndex].Snippets)
                {
                    // Multiple title candidates could be created per snippet depending on the config options.
                    // The results are stored separately for evaluation. The maximal level of the classifier
                    // from all candidates is applied to the candidate. 
                    List<TitleExtractionResult> snippetResults = null;

                    // Use itemCount to skip analysis of identical text line counts
                    int itemCount = -1;

                    // -- FEAT: This algorithm does not use the min line count.

                    // For all possible body size to analyze, create features and classify these features. If the
                    // classifier returns a positive result, then save the feature string for further evaluation.
                    // Most important is that only one snippet is part of the training document - the snippet under evaluation.
                    // Further text lines directly before or after the snippet under evaluation are never part of this snippet.
                    for (int maxTextLineCount = 1; maxTextLineCount <= maxLineCount; maxTextLineCount++)
                    {
                        List<Word> words = new List<Word>();
                        // The out values arrive in the order last text line, total word count,
                        // letter word count. titleEndTextLineIndex therefore gets the last
                        // consumed text line, titleStartTextLineIndex gets the total word count,
                        // and titleAlphaWordCount gets the count of words with TextType.Letters.
                        string titleWords = CreateFeaturesForTitle(snippet, textLineIndex, maxTextLineCount, false,
                            words, out titleEndTextLineIndex, out titleStartTextLineIndex,
                            out titleAlphaWordCount, out string plainTitleWords);

                        // Go out if the size extension does not reach any new words
                        if ((itemCount == titleEndTextLineIndex) || (titleAlphaWordCount == 0))
                        {
                            // Growing stops once an extra allowed line adds no new line, or when
                            // there are no letter words at all.
                            break;
                        }

                        // itemCount holds the last line index from the previous iteration for the
                        // check above.
                        itemCount = titleEndTextLineIndex;

                        // Run quick 'gate' classification. This is only to reduce training/classification time.
                        // If this returns null, this result is not accepted anyway.
                        Alnonex.Taldetro.Classification.Document docForGateClassification = CreateDocumentFromTitle(plainTitleWords);
                        // The gate classifies only the plain words, with an absolute threshold of
                        // 0.3 and no relative threshold. A null result stops growing this
                        // candidate, so larger line counts are never tried.
                        ClassificationResult gateResult = ClassifyTestDoc(docForGateClassification,
                            0.3, 0.0);
                        if (gateResult == null)
                        {
                            break;
                        }

                        // The minimum word check runs after the gate, so a too-short candidate
                        // does not stop the loop. The next iteration may add lines and reach the
                        // minimum.
                        if (_checkMinTextSize && titleAlphaWordCount < _minBodyWordCount)
                        {
                            continue;
                        }

                        Alnonex.Taldetro.Classification.Document docForFullClassification = CreateDocumentFromTitle(titleWords);
                        // Half the configured threshold is used here, for example 0.25 for the
                        // default 0.5. StoreTopicResult later applies the full threshold, so a
                        // candidate kept here can still produce no match.
                        ClassificationResult fullResult = ClassifyTestDoc(docForFullClassification,
                            _absoluteThreshold/2, 0.0);
                        // A null result also stops growth, as with the gate.
                        if (fullResult == null || words.Count == 0)
                        {
                            break;
                        }


                        if (snippetResults == null)
                        {
                            snippetResults = new List<TitleExtractionResult>();
                        }

                        // Get second confidence (first one is unlabeled (unknown))
                        double secondConfidence = fullResult.GetSortedResults().Where(x => x.DocumentTypeId != _unknownDocTypeID).First().Confidence;
                        // A non-null full result always has at least one known item: in strict
                        // mode its best item is known, and in non-strict mode firstValid was
                        // known. So First() finds an item, and this value is the best known
                        // confidence.
                        snippetResults.Add(new TitleExtractionResult() { Words = words, TopicResult = fullResult, Confidence = secondConfidence});
                    }

                    if (snippetResults != null && snippetResults.Count > 0)
                    {
                        // Note that multiple results per snippet (created from different text lines) have to be resolved.
                        // The resolution is done separately from the resolution of lines spanning multiple text lines.
                        TitleExtractionResult oneResult = ResolveOverlappingResults(snippetResults);
                        // Each snippet adds at most one candidate, chosen among its line-count
                        // variants.
                        results.Add(oneResult);
                    }
                }
            }

            // Now the full set of found candidates is analyzed, and those results that are
            // overlapping become resolved. It is not allowed that two matches overlap in any way!
            if (results.Count > 0)
            {
                List<TitleExtractionResult> overlapResolvedResults = new List<TitleExtractionResult>(results.Count);
                // Candidates are ordered by confidence, highest first, and ties favour fewer
                // words. Each entry then absorbs every later entry it overlaps.
                results = results.OrderByDescending(x => x.Confidence).ThenBy(x => x.Words.Count).ToList();
                for(int resIdx = 0; resIdx < results.Count; resIdx++)
                {
                    List<TitleExtractionResult> overlappingResults = new List<TitleExtractionResult>(2);

                    // Remove from the back to keep wanted indeces
                    for (int secIdx = results.Count - 1; secIdx > resIdx; secIdx--)
                    {
                        // Walking backwards keeps the indices of entries not yet visited valid
                        // while overlapping ones are removed.
                        if (results[resIdx].Overlaps(results[secIdx]))
                        {
                            overlappingResults.Add(results[secIdx]);
                            results.RemoveAt(secIdx);
                        }
                    }

                    // The new list holds the independent matches
                    if (overlappingResults.Count == 0)
                    {
                        overlapResolvedResults.Add(results[resIdx]);
                    }
                    else
                    {
                        // This overlapping results set gets all results added that are consecutive
                        overlappingResults.Add(results[resIdx]);
                        // The winner of an overlap group is chosen by ResolveOverlappingResults,
                        // not by the sort order above, so a lower-ranked but longer candidate can
                        // win.
                        TitleExtractionResult oneResult = ResolveOverlappingResults(overlappingResults);
                        overlapResolvedResults.Add(oneResult);
                    }
                }

                // Write content locator matches
                foreach (TitleExtractionResult overlapFreeResult in overlapResolvedResults)
                {
                    // Surviving candidates are written through the word-list overload, which
                    // applies the full absolute threshold and strict mode.
                    StoreTopicResult(overlapFreeResult.Words, overlapFreeResult.TopicResult);
                }
            }
        }



        /// <summary>
        /// Resole the best candiates for title-type classification results occuring for the same title candidate
        /// </summary>
        /// <param name="results">The candidates</param>
        /// <returns>The best candidate</returns>
        private static TitleExtractionResult ResolveOverlappingResults(List<TitleExtractionResult> results)
        {
            // The list passed in is sorted in place.
            results.Sort((TitleExtractionResult lft, TitleExtractionResult rgt) =>
            {
                return rgt.Confidence.CompareTo(lft.Confidence);
            });

            // Allow a tolerance of 0.05 to the best one
            double topConfidence = results[0].Confidence;
            // Example: confidences 0.82, 0.79 and 0.70 keep 0.82 and 0.79, because the cut-off is
            // 0.77. Of those, the one with more words wins.
            List<TitleExtractionResult> topResults = results.Where(res => (res.Confidence >= (topConfidence - 0.05))).ToList();
            // List.Sort is not stable, so the winner among candidates with equal word counts is
            // not fixed.
            topResults.Sort((TitleExtractionResult lft, TitleExtractionResult rgt) =>
            {
                return rgt.Words.Count.CompareTo(lft.Words.Count);
            });

            return topResults[0];
        }

        private DocumentSet ReduceNegativeSamples(DocumentSet trainingSet)
        {
            // Search for unknown documents
            int unknownCount = 0;
            int realTopicCount = 0;
            List<int> docTypeIDs = trainingSet.GetAllDocumentTypeIDs();
            foreach (int docTypeID in docTypeIDs)
            {
                List<Alnonex.Taldetro.Classification.Document> allDocs = trainingSet.GetDocumentsByDocumentTypeID(docTypeID);
                
                if (docTypeID == _unknownDocTypeID)
                {
                    unknownCount = allDocs.Count;
                }
                else
                {
                    realTopicCount += allDocs.Count;
                }
            }

            // No need to reduce anything
            if (unknownCount < (realTopicCount * 20))
            {
                // Up to 20 unknown samples per topic sample are kept unchanged.
                return trainingSet;
            }


            // Create new training set with a limited number of unknown doucments:
            // There are 20 negative samples per every positive ones
            DocumentSet retSet = new DocumentSet();
            foreach (int docTypeID in docTypeIDs)
            {
                if (docTypeID == _unknownDocTypeID)
                {
                    int maxAllowedSamples = realTopicCount * 20;
                    // Every nth unknown sample is kept. Example: 10 topic samples and 500 unknown
                    // give a limit of 200 and a stride of 2, so 250 are kept. Integer division can
                    // keep more than the limit.
                    int doubles = unknownCount / maxAllowedSamples;
                    List<Alnonex.Taldetro.Classification.Document> allDocs = trainingSet.GetDocumentsByDocumentTypeID(docTypeID);
                    int i = 0;
                    while(i < allDocs.Count)
                    {
                        Alnonex.Taldetro.Classification.Document doc = allDocs[i];
                        retSet.AddDocument(doc);
                        i += doubles;
                    }

                    unknownCount = trainingSet.GetDocumentsByDocumentTypeID(docTypeID).Count;
                }
                else
                {
                    foreach (Alnonex.Taldetro.Classification.Document doc in trainingSet.GetDocumentsByDocumentTypeID(docTypeID))
                    {
                        retSet.AddDocument(doc);
                    }
                }
            }

            return retSet;
        }

        private Alnonex.Taldetro.Classification.DocumentSet CreateClassificationTrainingSet(
            List<Document> mergedTrainingSet, List<PLDocumentConflictInfo> conflictInfos)
        {
            Alnonex.Taldetro.Classification.DocumentSet set = new Alnonex.Taldetro.Classification.DocumentSet();
            for (int candIdx = 0; candIdx < mergedTrainingSet.Count; candIdx++)
            {
                Document trainingDoc = mergedTrainingSet[candIdx];
                // One conflict info is built per training document and snippet document, in merged
                // order.
                PLDocumentConflictInfo conflictInfo = CreateClassificationTrainingSet(trainingDoc, set);
                if(conflictInfos != null)
                {
                    conflictInfos.Add(conflictInfo);
                }
            }

            return set;
        }

        private PLDocumentConflictInfo CreateClassificationTrainingSet(Document trainingDoc, DocumentSet trainingDocSet)
        {
            PLDocumentConflictInfo docInfo = new PLDocumentConflictInfo(trainingDoc, _documentProcessingMode);

            // Only use non-skipped pages of the training document
            foreach(Page page in trainingDoc.Pages.Where(p => !p.SkipPage))
            {
                // Training skips pages with SkipPage set. Extraction instead filters pages through
                // PageLimitHelper.
                if (_documentProcessingMode == DocumentProcessingMode.ProcessTitles)
                {
                    // Process along text lines making only one text snippet per text line the active training entry
                    for (int txtLineIdx = 0; txtLineIdx < page.TextLines.Count; txtLineIdx++)
                    {
                        TextLine textLine = page.TextLines[txtLineIdx];
                        // After all snippets of a line are processed, the loop jumps to the last
                        // line consumed by the last handled snippet, so multi-line titles are not
                        // entered again.
                        int lastTextLineIdx = txtLineIdx;
                        int titleStartTextLineIndex, titleEndTextLineIndex;
                        int topicIndex = 0;
                        foreach (TextSnippet snippet in textLine.Snippets)
                        {
                            // Check if the snippet has a trained topic type
                            Word firstSnippetWord = snippet.Words[0];
                            List<Word> titleWords = new List<Word>();
                            string titleWordSummary, plainTitleWords;
                            Alnonex.Taldetro.Classification.Document trainingDocument;
                            
                            if (!String.IsNullOrEmpty(firstSnippetWord.TrainedEntityType))
                            {
                                // TryGetValue leaves topicIndex at 0 when the trained type is not
                                // a known topic.
                                _topicName2ID.TryGetValue(firstSnippetWord.TrainedEntityType, out topicIndex);

                                // The out values come in the order last text line, total word
                                // count, letter word count. lastTextLineIdx gets the last consumed
                                // line, titleEndTextLineIndex the total word count and
                                // titleStartTextLineIndex the letter word count; only
                                // lastTextLineIdx is used afterwards.
                                titleWordSummary = CreateFeaturesForTitle(snippet, txtLineIdx, int.MaxValue,
                                                                          true, titleWords, out lastTextLineIdx,
                                                                          out titleEndTextLineIndex, out titleStartTextLineIndex, out plainTitleWords);
                            }
                            else
                            {
                                // Check for unknown training title (for background information)
                                // Create a new training title from the current snippet
                                if (!this.HasValidTextLength(snippet))
                                {
                                    // Untrained snippets that are too short add no unknown sample.
                                    continue;
                                }

                                topicIndex = _unknownDocTypeID;
                                // Unknown title samples use only their own line, while trained
                                // titles grow across lines.
                                titleWordSummary = CreateFeaturesForTitle(snippet, txtLineIdx, 1,
                                                                          true, titleWords, out lastTextLineIdx,
                                                                          out titleEndTextLineIndex, out titleStartTextLineIndex, out plainTitleWords);
                            }

                            trainingDocument = CreateDocumentFromTitle(titleWordSummary);
                            trainingDocument.AssignedDocumentTypeId = topicIndex;
                            trainingDocSet.AddDocument(trainingDocument);
                            // TitleList is non-null here because docInfo was created with the same
                            // processing mode.
                            docInfo.TitleList.Add(new KeyValuePair<Alnonex.Taldetro.Classification.Document, TextSnippet>(trainingDocument, snippet));
                        }

                        // Continue after the last consumed text line
                        txtLineIdx = lastTextLineIdx;
                    }
                    
                }
                else
                {
                    foreach (Paragraph paragraph in page.Paragraphs)
                    {
                        // Paragraphs without sentences are skipped, because the label sits on the
                        // first word of the first sentence.
                        if (paragraph.Sentences.Count == 0)
                        {
                            continue;
                        }

                        if (_documentProcessingMode == DocumentProcessingMode.ProcessParagraphs)
                        {
                            Word firstWord = paragraph.Sentences[0].Words[0];
                            int topicIndex = 0;
                            // Unlabeled paragraphs become unknown samples only if they pass the
                            // length checks. Labeled ones are always used, whatever their length.
                            if (String.IsNullOrEmpty(firstWord.TrainedEntityType))
                            {
                                // Create a new training title from the current snippet
                                if (!this.HasValidTextLength(paragraph))
                                {
                                    continue;
                                }

                                topicIndex = _unknownDocTypeID;
                            }
                            else
                            {
                                _topicName2ID.TryGetValue(firstWord.TrainedEntityType, out topicIndex);
                            }
                            
                            string paraText = paragraph.Text;
                            // The paragraph text becomes the single page of a classification
                            // document.
                            Alnonex.Taldetro.Classification.Document trainingDocument = CreateDocumentFromParagraph(paragraph);
                            trainingDocument.AssignedDocumentTypeId = topicIndex;
                            trainingDocSet.AddDocument(trainingDocument);
                            docInfo.ParagraphList.Add(new KeyValuePair<Alnonex.Taldetro.Classification.Document, Paragraph>(trainingDocument, paragraph));

                            // Snippet documents are only created in paragraph mode, for labeled
                            // and unknown paragraphs alike.
                            if (_createTrainingSnippets)
                            {
                                Alnonex.Gavia.Document trainingSnippetDoc = trainingDoc.CreateDocumentFromParagraph(paragraph);
                                _trainingSnippets.Add(trainingSnippetDoc);
                            }
                        }
                        else
                        {
                            foreach (Sentence sentence in paragraph.Sentences)
                            {
                                Word firstWord = sentence.Words[0];
                                int topicIndex = 0;
                                if (String.IsNullOrEmpty(firstWord.TrainedEntityType))
                                {
                                    // Create a new training title from the current snippet
                                    if (!this.IsValidForUnknownTraining(sentence)
                                        || !this.HasValidTextLength(sentence))
                                    {
                                        continue;
                                    }

                                    // Unknown sentence samples also need at least 3 lines and 20
                                    // letter words, which is stricter than the labeled ones.
                                    topicIndex = _unknownDocTypeID;
                                }
                                else
                                {
                                    // An unmapped trained type gives topic ID 0, as in the other
                                    // modes.
                                    _topicName2ID.TryGetValue(firstWord.TrainedEntityType, out topicIndex);
                                }

                                string paraText = paragraph.Text;
                                Alnonex.Taldetro.Classification.Document trainingDocument = CreateDocumentFromSentence(sentence);
                                trainingDocument.AssignedDocumentTypeId = topicIndex;
                                trainingDocSet.AddDocument(trainingDocument);
                                docInfo.SentenceList.Add(new KeyValuePair<Alnonex.Taldetro.Classification.Document, Sentence>(trainingDocument, sentence));
                            }
                        }
                    }
                }
            }

            return docInfo;
        }

        private Alnonex.Taldetro.Classification.Document CreateDocumentFromSentence(Sentence sentence)
        {
            Alnonex.Taldetro.Classification.Document doc = new Alnonex.Taldetro.Classification.Document();
            Alnonex.Taldetro.Classification.Page page =
                new Alnonex.Taldetro.Classification.Page();
            doc.Pages.Add(page);
            string textString = sentence.Text;
            page.SetPageText(textString);
            return doc;
        }

        private Alnonex.Taldetro.Classification.Document CreateDocumentFromParagraph(Paragraph paragraph)
        {
            Alnonex.Taldetro.Classification.Document doc = new Alnonex.Taldetro.Classification.Document();
            Alnonex.Taldetro.Classification.Page page =
                new Alnonex.Taldetro.Classification.Page();
            doc.Pages.Add(page);
            string textString = paragraph.Text;
            page.SetPageText(textString);
            return doc;
        }

        private Alnonex.Taldetro.Classification.Document CreateDocumentFromTitle(string features)
        {
            Alnonex.Taldetro.Classification.Document doc = new Alnonex.Taldetro.Classification.Document();
            Alnonex.Taldetro.Classification.Page page = new Alnonex.Taldetro.Classification.Page();
            doc.Pages.Add(page);

            string textString = features;
            page.SetPageText(textString);
            return doc;
        }

        private void fillTitleWordsForTraining(TextSnippet firstSnippet, int firstTextLineIdx,
            int maxTextLineCount, List<Word> words, out int lastTextLineIdx)
        {
            // Make sure that all words inside the text line are trained with the same type
            // others must have different type (else region of words become fuzzy)
            Word firstWord = firstSnippet.Words.First();
            // Words are collected along the owner paragraph's sentences, so training titles never
            // extend past that paragraph.
            Paragraph ownerPara = firstWord.OwnerSentence.OwnerParagraph;
            string checkType = firstWord.TrainedEntityType;
            TextLine beginTextLine = firstSnippet.OwnerTextLine;
            Page ownerPage = ownerPara.OwnerPage;
            TextSnippet lastTrainedSnippet = null;
            bool firstWordFound = false;
            lastTextLineIdx = firstTextLineIdx;
            foreach (Sentence sentence in ownerPara.Sentences)
            {
                foreach (Word checkWord in sentence.Words)
                {
                    if (!firstWordFound)
                    {
                        if (checkWord != firstWord)
                        {
                            continue;
                        }

                        firstWordFound = true;
                    }

                    TextSnippet checkSnippet = checkWord.OwnerTextSnippet;
                    // Growth stops at the first word whose snippet has a different trained type
                    // from the start snippet.
                    if (checkSnippet.Words.First().TrainedEntityType != checkType)
                    {
                        // Not supporting multiple title-types per snippet
                        return;
                    }

                    // Check if line should be extended if another snippet is found
                    if (beginTextLine != checkSnippet.OwnerTextLine)
                    {
                        // New text line
                        beginTextLine = checkSnippet.OwnerTextLine;
                        int checkTextLineIdx = ownerPage.TextLines.IndexOf(beginTextLine);
                        // Callers pass int.MaxValue in training for trained snippets, so there
                        // only the type and paragraph limits apply.
                        if ((checkTextLineIdx - firstTextLineIdx) >= maxTextLineCount)
                        {
                            // End the growing text here, line is too long
                            return;
                        }

                        lastTrainedSnippet = null;
                        // lastTextLineIdx is returned to the caller, which skips the consumed
                        // lines when building title training entries.
                        lastTextLineIdx = Math.Max(lastTextLineIdx, checkTextLineIdx);
                    }
                    else
                    {
                        // There cannot be two differently typed snippets in one text line
                        if (lastTrainedSnippet != null && lastTrainedSnippet != checkSnippet)
                        {
                            // An untyped snippet following a different snippet on the same line
                            // ends the title.
                            if (String.IsNullOrEmpty(checkSnippet.Words.First().TrainedEntityType))
                            {
                                // Empty type snippets are ignored in the middle of training lines
                                // Stop extending here
                                return;
                            }
                        }

                        // continue appending to the same text line
                    }

                    lastTrainedSnippet = checkSnippet;
                    words.Add(checkWord);
                }
            }
           
        }

        private void fillTitleWordsForClassification(TextSnippet firstSnippet, int firstTextLineIdx,
            int maxTextLineCount, List<Word> words, out int lastTextLineIdx)
        {
            Page ownerPage = firstSnippet.OwnerTextLine.OwnerPage;
            TextSnippet lastCheckedSnippet = firstSnippet;
            // Example: a 20 px high first snippet lets the next accepted line start at most 60 px
            // below the last accepted snippet.
            int maxLineDist = firstSnippet.Height * 3;
            lastTextLineIdx = firstTextLineIdx;
            words.AddRange(firstSnippet.Words);

            // Lines after the first are tried up to maxTextLineCount - 1 of them, so a count of 1
            // yields only the first snippet.
            for (int textLineIdx = firstTextLineIdx + 1; textLineIdx < Math.Min(ownerPage.TextLines.Count, firstTextLineIdx + maxTextLineCount); textLineIdx++)
            {
                int maxOverlap = Int32.MinValue;
                TextSnippet widestSnippet = null;
                foreach (TextSnippet snippet in ownerPage.TextLines[textLineIdx].Snippets)
                {
                    // Overlap is the shared horizontal span; it is negative when the snippets do
                    // not meet. The snippet with the largest overlap is chosen, whatever its
                    // width.
                    int overlap = Math.Min(lastCheckedSnippet.Right, snippet.Right) -
                        Math.Max(lastCheckedSnippet.Left, snippet.Left);
                    if (overlap > maxOverlap)
                    {
                        maxOverlap = overlap;
                        widestSnippet = snippet;
                    }
                }

                // At least 90% of the narrower snippet must overlap. Example: 100-400 against
                // 120-380 gives an overlap of 260 against a minimum of 234, so it is accepted. A
                // line that fails is skipped and the next line is tried.
                if (Math.Min(lastCheckedSnippet.Width, widestSnippet.Width) * 0.9 > maxOverlap)
                {
                    // Required overlap not fullfilled
                    continue;
                }

                // Exceeding the distance ends the title, unlike a failed overlap, which only skips
                // the line.
                if (widestSnippet.Top - lastCheckedSnippet.Bottom > maxLineDist)
                {
                    // Maximum distance between lines of the title-like text exceeded
                    break;
                }

                // Later lines are compared with the last accepted snippet, not with the first one.
                words.AddRange(widestSnippet.Words);
                lastCheckedSnippet = widestSnippet;
                lastTextLineIdx = textLineIdx;
            }
        }

        /// <summary>
        /// Get the training data features extracted from paragraph with the given dimensions 
        /// </summary>
        /// <param name="firstSnippet">Where to begin extraction</param>
        /// <param name="firstTextLineIdx">Where to begin extraction</param>
        /// <param name="maxTextLineCount">The maximum number of text lines fo a title-text</param>
        /// <param name="isTrainMode">if true, the underlying code obtains some training-specific
        /// data and ignores others to perform its operation.</param>
        /// <param name="words">List of words which are consumed by the returned feature vector.</param>
        /// <param name="lastTextLineIdx">Output parameter, use to continue with snippets</param>
        /// <param name="totalWordCount">Output parameter, overall word count in search area which is normally on line</param>
        /// <param name="alphaWordCount">Output parameter, overall alpha word count in search area which is normally only one line</param>
        /// <param name="plainTitleWords">Output parameter, plain title words without prefixes</param>
        /// <returns>The title feature string description</returns>
        string CreateFeaturesForTitle(TextSnippet firstSnippet,
                                            int firstTextLineIdx,
                                            int maxTextLineCount,
                                            bool isTrainMode,
                                            List<Word> words,
                                            out int lastTextLineIdx,
                                            out int totalWordCount,
                                            out int alphaWordCount,
                                            out string plainTitleWords)
        {
            Page ownerPage = firstSnippet.OwnerTextLine.OwnerPage;
            alphaWordCount = 0;
            lastTextLineIdx = firstTextLineIdx;
            // The caller's list is cleared and refilled, so it ends up holding exactly the words
            // used for the features.
            words.Clear();

            // Directly after the core title words are known, the consumed words are collected in a string stream
            if (isTrainMode)
            {
                fillTitleWordsForTraining(firstSnippet, firstTextLineIdx,
                    maxTextLineCount, words, out lastTextLineIdx);
            }
            else
            {
                fillTitleWordsForClassification(firstSnippet, firstTextLineIdx,
                    maxTextLineCount, words, out lastTextLineIdx);
            }

            // The collection phase created a word stream which is wanted
            StringBuilder titleWords = new StringBuilder();
            bool hasUnderline = false;
            int lowerCaseCount = 0;
            int upperCaseCount = 0;
            // Bounding values start at extremes so the first word sets them.
            int left = int.MaxValue;
            int right = 0;
            int bottom = 0;
            foreach (Word word in words)
            {
                word.AppendFullText(titleWords);
                
                // Only alpha words are taken into account for the heuristics
                if (word.TextType == TextType.Letters)
                {
                    alphaWordCount++;
                    // A letter word containing no lower-case character counts as upper case.
                    if (word.Text.Any(c => Char.IsLower(c)))
                    {
                        lowerCaseCount++;
                    }
                    else
                    {
                        upperCaseCount++;
                    }
                }

                if (word.IsUnderlined)
                {
                    hasUnderline = true;
                }

                left = Math.Min(left, word.Left);
                right = Math.Max(right, word.Right);
                bottom = Math.Max(bottom, word.Bottom);
            }

            totalWordCount = words.Count;

            // permit access to plain title words 
            plainTitleWords = titleWords.ToString();
            // The plain words appear twice in the returned string: first alone, then again in
            // front of the context tokens.
            titleWords.Append(" ");
            titleWords.Append(plainTitleWords);

            // Take words from the page header into account
            int prevTxtCount = 0;
            // Context from lines above is gathered nearest first. The limit is checked only
            // between lines, so one line can push the count past 3. Example: lines with 2 and 4
            // letter words give 6 tokens.
            for (int taxIdx = firstTextLineIdx - 1; taxIdx >= 0; taxIdx--)
            {
                if (prevTxtCount >= 3)
                {
                    break;
                }

                foreach (TextSnippet snippet in ownerPage.TextLines[taxIdx].Snippets)
                {
                    foreach (Word word in snippet.Words)
                    {
                        // Only alpha words are taken into account for the heuristics
                        if (word.TextType == TextType.Letters)
                        {
                            titleWords.Append(" Abw");
                            titleWords.Append(word.Text);
                            prevTxtCount++;
                        }
                    }
                }
            }

            // Fewer than 3 tokens above means the title is near the top of the page, so a fixed
            // marker is added.
            if (prevTxtCount < 3)
            {
                titleWords.Append(" oooPageTopooo oooPageTopooo");
            }

            // Take words from the page footer into account
            int postTxtCount = 0;
            // Context from lines below starts after the last consumed line, not after the first
            // line.
            for (int taxIdx = lastTextLineIdx + 1; taxIdx < ownerPage.TextLines.Count; taxIdx++)
            {
                if (postTxtCount >= 3)
                {
                    break;
                }

                foreach (TextSnippet snippet in ownerPage.TextLines[taxIdx].Snippets)
                {
                    foreach (Word word in snippet.Words)
                    {
                        // Only alpha words are taken into account for the heuristics
                        if (word.TextType == TextType.Letters)
                        {
                            titleWords.Append(" Blw");
                            titleWords.Append(word.Text);
                            postTxtCount++;
                        }
                    }
                }
            }

            if (postTxtCount < 3)
            {
                titleWords.Append(" oooPageBottomooo oooPageBottomooo");
            }

            // Take the snippets in the same row as the title but to the left and right into account
            // This can be favourable if the title is vertically aligned and near the page border
            foreach (TextSnippet snippet in ownerPage.TextLines[firstTextLineIdx].Snippets)
            {
                // Only other snippets on the first line count as left or right neighbours; lines
                // added while growing are not included.
                if (snippet == firstSnippet)
                {
                    continue;
                }

                foreach (Word word in snippet.Words)
                {
                    // Only alpha words are taken into account for the heuristics
                    if (word.TextType == TextType.Letters)
                    {
                        // The side is decided per word, by comparing the word's left edge with the
                        // first snippet's left edge.
                        if (word.Left < firstSnippet.Left)
                        {
                            titleWords.Append(" Lfq");
                        }
                        else
                        {
                            titleWords.Append(" Rgq");
                        }

                        titleWords.Append(word.Text);
                    }
                }
            }

            // Take snippet position on page into account
            int heightCenter = (firstSnippet.Top + ((bottom - firstSnippet.Top) / 2));
            // Vertical quarter of the centre between the first snippet's top and the lowest word's
            // bottom. Example: page height 1000 and centre 300 give oooVerSec.
            if (heightCenter < (ownerPage.PageHeight / 4))
            {
                titleWords.Append(" oooVerFirst");
            }
            else if (heightCenter < (ownerPage.PageHeight / 2))
            {
                titleWords.Append(" oooVerSec");
            }
            else if (heightCenter < (ownerPage.PageHeight * 3 / 4))
            {
                titleWords.Append(" oooVerThrd");
            }
            else
            {
                titleWords.Append(" oooVerFour");
            }


            // Additional heuristics
            if (hasUnderline)
            {
                titleWords.Append(" oooUNDERLINooo");
            }

            // With no letter words, both counts are 0 and the upper-case marker is still added.
            if (lowerCaseCount <= upperCaseCount)
            {
                titleWords.Append(" oooUPPERooo");
            }

            int pageCenter = ownerPage.PageWidth / 2;
            // The page centre must fall inside the middle half of the span. Example: left 200,
            // right 800 on a 1000 wide page gives a flex of 150, and 350 < 500 < 650, so the span
            // counts as centred.
            int pageCenterFlex = ((right - left) * 25 / 100);
            if (left + pageCenterFlex < pageCenter &&
                right - pageCenterFlex > pageCenter)
            {
                titleWords.Append(" oooCENTRooo");
            }

            // Left marker when the span starts in the left quarter; right marker when it ends in
            // the right quarter. Both can apply.
            int pageSide = ownerPage.PageWidth / 4;
            if (left < pageSide)
            {
                titleWords.Append(" oooLEFTooo");
            }

            pageSide = ownerPage.PageWidth * 3 / 4;
            if (right > pageSide)
            {
                titleWords.Append(" oooRGHTooo");
            }

            return titleWords.ToString();
        }

        private bool IsValidForUnknownTraining(Paragraph paragraph)
        {
            int lineCount = paragraph.TotalLineCount;
            int alphaCount = GetAlphaWordCount(paragraph);

            // Both at least 3 lines and at least 20 letter words are required.
            if (lineCount < 3 || alphaCount < 20)
            {
                return false;
            }

            return true;
        }

        private bool IsValidForUnknownTraining(Sentence sentence)
        {
            int lineCount = sentence.TotalLineCount;
            int alphaCount = GetAlphaWordCount(sentence);

            if (lineCount < 3 || alphaCount < 20)
            {
                return false;
            }

            return true;
        }

        private bool HasValidTextLength(TextSnippet textSnippet)
        {
            // Check if there is anything to do
            if (!_checkMaxTextSize && !_checkMinTextSize)
            {
                // With both checks off every snippet passes. Only the minimum word count applies
                // to snippets; line counts are not checked.
                return true;
            }

            // Max size not checked here
            int alphaCount = GetAlphaWordCount(textSnippet);

            // Check if the minimal text length has been reached
            if (_checkMinTextSize && (alphaCount < _minBodyWordCount))
            {
                return false;
            }

            return true;
        }

        private bool HasValidTextLength(Sentence sentence)
        {
            // Check if there is anything to do
            if (!_checkMaxTextSize && !_checkMinTextSize)
            {
                return true;
            }

            int alphaCount = GetAlphaWordCount(sentence);
            int lineCount = sentence.TotalLineCount;

            // Check if the maximal text length has been exceeded
            if (_checkMaxTextSize && lineCount > _maxBodyLineCount)
            {
                // The maximum is checked before the minimum; either failure rejects the sentence.
                return false;
            }

            // Check if the minimal text length has been reached
            if (_checkMinTextSize && ((lineCount < _minBodyLineCount) || (alphaCount < _minBodyWordCount)))
            {
                // Example with the defaults: a one-line sentence with 4 letter words fails,
                // because 5 are needed.
                return false;
            }

            return true;
        }

        private bool HasValidTextLength(Paragraph paragraph)
        {
            // Check if there is anything to do
            if (!_checkMaxTextSize && !_checkMinTextSize)
            {
                return true;
            }

            int alphaCount = GetAlphaWordCount(paragraph);
            int lineCount = paragraph.TotalLineCount;

            // Check if the maximal text length has been exceeded
            if (_checkMaxTextSize && lineCount > _maxBodyLineCount)
            {
                return false;
            }

            // Check if the minimal text length has been reached
            if (_checkMinTextSize && ((lineCount < _minBodyLineCount) || (alphaCount < _minBodyWordCount)))
            {
                return false;
            }

            return true;
        }

        private int GetAlphaWordCount(Paragraph paragraph)
        {
            int retCount = 0;
            foreach (Sentence sentence in paragraph.Sentences)
            {
                retCount += GetAlphaWordCount(sentence);
            }

            return retCount;
        }

        private int GetAlphaWordCount(Sentence sentence)
        {
            int retCount = 0;
            foreach (Word word in sentence.Words)
            {
                if (word.TextType == TextType.Letters)
                {
                    retCount++;
                }
            }

            return retCount;
        }

        private int GetAlphaWordCount(TextSnippet textSnippet)
        {
            int retCount = 0;
            foreach (Word word in textSnippet.Words)
            {
                if (word.TextType == TextType.Letters)
                {
                    retCount++;
                }
            }

            return retCount;
        }

        /// <summary>
        /// Internal helper function to create a paragraph classification project
        /// </summary>
        /// <returns>A new classification project which has an unknown and the user defined topics</returns>
        private Alnonex.Taldetro.Classification.Project InternalCreateClassificationProject()
        {
            Alnonex.Taldetro.Classification.Project retProject =
                new Alnonex.Taldetro.Classification.Project();

            // The map is rebuilt for every new project, so IDs always match the project being
            // trained. Dictionary.Add throws if a topic is named "__unknown__" or if two topics
            // share a name.
            _topicName2ID = new Dictionary<string, int>();

            // Create unknown type
            Alnonex.Taldetro.Classification.DocumentType unknTopic =
                retProject.AddDocumentType("__unknown__", null);
            _topicName2ID.Add(unknTopic.Name, unknTopic.DocTypeID);
            // Every unknown check in extraction, training and conflict detection compares against
            // this ID. It must be set before CreateClassificationTrainingSet assigns unknown
            // labels.
            _unknownDocTypeID = unknTopic.DocTypeID;


            // Create other types
            for(int i = 0; i < _topicNames.Count; i++)
            {
                string topicName = _topicNames[i];
                // Topic types are added after the unknown type, in _topicNames order. Their IDs
                // come from the project, and the training set labels rely on them through
                // _topicName2ID.
                unknTopic = retProject.AddDocumentType(topicName, null);
                _topicName2ID.Add(unknTopic.Name, unknTopic.DocTypeID);
            }

            // Create content module with one content classifier
            IClassificationModule mod =
                retProject.AddClassificationModule(
                "ContentClassifier",
                ClassificationModuleType.SimpleClassificationModule);

            // The module keeps almost every type's confidence so that this class can apply its own
            // absolute, relative and strict-mode filtering to the full list.
            mod.AbsoluteThreshold = 0.01;
            mod.RelativeThreshold = 0.0;

            Alnonex.Taldetro.Classification.Content.ContentClassifier classifier =
                new Alnonex.Taldetro.Classification.Content.ContentClassifier();

            mod.AddClassifier(classifier);

            return retProject;
        }

        /// <summary>
        /// Activate the classification license for the given classification project (in case of licensed version)
        /// </summary>
        /// <param name="clsProject">The project to activate the license</param>
        private void ActiviateClassifierLicense(Alnonex.Taldetro.Classification.Project clsProject)
        {
            if (clsProject != null)
            {
                clsProject.AddFeatureLicense(
                    2,
                    "Gavia Paragraph Locator",
                    "Alnonex GmbH",
                    "",
                    "<LICENSE_KEY>",
                    "<LICENSE_SIGNATURE>");
            }
        }

        /// <summary>
        /// Initializing the training labels is a crucial step. The trained entity types are
        /// set in each entity (word) which is marked in the given training documents. The
        /// training labels are taken from the document instance itself, which contains already
        /// the markup. For distinguishing unknown regions, all words which do not
        /// have the trained string are marked with String.Empty labels (which mark the
        /// document to be trained as background text.
        /// </summary>
        /// <param name="trainingDocuments">The training tocuments containing markup</param>
        private void InitializeTrainingLabels(IList<Document> trainingDocuments)
        {
            // Create translation map from entity types to subfield values
            Dictionary<string, string> entityToTopicMapping = GetEntityMapping();

            foreach (Document doc in trainingDocuments)
            {
                InitializeTrainingLabels(doc, entityToTopicMapping);
            }
        }

        private Dictionary<string, string> GetEntityMapping()
        {
            Dictionary<string, string> retMapping = new Dictionary<string, string>();
            for (int entIdx = 0; entIdx < _ownerDocumentType.Entities.Count; entIdx++)
            {
                EntityType et = _ownerDocumentType.Entities[entIdx];
                // Only entities sourced from this content locator, with a subfield that is a
                // current topic, are mapped.
                if (et.SourceLocatorName == _ownerContentLocator.Name &&
                    !String.IsNullOrEmpty(et.SourceSubField) && 
                    _topicNames.Contains(et.SourceSubField))
                {
                    // Dictionary.Add throws if two such entities share a name.
                    retMapping.Add(et.Name, et.SourceSubField);
                }
            }

            return retMapping;
        }

        /// <summary>
        /// Initializing the training labels is a crucial step. The trained entity types are
        /// set in each entity (word) which is marked in the given training documents. The
        /// training labels are taken from the document instance itself, which contains already
        /// the markup. For distinguishing unknown regions, all words which do not
        /// have the trained string are marked with String.Empty labels (which mark the
        /// document to be trained as background text.
        /// </summary>
        /// <param name="trainingDocument">The training tocument containing markup</param>
        /// <param name="entityToTopicMapping">Translation map from entity type names to trained topic 
        /// subfield names</param>
        private void InitializeTrainingLabels(Document trainingDocument, Dictionary<string, string> entityToTopicMapping)
        {
            // Initialize all words as empty labels
            clearTrainingLabels(trainingDocument);

            // Now go over all fields and set the label for all words within a "source entity" field.
            // This marking is done page-by-page
            foreach (FieldCategory fieldCategory in trainingDocument.FieldCategories)
            {
                foreach (Field field in fieldCategory.Fields)
                {
                    InitializeTrainingLabel(field, entityToTopicMapping);
                }
            }
        }

        /// <summary>
        /// Initialize the label (subfield name) for the given field
        /// </summary>
        /// <param name="field">Field which contains the source entities</param>
        /// <param name="entityToTopicMapping">Translation map from entity type names to trained topic 
        /// subfield names</param>
        private void InitializeTrainingLabel(Field field, Dictionary<string, string> entityToTopicMapping)
        {
            // On each field which is a source entity for the locator method, check if the entity type is in the translation
            // list. Then set the training labels for all matches in the field.
            string subfieldLabel = null;
            if(!String.IsNullOrEmpty(field.SourceEntityType))
            {
                // Fields whose entity type has no mapping are left unlabeled and train as
                // background.
                entityToTopicMapping.TryGetValue(field.SourceEntityType, out subfieldLabel);
            }

            if (!String.IsNullOrEmpty(subfieldLabel))
            {
                string trainedType = subfieldLabel;

                // Only the first location of a field is labeled.
                EntityLocation el = field.Locations.FirstOrDefault();
                if (el == null)
                {
                    // No entities found, ignore
                    return;
                }

                // The label is stored only on the unit's first word, which is where training reads
                // it: the paragraph's first word, the sentence's first word or the snippet's first
                // word, depending on the mode.
                if (_documentProcessingMode == DocumentProcessingMode.ProcessParagraphs)
                {
                    for (int idx = 0; idx < el.TextItems.Count; idx++)
                    {
                        Word word = el.TextItems[idx] as Word;
                        if (word != null)
                        {
                            // Set label for whole paragraph - it is required to access the first word of a 
                            // paragraph
                            word.OwnerSentence.OwnerParagraph.Sentences[0].Words[0].TrainedEntityType = trainedType;
                        }
                    }
                }
                else if (_documentProcessingMode == DocumentProcessingMode.ProcessSentences)
                {
                    for (int idx = 0; idx < el.TextItems.Count; idx++)
                    {
                        Word word = el.TextItems[idx] as Word;
                        if (word != null)
                        {
                            word.OwnerSentence.Words[0].TrainedEntityType = trainedType;
                        }
                    }
                }
                else if (_documentProcessingMode == DocumentProcessingMode.ProcessTitles)
                {
                    for (int idx = 0; idx < el.TextItems.Count; idx++)
                    {
                        Word word = el.TextItems[idx] as Word;
                        if (word != null)
                        {
                            word.OwnerTextSnippet.Words[0].TrainedEntityType = trainedType;
                        }
                    }
                }
            }
        }

        private void clearTrainingLabels(Document document)
        {
            // Go over all pages and clear the training labels
            foreach (Page page in document.Pages)
            {
                clearTrainingLabels(page);
            }
        }

        private void clearTrainingLabels(Page page)
        {
            // Go over all training items and set the empty labels
            foreach (Paragraph paragraph in page.Paragraphs)
            {
                foreach (Sentence sentence in paragraph.Sentences)
                {
                    foreach (Word word in sentence.Words)
                    {
                        // Every word starts with an empty label, which marks it as background
                        // unless a field sets a label.
                        word.TrainedEntityType = String.Empty;
                    }
                }
            }
        }

        void _clsProject_DocumentTrained(object sender, ClassifierTrainedEventArgs e)
        {
            // The callback returns true to request cancellation. Setting e.Cancel stops the
            // classification training, and the flag makes Train report Cancelled.
            if (_progressCallback != null &&
                _progressCallback(e.DisplayMessage,
                TrainingProgressStatus.PrepareDocuments,
                e.CurrentIndex, e.MaxValue))
            {
                _trainingWasCanceled = true;
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Flag to indicate whether conflict files are updated during training
        /// </summary>
        /// <value>Update conflict files during training flag</value>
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
        /// Flag to inndicate whether training should be skipped in ContentTraining functino
        /// </summary>
        /// <value>Train with project flag</value>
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
        /// When overriden in a derived method, it returns the list of currently assigned sub-fields.
        /// </summary>
        /// <returns>A list of subfield names currently assigned to the method</returns>
        public List<string> Subfields
        {
            get
            {
                // Returns a copy, so callers cannot change the topics through it.
                return new List<string>(_readOnlyTopicNames);
            }
        }

        /// <summary>
        /// When overriden in a derived method, it initializes the sub-fields based on a given list of field names.
        /// </summary>
        /// <param name="subfields">The list of field names.</param>
        public void InitializeSubfields(IList<string> subfields)
        {
            if (subfields == null)
            {
                throw new ArgumentNullException();
            }

            // The new list replaces all current topics.
            _topicNames.Clear();
            foreach (string name in subfields)
            {
                _topicNames.Add(name);
            }
        }

        /// <summary>
        /// When overriden in a derived method, it returns a value indicating whether the algorithm
        /// supports subfields.
        /// </summary>
        public bool SupportsSubfields
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// When overriden in a derived method, it returns a value indicating whether the algorithm
        /// supports field groups.
        /// </summary>
        public bool SupportsFieldGroups
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// When overriden in a derived method, it returns a value indicating whether the algorithm
        /// supports field groups for a given subfield.
        /// </summary>
        /// <param name="subfieldName">The name of the subfield.</param>
        public bool SupportFieldGroupsInSubfield(string subfieldName)
        {
            return false;
        }

        /// <summary>
        /// When overriden in a derived method, it returns the field groups of a given subfield.
        /// </summary>
        /// <param name="subfieldName">The name of the subfield.</param>
        public List<string> GetSubfieldFieldGroup(string subfieldName)
        {
            return null;
        }

        /// <summary>
        /// When overriden in a derived method, it returns a value indicating whether the algorithm
        /// supports train-time/create-time.
        /// </summary>
        public bool SupportsTraining
        {
            get
            {
                // Training support follows the train-with-project flag.
                return _trainWithProject;
            }
        }

        /// <summary>
        /// When overriden in a derived method, the <c>ownerProject</c> parameter sets, the project where the method definition will be packaged.
        /// </summary>
        /// <param name="ownerProject">The project to set as the owner.</param>
        public void SetOwnerProject(object ownerProject)
        {
            this._ownerProject = ownerProject;
        }

        /// <summary>
        /// When overriden in a derived method, the <c>ownerDocumentType</c> parameter sets, the document type to which the definition will be added.
        /// </summary>
        /// <param name="ownerDocumentType">The project item to set as the owner.</param>
        public void SetOwnerDocumentType(object ownerDocumentType)
        {
            // A non-DocumentType argument leaves the owner null.
            this._ownerDocumentType = ownerDocumentType as DocumentType;
        }

        /// <summary>
        /// When overriden in a derived method, the <c>ownerContentLocator</c> parameter sets, the content locator which registers the method.
        /// </summary>
        /// <param name="ownerContentLocator">The project item to set as the owner.</param>
        public void SetOwnerContentLocator(object ownerContentLocator)
        {
            this._ownerContentLocator = ownerContentLocator as ContentLocator;
        }

        /// <summary>
        /// When overriden in a derived method, it determines whether a given project item is referenced by the method.
        /// </summary>
        /// <param name="projectItemType">The project item type of the item to test.</param>
        /// <param name="projectItemName">The name of the item to test.</param>
        public bool IsProjectItemReferenced(ProjectItemType projectItemType, string projectItemName)
        {
            return false;
        }

        /// <summary>
        /// When overriden in a derived method, it removes the project item referenced by the method.
        /// </summary>
        /// <param name="projectItemType">The project item type of the item to remove.</param>
        /// <param name="projectItemName">The name of the item to remove.</param>
        public void RemoveReferencedProjectItem(ProjectItemType projectItemType, string projectItemName)
        {
            return;
        }

        /// <summary>
        /// When overriden in a derived method, it adjusts the method definitions based on a sent notification about referenced method definitions changes.
        /// </summary>
        /// <param name="projectItemType">The project item type of the item which was modified.</param>
        /// <param name="renameInformation">The data about the modification.</param>
        public void AdjustReferencedProjectItem(ProjectItemType projectItemType, ProjectItemInformation renameInformation)
        {
            if (projectItemType == ProjectItemType.ContentLocatorSubfield)
            {
                ContentLocator parentContentLocator = this._ownerContentLocator;
                if (renameInformation.ParentName == parentContentLocator.Name)
                {
                    // Skipped when this instance raised the change itself, because AddTopicName,
                    // RemoveTopicName and RenameTopic change _topicNames before notifying.
                    if (renameInformation.SourceItem == this)
                    {
                        // Do not reenter, because the data will already have been modified by some other call to this method
                        return;
                    }

                    switch (renameInformation.ChangeAction)
                    {
                        case ProjectChangeAction.Rename:
                            if (ContainsTopicName(renameInformation.OldItemName))
                            {
                                // Rename content locator phrase
                                int topicNameIndex = _topicNames.IndexOf(renameInformation.OldItemName);

                                // Should be > -1, but anyway
                                if (topicNameIndex > -1)
                                {
                                    _topicNames[topicNameIndex] = renameInformation.NewItemName;
                                }
                            }
                            break;

                        case ProjectChangeAction.Add:
                            // It is possible to add multiple topics with the same name, but no sense to do this multiple times.
                            if (!ContainsTopicName(renameInformation.NewItemName))
                            {
                                // Duplicate topic names are not added twice.
                                _topicNames.Add(renameInformation.NewItemName);
                            }
                            break;

                        case ProjectChangeAction.Delete:
                            if (ContainsTopicName(renameInformation.OldItemName))
                            {
                                _topicNames.Remove(renameInformation.OldItemName);
                            }
                            break;
                    }
                }
            }
        }

        
        /// <summary>
        /// Get the extraction phase in which this locator method runs.
        /// </summary>
        public ContentLocatorExtractionPhase ExtractionPhase
        {
            get
            {
                // lexical entities have to be created first
                return ContentLocatorExtractionPhase.Phase2;
            }
        }

        /// <summary>
        /// When overriden in a derived method, returns true if allowing match overlaps is the default setting.
        /// </summary>
        public bool AllowMatchOverlapDefault
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Save the content locator configuration data to a given output XML element
        /// </summary>
        /// <param name="outputStream">The where the content information is stored</param>
        public void Save(System.IO.Stream outputStream)
        {
            // Load reads properties, phrases and project in exactly this order, so these three
            // steps must stay in step with Load.
            InternalSaveProperties(outputStream);
            InternalSavePhrases(outputStream);

            // Save internal project passed at create time
            if (_clsProject != null)
            {
                // The project blob is written with a length prefix after the properties and
                // phrases. InternalLoadClassifier reads it back with the same layout.
                byte[] bigX;
                using (MemoryStream ms = new MemoryStream())
                {
                    _clsProject.Save(ms);
                    bigX = ms.ToArray();
                }
                
                using (BinaryWriter bw = new NCBinaryWriter(outputStream, Encoding.UTF8, true))
                {
                    int svLength = bigX.Length;
                    bw.Write(svLength);
                    bw.Write(bigX);
                }
            }
        }

        /// <summary>
        /// Save the paragraph locator phrases to the storage
        /// </summary>
        /// <param name="outputStream">target for the phrase data</param>
        private void InternalSavePhrases(Stream outputStream)
        {
            // According to the document layout, no signature is used
            using (BinaryWriter bw = new NCBinaryWriter(outputStream, Encoding.UTF8, true))
            {
                int localCount = _prefixList.Count;
                bw.Write(localCount);
                foreach (ParagraphLocatorPhrase phrase in _prefixList)
                {
                    phrase.Save(bw);
                }

                localCount = _suffixList.Count;
                bw.Write(localCount);
                foreach (ParagraphLocatorPhrase phrase in _suffixList)
                {
                    phrase.Save(bw);
                }
            }
        }

        /// <summary>
        /// Save the paragraph locator properties to the storage
        /// </summary>
        /// <param name="outputStream">target for the property data</param>
        private void InternalSaveProperties(Stream outputStream)
        {
            // According to the document layout, no signature is used
            using (BinaryWriter bw = new NCBinaryWriter(outputStream, Encoding.UTF8, true))
            {
                // Store magic header - makes loading of multiple methods in one storage easier
                bw.Write(_magicHeader);
                // Always writes the current version 2. Load accepts versions 1 and 2.
                bw.Write(_version);

                // Localized storage - OK
                bw.Write(_readOnlyTopicNames.Count);
                // Topic names are written in list order and read back in the same order.
                foreach (string name in _readOnlyTopicNames)
                {
                    bw.Write(name);
                }

                bw.Write((int)_documentProcessingMode);
                bw.Write(_minBodyWordCount);
                bw.Write(_minBodyLineCount);
                bw.Write(_maxBodyLineCount);
                bw.Write(_checkMinTextSize);
                bw.Write(_checkMaxTextSize);
                bw.Write(_requirePrefixMatch);
                bw.Write(_requireSuffixMatch);
                bw.Write(_trainWithProject);
                bw.Write(_updateConflictFiles);
                bw.Write(_absoluteThreshold);
                bw.Write(_relativeThreshold);

                // write version 2 data
                bw.Write(_enableMultiTopicResults);
                // The flag tells Load whether a project blob follows the phrases.
                bool hasClsProj = false;
                if (_clsProject != null)
                {
                    hasClsProj = true;
                }
                bw.Write(hasClsProj);
                // Only this field is missing from version 1 data, so it must stay last.
                bw.Write(_strictMode);
            }
        }

        /// <summary>
        /// Load the content locator configuration data from a given input XML element 
        /// </summary>
        /// <param name="inputStream">The stream with the input data</param>
        public void Load(System.IO.Stream inputStream)
        {
            if (inputStream == null)
            {
                throw new ArgumentNullException("inputStream");
            }

            LoadInfo lInfo = InternalLoadProperties(inputStream);
            InternalLoadPhrases(inputStream, lInfo.Version);
            if (lInfo.HasClsProject)
            {
                InternalLoadClassifier(inputStream);
            }
        }

        private void InternalLoadClassifier(Stream inputStream)
        {
            // A new project is created for every load, so loaded or cloned instances never share a
            // project.
            _clsProject = new Alnonex.Taldetro.Classification.Project();
            byte[] bigX;
            using (NCBinaryReader br = new NCBinaryReader(inputStream))
            {
                int svLength = br.ReadInt32();
                bigX = br.ReadBytes(svLength);
            }
            using (MemoryStream ms = new MemoryStream(bigX))
            {
                _clsProject.Load(ms);
            }

            // Loaded projects get the same feature license as freshly trained ones.
            ActiviateClassifierLicense(_clsProject);
        }

        private void InternalLoadPhrases(System.IO.Stream inputStream, Int32 version)
        {
            using (BinaryReader br = new NCBinaryReader(inputStream, Encoding.UTF8, true))
            {
                int localCount = br.ReadInt32();
                for (int i = 0; i < localCount; i++)
                {
                    ParagraphLocatorPhrase phrase = new ParagraphLocatorPhrase(br, version);
                    // Phrases are appended without clearing the lists first, so loading into an
                    // instance that already has phrases keeps them.
                    _prefixList.Add(phrase);
                }

                localCount = br.ReadInt32();
                for (int i = 0; i < localCount; i++)
                {
                    ParagraphLocatorPhrase phrase = new ParagraphLocatorPhrase(br, version);
                    _suffixList.Add(phrase);
                }
            }
        }

        private LoadInfo InternalLoadProperties(Stream inputStream)
        {
            LoadInfo retVal = new LoadInfo();
            using (BinaryReader br = new NCBinaryReader(inputStream, Encoding.UTF8, true))
            {
                uint mh = br.ReadUInt32();
                // The header identifies this locator's data when several methods share one storage
                // stream.
                if (mh != _magicHeader)
                {
                    throw new InvalidDataException(string.Format(
                        "Wrong data header ({0}) for paragraph locator detected.", mh));
                }

                retVal.Version = br.ReadInt32();
                // Support the previous versions
                if (retVal.Version < 1 || retVal.Version > 2)
                {
                    throw new InvalidDataException(string.Format(
                        "Invalid storage version ({0}) of the paragraph locator detected.", retVal.Version));
                }

                int numLocalTopics = br.ReadInt32();
                // Stored topics replace the current list, including the initial default topic.
                _topicNames.Clear();
                
                for (int i = 0; i < numLocalTopics; i++)
                {
                    string localTopic = br.ReadString();
                    _topicNames.Add(localTopic);
                }
                
                // The enum is stored as an int, so its numeric values must not change.
                _documentProcessingMode = (DocumentProcessingMode)br.ReadInt32();
                _minBodyWordCount = br.ReadInt32();
                _minBodyLineCount = br.ReadInt32();
                _maxBodyLineCount = br.ReadInt32();
                _checkMinTextSize = br.ReadBoolean();
                _checkMaxTextSize = br.ReadBoolean();
                _requirePrefixMatch = br.ReadBoolean();
                _requireSuffixMatch = br.ReadBoolean();
                _trainWithProject = br.ReadBoolean();
                _updateConflictFiles = br.ReadBoolean();
                _absoluteThreshold = br.ReadDouble();
                _relativeThreshold = br.ReadDouble();

                // read version 2 data
                _enableMultiTopicResults = br.ReadBoolean();
                // Version 1 data also carries the multi-topic and project flags; only the strict
                // flag depends on the version.
                retVal.HasClsProject = br.ReadBoolean();

                // read version 2 adaptions
                if (retVal.Version >= 2)
                {
                    _strictMode = br.ReadBoolean();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Register the paragraph locator method
        /// </summary>
        public static void Register()
        {
            // Registers the factory under the method name and the display name.
            MethodFactory.RegisterContentLocatorFactory(_locatorMethodName, 
                _locatorDisplayName,
                new CreateContentLocatorHandler(ContentLocatorMethodFactory));
        }

        /// <summary>
        /// Content locator factory method. This method is called by the method factory
        /// to create a new instance of this locator type. The locator can set some
        /// owner project and content locator properties afterwards.
        /// </summary>
        /// <returns>The new content locator instance</returns>
        public static IContentLocatorMethod ContentLocatorMethodFactory()
        {
            return new ParagraphLocator();
        }

        /// <summary>
        /// Get the document type which owns this content locator method instance
        /// </summary>
        public DocumentType OwnerDocumentType
        {
            get
            {
                return _ownerDocumentType;
            }
        }

        /// <summary>
        /// Get the content locator instance which owns this method instance
        /// </summary>
        public ContentLocator OwnerContentLocator
        {
            get
            {
                return _ownerContentLocator;
            }
        }

        /// <summary>
        /// Internal property to get the content locator name if there is one
        /// </summary>
        internal string ContentLocatorName
        {
            get
            {
                // Null without an owner, which would give match names starting with ".".
                if (_ownerContentLocator != null)
                {
                    return OwnerContentLocator.Name;
                }

                return null;
            }
        }

        /// <summary>
        /// Property to get if the content locator allows overlap or not
        /// </summary>
        bool AllowMatchOverlap
        {
            get
            {
                // Without an owner content locator the defaults apply.
                if (_ownerContentLocator != null)
                {
                    return _ownerContentLocator.AllowMatchOverlap;
                }

                return AllowMatchOverlapDefault;
            }
        }

        /// <summary>
        /// Property to get the match overlap handling priority based on the content locator itself
        /// </summary>
        MatchOverlapPriority MatchOverlapPriority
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
        /// Get a list of topics which are known to locator during classification
        /// </summary>
        public ReadOnlyObservableCollection<string> TopicNames
        {
            get
            {
                return _readOnlyTopicNames;
            }
        }

        /// <summary>
        /// Add a new classification topic to this locator instance
        /// </summary>
        /// <param name="newTopic">The topic tpo add. Must not be null or empty and
        /// must contain exclusively alphabetic characters</param>
        public void AddTopicName(string newTopic)
        {
            if (string.IsNullOrWhiteSpace(newTopic))
            {
                throw new ArgumentNullException("newTopic");
            }

            // Topic names are kept unique; InternalCreateClassificationProject depends on that.
            if (_topicNames.Contains(newTopic))
            {
                throw new ArgumentException("The specified topic name already exists.");
            }

            _topicNames.Add(newTopic);

            // Adjust subfield references
            if (_ownerContentLocator != null && _ownerDocumentType != null)
            {
                ProjectItemInformation renameInfo = new ProjectItemInformation(null, newTopic, ContentLocatorName, this, ProjectChangeAction.Add);
                // Notification only happens when both owners are set.
                OwnerDocumentType.AdjustReferencedProjectItem(ProjectItemType.ContentLocatorSubfield, renameInfo, true);
            }
        }

        /// <summary>
        /// Remove the given topic from the locator
        /// </summary>
        /// <param name="topicName">The classification topic to remove</param>
        public void RemoveTopicName(string topicName)
        {
            if (string.IsNullOrWhiteSpace(topicName))
            {
                throw new ArgumentNullException("fieldName");
            }

            if (!_topicNames.Contains(topicName))
            {
                throw new ArgumentException("The specified topic name does not exist.");
            }

            _topicNames.Remove(topicName);

            // Adjust subfield references
            if (_ownerContentLocator != null && _ownerDocumentType != null)
            {
                // References are removed by the match name "Locator.Topic" before the delete
                // notification is sent.
                OwnerDocumentType.RemoveReferencedProjectItem(ProjectItemType.ContentLocatorSubfield, string.Format("{0}.{1}", 
                    ContentLocatorName, topicName), true);
                ProjectItemInformation renameInfo = new ProjectItemInformation(topicName, null, ContentLocatorName, this, ProjectChangeAction.Delete);
                OwnerDocumentType.AdjustReferencedProjectItem(ProjectItemType.ContentLocatorSubfield, renameInfo, true);
            }
        }

        /// <summary>
        /// Rename a topic
        /// </summary>
        /// <param name="oldName">The old topic to rename</param>
        /// <param name="newName">The new name to apply</param>
        public void RenameTopic(string oldName, string newName)
        {
            if (!ContainsTopicName(oldName))
            {
                throw new ArgumentException("The specified old topic name does not exist.");
            }

            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new ArgumentNullException("newName");
            }

            // The trimmed name is checked and stored; oldName is looked up as given.
            string modifiedNewName = newName.Trim();

            if (ContainsTopicName(modifiedNewName))
            {
                throw new ArgumentException("The specified new topic name already exists.");
            }

            // Topic names become folder names in InternalExportTrainingSet.
            if (modifiedNewName.Intersect(Path.GetInvalidPathChars()).Any() || 
                modifiedNewName.Intersect(Path.GetInvalidFileNameChars()).Any())
            {
                throw new ArgumentException(string.Format(
                    "The topic name {0} contains invalid characters.", modifiedNewName));
            }

            // Because of StateCommander data representation we can't anymore use old style
            // "." as data divider. We want to be backwards compatible, hence we exclude the usage
            // of the dot.
            if (modifiedNewName.Contains('.'))
            {
                // A dot would also be ambiguous in match names built as "Locator.Topic".
                throw new ArgumentException("Dot is an invalid character.");
            }

            int topicNameIndex = _topicNames.IndexOf(oldName);

            // Should be > -1, but anyway
            if (topicNameIndex > -1)
            {
                _topicNames[topicNameIndex] = modifiedNewName;

                // Adjust subfield references
                if (_ownerContentLocator != null && _ownerDocumentType != null)
                {
                    ProjectItemInformation renameInfo = new ProjectItemInformation(oldName, modifiedNewName, ContentLocatorName, this, ProjectChangeAction.Rename);
                    OwnerDocumentType.AdjustReferencedProjectItem(ProjectItemType.ContentLocatorSubfield, renameInfo, true);
                }
            }
        }

        /// <summary>
        /// Check the existence of the given topic
        /// </summary>
        /// <param name="topicName">The topic to check</param>
        /// <returns>True if the topic already exists</returns>
        public bool ContainsTopicName(string topicName)
        {
            // Null or blank names are reported as absent.
            if (string.IsNullOrWhiteSpace(topicName) || !_topicNames.Contains(topicName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Get or set the DocumentProcessingMode (paragraphs/sentences/titles) in this locator method
        /// </summary>
        /// <value>The processing mode of the locator method</value>
        public DocumentProcessingMode DocumentProcessingMode
        {
            get
            {
                return _documentProcessingMode;
            }

            set
            {
                _documentProcessingMode = value;
            }
        }

        /// <summary>
        /// Get or set the minimum paragraph size constraint flag
        /// </summary>
        /// <value>Check minimal text size or not</value>
        public bool CheckMinTextSize
        {
            get
            {
                return _checkMinTextSize;
            }

            set
            {
                _checkMinTextSize = value;
            }
        }

        /// <summary>
        /// Get or set the maximum paragraph size constraint flag
        /// </summary>
        /// <value>Check maximal text size or not</value>
        public bool CheckMaxTextSize
        {
            get
            {
                return _checkMaxTextSize;
            }

            set
            {
                _checkMaxTextSize = value;
            }
        }

        /// <summary>
        /// Get or set the compatibility minimum word count property
        /// </summary>
        /// <value>The minimal word count</value>
        public int MinBodyWordCount
        {
            get
            {
                return _minBodyWordCount;
            }

            set
            {
                _minBodyWordCount = value;
            }
        }

        /// <summary>
        /// Get or set the minmum body line count property 
        /// </summary>
        /// <value>The minimal number of text lines</value>
        public int MinBodyLineCount
        {
            get
            {
                return _minBodyLineCount;
            }

            set
            {
                _minBodyLineCount = value;
            }
        }

        /// <summary>
        /// Get or set the maximum body line count property (compatibility with translationLocator)
        /// </summary>
        /// <value>The maximal number of text lines</value>
        public int MaxBodyLineCount
        {
            get
            {
                return _maxBodyLineCount;
            }

            set
            {
                _maxBodyLineCount = value;
            }
        }

        /// <summary>
        /// Get or set the RequirePrefixMatch flag indicating whether a prefix needs to be
        /// specified for a valid detection
        /// </summary>
        /// <value>True if a prefix is required by the locator method</value>
        public bool RequirePrefixMatch
        {
            get
            {
                return _requirePrefixMatch;
            }

            set
            {
                _requirePrefixMatch = value;
            }
        }

        /// <summary>
        /// Get or set the RequireSuffixMatch flag indicating whether a suffix needs to be
        /// specified for a valid detection
        /// </summary>
        /// <value>True if a suffix is required by the locator method</value>
        public bool RequireSuffixMatch
        {
            get
            {
                return _requireSuffixMatch;
            }

            set
            {
                _requireSuffixMatch = value;
            }
        }

        /// <summary>
        /// Get the read-only list of configured paragraph locator prefixes
        /// </summary>
        /// <value>List of paragraph locator prefixes</value>
        public ReadOnlyObservableCollection<ParagraphLocatorPhrase> PrefixList
        {
            get
            {
                return _readOnlyPrefixList;
            }
        }

        /// <summary>
        /// Append a new prefix to the end of the last prefix list
        /// </summary>
        /// <param name="newPrefix">The new prefix string</param>
        public ParagraphLocatorPhrase AddPrefix(string newPrefix)
        {
            ParagraphLocatorPhrase retVal = new ParagraphLocatorPhrase(newPrefix);
            _prefixList.Add(retVal);
            return retVal;
        }

        /// <summary>
        /// Remove the prefix at the given index
        /// </summary>
        /// <param name="prefixIndex">Index of the prefix to remove. Must be a valid prefix index</param>
        public void RemovePrefixAt(int prefixIndex)
        {
            if (prefixIndex < 0 || prefixIndex >= _prefixList.Count)
            {
                throw new ArgumentOutOfRangeException("prefixIndex");
            }

            _prefixList.RemoveAt(prefixIndex);
        }

        /// <summary>
        /// Get the read-only list of configured paragraph locator suffixes
        /// </summary>
        /// <value>List of paragraph locator suffixes</value>
        public ReadOnlyObservableCollection<ParagraphLocatorPhrase> SuffixList
        {
            get
            {
                return _readOnlySuffixList;
            }
        }

        /// <summary>
        /// Append a new suffix to the end of the last suffix list
        /// </summary>
        /// <param name="newSuffix">The new suffix string</param>
        public ParagraphLocatorPhrase AddSuffix(string newSuffix)
        {
            ParagraphLocatorPhrase retPhrase = new ParagraphLocatorPhrase(newSuffix);
            _suffixList.Add(retPhrase);
            return retPhrase;
        }

        /// <summary>
        /// Remove the suffix at the given index
        /// </summary>
        /// <param name="suffixIndex">Index of the suffix to remove. Must be a valid prefix index</param>
        public void RemoveSuffixAt(int suffixIndex)
        {
            if (suffixIndex < 0 || suffixIndex >= _suffixList.Count)
            {
                throw new ArgumentOutOfRangeException("suffixIndex");
            }

            _suffixList.RemoveAt(suffixIndex);
        }

        /// <summary>
        /// Gets or sets the absoluteThreshold property which must be a value between
        /// 0 and 1. All results below this value will be ignored by the locator and not
        /// returned.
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
        /// Gets or sets the relativeThreshold property which must be a value between
        /// 0 and 1. All results below the absoluteThreshold will be ignored as well - as
        /// for results which do not have the highest confidence (far greater confidence than
        /// the next best result).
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
        /// Gets or sets a flag indicating whether scoped content locator matching is enbled.
        /// If it is enabled, the locator will not use the best classification result for a region in a
        /// document, but all results which are between absoluteThreshold and the threshold of the 
        /// best result in the region.
        /// </summary>
        public bool EnableMultiTopicResults
        {
            get
            {
                return _enableMultiTopicResults;
            }

            set
            {
                _enableMultiTopicResults = value;
            }
        }

        /// <summary>
        /// Gets or sets the flag indicating whether the algorithm must consider strict mode. In strick mode, the
        /// locator will not create any matches if the local region being processed is classified as unknown. Otherwise,
        /// the locator will tolerate a local region to be unknown, if any other topic result is higher than the configured 
        /// thresholds.
        /// </summary>
        public bool StrictMode
        {
            get
            {
                return _strictMode;
            }

            set
            {
                _strictMode = value;
            }
        }

        /// <summary>
        /// A flag which enables/disables classification training set export. This can be used to
        /// reconstruct training sets from the knowledge base for training set optimization. The
        /// created training documents will be found in the subfolders of the system temporary folder.
        /// </summary>
        public bool ExportTrainingSet
        {
            get
            {
                return _exportTrainingSet;
            }

            set
            {
                _exportTrainingSet = value;
            }
        }

        /// <summary>
        /// Version with TaldetroStudio 2.0 knowledge base locator implementation
        /// Note: When the data layout of the locator changes, make sure that the version is
        /// incremented by 1. The ImportFromKnowledgeBase must be able to load all previous/outdated
        /// versions as well as the most recent one - so a complete version conversion code
        /// might be needed.
        /// </summary>
        private const Int32 _version = 2;

        /// <summary>
        /// Magix header which is stored before the storage version to identify the data as
        /// paragraph locator data (distinguish between multi-method locator data)
        /// </summary>
        private const UInt32 _magicHeader = 0xAA19FF0B;

        /// <summary>
        /// Only the content locator method type is supported.
        /// </summary>
        public KnowledgeBaseMethodType MethodType
        {
            get 
            {
                /// ParagraphLocator currently only supports the KnowledgeBaseMethodType.ContentLocator
                return KnowledgeBaseMethodType.ContentLocator;
            }
        }

        public bool HasSubfields
        {
            get { return true; }
        }

        public List<KBSubfield> KBSubfields
        {
            get 
            { 
                List<KBSubfield> retFieldList = new List<KBSubfield>();
                foreach(string field in _topicNames)
                {
                    // Every subfield gets ID 0.
                    retFieldList.Add(new KBSubfield() { Name = field, ID = 0 });
                }

                return retFieldList;
            }
        }

        public bool PrepareKnowledgeBase(IList<Document> trainingDocuments, TrainingProgressCallback progressCallback)
        {
            // In the new 2.0 knowledge base storing model, the client is responsible for preparing the training
            // documents according to the definitions in his KB. The PrepareTrainingDocuments is therefore available
            // to process the training documents prior to KB creation (which otherwise case the model to be out of date).
            // In the new version of the fieldLocator, we simply decided to always create the training snippets in this step
            // and use the training snippets during MergeExtractionPatterns.

            _trainingSnippets = new List<Alnonex.Gavia.Document>();
            // The flag is switched on only around this Train call, so normal training creates no
            // snippet documents.
            _createTrainingSnippets = true;
            _trainingDocCountForKB = trainingDocuments.Count;
            // Null is passed for snippets, so only the given documents are trained.
            TrainingResult result = Train(trainingDocuments, null, progressCallback);
            _createTrainingSnippets = false;

            // A cancelled or NoField result also reports failure.
            return result == TrainingResult.Ok;
        }

        IKnowledgeBaseMethod IKnowledgeBaseMethod.Clone()
        {
            // Create a new instance
            ParagraphLocator retKBMethod = new ParagraphLocator();

            // Copy properties
            // (use the serialization functions to save properties and phrase data)
            // ( note, that the paragraph locator does not support deep copy anyway)
            MemoryStream ms = new MemoryStream();
            this.Save(ms);
            MemoryStream ms2 = new MemoryStream(ms.ToArray());
            // Save and Load make a full copy of properties, phrases and the trained project; the
            // owner project is not copied.
            retKBMethod.Load(ms2);

            retKBMethod.SetOwnerDocumentType(this._ownerDocumentType);
            retKBMethod.SetOwnerContentLocator(this._ownerContentLocator);
            // Clones never write conflict files during training.
            retKBMethod.UpdateConflictFiles = false;

            return retKBMethod;
        }

        /// <summary>
        /// Only the properties block is written; phrases are not included here.
        /// </summary>
        public void StoreMethodProperties(System.IO.Stream stream)
        {
            // Just save the settings to the stream - this writes the properties into the specified
            // stream instead of the stream of the ContentLocatorDataItem
            this.InternalSaveProperties(stream);
        }

        public KnowledgeBaseStatistics GetKBStatistics()
        {
            // Correct statistic values can only be returned if the method was used in create-time mode
            KnowledgeBaseStatistics retVal = new KnowledgeBaseStatistics();
            retVal.AverageConflictLevel = 0.0;
            retVal.ExtractionPatternCount = 0;
            // Trained means a project exists, whether trained here or loaded.
            retVal.IsTrained = _clsProject != null ? true : false;
            retVal.ModelSize = 0; // no binary model
            retVal.TrainingDocumentCount = _trainingDocCountForKB;
            retVal.TrainingSnippetCount = 0;

            if (_trainingSnippets != null)
            {
                retVal.TrainingSnippetCount = _trainingSnippets.Count;
            }


            return retVal;
        }

        /// <summary>
        /// Null until PrepareKnowledgeBase has run.
        /// </summary>
        public IList<Document> GetTrainingSnippets()
        {
            // Get snippets only available while still in create-time. The snippets are create during PrepareKnowledgeBase
            // and PrepareTrainingDocuments functions.
            return _trainingSnippets;
        }

        public IList<IExtractionPattern> GetExtractionPatterns()
        {
            // In 1.5 we "had" no extraction patterns, but detection rules derived from training data.
            // In 2.0 the publicly available knowledge base no longer supports extraction patterns - and does
            // not have to support this anymore - because detection rules contained no translatable information.
            return null;
        }

        public void StoreModelData(System.IO.Stream stream)
        {
            // Save internal project passed at create time
            if (_clsProject != null)
            {
                byte[] bigX;
                using (MemoryStream ms = new MemoryStream())
                {
                    _clsProject.Save(ms);
                    bigX = ms.ToArray();
                }

                using (BinaryWriter bw = new NCBinaryWriter(stream, Encoding.UTF8, true))
                {
                    int svLength = bigX.Length;
                    bw.Write(svLength);
                    bw.Write(bigX);
                }
            }
        }

        public void ImportFromKnowledgeBase(System.IO.Stream propertyStream, System.IO.Stream modelStream)
        {
            // Phrases are not read here, because StoreMethodProperties never writes them.
            LoadInfo lInfo = InternalLoadProperties(propertyStream);
            if (lInfo.HasClsProject)
            {
                // The project blob comes from the separate model stream, which StoreModelData
                // wrote in the same length-prefixed layout as Save.
                InternalLoadClassifier(modelStream);
            }

            // LoadPhrases is omitted - not part of the properties block!
        }

        public void MergeExtractionPatterns(
            IList<IExtractionPattern> extractionPatterns,
            Dictionary<Int32, Int32> fieldIDMapping)
        {
            // Paragraph locator must continue training from both:
            // - the original training snippets
            // - automatically created snippets from extraction runs
            // Unfortunately we need full translatable paragraph documents - RepDocument cannot be translated
            // Also there are no text source snippets available for this paragraph locator method
        }

        public Int32 RemoveExtractionPatterns(Int32 KBID)
        {
            return 0;
        }

        public IExtractionPattern LoadExtractionPattern(System.IO.BinaryReader binReader, Int32 version)
        {
            return null;
        }

        public Int32 ExtractionPatternStorageVersion
        {
            get { return 0; }
        }
    }
}
