/*
 * Holds the settings of one named subfield of a compound locator: its type, its optional flag, its
 * case sensitivity, the content locator it draws from, and the regexes and stop words that find
 * it. Regexes and stop words sit in observable collections that callers see only through read-only
 * wrappers, so changes go through the Add and Remove methods. Save and Load write and read the
 * field's scalar settings in a binary layout. Load also accepts an older layout that carried
 * regexes and stop words inline. At extraction time, each usable regex is run over the sentence
 * text, and every match is mapped back to words to form a subfield candidate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Alnonex.Gavia
{
    public class CompoundLocatorField
    {
        private string _name;
        private int _id;
        private bool _isOptional;
        private CompoundLocatorFieldType _type;
        private string _contentLocatorName;
        private string _contentLocatorSubfield;
        /// <summary>
        /// The read-only wrappers are views over these lists, so changes made here show through
        /// Regexes and StopWords.
        /// </summary>
        private ObservableCollection<CustomRegEx> _regexes;
        private ReadOnlyObservableCollection<CustomRegEx> _readOnlyRegexes;
        private bool _matchingIsCaseSensitive;
        private ObservableCollection<CompoundLocatorStopWord> _stopwords;
        private ReadOnlyObservableCollection<CompoundLocatorStopWord> _readOnlyStopwords;

        public CompoundLocatorField(string name, int id)
        {
            _name = name;
            _id = id;
            _regexes = new ObservableCollection<CustomRegEx>();
            _readOnlyRegexes = new ReadOnlyObservableCollection<CustomRegEx>(_regexes);
            _stopwords = new ObservableCollection<CompoundLocatorStopWord>();
            _readOnlyStopwords = new ReadOnlyObservableCollection<CompoundLocatorStopWord>(_stopwords);
            _contentLocatorName = string.Empty;
            _contentLocatorSubfield = string.Empty;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public CompoundLocatorFieldType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public string ContentLocatorName
        {
            get { return _contentLocatorName; }
            set { _contentLocatorName = value; }
        }

        public string ContentLocatorSubfield
        {
            get { return _contentLocatorSubfield; }
            set { _contentLocatorSubfield = value; }
        }

        public ReadOnlyObservableCollection<CustomRegEx> Regexes
        {
            get { return _readOnlyRegexes; }
        }

        public bool IsMatchingCaseSensitive
        {
            get { return _matchingIsCaseSensitive; }
            set { _matchingIsCaseSensitive = value; }
        }

        public bool IsOptional
        {
            get { return _isOptional; }
            set { _isOptional = value; }
        }

        public ReadOnlyObservableCollection<CompoundLocatorStopWord> StopWords
        {
            get { return _readOnlyStopwords; }
        }




        /// <summary>
        /// Writes the layout read by the version 5 and later branch of Load. The regex and stop
        /// word collections are not part of this record.
        /// </summary>
        internal void Save(BinaryWriter binWriter)
        {
            binWriter.Write(_name);
            binWriter.Write(_id);
            binWriter.Write((int)_type);
            binWriter.Write(_isOptional);

            // Save content locator name
            binWriter.Write(_contentLocatorName);
            binWriter.Write(_contentLocatorSubfield);

            binWriter.Write(_matchingIsCaseSensitive);
        }

        /// <summary>
        /// Reads a field in the layout given by version. Layouts up to 4 have no ID, so the field
        /// gets -1. Those layouts store the regexes inline, and from version 2 the stop words too,
        /// so both are rebuilt into the collections here. Later layouts hold only the values
        /// written by Save.
        /// </summary>
        internal static CompoundLocatorField Load(BinaryReader binReader, int version)
        {
            CompoundLocatorField newField;
            if (version <= 4)
            {
                string name = binReader.ReadString();
                newField = new CompoundLocatorField(name, -1);
                newField.Type = (CompoundLocatorFieldType)binReader.ReadInt32();
                newField.IsOptional = binReader.ReadBoolean();

                // This part is deprecated and upgraded to regexes
                int fieldImplCount = binReader.ReadInt32();
                for (int j = 0; j < fieldImplCount; j++)
                {
                    // Load implementations as regexes
                    CustomRegEx newRegex = newField.AddRegex(binReader.ReadString());

                    // Version 3 records store one extra flag per regex; it is read and dropped to
                    // keep the stream aligned.
                    if (version >= 3)
                        binReader.ReadBoolean();

                    if (version >= 4)
                    {
                        newRegex.IsTrained = binReader.ReadBoolean();
                        newRegex.IsExcluded = binReader.ReadBoolean();
                        newRegex.TrainingReferenceCount = binReader.ReadInt32();
                        newRegex.UsageReferenceCount = binReader.ReadInt32();
                        // DateTime.FromBinary restores the value written with ToBinary, including
                        // its kind.
                        Int64 dateBinTemp = binReader.ReadInt64();
                        newRegex.DateCreated = DateTime.FromBinary(dateBinTemp);
                        dateBinTemp = binReader.ReadInt64();
                        newRegex.DateLastUsed = DateTime.FromBinary(dateBinTemp);
                    }
                }

                // Load name of the content locator
                newField.ContentLocatorName = binReader.ReadString();
                newField.ContentLocatorSubfield = binReader.ReadString();

                // Load the stopwords
                if (version >= 2)
                {
                    fieldImplCount = binReader.ReadInt32();
                    for (int j = 0; j < fieldImplCount; j++)
                    {
                        CompoundLocatorStopWord newStopWord = new CompoundLocatorStopWord();
                        newStopWord.UsageReferenceCount = binReader.ReadInt32();
                        newStopWord.Phrase = binReader.ReadString();

                        if (version >= 4)
                        {
                            newStopWord.IsTrained = binReader.ReadBoolean();
                            newStopWord.IsExcluded = binReader.ReadBoolean();
                            newStopWord.TrainingReferenceCount = binReader.ReadInt32();
                            Int64 dateBinTemp = binReader.ReadInt64();
                            newStopWord.DateCreated = DateTime.FromBinary(dateBinTemp);
                            dateBinTemp = binReader.ReadInt64();
                            newStopWord.DateLastUsed = DateTime.FromBinary(dateBinTemp);
                        }

                        newField.AddStopWord(newStopWord);
                    }
                    // One more count follows the stop words in these layouts. It is read only to
                    // keep the stream position right, and its value is not used.
                    fieldImplCount = binReader.ReadInt32();
                }

                if (version >= 3)
                {
                    newField.IsMatchingCaseSensitive = binReader.ReadBoolean();
                }
            }
            else
            {
                // Else: no backwards compatibility
                string name = binReader.ReadString();
                int id = binReader.ReadInt32();
                newField = new CompoundLocatorField(name, id);
                newField.Type = (CompoundLocatorFieldType)binReader.ReadInt32();
                newField.IsOptional = binReader.ReadBoolean();

                // Load name of the content locator
                newField.ContentLocatorName = binReader.ReadString();
                newField.ContentLocatorSubfield = binReader.ReadString();

                newField.IsMatchingCaseSensitive = binReader.ReadBoolean();
            }
            return newField;
        }

        /// <summary>
        /// Wraps the pattern text in a new CustomRegEx, appends it and returns it so the caller can
        /// set its flags, as Load does for old records.
        /// </summary>
        public CustomRegEx AddRegex(string newRegex)
        {
            if (newRegex == null)
            {
                throw new ArgumentNullException("newRegex");
            }

            CustomRegEx regex = new CustomRegEx(newRegex);
            _regexes.Add(regex);
            return regex;
        }

        public void AddRegex(CustomRegEx newRegex)
        {
            if (newRegex == null)
            {
                throw new ArgumentNullException("newRegex");
            }

            _regexes.Add(newRegex);
        }

        /// <summary>
        /// Bounds are checked against the read-only view, which always has the same count as the
        /// list it wraps.
        /// </summary>
        public void RemoveRegexAt(int index)
        {
            if (index < 0 || index >= _readOnlyRegexes.Count)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            _regexes.RemoveAt(index);
        }

        public void ClearRegexes()
        {
            _regexes.Clear();
        }

        public void AddStopWord(CompoundLocatorStopWord newStopword)
        {
            if (newStopword == null)
            {
                throw new ArgumentNullException("newStopword");
            }
            _stopwords.Add(newStopword);
        }

        public void RemoveStopWordAt(int index)
        {
            if (index < 0 || index >= _readOnlyStopwords.Count)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            _stopwords.RemoveAt(index);
        }

        /// <summary>
        /// Builds the sentence text together with a map from text offsets to text item indexes. The
        /// overload below needs this map to turn match positions back into words.
        /// </summary>
        internal List<CompoundLocator.SubfieldCandidate> extractByRegexWithoutExcluded(Sentence sentence)
        {
            Dictionary<int, int> offsetToIndexMapping = new Dictionary<int, int>();
            string sentenceText = FormatLocator.GetTextFromSentence(sentence, offsetToIndexMapping);
            return extractByRegexWithoutExcluded(sentence, sentenceText, offsetToIndexMapping);
        }

        /// <summary>
        /// Runs every regex that has no error and is not excluded over sentenceText, applying the
        /// field's case setting to each one first. For each match that maps to at least one word,
        /// the regex's usage count goes up. The candidate gets the regex's training count when the
        /// regex is trained, or Int32.MaxValue when it is not, so untrained matches carry the
        /// largest possible count. Candidates come back in regex order, then match order, and
        /// duplicates are not removed.
        /// </summary>
        internal List<CompoundLocator.SubfieldCandidate> extractByRegexWithoutExcluded(Sentence sentence, string sentenceText, Dictionary<int, int> offsetToIndexMapping)
        {
            List<CompoundLocator.SubfieldCandidate> candidates = new List<CompoundLocator.SubfieldCandidate>();
            IEnumerable<CustomRegEx> validRegexes = Regexes.Where(r => !r.HasError && !r.IsExcluded);
            foreach (var implementation in validRegexes)
            {
                implementation.IsCaseSensitive = IsMatchingCaseSensitive;
                // A null Regex1 contributes no matches for this regex.
                if (implementation.Regex1 != null)
                {
                    foreach (Match match in implementation.Regex1.Matches(sentenceText))
                    {
                        CompoundLocator.SubfieldCandidate candidate =
                            extractByRegex(sentence, match, offsetToIndexMapping);
                        if (candidate != null)
                        {
                            implementation.IncrementUsage();
                            candidate.TrainingReferenceCount = (implementation.IsTrained)
                                                                   ? implementation.TrainingReferenceCount
                                                                   : Int32.MaxValue;
                            candidates.Add(candidate);
                        }
                    }
                }
            }
            return candidates;
        }

        /// <summary>
        /// The outer words are the first and last Word items in the whole match range; other text
        /// items are ignored. When the pattern has capture groups, the last group's range gives the
        /// inner words. If that range maps to no items, the inner words stay equal to the outer
        /// ones. Returns null when the chosen range holds no Word, so a group covering only
        /// non-word items drops the whole match.
        /// </summary>
        private CompoundLocator.SubfieldCandidate extractByRegex(Sentence sentence, Match match, Dictionary<int, int> offsetToIndexMapping)
        {
            int start = match.Index;
            int end = match.Index + match.Length;
            List<TextItem> wordList = FormatLocator.GetTextItemsFromOffset(start, end, offsetToIndexMapping, sentence);
            if (wordList != null && wordList.Count > 0)
            {
                Word firstWordOuter = null;
                Word lastWordOuter = null;
                foreach (TextItem textItem in wordList)
                {
                    if ((textItem as Word) != null)
                    {
                        if (firstWordOuter == null)
                            firstWordOuter = textItem as Word;

                        lastWordOuter = textItem as Word;
                    }
                }

                // Try to get group
                Word firstWord = firstWordOuter;
                Word lastWord = lastWordOuter;
                if (match.Groups.Count > 1)
                {
                    // Groups[0] is the whole match, so a count greater than 1 means at least one
                    // capture group exists, and the highest-numbered group is used. For the
                    // pattern (\d+) (\w+), the group (\w+) sets the inner words.
                    System.Text.RegularExpressions.Group group = match.Groups[match.Groups.Count - 1];
                    int groupStart = group.Index;
                    int groupEnd = group.Index + group.Length;
                    wordList = FormatLocator.GetTextItemsFromOffset(groupStart, groupEnd, offsetToIndexMapping, sentence);
                    if (wordList != null && wordList.Count > 0)
                    {
                        firstWord = null;
                        lastWord = null;
                        foreach (TextItem textItem in wordList)
                        {
                            if ((textItem as Word) != null)
                            {
                                if (firstWord == null)
                                    firstWord = textItem as Word;

                                lastWord = textItem as Word;
                            }
                        }
                    }
                }

                if (firstWord != null)
                {
                    return new CompoundLocator.SubfieldCandidate
                    {
                        FirstWordInner = firstWord,
                        FirstWordOuter = firstWordOuter,
                        LastWordInner = lastWord,
                        LastWordOuter = lastWordOuter,
                        FieldName = Name,
                        FieldType = CompoundLocatorFieldType.Regex,
                        Confidence = 1.0
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// Runs searchExpression over largeText with multiline anchors and culture-invariant
        /// matching, adding case-insensitive matching when isCaseSensitive is false. A pattern that
        /// fails to compile gives null instead of an exception, so callers must check for null.
        /// </summary>
        internal static MatchCollection getRegexMatches(string largeText, string searchExpression, bool isCaseSensitive)
        {
            MatchCollection matches = null;
            RegexOptions options = (isCaseSensitive) ? RegexOptions.Multiline | RegexOptions.CultureInvariant : RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            try
            {
                Regex regexDotNet = new Regex(searchExpression, options);
                matches = regexDotNet.Matches(largeText);
            }
            catch (Exception)
            { }
            return matches;
        }
    }
}
