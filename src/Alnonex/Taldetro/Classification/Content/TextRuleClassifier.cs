using System;
using System.Collections.ObjectModel;
using System.IO;
using Alnonex.Taldetro.Classification.TextProcessing;

namespace Alnonex.Taldetro.Classification.Content
{
    /// <summary>
    /// Represents a logical operation on a set of phrases
    /// </summary>
    public class TextRule
    {
        private ObservableCollection<TextRulePhrase> _textRulePhrases;

        /// <summary>
        /// A new rule matches any location, keeps phrases on the same page, and has Score and
        /// DocumentTypeID 0 until they are set.
        /// </summary>
        public TextRule()
        {
            _textRulePhrases = new ObservableCollection<TextRulePhrase>();
            this.Location = TextRuleLocation.AnyLocation;
            this.Distance = PhraseDistance.SamePage;
        }

        /// <summary>
        /// Gets or sets the document type ID of this text rule.
        /// </summary>
        public Int32 DocumentTypeID { get; set; }

        /// <summary>
        /// Gets or sets the text rule location.
        /// </summary>
        public TextRuleLocation Location { get; set; }

        /// <summary>
        /// Gets or sets the text rule phrase distance.
        /// </summary>
        public PhraseDistance Distance { get; set; }

        /// <summary>
        /// Gets or sets the score.
        /// The score has been added to make prioritizing TextRules possible.
        /// </summary>
        public Int32 Score { get; set; }

        /// <summary>
        /// The property has no setter, so callers add and remove phrases on this single collection
        /// instead of replacing it.
        /// </summary>
        public ObservableCollection<TextRulePhrase> TextRulePhrases
        {
            get { return _textRulePhrases; }
        }
    }

    /// <summary>
    /// Represents a textrule phrase
    /// </summary>
    public class TextRulePhrase
    {
        public String Text { get; set; }
        public Boolean IsNegativePhrase { get; set; }
        public PhraseFuzziness Fuzziness { get; set; }
    }

    /// <summary>
    /// Represents a classifier that operates on detected words.
    /// The classifier can be trained by setting up text rules.
    /// These are logical rules that operate on search phrases.
    /// A phrase can either consist of a single word or multiple words.
    /// </summary>
    public class TextRuleClassifier : IClassifier, IDisposable
    {
        #region Private Members

        /// <summary>
        /// This is the key under which Register adds the factory method to ClassifierFactory.
        /// </summary>
        private static string _classifierTypeName = "TextRuleClassifier";
        private IClassifier _clsImpl;
        
        #endregion

        #region Constructor

        /// <summary>
        /// The inner classifier does all the work, and this class forwards to it. The handler is
        /// attached here so that training events from the inner classifier reach subscribers of
        /// this wrapper.
        /// </summary>
        public TextRuleClassifier()
        {
            _clsImpl = CreateTextProcessing();
            _clsImpl.DocumentTrained += new EventHandler<ClassifierTrainedEventArgs>(_clsImpl_DocumentTrained);
        }

        /// <summary>
        /// Raises DocumentTrained with the inner classifier as sender, not this wrapper. Nothing
        /// happens when no handler is attached.
        /// </summary>
        void _clsImpl_DocumentTrained(object sender, ClassifierTrainedEventArgs e)
        {
            if (DocumentTrained != null)
            {
                DocumentTrained(sender, e);
            }
        }

        private static IClassifier CreateTextProcessing()
        {
            // Always returns TextProcessing.TextRuleClassifier. The casts in
            // SaveFeatureHighlighting and the text rule methods rely on this type.
            return new TextProcessing.TextRuleClassifier();
        }
        
        #endregion Constructor

        #region IClassifier Members

        /// <summary>
        /// Activates the classifier license.
        /// </summary>
        public bool ActivateClassifierLicense(string username, string company, string expirationDate, string checksum1, string checksum2)
        {
            return _clsImpl.ActivateClassifierLicense(username, company, expirationDate, checksum1, checksum2);
        }

        /// <summary>
        /// Returns a new, empty classifier. No text rules, trained data or InstanceName are carried
        /// over from this instance.
        /// </summary>
        public IClassifier Clone()
        {
            return new TextRuleClassifier();
        }

        public void BatchTraining(DocumentSet trainingSet)
        {
            _clsImpl.BatchTraining(trainingSet);
        }

        public void BatchTraining(TaggedTrainingSet trainingSet, ClassifierTrainingSettings trainingSettings, IDocumentContentFilter contentFilter)
        {
            _clsImpl.BatchTraining(trainingSet, trainingSettings, contentFilter);
        }

        public string ClassifierDisplayName
        {
            get { return _clsImpl.ClassifierDisplayName; }
        }

        public string ClassifierType
        {
            get { return _clsImpl.ClassifierType; }
        }

        public GeneralClassifierType GeneralClassifierType
        {
            // This value is fixed here and not forwarded, unlike ClassifierType and
            // ClassifierDisplayName.
            get { return GeneralClassifierType.Content; }
        }

        public string FeatureHighlightingKey
        {
            get { return _clsImpl.FeatureHighlightingKey; }
        }

        public ClassificationResult ClassifyPage(Document doc, int pageIndex)
        {
            return _clsImpl.ClassifyPage(doc, pageIndex);
        }

        public void Clear()
        {
            _clsImpl.Clear();
        }

        public void DecrementalTraining(Document removeDocument)
        {
            _clsImpl.DecrementalTraining(removeDocument);
        }

        public int GetLicenseID()
        {
            return _clsImpl.GetLicenseID();
        }

        public void IncrementalTraining(Document addDocument)
        {
            _clsImpl.IncrementalTraining(addDocument);
        }

        public void IncrementalTraining(DocumentSet addTrainingSet, DocumentSet removeTrainingSet)
        {
            _clsImpl.IncrementalTraining(addTrainingSet, removeTrainingSet);
        }

        public string InstanceName
        {
            get
            {
                return _clsImpl.InstanceName;
            }
            set
            {
                _clsImpl.InstanceName = value;
            }
        }

        public void Load(Stream xmlPropertyStream, Stream binaryDataStream)
        {
            _clsImpl.Load(xmlPropertyStream, binaryDataStream);
        }

        public bool RemoveDocumentType(int DocumentTypeID)
        {
            return _clsImpl.RemoveDocumentType(DocumentTypeID);
        }

        public bool RequiresImageRepresentation()
        {
            return _clsImpl.RequiresImageRepresentation();
        }

        public bool RequiresLicenseActivation()
        {
            return _clsImpl.RequiresLicenseActivation();
        }

        public bool RequiresTextRepresentation()
        {
            return _clsImpl.RequiresTextRepresentation();
        }

        public bool RequiresWordCoordinates()
        {
            return _clsImpl.RequiresWordCoordinates();
        }

        public void Save(Stream xmlPropertyStream, Stream binaryDataStream)
        {
            _clsImpl.Save(xmlPropertyStream, binaryDataStream);
        }

        public bool SupportsBatchTraining()
        {
            return _clsImpl.SupportsBatchTraining();
        }

        public bool SupportsDecrementalTraining()
        {
            return _clsImpl.SupportsDecrementalTraining();
        }

        public bool SupportsIncrementalTraining()
        {
            return _clsImpl.SupportsIncrementalTraining();
        }

        public bool SupportsUnload()
        {
            return _clsImpl.SupportsUnload();
        }

        public void Unload()
        {
            _clsImpl.Unload();
        }

        public bool VerifyLicenseActivation()
        {
            return _clsImpl.VerifyLicenseActivation();
        }

        #endregion IClassifier Members

        /// <summary>
        /// Registers the TextRuleClassifier class with the ClassifierFactory
        /// </summary>
        internal static void Register()
        {
            // Each factory call creates a separate classifier with its own inner implementation.
            ClassifierFactory.RegisterClassifierFactory(_classifierTypeName, new CreateClassifierHandler(ClassificationModuleFactory));
        }

        /// <summary>
        /// This is the factory method used by the ClassifierFactory to create instances of TextRuleClassifier
        /// </summary>
        public static IClassifier ClassificationModuleFactory()
        {
            //Return classifier 
            return new TextRuleClassifier();
        }

        #region Private Properties and Methods

        #region Property Accessors
        #region TextRule property accessors

        public bool SaveFeatureHighlighting
        {
            get
            {
                // The cast only succeeds while _clsImpl holds the instance made by
                // CreateTextProcessing, which is true until Dispose.
                return ((TextProcessing.TextRuleClassifier)_clsImpl).SaveFeatureHighlighting;
            }
            set
            {
                ((TextProcessing.TextRuleClassifier)_clsImpl).SaveFeatureHighlighting = value;
            }
        }

        #endregion TextRule property accessors
        #endregion Property Accessors

        #region Textrule access methods

        /// <summary>
        /// Gets the number of TextRules
        /// </summary>
        /// <param name="documentTypeID">The document type ID.</param>
        public int GetTextRuleCount(Int32 documentTypeID)
        {
            // Text rule access goes through the concrete inner type because IClassifier has no
            // text rule members.
            return ((TextProcessing.TextRuleClassifier)_clsImpl).GetTextRuleCount(documentTypeID);
        }

        /// <summary>
        /// Adds a new text rule to the Textclassifier.
        /// </summary>
        /// <param name="documentTypeID">The document type ID.</param>
        /// <param name="newTextRule">The new text rule.</param>
        public void AddTextRule(Int32 documentTypeID, TextRule newTextRule)
        {
            //Convert public TextRule to internal TextRule
            TextProcessing.TextRule tpTextRule = ConvertPublicToInternalTextRule(newTextRule);

            ((TextProcessing.TextRuleClassifier)_clsImpl).AddTextRule(documentTypeID, tpTextRule);
        }

        /// <summary>
        /// Deletes a text rule.
        /// </summary>
        /// <param name="documentTypeID">The document type ID.</param>
        /// <param name="ruleIndex">Index of the rule.</param>
        public void DeleteTextRule(Int32 documentTypeID, Int32 ruleIndex)
        {
            ((TextProcessing.TextRuleClassifier)_clsImpl).DeleteTextRule(documentTypeID, ruleIndex);
        }

        /// <summary>
        /// Gets the text rule.
        /// </summary>
        /// <param name="documentTypeID">The document type ID.</param>
        /// <param name="ruleIndex">Index of the rule.</param>
        public TextRule GetTextRule(Int32 documentTypeID, Int32 ruleIndex)
        {
            // The internal rule is converted into a new public TextRule, so changes to the
            // returned object do not reach the classifier. Call UpdateTextRule with the same index
            // to store them.
            TextProcessing.TextRule tpTextRule = ((TextProcessing.TextRuleClassifier)_clsImpl).GetTextRule(documentTypeID, ruleIndex);

            return ConvertInternalToPublicTextRule(tpTextRule);
        }

        /// <summary>
        /// Updates the text rule.
        /// </summary>
        /// <param name="documentTypeID">The document type ID.</param>
        /// <param name="ruleIndex">Index of the rule.</param>
        /// <param name="textRule">The updated text rule.</param>
        public void UpdateTextRule(Int32 documentTypeID, Int32 ruleIndex, TextRule textRule)
        {
            //Convert public TextRule to internal TextRule
            TextProcessing.TextRule tpTextRule = ConvertPublicToInternalTextRule(textRule);

            ((TextProcessing.TextRuleClassifier)_clsImpl).UpdateTextRule(documentTypeID, ruleIndex, tpTextRule);
        }

        /// <summary>
        /// Clears all text rules of the given documentTypeID.
        /// </summary>
        /// <param name="documentTypeID">The document type ID.</param>
        public void ClearTextRules(Int32 documentTypeID)
        {
            ((TextProcessing.TextRuleClassifier)_clsImpl).ClearTextRules(documentTypeID);
        }

        #endregion Textrule access methods

        #region Helpers

        /// <summary>
        /// Converts the public to internal text rule.
        /// </summary>
        /// <param name="publicTextRule">The public text rule.</param>
        private TextProcessing.TextRule ConvertPublicToInternalTextRule(TextRule publicTextRule)
        {
            // Create new object
            TextProcessing.TextRule internalTextRule = new TextProcessing.TextRule();

            // Copy Properties
            internalTextRule.Distance = publicTextRule.Distance;
            internalTextRule.Location = publicTextRule.Location;
            internalTextRule.Score = publicTextRule.Score;
            // The rule's own DocumentTypeID is copied as-is. AddTextRule and UpdateTextRule also
            // take the document type as a separate argument.
            internalTextRule.DocTypeID = publicTextRule.DocumentTypeID;

            //Copy phrases
            foreach (TextRulePhrase phrase in publicTextRule.TextRulePhrases)
            {
                // Phrases are added in collection order, and only their values are copied. Later
                // edits to the public rule or its phrases do not affect the stored rule.
                internalTextRule.AddTextRulePhrase(phrase.Text, phrase.IsNegativePhrase, phrase.Fuzziness);
            }

            return internalTextRule;
        }

        /// <summary>
        /// Converts the internal to public text rule.
        /// </summary>
        /// <param name="internalTextRule">The internal text rule.</param>
        private TextRule ConvertInternalToPublicTextRule(TextProcessing.TextRule internalTextRule)
        {
            // Create new object
            TextRule publicTextRule = new TextRule();

            // Copy Properties
            publicTextRule.Distance = internalTextRule.Distance;
            publicTextRule.Location = internalTextRule.Location;
            publicTextRule.Score = internalTextRule.Score;
            publicTextRule.DocumentTypeID = internalTextRule.DocTypeID;

            //Copy phrases
            foreach (TextProcessing.TextRulePhrase phrase in internalTextRule.TextRulePhrases)
            {
                // New phrase objects are built so that the returned rule shares no references with
                // the internal one.
                TextRulePhrase newPhrase = new TextRulePhrase()
                {
                    Text = phrase.Text,
                    IsNegativePhrase = phrase.IsNegativePhrase,
                    Fuzziness = phrase.Fuzziness
                };

                publicTextRule.TextRulePhrases.Add(newPhrase);
            }

            return publicTextRule;
        }

        #endregion Helpers

        #endregion Private Properties and Methods

        #region IDispose

        /// <summary>
        /// Releases all resources used by the classifier.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because Dispose(true) has already released the inner
            // classifier.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_clsImpl != null)
                {
                    // Make sure we dispose the internal classifier in case it supports IDisposable
                    TextProcessing.TextRuleClassifier classifier = _clsImpl as TextProcessing.TextRuleClassifier;
                    // Only the concrete TextProcessing.TextRuleClassifier is disposed. Any other
                    // IClassifier held here would just be dropped.
                    if (classifier != null)
                    {
                        classifier.Dispose();
                    }
                    // After disposal every forwarding member dereferences null and throws
                    // NullReferenceException. Repeated Dispose calls skip this block.
                    _clsImpl = null;
                }
            }
        }

        #endregion

        /// <summary>
        /// Fired when a document was trained.
        /// </summary>
        public event EventHandler<ClassifierTrainedEventArgs> DocumentTrained;
    }
}
