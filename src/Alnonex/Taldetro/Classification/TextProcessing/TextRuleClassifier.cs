/*
 * Classifies pages by rules that are defined per document type, not trained. Each rule has
 * positive and negative phrases, a page location, a distance within which the positive phrases
 * must lie, and an integer score. ClassifyPage splits each page's text into words tagged with line
 * and paragraph indices. MatchRule then tests each rule against those words, finding every phrase
 * fuzzily through FindPhrase. Among the matching rules, only those with the highest score set
 * confidences, and a type whose negative phrase was found is marked instead. Rules are stored as
 * XML settings plus a binary rule list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Alnonex.Taldetro.Classification.Content;
using Taldetro.TextMatching;

namespace Alnonex.Taldetro.Classification.TextProcessing
{
    /// <summary>
    /// A search phrase of a text rule.
    /// </summary>
    public class TextRulePhrase
    {
        public String Text { get; set; }
        public Boolean IsNegativePhrase { get; set; }
        public PhraseFuzziness Fuzziness { get; set; }
    }

    /// <summary>
    /// A rule of the text rule classifier: all positive phrases are found within the rule's distance of each other
    /// at the rule's location, and no negative phrase is found there.
    /// </summary>
    public class TextRule
    {
        /// <summary>
        /// Phrases are exposed read-only, so they can only be added through AddTextRulePhrase.
        /// </summary>
        private List<TextRulePhrase> _textRulePhrases = new List<TextRulePhrase>();

        public TextRule()
        {
            // New rules apply on any page. Their SamePage distance is met as soon as every
            // positive phrase is found.
            Location = TextRuleLocation.AnyLocation;
            Distance = PhraseDistance.SamePage;
        }

        public PhraseDistance Distance { get; set; }
        public TextRuleLocation Location { get; set; }
        public int Score { get; set; }
        /// <summary>
        /// Set by AddTextRule and UpdateTextRule to the type the rule is stored under. ClassifyPage
        /// credits matches to this ID.
        /// </summary>
        public int DocTypeID { get; set; }

        public ReadOnlyCollection<TextRulePhrase> TextRulePhrases
        {
            get { return _textRulePhrases.AsReadOnly(); }
        }

        public void AddTextRulePhrase(string text, bool isNegativePhrase, PhraseFuzziness fuzziness)
        {
            _textRulePhrases.Add(new TextRulePhrase { Text = text, IsNegativePhrase = isNegativePhrase, Fuzziness = fuzziness });
        }
    }

    /// <summary>
    /// Classifies a page by text rules defined per document type; the best-scoring matching rule decides.
    /// </summary>
    public class TextRuleClassifier : IClassifier, IDisposable
    {
        private const string _classifierTypeName = "TextRuleClassifier";
        private const int _licenseID = 2;

        /// <summary>
        /// Rules are kept per document type ID. A rule's position in its list is the ruleIndex used
        /// by the methods below.
        /// </summary>
        private Dictionary<int, List<TextRule>> _textRules = new Dictionary<int, List<TextRule>>();

        /// <summary>
        /// A word of the page text with the index of its text line and its paragraph (lines parted by blank lines).
        /// </summary>
        private struct TextWord
        {
            public string Text;
            public int Line;
            public int Paragraph;
        }

        public bool SaveFeatureHighlighting { get; set; }

        #region Text rules

        public int GetTextRuleCount(int documentTypeID)
        {
            return GetRules(documentTypeID).Count;
        }

        public void AddTextRule(int documentTypeID, TextRule textRule)
        {
            // Any DocTypeID already on the rule is overwritten. The rule object itself is stored,
            // so later changes to it take effect.
            textRule.DocTypeID = documentTypeID;
            List<TextRule> rules;
            if (!_textRules.TryGetValue(documentTypeID, out rules))
            {
                _textRules[documentTypeID] = rules = new List<TextRule>();
            }
            rules.Add(textRule);
        }

        public void DeleteTextRule(int documentTypeID, int ruleIndex)
        {
            // For a type without rules, GetRules gives an empty list, so this throws
            // ArgumentOutOfRangeException. GetTextRule and UpdateTextRule behave the same way.
            GetRules(documentTypeID).RemoveAt(ruleIndex);
        }

        public TextRule GetTextRule(int documentTypeID, int ruleIndex)
        {
            return GetRules(documentTypeID)[ruleIndex];
        }

        public void UpdateTextRule(int documentTypeID, int ruleIndex, TextRule textRule)
        {
            textRule.DocTypeID = documentTypeID;
            GetRules(documentTypeID)[ruleIndex] = textRule;
        }

        public void ClearTextRules(int documentTypeID)
        {
            _textRules.Remove(documentTypeID);
        }

        private List<TextRule> GetRules(int documentTypeID)
        {
            List<TextRule> rules;
            // The empty list for an unknown type is not stored, so anything added to it is lost.
            // New rules go through AddTextRule.
            return _textRules.TryGetValue(documentTypeID, out rules) ? rules : new List<TextRule>();
        }

        #endregion

        #region IClassifier Members

        public string ClassifierType { get { return _classifierTypeName; } }
        public string ClassifierDisplayName { get { return "Text Rule Classifier"; } }
        public string InstanceName { get; set; }
        public GeneralClassifierType GeneralClassifierType { get { return GeneralClassifierType.Content; } }
        public string FeatureHighlightingKey { get { return _classifierTypeName; } }
        public bool RequiresTextRepresentation() { return true; }
        public bool RequiresImageRepresentation() { return false; }
        public bool RequiresWordCoordinates() { return false; }

        /// <summary>
        /// Text rules are defined, not trained.
        /// </summary>
        public bool SupportsBatchTraining() { return false; }
        public bool SupportsIncrementalTraining() { return false; }
        public bool SupportsDecrementalTraining() { return false; }
        public bool SupportsUnload() { return false; }
        public void Unload() { }
        /// <summary>
        /// Rules work without any licence activation.
        /// </summary>
        public bool RequiresLicenseActivation() { return false; }
        public int GetLicenseID() { return _licenseID; }
        public bool VerifyLicenseActivation() { return true; }

        /// <summary>
        /// The text rule classifier needs no activation, so no key is accepted.
        /// </summary>
        public bool ActivateClassifierLicense(string username, string company, string expirationDate, string checksum1, string checksum2)
        {
            return false;
        }

        public event EventHandler<ClassifierTrainedEventArgs> DocumentTrained;

        /// <summary>
        /// All training calls throw NotSupportedException, in line with the Supports...Training
        /// answers above returning false.
        /// </summary>
        public void BatchTraining(DocumentSet trainingSet)
        {
            throw new NotSupportedException();
        }

        public void BatchTraining(TaggedTrainingSet trainingSet, ClassifierTrainingSettings trainingSettings, IDocumentContentFilter contentFilter)
        {
            throw new NotSupportedException();
        }

        public void IncrementalTraining(DocumentSet addTrainingSet, DocumentSet removeTrainingSet)
        {
            throw new NotSupportedException();
        }

        public void IncrementalTraining(Document addDocument)
        {
            throw new NotSupportedException();
        }

        public void DecrementalTraining(Document removeDocument)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Tests every rule on the page (pageIndex -1: on every page not marked to be skipped). The document types
        /// of the matching rules with the highest score get the rule's match similarity as confidence.
        /// </summary>
        public ClassificationResult ClassifyPage(Document doc, int pageIndex)
        {
            // An explicit index checks only that page. Otherwise every page not marked to be
            // skipped is checked, and scores and similarities are combined across all of them.
            List<int> pageIndices = pageIndex >= 0 ? new List<int> { pageIndex }
                : Enumerable.Range(0, doc.Pages.Count).Where(i => !doc.Pages[i].SkipContentClassification).ToList();
            // Starting at int.MinValue lets the first matching rule of any score set the level.
            int bestScore = int.MinValue;
            Dictionary<int, double> bestResults = new Dictionary<int, double>();
            HashSet<int> negativeResults = new HashSet<int>();

            foreach (int page in pageIndices)
            {
                List<TextWord> words = SplitTextWords(doc.Pages[page].GetPageText());
                foreach (TextRule rule in _textRules.Values.SelectMany(r => r))
                {
                    double similarity;
                    bool hasNegativePhrase;
                    // FirstPage rules apply only to page 0 and LastPage rules only to the last
                    // page, even when a single page index is passed in.
                    if ((rule.Location == TextRuleLocation.FirstPage && page != 0) ||
                        (rule.Location == TextRuleLocation.LastPage && page != doc.Pages.Count - 1))
                    {
                        continue;
                    }
                    bool matches = MatchRule(rule, words, out similarity, out hasNegativePhrase);
                    // This is recorded before the score test. A negative phrase of any rule on any
                    // checked page therefore marks its type, whatever the rule's score.
                    if (hasNegativePhrase)
                    {
                        negativeResults.Add(rule.DocTypeID);
                    }
                    // Rules scoring below the best so far are ignored, and a higher score drops
                    // all earlier results. If rules for A (score 5, similarity 0.9), B (score 5,
                    // similarity 0.95) and C (score 3) all match, A gets 0.9, B gets 0.95 and C
                    // gets nothing, in any order.
                    if (rule.Score < bestScore || !matches)
                    {
                        continue;
                    }
                    if (rule.Score > bestScore)
                    {
                        bestScore = rule.Score;
                        bestResults.Clear();
                    }
                    double previous;
                    bestResults.TryGetValue(rule.DocTypeID, out previous);
                    // When several rules of one type match, or one rule matches on several pages,
                    // the highest similarity is kept.
                    bestResults[rule.DocTypeID] = Math.Max(previous, similarity);
                }
            }

            // The result is sized by the highest type ID that has rules. Types without a match are
            // left unset.
            ClassificationResult result = new ClassificationResult(_textRules.Count > 0 ? _textRules.Keys.Max() : 0);
            foreach (KeyValuePair<int, double> docType in bestResults)
            {
                result.SetIndexedResult(docType.Key, docType.Value);
            }
            // a found negative phrase keeps the type out of the project's result (Project suppresses HasNegativePhrase)
            foreach (int docTypeID in negativeResults)
            {
                // This runs after the best results are set, so it overwrites any confidence the
                // type got there.
                result.SetIndexedResult(docTypeID, 0, ClassificationStatus.HasNegativePhrase);
            }
            return result;
        }

        public void Clear()
        {
            _textRules.Clear();
        }

        public bool RemoveDocumentType(int DocumentTypeID)
        {
            return _textRules.Remove(DocumentTypeID);
        }

        public IClassifier Clone()
        {
            // Rules and their phrases are copied, so editing the clone's rules leaves this
            // instance untouched. Event subscribers are not carried over.
            TextRuleClassifier clone = new TextRuleClassifier { InstanceName = InstanceName, SaveFeatureHighlighting = SaveFeatureHighlighting };
            foreach (KeyValuePair<int, List<TextRule>> rules in _textRules)
            {
                clone._textRules[rules.Key] = rules.Value.Select(CloneRule).ToList();
            }
            return clone;
        }

        private static TextRule CloneRule(TextRule rule)
        {
            TextRule copy = new TextRule { Distance = rule.Distance, Location = rule.Location, Score = rule.Score, DocTypeID = rule.DocTypeID };
            foreach (TextRulePhrase phrase in rule.TextRulePhrases)
            {
                copy.AddTextRulePhrase(phrase.Text, phrase.IsNegativePhrase, phrase.Fuzziness);
            }
            return copy;
        }

        public void Save(Stream xmlPropertyStream, Stream binaryDataStream)
        {
            new XElement("TextRuleClassifier", new XAttribute("Version", 1),
                new XElement("InstanceName", InstanceName ?? string.Empty),
                new XElement("SaveFeatureHighlighting", SaveFeatureHighlighting)).Save(xmlPropertyStream);

            using (BinaryWriter writer = new BinaryWriter(binaryDataStream, Encoding.UTF8, true))
            {
                // All types' rules are written as one flat list, since each rule carries its own
                // type ID.
                List<TextRule> allRules = _textRules.Values.SelectMany(r => r).ToList();
                writer.Write(allRules.Count);
                foreach (TextRule rule in allRules)
                {
                    // Each rule is written as type ID, location, distance and score as integers,
                    // then the phrase count, then each phrase's text, negative flag and fuzziness.
                    // Load reads them back in this order.
                    writer.Write(rule.DocTypeID);
                    writer.Write((int)rule.Location);
                    writer.Write((int)rule.Distance);
                    writer.Write(rule.Score);
                    writer.Write(rule.TextRulePhrases.Count);
                    foreach (TextRulePhrase phrase in rule.TextRulePhrases)
                    {
                        // A null phrase text is stored as an empty string.
                        writer.Write(phrase.Text ?? string.Empty);
                        writer.Write(phrase.IsNegativePhrase);
                        writer.Write((int)phrase.Fuzziness);
                    }
                }
            }
        }

        public void Load(Stream xmlPropertyStream, Stream binaryDataStream)
        {
            XElement properties = XElement.Load(xmlPropertyStream);
            InstanceName = (string)properties.Element("InstanceName");
            SaveFeatureHighlighting = (bool)properties.Element("SaveFeatureHighlighting");

            using (BinaryReader reader = new BinaryReader(binaryDataStream, Encoding.UTF8, true))
            {
                Clear();
                for (int ruleCount = reader.ReadInt32(); ruleCount > 0; ruleCount--)
                {
                    int docTypeID = reader.ReadInt32();
                    // Object initializer assignments run in written order, so location, distance
                    // and score are read in the order Save wrote them.
                    TextRule rule = new TextRule { Location = (TextRuleLocation)reader.ReadInt32(), Distance = (PhraseDistance)reader.ReadInt32(), Score = reader.ReadInt32() };
                    for (int phraseCount = reader.ReadInt32(); phraseCount > 0; phraseCount--)
                    {
                        // C# evaluates arguments left to right, so the text, flag and fuzziness
                        // are read in the order they were written.
                        rule.AddTextRulePhrase(reader.ReadString(), reader.ReadBoolean(), (PhraseFuzziness)reader.ReadInt32());
                    }
                    // AddTextRule regroups the flat list by type and sets DocTypeID. Rules of one
                    // type keep their saved order.
                    AddTextRule(docTypeID, rule);
                }
            }
        }

        #endregion

        #region Rule matching

        /// <summary>
        /// Tests a rule on the words of a page; the similarity is the mean of the positive phrases' best similarities.
        /// </summary>
        private static bool MatchRule(TextRule rule, List<TextWord> words, out double similarity, out bool hasNegativePhrase)
        {
            // A rule that matches without positive phrases reports similarity 1.0. The
            // negative-phrase exit also leaves it at 1.0.
            similarity = 1.0;
            if (rule.Location == TextRuleLocation.InsideCaption)
            {
                // The caption is the first paragraph of the page.
                words = words.Where(w => w.Paragraph == 0).ToList();
            }

            // Negative phrases are tested first, and finding one makes the rule fail whatever its
            // positive phrases do.
            hasNegativePhrase = rule.TextRulePhrases.Any(p => p.IsNegativePhrase && FindPhrase(p, words).Count > 0);
            if (hasNegativePhrase)
            {
                return false;
            }

            List<List<KeyValuePair<TextWord, double>>> matches = rule.TextRulePhrases.Where(p => !p.IsNegativePhrase).Select(p => FindPhrase(p, words)).ToList();
            if (matches.Count == 0)
            {
                // A rule made only of negative phrases matches whenever none of them is found.
                return true;
            }
            if (matches.Any(m => m.Count == 0))
            {
                // Every positive phrase must be found at least once. A positive phrase with no
                // words is never found, so its rule never matches.
                return false;
            }
            // This is the mean of each phrase's best similarity: best matches of 0.9 and 1.0 give
            // 0.95. It is computed before the distance test and reported even when that test
            // fails.
            similarity = matches.Average(m => m.Max(w => w.Value));

            // A match takes the line and paragraph of the first word of its run. A phrase that
            // runs on into the next line therefore counts for the line where it starts.
            switch (rule.Distance)
            {
                case PhraseDistance.SameTextLine:
                    // one text line holds a match of every phrase
                    return matches[0].Any(first => matches.All(m => m.Any(w => w.Key.Line == first.Key.Line)));
                case PhraseDistance.NextTextLine:
                    // one text line and the next one hold a match of every phrase
                    return matches.SelectMany(m => m).Select(w => w.Key.Line)
                        .Any(line => matches.All(m => m.Any(w => w.Key.Line == line || w.Key.Line == line + 1)));
                // This works like SameTextLine but uses paragraph indices, anchored on the first
                // phrase's matches.
                case PhraseDistance.SameParagraph:
                    return matches[0].Any(first => matches.All(m => m.Any(w => w.Key.Paragraph == first.Key.Paragraph)));
                // Any other distance, including the default SamePage, needs nothing more than
                // every phrase being found among the given words.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Finds a phrase in the words: each run of as many words as the phrase has whose text is at least as similar
        /// to the phrase (normalised Levenshtein) as its fuzziness asks; returns the run's first word and the similarity.
        /// </summary>
        private static List<KeyValuePair<TextWord, double>> FindPhrase(TextRulePhrase phrase, List<TextWord> words)
        {
            List<KeyValuePair<TextWord, double>> found = new List<KeyValuePair<TextWord, double>>();
            // The phrase is split and lower-cased in the same way as the page words, so case and
            // punctuation never affect the comparison.
            List<string> phraseWords = ContentClassifier.SplitWords(phrase.Text ?? string.Empty);
            if (phraseWords.Count == 0)
            {
                return found;
            }
            string phraseText = String.Join(" ", phraseWords);
            double minSimilarity = GetMinSimilarity(phrase.Fuzziness);

            // Windows slide one word at a time over the flat word list. A run can cross line and
            // paragraph boundaries, and overlapping runs can each be reported.
            for (int i = 0; i + phraseWords.Count <= words.Count; i++)
            {
                string candidate = String.Join(" ", words.Skip(i).Take(phraseWords.Count).Select(w => w.Text));
                double similarity = FuzzyMatching.Compare(candidate, phraseText);
                if (similarity >= minSimilarity)
                {
                    found.Add(new KeyValuePair<TextWord, double>(words[i], similarity));
                }
            }
            return found;
        }

        /// <summary>
        /// The least similarity of a fuzziness level; the default level lies in the middle of the 80-100 % range.
        /// </summary>
        private static double GetMinSimilarity(PhraseFuzziness fuzziness)
        {
            switch (fuzziness)
            {
                case PhraseFuzziness.MaxDist80: return 0.80;
                case PhraseFuzziness.MaxDist85: return 0.85;
                case PhraseFuzziness.MaxDist95: return 0.95;
                case PhraseFuzziness.MaxDist100: return 1.0;
                default: return 0.90;
            }
        }

        /// <summary>
        /// Splits page text into words with their text line (lines with words counted) and paragraph (parted by blank lines).
        /// </summary>
        private static List<TextWord> SplitTextWords(string pageText)
        {
            List<TextWord> words = new List<TextWord>();
            int line = 0;
            int paragraph = 0;
            bool blankLineSeen = false;
            // Splitting on '\n' alone leaves a '\r' at the end of CRLF lines. SplitWords drops it,
            // and IsNullOrWhiteSpace still treats such a line as blank.
            foreach (string textLine in pageText.Split('\n'))
            {
                List<string> lineWords = ContentClassifier.SplitWords(textLine);
                if (lineWords.Count == 0)
                {
                    // Blank lines before the first word do not start a paragraph, so the first
                    // paragraph is always 0. Several blank lines in a row count as one break. A
                    // line of only symbols such as "-----" is neither a line nor a break.
                    blankLineSeen |= String.IsNullOrWhiteSpace(textLine) && words.Count > 0;
                    continue;
                }
                if (blankLineSeen)
                {
                    paragraph++;
                    blankLineSeen = false;
                }
                words.AddRange(lineWords.Select(w => new TextWord { Text = w, Line = line, Paragraph = paragraph }));
                line++;
            }
            return words;
        }

        #endregion

        public void Dispose()
        {
            // Disposing drops all rules.
            Clear();
        }
    }
}
