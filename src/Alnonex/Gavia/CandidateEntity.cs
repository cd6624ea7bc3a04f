using System;
using System.Collections.Generic;
using System.Linq;
using Alnonex.Gavia;

namespace Alnonex.Gavia
{
    /// <summary>
    /// One named subfield slot of an address candidate: the subfield name, its own copy of the
    /// matched words, and a confidence that can be changed later. The Word-list constructors
    /// guarantee at least one word, but the TextItem constructors can leave the list empty.
    /// </summary>
    internal class SubfieldMatch
    {
        #region Private fields
        private string _subfieldName;
        private List<Word> _words;
        private double _confidence;
        #endregion

        #region Constructor
        /// <summary>
        /// Construct a subfield match slot with full confidence
        /// </summary>
        /// <param name="subfieldName">Name of subfield</param>
        /// <param name="words">List of matching words</param>
        public SubfieldMatch(string subfieldName, IList<Word> words)
            : this(subfieldName, words, 1.0f) { }

        /// <summary>
        /// Construct a subfield match slot with given confidence
        /// </summary>
        /// <param name="subfieldName">Name of subfield</param>
        /// <param name="words">List of matching words</param>
        public SubfieldMatch(string subfieldName, IList<Word> words, double confidence)
        {
            // A null list and an empty list are rejected alike, so every slot built from words
            // holds at least one word.
            if (words == null || words.Count == 0)
            {
                throw new ArgumentException("Empty word list passed to SubfieldMatch");
            }
            _subfieldName = subfieldName;
            // Because the list is copied, later changes to the caller's list do not reach this
            // slot, and changes here do not reach the caller.
            _words = new List<Word>(words);
            _confidence = confidence;
        }

        /// <summary>
        /// Construct a subfield match slot with full confidence
        /// </summary>
        /// <param name="subfieldName">Name of subfield</param>
        /// <param name="textItems">List of matching TextItems (e.g. from NER)</param>
        public SubfieldMatch(string subfieldName, IList<TextItem> textItems)
            : this(subfieldName, textItems, 1.0f) { }

        /// <summary>
        /// Construct a subfield match slot with given confidence
        /// </summary>
        /// <param name="subfieldName">Name of subfield</param>
        /// <param name="textItems">List of matching TextItems (e.g. from NER)</param>
        public SubfieldMatch(string subfieldName, IList<TextItem> textItems, double confidence)
        {
            // Emptiness is checked on the TextItem list before filtering, so a non-empty list that
            // holds no Word items still passes this check.
            if (textItems == null || textItems.Count == 0)
            {
                throw new ArgumentException("Empty textitem list passed to SubfieldMatch");
            }
            _subfieldName = subfieldName;
            // Capacity is sized for the input. The final count can be lower because items that are
            // not Words are dropped.
            _words = new List<Word>(textItems.Count);
            _confidence = confidence;
            // Only Word items are kept, in input order. Other TextItem kinds are dropped without
            // notice, which can leave Words empty.
            foreach (TextItem t in textItems)
            {
                if (t is Word)
                {
                    this.Words.Add(t as Word);
                }
            }
        }

        #endregion

        #region Public properties
        public string Name { get { return _subfieldName; } }
        public List<Word> Words { get { return _words; } }
        public double Confidence { get { return _confidence; } set { _confidence = value; } }
        #endregion
    }

    /// <summary>
    /// An address candidate assembled from subfield matches inside one owner paragraph. The four
    /// field indices start at -1 and keep that value until a caller sets them.
    /// </summary>
    internal class AddressCandidate
    {
        #region Private fields
        private List<SubfieldMatch> _subfieldMatches;
        /// <summary>
        /// -1 is the initial value of every field index here; nothing in this class assigns another
        /// value.
        /// </summary>
        private int _zipFieldIndex = -1;
        private int _cityFieldIndex = -1;
        private int _stateFieldIndex = -1;
        private int _streetFieldIndex = -1;
        #endregion

        #region Constructor
        /// <summary>
        /// Construct an AddressCandidate object for the given paragraph. 
        /// </summary>
        /// <param name="ownerParagraph">Paragraph containing address candidate</param>
        public AddressCandidate(Paragraph ownerParagraph)
        {
            this.OwnerParagraph = ownerParagraph;
            _subfieldMatches = new List<SubfieldMatch>();
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Paragraph containing address candidate
        /// </summary>
        public Paragraph OwnerParagraph { get; private set; }

        /// <summary>
        /// List of SubfieldMatch objects
        /// </summary>
        public List<SubfieldMatch> Subfields { get { return _subfieldMatches; } }

        /// <summary>
        /// Snippet object corresponding to the ZIP+City combination
        /// </summary>
        public TextSnippet ZIPCitySnippet { get; set; }

        public int ZipFieldIndex { 
            get { return _zipFieldIndex; } 
            set { _zipFieldIndex = value; }
        }
        public int CityFieldIndex { 
            get { return _cityFieldIndex; } 
            set { _cityFieldIndex = value; }
        }
        public int StateFieldIndex
        {
            get { return _stateFieldIndex; }
            set { _stateFieldIndex = value; }
        }
        public int StreetFieldIndex
        {
            get { return _streetFieldIndex; }
            set { _streetFieldIndex = value; }
        }

        /// <summary>
        /// Average confidence level from SubfieldMatches
        /// </summary>
        public double Confidence
        {
            // Plain mean of the subfield confidences. With no subfields it returns 0.0 instead of
            // dividing by zero. Example: confidences 1.0, 0.5 and 0.9 give 2.4 / 3 = 0.8.
            get
            {
                double avg = 0.0;
                if (_subfieldMatches.Count == 0) { return avg; }
                foreach (SubfieldMatch s in _subfieldMatches) { avg += s.Confidence; }
                return (avg / _subfieldMatches.Count);
            }
        }
        /// <summary>
        /// Count of semantical subfields which are filled
        /// </summary>
        public int FilledFieldCount { get { return _subfieldMatches.Count; } }
        #endregion

        #region Private and internal properties and methods

        /// <summary>
        /// Get aggregated word lists from all subfield matches, sorting by word position coordinates
        /// to ensure correct sequence of word placement.
        /// </summary>
        internal IList<Word> AggregatedWords
        {
            get
            {
                // Sorting by page, paragraph index, sentence offset and word offset puts words
                // from different subfields into reading order. appendParagraphWords relies on this
                // order to find each paragraph's first and last word.
                var q = from s in _subfieldMatches 
                        from w in s.Words 
                        orderby w.OwnerSentence.OwnerParagraph.OwnerPage.PageNumber, 
                                w.OwnerSentence.OwnerParagraph.ParagraphIndex, 
                                w.OwnerSentence.SentenceOffset, 
                                w.WordOffset
                        select w;
                List<Word> words = new List<Word>();
                Word firstWord = null;
                Word lastWord = null;
                Paragraph prevParagraph = null;
                foreach (Word w in q)
                {
                    // Determine first word
                    if (firstWord == null)
                    {
                        firstWord = w;
                    }
                    // New paragraph found - add words to avoid duplicates if multiple subfield matches
                    if (prevParagraph != w.OwnerSentence.OwnerParagraph)
                    {
                        appendParagraphWords(words, prevParagraph, firstWord, lastWord);
                        firstWord = w;
                        prevParagraph = w.OwnerSentence.OwnerParagraph;
                    }
                    lastWord = w;
                }
                // Flushes the final paragraph. With no subfield words, firstWord is null and
                // nothing is added.
                appendParagraphWords(words, prevParagraph, firstWord, lastWord);
                return words;
            }
        }

        /// <summary>
        /// Insert all words from firstWord to lastWord, including present paragraphs: Must be applied individually per paragraph.
        /// </summary>
        private void appendParagraphWords(IList<Word> words, Paragraph paragraph, Word firstWord, Word lastWord)
        {
            // This is also the path taken by the first flush in AggregatedWords, where the
            // paragraph is still null.
            if (firstWord == null || lastWord == null)
            {
                return;
            }
            // Adds every word of the paragraph from firstWord through lastWord inclusive. Words
            // lying between two subfields are included once, and words shared by several subfields
            // are not repeated. If lastWord is never reached after firstWord, all remaining words
            // of the paragraph are added.
            bool startFound = false;
            foreach (Sentence s in paragraph.Sentences)
            {
                foreach (Word w in s.Words)
                {
                    if (w == firstWord)
                    {
                        startFound = true;
                    }
                    if (startFound)
                    {
                        words.Add(w);
                        if (w == lastWord)
                        {
                            return;
                        }
                    }

                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Template for recognizing formatted addresses within a countries context, addressed by the CoutryName property
    /// </summary>
    public class AddressFormatTemplate
    {
        string _countryName;
        List<ZIPCodeFormat> _zipCodeFormats;
        ZIPCodePosition _zipCodePosition;
        StreetNumberPosition _streetNumberPosition;
        bool _expectStateName;

        /// <summary>
        /// Initialize template belonging to the specified country with the given ZIP+city expression
        /// </summary>
        /// <param name="countryName">Name of country</param>
        /// <param name="zipRegEx">Regular expression on all possible ZIP/city compinations</param>
        public AddressFormatTemplate(string countryName, string zipRegEx)
        {
            _countryName = countryName;
            _zipCodeFormats = new List<ZIPCodeFormat>();

            // A null expression leaves ZipCodeFormats empty; callers can add formats to the list
            // afterwards.
            if (zipRegEx != null)
            {
                var first = new ZIPCodeFormat();
                first.RegExpression = zipRegEx;
                _zipCodeFormats.Add(first);
            }
        }

        /// <summary>
        /// Name of country to which this format belongs
        /// </summary>
        public string CountryName { get { return _countryName; } }
        /// <summary>
        /// List of specified formats per country, interpreted as OR expressions
        /// </summary>
        public List<ZIPCodeFormat> ZipCodeFormats { get { return _zipCodeFormats; } }
        /// <summary>
        /// Position of ZIP code in Zip+City; the ZIP code precedes the city if set to Left
        /// </summary>
        public ZIPCodePosition ZIPCodePosition { get { return _zipCodePosition; } set { _zipCodePosition = value; } }

        /// <summary>
        /// Position of house number within street field; the number follows after the house name if set to Left
        /// </summary>
        public StreetNumberPosition StreetNumberPosition { get { return _streetNumberPosition; } set { _streetNumberPosition = value; } }
        /// <summary>
        /// Indicate if the ZIP+City field may contain even the state
        /// </summary>
        public bool ExpectStateName
        {
            get { return _expectStateName; }
            set { _expectStateName = value; }
        }
    }
}
