/*
 * Learns, for each document type, which lower-cased word n-grams tell the types apart, and scores
 * pages by the summed weights of the learned n-grams they contain. Both training entry points
 * build (type, document) pairs and pass them to the generic Train. Train counts, per type, how
 * many documents contain each hashed n-gram, and SelectFeatures turns those counts into the
 * weighted feature lists that ScorePage reads. The disabled-feature list is used by both training
 * and scoring and survives Clear. Save and Load write the settings as XML and the feature lists as
 * binary data, in one fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Alnonex.Taldetro.Classification.TextProcessing
{
    /// <summary>
    /// Statistical text classifier. Its features are the word n-grams of the page text; each is weighted per document
    /// type by the share of the type's training documents that contain it and by how selective it is between the types.
    /// </summary>
    public class ContentClassifier : IClassifier, IDisposable
    {
        #region Private Members

        private const string _classifierTypeName = "ContentClassifier";
        private const int _storageVersion = 1;

        /// <summary>
        /// The feature license that the content classifier runs under (activated by the ParagraphLocator and the project).
        /// </summary>
        private const int _licenseID = 2;
        /// <summary>
        /// This flag is read only by VerifyLicense and VerifyLicenseActivation. While it is false,
        /// both BatchTraining overloads, ClassifyPage and the incremental calls throw before doing
        /// any work.
        /// </summary>
        private bool _hasValidLicense;

        /// <summary>
        /// Selected features per document type, by descending weight.
        /// </summary>
        private Dictionary<int, List<ClassifierFeature>> _features = new Dictionary<int, List<ClassifierFeature>>();
        /// <summary>
        /// Features listed here are left out by hash from both scoring and training. Clear leaves
        /// this list alone, so a disabled feature stays disabled across retraining. Entries carry
        /// no weight.
        /// </summary>
        private List<ClassifierFeature> _disabledFeatures = new List<ClassifierFeature>();
        /// <summary>
        /// Set by SelectFeatures and reset to 0 by Clear and Clone. It is not part of the saved
        /// data.
        /// </summary>
        private int _maxObservedFeatureCount;

        #endregion

        public ContentClassifier()
        {
            MinFeatureLength = 3;
            MaxFeatureLength = 40;
            MaxWordsPerFeature = 2;
            MaxFeaturesPerDocType = 5000;
            MaxSavedFeatureStringsPerDocType = 1000;
            MinFeatureEntropy = 0.2;
            SaveFeatureStrings = true;
        }

        #region Settings

        public int MinFeatureLength { get; set; }
        public int MaxFeatureLength { get; set; }
        public int MaxWordsPerFeature { get; set; }
        public int MaxFeaturesPerDocType { get; set; }
        public int MaxSavedFeatureStringsPerDocType { get; set; }

        /// <summary>
        /// Minimum selectivity of a feature between the document types: 1 minus its normalised entropy over the types,
        /// 1 for a feature seen in one type only, 0 for one seen equally often in all.
        /// </summary>
        public double MinFeatureEntropy { get; set; }
        public bool SaveFeatureHighlighting { get; set; }
        public bool SaveFeatureStrings { get; set; }

        #endregion

        #region IClassifier Members

        public string ClassifierType { get { return _classifierTypeName; } }
        public string ClassifierDisplayName { get { return "Content Classifier"; } }
        public string InstanceName { get; set; }
        public GeneralClassifierType GeneralClassifierType { get { return GeneralClassifierType.Content; } }
        public string FeatureHighlightingKey { get { return _classifierTypeName; } }
        public bool RequiresTextRepresentation() { return true; }
        public bool RequiresImageRepresentation() { return false; }
        public bool RequiresWordCoordinates() { return false; }
        public bool SupportsBatchTraining() { return true; }
        public bool SupportsIncrementalTraining() { return false; }
        public bool SupportsDecrementalTraining() { return false; }
        public bool SupportsUnload() { return false; }
        public void Unload() { }
        public bool RequiresLicenseActivation() { return true; }
        public int GetLicenseID() { return _licenseID; }
        public bool VerifyLicenseActivation() { return _hasValidLicense; }

        /// <summary>
        /// No key or licence scheme for this feature is in the tree, so no key is accepted and the licence stays inactive.
        /// </summary>
        public bool ActivateClassifierLicense(string username, string company, string expirationDate, string checksum1, string checksum2)
        {
            return false;
        }

        private void VerifyLicense()
        {
            if (!_hasValidLicense)
            {
                throw new Exception("The content classifier has no valid license.");
            }
        }

        public event EventHandler<ClassifierTrainedEventArgs> DocumentTrained;

        /// <summary>
        /// Trains the first page of every document of the set with its assigned document type.
        /// </summary>
        public void BatchTraining(DocumentSet trainingSet)
        {
            VerifyLicense();
            TrainDocumentSet(trainingSet);
        }

        internal void TrainDocumentSet(DocumentSet trainingSet)
        {
            List<KeyValuePair<int, Document>> docs = new List<KeyValuePair<int, Document>>();
            // Types with ID 0 or below are left out. The page range comes from a newly created
            // ClassifierTrainingSettings, and the text is read straight from each page.
            foreach (int docTypeID in trainingSet.GetAllDocumentTypeIDs().Where(id => id > 0))
            {
                docs.AddRange(trainingSet.GetDocumentsByDocumentTypeID(docTypeID).Select(d => new KeyValuePair<int, Document>(docTypeID, d)));
            }
            Train(docs, new ClassifierTrainingSettings(), d => d, (d, page) => d.Pages[page].GetPageText());
        }

        /// <summary>
        /// Trains the text-tagged (or default-tagged) documents of the set, the pages chosen by the settings, the text given by the filter.
        /// </summary>
        public void BatchTraining(TaggedTrainingSet trainingSet, ClassifierTrainingSettings trainingSettings, IDocumentContentFilter contentFilter)
        {
            VerifyLicense();
            TrainTaggedSet(trainingSet, trainingSettings, contentFilter);
        }

        internal void TrainTaggedSet(TaggedTrainingSet trainingSet, ClassifierTrainingSettings trainingSettings, IDocumentContentFilter contentFilter)
        {
            List<KeyValuePair<int, TaggedTrainingDocument>> docs = new List<KeyValuePair<int, TaggedTrainingDocument>>();
            foreach (int docTypeID in trainingSet.AllDocumentTypeIDs)
            {
                // Type IDs of 0 or below and ignored types are skipped. Of the remaining types,
                // only documents with a text tag or the default tag are used.
                if (docTypeID > 0 && !trainingSettings.IgnoredDocumentTypes.Contains(docTypeID))
                {
                    docs.AddRange(trainingSet.GetTrainingDocuments(docTypeID).Where(td => td.HasAnyTextTag || td.HasDefaultTag)
                        .Select(td => new KeyValuePair<int, TaggedTrainingDocument>(docTypeID, td)));
                }
            }
            // Without a content filter, the unfiltered page text of the original document is used.
            Train(docs, trainingSettings, td => td.OriginalDocument,
                (td, page) => contentFilter != null ? contentFilter.FilterPageText(td, page) : td.OriginalDocument.Pages[page].GetPageText());
        }

        /// <summary>
        /// Trains again with another minimum feature entropy.
        /// </summary>
        public void RetrainWithEntropy(TaggedTrainingSet trainingSet, double minFeatureEntropy, ClassifierTrainingSettings trainingSettings, IDocumentContentFilter contentFilter)
        {
            // The new threshold stays set after the call and is saved with the classifier.
            MinFeatureEntropy = minFeatureEntropy;
            BatchTraining(trainingSet, trainingSettings, contentFilter);
        }

        public void IncrementalTraining(DocumentSet addTrainingSet, DocumentSet removeTrainingSet)
        {
            VerifyLicense();
            throw new NotSupportedException();
        }

        public void IncrementalTraining(Document addDocument)
        {
            VerifyLicense();
            throw new NotSupportedException();
        }

        public void DecrementalTraining(Document removeDocument)
        {
            VerifyLicense();
            throw new NotSupportedException();
        }

        /// <summary>
        /// Scores the page text (pageIndex -1: the text of all pages not marked to be skipped) for every trained
        /// document type; the confidence is the type's share of the summed scores, damped by one full feature weight.
        /// </summary>
        public ClassificationResult ClassifyPage(Document doc, int pageIndex)
        {
            VerifyLicense();
            return ScorePage(doc, pageIndex);
        }

        internal ClassificationResult ScorePage(Document doc, int pageIndex)
        {
            // The page's n-grams are hashed the same way as in training, and disabled hashes are
            // removed. A type's score is therefore the sum of the weights of its selected features
            // that occur on the page.
            HashSet<int> pageFeatures = ExtractFeatures(GetPageText(doc, pageIndex), null);
            pageFeatures.ExceptWith(_disabledFeatures.Select(f => f.HashValue));

            Dictionary<int, double> scores = _features.ToDictionary(kv => kv.Key,
                kv => kv.Value.Where(f => pageFeatures.Contains(f.HashValue)).Sum(f => f.FeatureWeight));
            // The added 1.0 keeps every confidence below 1 and keeps it small when little is
            // found. Scores 3 and 1 give 3/5 = 0.6 and 1/5 = 0.2. When no feature is found, every
            // type gets 0 and there is no division by zero.
            double total = scores.Values.Sum() + 1.0;

            // The result is sized by the highest trained type ID. Without trained features it is
            // created with 0.
            ClassificationResult result = new ClassificationResult(_features.Count > 0 ? _features.Keys.Max() : 0);
            foreach (KeyValuePair<int, double> score in scores)
            {
                result.SetIndexedResult(score.Key, score.Value / total);
            }
            return result;
        }

        public void Clear()
        {
            // Disabled features are kept.
            _features.Clear();
            _maxObservedFeatureCount = 0;
        }

        public bool RemoveDocumentType(int DocumentTypeID)
        {
            return _features.Remove(DocumentTypeID);
        }

        public IClassifier Clone()
        {
            // MemberwiseClone copies the settings and the licence flag. The clone then gets an
            // empty feature table, its own list holding the same disabled entries, and no event
            // subscribers, so it starts untrained.
            ContentClassifier clone = (ContentClassifier)MemberwiseClone();
            clone._features = new Dictionary<int, List<ClassifierFeature>>();
            clone._disabledFeatures = new List<ClassifierFeature>(_disabledFeatures);
            clone._maxObservedFeatureCount = 0;
            clone.DocumentTrained = null;
            return clone;
        }

        public void Save(Stream xmlPropertyStream, Stream binaryDataStream)
        {
            // The XML holds only the instance name and settings. The trained data goes to the
            // binary stream.
            new XElement("ContentClassifier", new XAttribute("Version", _storageVersion),
                new XElement("InstanceName", InstanceName ?? string.Empty),
                new XElement("MinFeatureLength", MinFeatureLength),
                new XElement("MaxFeatureLength", MaxFeatureLength),
                new XElement("MaxWordsPerFeature", MaxWordsPerFeature),
                new XElement("MaxFeaturesPerDocType", MaxFeaturesPerDocType),
                new XElement("MaxSavedFeatureStringsPerDocType", MaxSavedFeatureStringsPerDocType),
                new XElement("MinFeatureEntropy", MinFeatureEntropy),
                new XElement("SaveFeatureHighlighting", SaveFeatureHighlighting),
                new XElement("SaveFeatureStrings", SaveFeatureStrings)).Save(xmlPropertyStream);

            // Binary layout: the type count, then each type's ID and feature list, then the
            // disabled list. The writer leaves the stream open for the caller.
            using (BinaryWriter writer = new BinaryWriter(binaryDataStream, Encoding.UTF8, true))
            {
                writer.Write(_features.Count);
                foreach (KeyValuePair<int, List<ClassifierFeature>> docType in _features)
                {
                    writer.Write(docType.Key);
                    WriteFeatures(writer, docType.Value);
                }
                WriteFeatures(writer, _disabledFeatures);
            }
        }

        public void Load(Stream xmlPropertyStream, Stream binaryDataStream)
        {
            XElement properties = XElement.Load(xmlPropertyStream);
            // A missing element gives null for the string, but the int, double and bool casts
            // throw when their element is missing.
            InstanceName = (string)properties.Element("InstanceName");
            MinFeatureLength = (int)properties.Element("MinFeatureLength");
            MaxFeatureLength = (int)properties.Element("MaxFeatureLength");
            MaxWordsPerFeature = (int)properties.Element("MaxWordsPerFeature");
            MaxFeaturesPerDocType = (int)properties.Element("MaxFeaturesPerDocType");
            MaxSavedFeatureStringsPerDocType = (int)properties.Element("MaxSavedFeatureStringsPerDocType");
            MinFeatureEntropy = (double)properties.Element("MinFeatureEntropy");
            SaveFeatureHighlighting = (bool)properties.Element("SaveFeatureHighlighting");
            SaveFeatureStrings = (bool)properties.Element("SaveFeatureStrings");

            using (BinaryReader reader = new BinaryReader(binaryDataStream, Encoding.UTF8, true))
            {
                // Trained features are cleared, then replaced along with the disabled list,
                // reading in the order Save wrote them. The observed feature count is not stored
                // and stays 0 after loading.
                Clear();
                for (int docTypeCount = reader.ReadInt32(); docTypeCount > 0; docTypeCount--)
                {
                    int docTypeID = reader.ReadInt32();
                    _features[docTypeID] = ReadFeatures(reader);
                }
                _disabledFeatures = ReadFeatures(reader);
            }
        }

        #endregion

        #region Features

        public int GetFeatureCount(int documentTypeID)
        {
            List<ClassifierFeature> features;
            // An unknown type reports 0 features.
            return _features.TryGetValue(documentTypeID, out features) ? features.Count : 0;
        }

        public ClassifierFeature GetFeature(int documentTypeID, int index)
        {
            List<ClassifierFeature> features;
            // Indexes follow the descending-weight order that SelectFeatures stores. An unknown
            // type or an out-of-range index gives null.
            if (_features.TryGetValue(documentTypeID, out features) && index >= 0 && index < features.Count)
            {
                return features[index];
            }
            return null;
        }

        public int GetDisabledFeatureCount()
        {
            return _disabledFeatures.Count;
        }

        public ClassifierFeature GetDisabledFeature(int index)
        {
            return index >= 0 && index < _disabledFeatures.Count ? _disabledFeatures[index] : null;
        }

        public bool IsFeatureDisabled(int hashValue)
        {
            return _disabledFeatures.Any(f => f.HashValue == hashValue);
        }

        /// <summary>
        /// Disables a feature: it no longer counts in classification and is left out of the next training.
        /// </summary>
        public void DisableFeature(int hashValue)
        {
            // The string is taken from the first trained feature with this hash, in whichever type
            // holds it, so the disabled entry can still show its text. It is null if the hash was
            // not selected for any type.
            ClassifierFeature trained = _features.Values.SelectMany(f => f).FirstOrDefault(f => f.HashValue == hashValue);
            DisableFeature(hashValue, trained != null ? trained.FeatureString : null);
        }

        public void DisableFeature(int hashValue, string featureString)
        {
            // A hash that is already disabled is not added again, and its stored string is not
            // replaced.
            if (!IsFeatureDisabled(hashValue))
            {
                _disabledFeatures.Add(new ClassifierFeature { HashValue = hashValue, FeatureString = featureString });
            }
        }

        public void EnableFeature(int hashValue)
        {
            // Scoring picks the feature up again at once. It only returns to the trained lists
            // after the next training.
            _disabledFeatures.RemoveAll(f => f.HashValue == hashValue);
        }

        public void ResetDisabledFeatures()
        {
            _disabledFeatures.Clear();
        }

        /// <summary>
        /// The largest number of distinct features seen in the training documents of one document type.
        /// </summary>
        public int GetMaxObservedFeatureCount()
        {
            return _maxObservedFeatureCount;
        }

        #endregion

        #region Training and feature extraction

        private void Train<T>(List<KeyValuePair<int, T>> trainingDocs, ClassifierTrainingSettings trainingSettings,
            Func<T, Document> getDocument, Func<T, int, string> getPageText)
        {
            // Training always starts from an empty feature table. Disabled features survive this
            // reset.
            Clear();

            // Number of training documents per document type, and per type and feature the number of documents containing it
            Dictionary<int, int> docCounts = new Dictionary<int, int>();
            Dictionary<int, Dictionary<int, int>> docFrequencies = new Dictionary<int, Dictionary<int, int>>();
            Dictionary<int, string> featureStrings = new Dictionary<int, string>();
            // The same args object is raised after each document, with CurrentIndex counting the
            // documents processed so far out of the total.
            ClassifierTrainedEventArgs trainedEventArgs = new ClassifierTrainedEventArgs("Training content classifier", 0, trainingDocs.Count);

            foreach (KeyValuePair<int, T> trainingDoc in trainingDocs)
            {
                Document doc = getDocument(trainingDoc.Value);
                bool unloadDoc = false;
                // Documents that are not yet loaded are loaded only to read their text, then
                // unloaded again. Documents that were already loaded stay loaded.
                if (!doc.IsLoaded)
                {
                    doc.Load();
                    unloadDoc = true;
                }

                int pageCount = doc.Pages.Count;
                // With 10 pages, StartPages 2 and EndPages 3: startPages = 2 and endPagesStart =
                // max(2, 7) = 7, so pages 0, 1, 7, 8 and 9 are read. StartPages -1 selects every
                // page. The Max keeps the end range from overlapping the start range.
                int startPages = trainingSettings.StartPages == -1 ? pageCount : Math.Min(pageCount, trainingSettings.StartPages);
                int endPagesStart = Math.Max(startPages, pageCount - trainingSettings.EndPages);
                StringBuilder text = new StringBuilder();
                for (int page = 0; page < pageCount; page++)
                {
                    if (page < startPages || page >= endPagesStart)
                    {
                        // SplitWords treats line breaks like any other separator, so a two-word
                        // n-gram can span a page break.
                        text.AppendLine(getPageText(trainingDoc.Value, page));
                    }
                }
                if (unloadDoc)
                {
                    doc.Unload();
                }

                Dictionary<int, int> frequencies;
                // A type is registered with its first document, so only types with at least one
                // training document take part in selection.
                if (!docFrequencies.TryGetValue(trainingDoc.Key, out frequencies))
                {
                    docFrequencies[trainingDoc.Key] = frequencies = new Dictionary<int, int>();
                    docCounts[trainingDoc.Key] = 0;
                }
                docCounts[trainingDoc.Key]++;
                // ExtractFeatures returns a set, so each feature counts at most once per document:
                // these are document frequencies, not occurrence counts. It also records each
                // hash's string, and the last string seen wins if two strings share a hash.
                foreach (int hash in ExtractFeatures(text.ToString(), featureStrings))
                {
                    int count;
                    frequencies.TryGetValue(hash, out count);
                    frequencies[hash] = count + 1;
                }

                if (DocumentTrained != null)
                {
                    trainedEventArgs.CurrentIndex++;
                    DocumentTrained(this, trainedEventArgs);
                    // A cancel returns before SelectFeatures. After the Clear above, the
                    // classifier is then left with no features.
                    if (trainedEventArgs.Cancel)
                    {
                        return;
                    }
                }
            }

            SelectFeatures(docCounts, docFrequencies, featureStrings);
        }

        /// <summary>
        /// Keeps per document type the features of at least MinFeatureEntropy selectivity, at most MaxFeaturesPerDocType
        /// of the highest weight (share of the type's documents containing the feature times its selectivity).
        /// </summary>
        private void SelectFeatures(Dictionary<int, int> docCounts, Dictionary<int, Dictionary<int, int>> docFrequencies, Dictionary<int, string> featureStrings)
        {
            List<int> docTypeIDs = docCounts.Keys.ToList();
            Dictionary<int, List<ClassifierFeature>> candidates = docTypeIDs.ToDictionary(id => id, id => new List<ClassifierFeature>());
            // This counts the distinct hashes of each type, disabled ones included. It is 0 when
            // nothing was trained.
            _maxObservedFeatureCount = docFrequencies.Values.Select(f => f.Count).DefaultIfEmpty(0).Max();
            HashSet<int> disabled = new HashSet<int>(_disabledFeatures.Select(f => f.HashValue));

            foreach (int hash in new HashSet<int>(docFrequencies.Values.SelectMany(f => f.Keys)))
            {
                if (disabled.Contains(hash))
                {
                    continue;
                }

                // A share is the fraction of the type's training documents that contain the
                // feature, from 0 to 1.
                double[] shares = docTypeIDs.Select(id => { int count; docFrequencies[id].TryGetValue(hash, out count); return count / (double)docCounts[id]; }).ToArray();
                double shareSum = shares.Sum();
                // The shares are normalised to sum to 1 before taking the entropy. For two types,
                // shares 0.6 and 0.2 become 0.75 and 0.25, giving an entropy of 0.562. Dividing by
                // ln 2 = 0.693 gives 0.811, so the selectivity is 0.189, which is below the
                // default minimum of 0.2. Shares of 0.5 and 0.5 give a selectivity of 0, and a
                // share in one type only gives 1.
                double entropy = -shares.Where(s => s > 0).Sum(s => s / shareSum * Math.Log(s / shareSum));
                // With one type, ln 1 would be 0, so every feature counts as fully selective
                // instead.
                double selectivity = docTypeIDs.Count > 1 ? 1.0 - entropy / Math.Log(docTypeIDs.Count) : 1.0;
                if (selectivity < MinFeatureEntropy)
                {
                    continue;
                }

                for (int i = 0; i < docTypeIDs.Count; i++)
                {
                    if (shares[i] > 0)
                    {
                        // A feature goes to every type that has seen it, weighted by share times
                        // selectivity: a share of 0.6 at selectivity 0.5 weighs 0.3. Disabled
                        // hashes never reach this point.
                        candidates[docTypeIDs[i]].Add(new ClassifierFeature { HashValue = hash, FeatureWeight = shares[i] * selectivity, FeatureString = featureStrings[hash] });
                    }
                }
            }

            foreach (KeyValuePair<int, List<ClassifierFeature>> docType in candidates)
            {
                // Equal weights are ordered by ascending hash, so both the choice and the order
                // are repeatable between trainings on the same data.
                List<ClassifierFeature> selected = docType.Value.OrderByDescending(f => f.FeatureWeight).ThenBy(f => f.HashValue).Take(MaxFeaturesPerDocType).ToList();
                for (int i = 0; i < selected.Count; i++)
                {
                    // Only the highest-weighted features keep their strings, and none do when
                    // SaveFeatureStrings is off. Hash and weight are always kept.
                    if (!SaveFeatureStrings || i >= MaxSavedFeatureStringsPerDocType)
                    {
                        selected[i].FeatureString = null;
                    }
                }
                // A type whose candidates were all filtered out still gets an entry, with an empty
                // list, so it is scored as 0.
                _features[docType.Key] = selected;
            }
        }

        /// <summary>
        /// Returns the hashes of the word n-grams (1 to MaxWordsPerFeature words) of MinFeatureLength to MaxFeatureLength characters.
        /// </summary>
        private HashSet<int> ExtractFeatures(string text, Dictionary<int, string> featureStrings)
        {
            HashSet<int> features = new HashSet<int>();
            List<string> words = SplitWords(text);
            for (int i = 0; i < words.Count; i++)
            {
                string feature = words[i];
                // Each start word grows by one word per step. From "total amount due", with up to
                // two words and 3 to 40 characters, this yields "total", "total amount", "amount",
                // "amount due" and "due".
                for (int n = 1; n <= MaxWordsPerFeature && i + n <= words.Count; n++)
                {
                    if (n > 1)
                    {
                        feature += " " + words[i + n - 1];
                    }
                    if (feature.Length > MaxFeatureLength)
                    {
                        // Adding words only lengthens the string, so once it is past
                        // MaxFeatureLength no longer n-gram from this start can fit.
                        break;
                    }
                    // Being too short does not stop the loop: "of" is skipped, but "of the" is
                    // kept.
                    if (feature.Length >= MinFeatureLength)
                    {
                        int hash = CalculateHash(feature);
                        features.Add(hash);
                        if (featureStrings != null)
                        {
                            featureStrings[hash] = feature;
                        }
                    }
                }
            }
            return features;
        }

        /// <summary>
        /// Splits a text into lower-case words (runs of letters and digits).
        /// </summary>
        internal static List<string> SplitWords(string text)
        {
            List<string> words = new List<string>();
            int start = -1;
            // The loop runs to text.Length inclusive. That extra step counts as a separator and
            // closes a word that ends the text.
            for (int i = 0; i <= text.Length; i++)
            {
                // Punctuation, spaces and line breaks all separate words: "Net-Total 5,00" gives
                // "net", "total", "5" and "00".
                bool isWordChar = i < text.Length && Char.IsLetterOrDigit(text[i]);
                if (isWordChar && start < 0)
                {
                    start = i;
                }
                else if (!isWordChar && start >= 0)
                {
                    words.Add(text.Substring(start, i - start).ToLowerInvariant());
                    start = -1;
                }
            }
            return words;
        }

        /// <summary>
        /// The text of a page, or for page index -1 the text of all pages that are not marked to be skipped.
        /// </summary>
        internal static string GetPageText(Document doc, int pageIndex)
        {
            if (pageIndex >= 0)
            {
                return doc.Pages[pageIndex].GetPageText();
            }
            // Any negative index selects the combined text, with a blank line between pages.
            return String.Join(Environment.NewLine + Environment.NewLine, doc.Pages.Where(p => !p.SkipContentClassification).Select(p => p.GetPageText()));
        }

        /// <summary>
        /// 32-bit FNV-1a hash of a feature string (stable, as it is saved with the classifier).
        /// </summary>
        private static int CalculateHash(string feature)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in feature)
                {
                    // Inside unchecked, the uint multiply wraps modulo 2^32. The cast to int keeps
                    // the bits, so hashes can be negative.
                    hash = (hash ^ c) * 16777619;
                }
                return (int)hash;
            }
        }

        private static void WriteFeatures(BinaryWriter writer, List<ClassifierFeature> features)
        {
            // Each feature is written as hash, weight, a flag for whether a string follows, and
            // then the string. ReadFeatures reads these fields in the same order.
            writer.Write(features.Count);
            foreach (ClassifierFeature feature in features)
            {
                writer.Write(feature.HashValue);
                writer.Write(feature.FeatureWeight);
                writer.Write(feature.FeatureString != null);
                if (feature.FeatureString != null)
                {
                    writer.Write(feature.FeatureString);
                }
            }
        }

        private static List<ClassifierFeature> ReadFeatures(BinaryReader reader)
        {
            List<ClassifierFeature> features = new List<ClassifierFeature>();
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                ClassifierFeature feature = new ClassifierFeature { HashValue = reader.ReadInt32(), FeatureWeight = reader.ReadDouble() };
                if (reader.ReadBoolean())
                {
                    feature.FeatureString = reader.ReadString();
                }
                features.Add(feature);
            }
            return features;
        }

        #endregion

        public void Dispose()
        {
            // Disposing only drops the trained features.
            Clear();
        }
    }
}
