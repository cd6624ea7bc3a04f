/*
 * Finds multi-part values in a document by combining subfield hits that lie close together in one
 * paragraph: regular expression matches, matches of other content locators, and free text bounded
 * by stop words. Extraction gathers candidates per sentence, trims and sorts them, groups nearby
 * ones into clusters, splits and narrows those clusters into alternatives, keeps the strongest
 * non-overlapping compounds for the configured sequences, and adds a full-text match with one
 * child match per subfield. Training writes field labels onto words, then learns regexes, stop
 * words and subfield orders whose frequency reaches the configured thresholds. Fields, prefixes,
 * suffixes, flags, thresholds and patterns are stored in a versioned binary format in which
 * patterns refer to subfields by ID, so field IDs must stay unique.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Alnonex.Gavia
{
    using phraseCandidate = CompoundLocator.SubfieldCandidate;
    using clusterCandidate = CompoundLocator.SubfieldCandidateCluster;

    /// <summary>
    /// This class represents a compound locator model. This is a tree of locator fields (CompoundLocatorField).
    /// </summary>
    public sealed class CompoundLocator : IContentLocatorMethod, IMethodStorage, IKnowledgeBaseMethod
    {
        #region private members

        /// <summary>
        /// the name of the full text subfield. It is never referenced in list of subfields exposed via API.
        /// </summary>
        private const string _fullTextFieldName = "FullText";

        /// <summary>
        /// Words that getValuePrefix never accepts as the word that ends its walk to the left; they
        /// are still copied into the prefix text while the walk continues. Matching is exact and
        /// case-sensitive, hence the separate case variants.
        /// </summary>
        private static HashSet<string> _invalidPrefixes = new HashSet<string>(new string[] { "NUM", "Num", "num", "NO", "no", "No", "number", "Number", "NUMBER", "the", "The" });
        /// <summary>
        /// Register uses the method and display names, and every match created here carries the
        /// method name as LocatorMethod.
        /// </summary>
        private static string _compoundLocatorMethodName = "CompoundLocator";
        private static string _compoundLocatorDisplayName = "Compound Locator";

        /// <summary>
        /// the maximum number of characters two instances of subfields may be away from each other.
        /// This is for layout analysis relevant. If two instances are to far away (e.g. in different sections
        /// or in different columns, they won't be treated as compound).
        /// </summary>
        private const int _maxCharDistance = 100;

        /// <summary>
        /// This is used to detect a path between instances of fields that are not free text.
        /// If another field instance lies on the path, it is accepted. This is again the maximum distance in
        /// characters.
        /// </summary>
        private const int _maxCharDistanceNormalFields = 66;

        /// <summary>
        /// A simple constant for a normalized confidence level for subfields that are 'unsafe'. These are
        /// mainly free text fields within a compound. To distinguish one variant from another unsafe
        /// free text fields have a confidence of exactly 0.5 while safe ones have exactly 1.0.
        /// </summary>
        private const double _unsafeConfidence = 0.5;

        /// <summary>
        /// A simple constant for a normalized confidence level for subfields that are 'safe'. These are
        /// non-free text fields within a compound. To distinguish one variant from another safe
        /// free text fields have a confidence of exactly 1.0 while unsafe ones have exactly 0.5.
        /// </summary>
        private const double _safeConfidence = 1.0;

        /// <summary>
        /// A helper class for stopword trainging.
        /// </summary>
        class stopwordCandidate
        {
            /// <summary>
            /// Phrase text as first seen, with regex escaping and original casing; it becomes the
            /// pattern of the stop word created from this candidate.
            /// </summary>
            public string TrainingPhrase { get; set; }

            /// <summary>
            /// Dictionary key after optional lowercasing, passed through normalizePhrase; the
            /// prefix tests below compare this value.
            /// </summary>
            public string NormalizedPhrase { get; set; }

            /// <summary>
            /// Occurrence count starting at one, compared with the stop word threshold and used in
            /// the 0.95 ratio tests.
            /// </summary>
            public int Count { get; set; }

            /// <summary>
            /// One entry per occurrence, formatted as display filename plus the 1-based page
            /// number.
            /// </summary>
            public List<string> Sources { get; set; }

            /// <summary>
            /// True when this normalized phrase starts with the other one; the test is on
            /// characters, so 'inc' also begins 'income'. An empty other phrase never counts.
            /// </summary>
            internal bool IsOtherSubstring( stopwordCandidate otherCandidate )
            {
                if ( String.IsNullOrEmpty( otherCandidate.NormalizedPhrase ) )
                    return false;

                return NormalizedPhrase.StartsWith( otherCandidate.NormalizedPhrase );
            }

            /// <summary>
            /// returns true if the supplied phrase is a substring of this instance.
            /// </summary>
            /// <param name="phrase"></param>
            /// <returns></returns>
            internal bool IsSubstringOf( string phrase )
            {
                // Only a prefix test: 'inc' counts as contained in 'inc ltd', while 'ltd' does
                // not.
                return phrase.StartsWith( NormalizedPhrase );
            }
        }

        /// <summary>
        /// Helper class for sequence training.
        /// </summary>
        class sequenceCandidate
        {
            /// <summary>
            /// Subfield names in the order their labels appear in one paragraph.
            /// </summary>
            public List<string> Subfields { get; set; }

            /// <summary>
            /// Number of paragraphs showing this order, compared with the sequence threshold.
            /// </summary>
            public int Count { get; set; }

            /// <summary>
            /// One entry per paragraph occurrence, as display filename plus 1-based page number.
            /// </summary>
            public List<string> Sources { get; set; }
        }

        /// <summary>
        /// an instance of a candidate of a subfield (it might be a regex or a stopword)
        /// </summary>
        internal class SubfieldCandidate
        {
            /// <summary>
            /// This is the inner first Word, e.g. for regex extractions the word where the regex refers to.
            /// </summary>
            public Word FirstWordInner { get; set; }

            /// <summary>
            /// This is the inner last Word, e.g. for regex extractions the word where the regex refers to.
            /// </summary>
            public Word LastWordInner { get; set; }

            /// <summary>
            /// This is the first Word of the output representation. E.g. for a regex extraction this word may vary from FirstWordInner.
            /// </summary>
            public Word FirstWordOuter { get; set; }

            /// <summary>
            /// This is the last Word of the output representation. E.g. for a regex extraction this word may vary from LastWordInner.
            /// </summary>
            public Word LastWordOuter { get; set; }

            /// <summary>
            /// the name of the method that this instance is an instance of.
            /// </summary>
            public string FieldName { get; set; }

            /// <summary>
            /// Regex, ContentLocator or FreeText depending on how the candidate was found;
            /// resolveOverlappingCandidates ignores free text, and the cluster splitting passes
            /// depend on it.
            /// </summary>
            public CompoundLocatorFieldType FieldType { get; set; }

            public bool IsOverlapping { get; set; }

            /// <summary>
            /// Free text gets exactly 0.5 or 1.0, while mapped content locator candidates copy the
            /// confidence of the match they came from.
            /// </summary>
            public double Confidence { get; set; }

            /// <summary>
            /// Tie breaker in resolveOverlappingCandidates: with equal covered lengths the
            /// candidate with the lower count is dropped.
            /// </summary>
            public int TrainingReferenceCount { get; set; }

            /// <summary>
            /// offset of owner sentence plus first word in owner sentence if FirstWordOuter was set.
            /// </summary>
            public int FirstWordOuterOffset
            {
                get
                {
                    // Sentence offset plus word offset of the first outer word; offsets of
                    // different paragraphs are not comparable, which is why the overlap and
                    // distance methods check the paragraph first.
                    return this.FirstWordOuter.OwnerSentence.SentenceOffset + this.FirstWordOuter.WordOffset;
                }
            }

            /// <summary>
            /// // offset of owner sentence plus first word in owner sentence if LastWordOuter was set plus text length of last word.
            /// </summary>
            public int LastWordOuterOffset
            {
                // Inclusive end offset: a word at sentence offset 100 and word offset 5 with total
                // length 4 gives 108, so the word covers characters 105 to 108.
                get
                {
                    // do not take the last word of the owner sentence, but the last word of this candidate!
                    return this.LastWordOuter.OwnerSentence.SentenceOffset + this.LastWordOuter.WordOffset + this.LastWordOuter.TotalTextLength - 1;
                }
            }

            public Page OwnerPage
            {
                get
                {
                    // Taken from the inner first word, not from the outer one.
                    return FirstWordInner.OwnerSentence.OwnerParagraph.OwnerPage;
                }
            }

            public Paragraph OwnerParagraph
            {
                get
                {
                    return FirstWordInner.OwnerSentence.OwnerParagraph;
                }
            }

            public bool CompletelyOverlapsWith( phraseCandidate other )
            {
                // Reference equality on both outer words; the inner words are not compared.
                if ( this.FirstWordOuter == other.FirstWordOuter && this.LastWordOuter == other.LastWordOuter )
                    return true;

                return false;
            }

            public bool PartiallyOverlapsWith( phraseCandidate other )
            {
                // Offsets only make sense within one paragraph, so candidates of different
                // paragraphs never overlap.
                if ( this.OwnerParagraph != other.OwnerParagraph )
                    return false;

                // Inclusive interval test: spans 10-15 and 15-20 overlap, spans 10-14 and 15-20 do
                // not.
                if ( this.FirstWordOuterOffset <= other.LastWordOuterOffset &&
                    other.FirstWordOuterOffset <= this.LastWordOuterOffset )
                    return true;

                return false;
            }

            public int GetDistance( phraseCandidate other )
            {
                // Int32.MaxValue across paragraphs puts such pairs above every distance threshold.
                if ( this.OwnerParagraph != other.OwnerParagraph )
                    return Int32.MaxValue;

                int firstOffset = this.FirstWordOuterOffset;
                int otherFirstOffset = other.FirstWordOuterOffset;
                // Measures from the end of the earlier candidate to the start of the later one:
                // one ending at 50 and another starting at 130 are 80 apart; overlapping spans
                // give zero or a negative value.
                if ( firstOffset > otherFirstOffset )
                    return firstOffset - other.LastWordOuterOffset;
                else
                    return otherFirstOffset - this.LastWordOuterOffset;
            }

            public List<Word> Words
            {
                get
                {
                    // Covers only the inner span, so subfield matches in Extract exclude the outer
                    // words a regex extraction may add.
                    return GetCoveredWords( this.FirstWordInner, this.LastWordInner );
                }
            }

            /// <summary>
            /// Collects words from firstWord through lastWord inclusive by scanning every sentence
            /// of the paragraph in order. A null end gives an empty list, and ends in different
            /// paragraphs throw. If firstWord is never met the list stays empty; if lastWord is not
            /// met after it, everything up to the paragraph end is returned.
            /// </summary>
            internal static List<Word> GetCoveredWords( Word firstWord, Word lastWord )
            {
                var words = new List<Word>();
                if ( firstWord == null || lastWord == null )
                    return words;
                if ( firstWord.OwnerSentence.OwnerParagraph != lastWord.OwnerSentence.OwnerParagraph )
                    throw new InvalidDataException( "Compound field spans over multiple paragraphs" );
                var paragraph = firstWord.OwnerSentence.OwnerParagraph;
                bool found = false;
                foreach ( var sentence in paragraph.Sentences )
                    foreach ( var word in sentence.Words )
                    {
                        // The flag survives sentence boundaries, so a span may run across several
                        // sentences of the paragraph.
                        if ( word == firstWord )
                            found = true;
                        if ( found )
                        {
                            words.Add( word );
                            if ( word == lastWord )
                                return words;
                        }
                    }
                return words;
            }

            public int CoveredTextLength
            {
                get
                {
                    // Inner length with an exclusive end: a first word at 100 and a last word at
                    // 110 of length 4 give 14. It uses Text.Length, while LastWordOuterOffset uses
                    // TotalTextLength and an inclusive end.
                    int firstIdx = this.FirstWordInner.OwnerSentence.SentenceOffset + this.FirstWordInner.WordOffset;
                    return this.LastWordInner.OwnerSentence.SentenceOffset + this.LastWordInner.WordOffset + this.LastWordInner.Text.Length - firstIdx;
                }
            }

            public override string ToString()
            {
                // Scans only the sentence of FirstWordOuter: appending begins at FirstWordInner, a
                // non-empty builder marks that the span has begun, and the loop stops after
                // LastWordInner. Inner words in another sentence produce an empty string.
                StringBuilder sb = new StringBuilder();
                var wordList = this.FirstWordOuter.OwnerSentence.Words;
                foreach ( var word in wordList )
                {
                    if ( word == this.FirstWordInner )
                    {
                        sb.Append( word.Text );
                        sb.Append( word.FollowingWhitespaceText );
                        if ( word == this.LastWordInner )
                            break;
                    }
                    else if ( sb.Length > 0 )
                    {
                        sb.Append( word.Text );
                        sb.Append( word.FollowingWhitespaceText );
                        if ( word == this.LastWordInner )
                            break;
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// This is a helper class to keep track of a cluster of subfield candidates.
        /// </summary>
        internal class SubfieldCandidateCluster
        {
            public SubfieldCandidateCluster()
            {
                // Starts with an empty list so the passes below can add candidates right away.
                this.Candidates = new List<phraseCandidate>();
            }

            public List<phraseCandidate> Candidates { get; set; }

            /// <summary>
            /// Compared in IsStrongerThan only when both clusters have a positive count.
            /// </summary>
            public int TrainingReferenceCount { get; set; }

            public Word FirstWordOuter
            {
                get
                {
                    // The candidate that starts earliest regardless of list order; null for an
                    // empty cluster.
                    phraseCandidate first = Candidates.OrderBy( c => c.FirstWordOuterOffset ).FirstOrDefault();
                    if ( first == null )
                        return null;
                    return first.FirstWordOuter;
                }
            }

            public Word LastWordOuter
            {
                get
                {
                    // OrderBy is stable, so among equal end offsets the candidate last in list
                    // order is chosen.
                    phraseCandidate last = Candidates.OrderBy( c => c.LastWordOuterOffset ).LastOrDefault();
                    if ( last == null )
                        return null;
                    return last.LastWordOuter;
                }
            }

            public bool PartiallyOverlapsWith( clusterCandidate other )
            {
                // Empty clusters never overlap anything.
                if ( !Candidates.Any() || !other.Candidates.Any() )
                    return false;

                // The paragraph is read from each cluster's first candidate only; createClusters
                // never puts candidates of different paragraphs in one cluster, and the later
                // passes only take subsets.
                if ( Candidates.First().OwnerParagraph != other.Candidates.First().OwnerParagraph )
                    return false;

                // Compares whole spans from the minimum start to the maximum inclusive end, so
                // gaps between candidates count as covered.
                var firstWordOuterOffset = Candidates.Min( c => c.FirstWordOuterOffset );
                var lastWordOuterOffset = Candidates.Max( c => c.LastWordOuterOffset );
                var otherMinOffset = other.Candidates.Min( c => c.FirstWordOuterOffset );
                var otherMaxOffset = other.Candidates.Max( c => c.LastWordOuterOffset );

                if ( firstWordOuterOffset <= otherMaxOffset &&
                    otherMinOffset <= lastWordOuterOffset )
                    return true;

                return false;
            }

            public bool CompletelyOverlapsWith( clusterCandidate other )
            {
                if ( !Candidates.Any() || !other.Candidates.Any() )
                    return false;
                // Requires the very same candidate objects in the same positions; the same
                // candidates in another order do not count.
                if ( this.Candidates.Count != other.Candidates.Count )
                    return false;
                for ( int i = 0 ; i < Candidates.Count ; i++ )
                {
                    if ( Candidates[i] != other.Candidates[i] )
                        return false;
                }

                return true;
            }

            /// <summary>
            /// Used to evaluate if two overlapping clusters have to be merged. Basically true is returned if they should be merged, i.e. this cluster is considered
            /// stronger. If false is returned the two clusters are considered to contain the same or less information.
            /// 
            /// The evaluation starts with the raw count of subfields in each cluster, the higher wins.
            /// If both cluster instances have stopwords and the subfield count is equal, the one with the highest
            /// stopword count wins.
            /// If subfield counts are equal and one is free text, it wins.
            /// If both are free text, the one with more safe instances wins.
            /// Otherwise the cluster with the highest total character length wins.
            /// </summary>
            /// <param name="other"></param>
            /// <returns></returns>
            public bool IsStrongerThan(clusterCandidate other )
            {
                // Order of tests: candidate count, then training counts when both are positive,
                // then absence of free text, then absence of low-confidence free text, then
                // overall span, then summed candidate lengths; a complete tie returns true.
                bool bothHaveStopwords = this.TrainingReferenceCount > 0 && other.TrainingReferenceCount > 0;

                if ( this.Candidates.Count > other.Candidates.Count )
                    return true;
                if ( this.Candidates.Count < other.Candidates.Count )
                    return false;

                if ( bothHaveStopwords && this.TrainingReferenceCount > other.TrainingReferenceCount )
                    return true;
                if ( bothHaveStopwords && this.TrainingReferenceCount < other.TrainingReferenceCount )
                    return false;

                // With equal counts, a cluster without free text beats one with free text.
                bool hasFreeText = this.Candidates.Any( x => x.FieldType == CompoundLocatorFieldType.FreeText );
                bool otherHasFreeText = other.Candidates.Any( x => x.FieldType == CompoundLocatorFieldType.FreeText );
                if ( !hasFreeText && otherHasFreeText )
                    return true;
                if ( hasFreeText && ( !otherHasFreeText ) )
                    return false;

                if ( hasFreeText && otherHasFreeText )
                {
                    // only consider the safe free text candidates (confidence 1.0)
                    bool hasUnsafeFreeText = this.Candidates.Where( x => x.FieldType == CompoundLocatorFieldType.FreeText ).Any( x => x.Confidence <= ( _unsafeConfidence + 0.0001 ) );
                    bool otherHasUnsafeFreeText = other.Candidates.Where( x => x.FieldType == CompoundLocatorFieldType.FreeText ).Any( x => x.Confidence <= ( _unsafeConfidence + 0.0001 ) );
                    if ( !hasUnsafeFreeText && otherHasUnsafeFreeText )
                        return true;
                    if ( hasUnsafeFreeText && ( !otherHasUnsafeFreeText ) )
                        return false;
                }

                // Example: spans 10-45 and 12-40 give 35 against 28, so this cluster wins.
                int thisTextLength = this.CoveredTextLength;
                int otherTextLength = other.CoveredTextLength;
                if ( thisTextLength > otherTextLength )
                    return true;
                if ( thisTextLength < otherTextLength )
                    return false;

                // now compare the char lengths of the individual candidates.
                // if one is shorter the other wins.
                thisTextLength = 0;
                otherTextLength = 0;
                // Second length test: the sum of the inner lengths of the candidates, ignoring the
                // gaps between them.
                foreach ( var can in this.Candidates )
                    thisTextLength += can.CoveredTextLength;
                foreach ( var can in other.Candidates )
                    otherTextLength += can.CoveredTextLength;
                if ( thisTextLength > otherTextLength )
                    return true;
                if ( thisTextLength < otherTextLength )
                    return false;

                // Because ties return true, getCompounds keeps the earlier of two equally strong
                // overlapping clusters.
                return true; // there is literally nothing deciding between them. Hence let us consider to satisfy all criteria
                             // instead of letting both cluster die unconditionally..
            }

            public List<Word> Words
            {
                get
                {
                    // Outer span of the whole cluster, so the words between candidates belong to
                    // the full-text match too.
                    return phraseCandidate.GetCoveredWords( this.FirstWordOuter, this.LastWordOuter );
                }
            }

            /// <summary>
            /// This is the first character of the cluster relative to the owner sentence. This is
            /// to quickly judge how far two words (as part of a cluster) are away from each other at a glance.
            /// </summary>
            public int CoveredTextLength
            {
                get
                {
                    // Maximum end minus minimum start with an inclusive end, so the result is one
                    // less than the character count; Min requires at least one candidate.
                    int firstIdx = this.Candidates.Min( c => c.FirstWordOuterOffset );
                    int lastIdx = this.Candidates.Max( c => c.LastWordOuterOffset );
                    return lastIdx - firstIdx;
                }
            }

            public double CalculateConfidence( int expectedSubfieldCount )
            {
                // Average candidate confidence minus 0.1 spread over the missing subfields.
                // Example: 4 expected, two candidates with 1.0 and 0.5 give 0.75 - 2 * 0.1 / 3,
                // about 0.683. With one expected subfield no adjustment is made, which also avoids
                // dividing by zero. Average requires a non-empty cluster.
                var confidence = this.Candidates.Average( x => x.Confidence );
                if ( expectedSubfieldCount > 1 )
                {
                    // lower the confidence for every expected subfield that is missing in this cluster.
                    var adjustedConfidence = ( expectedSubfieldCount - this.Candidates.Count ) * 0.1 / ( expectedSubfieldCount - 1 );
                    confidence = confidence - adjustedConfidence;
                }

                // the raw result of the calculation can be 'confidence > 1.0' if the cluster has more candidates
                // than expected subfields, therefore we fix the result to stay in the range 0.0 - 1.0
                if ( confidence > _safeConfidence )
                    confidence = _safeConfidence;

                return confidence;
            }
        }

        /// <summary>
        /// Pairs a free-text field with its side next to a neighbouring field: IsTouchingLeft true
        /// means the free text follows the neighbour, false means it precedes it.
        /// </summary>
        class TouchingCompoundLocatorField
        {
            public CompoundLocatorField Field { get; set; }
            public bool IsTouchingLeft { get; set; }
        }

        #endregion

        #region constructor

        /// <summary>
        /// The read-only wrappers are live views of the mutable collections, so callers see every
        /// later change. Training snippets stay null until PrepareKnowledgeBase, and the thresholds
        /// default to 3 for regexes and stop words and 2 for sequences.
        /// </summary>
        public CompoundLocator()
        {
            _fields = new ObservableCollection<CompoundLocatorField>();
            _readOnlyFields = new ReadOnlyObservableCollection<CompoundLocatorField>( _fields );
            _sequences = new ObservableCollection<CompoundLocatorSequence>();
            _readOnlySequences = new ReadOnlyObservableCollection<CompoundLocatorSequence>( _sequences );
            _prefixes = new ObservableCollection<string>();
            _readOnlyPrefixes = new ReadOnlyObservableCollection<string>( _prefixes );
            _suffixes = new ObservableCollection<string>();
            _readOnlySuffixes = new ReadOnlyObservableCollection<string>( _suffixes );
            this._trainingSnippets = null;
            _frequencyThresholdRegex = 3;
            _frequencyThresholdStopwords = 3;
            _frequencyThresholdSequence = 2;
        }

        #endregion

        #region members

        private Project _ownerProject;
        private DocumentType _ownerDocumentType;
        private ContentLocator _ownerContentLocator;
        private ObservableCollection<CompoundLocatorField> _fields;
        private ReadOnlyObservableCollection<CompoundLocatorField> _readOnlyFields;
        /// <summary>
        /// When true, or when no sequences exist, getMinClusterSize, getTouchingFields and
        /// getCompounds use the required and optional field sets instead of the sequence list.
        /// </summary>
        private bool _allowAnySequence;
        private ObservableCollection<CompoundLocatorSequence> _sequences;
        private ReadOnlyObservableCollection<CompoundLocatorSequence> _readOnlySequences;
        private ObservableCollection<string> _suffixes;
        private ReadOnlyObservableCollection<string> _readOnlySuffixes;
        private ObservableCollection<string> _prefixes;
        private ReadOnlyObservableCollection<string> _readOnlyPrefixes;
        private bool _prefixIsCaseSensitive;
        private bool _suffixIsCaseSensitive;
        /// <summary>
        /// Reported as SupportsTraining and saved with the properties.
        /// </summary>
        private bool _trainWithProject;
        private int _frequencyThresholdRegex;
        private int _frequencyThresholdStopwords;
        private int _frequencyThresholdSequence;

        /// <summary>
        /// Written on save; loading accepts versions from 1 up to this value and reads sections by
        /// version.
        /// </summary>
        const int _version = 6;
        /// <summary>
        /// Written first in the property block and compared on load to reject streams of another
        /// format.
        /// </summary>
        const uint _magicHeader = 0xe9e9f011;

        /// <summary>
        /// Null until PrepareKnowledgeBase; Train fills it only while _createTrainingSnippets is
        /// set.
        /// </summary>
        private List<Document> _trainingSnippets;
        /// <summary>
        /// Number of documents passed to the last PrepareKnowledgeBase, reported in the statistics.
        /// </summary>
        private int _trainingDocCountForKB;
        private bool _createTrainingSnippets;

        #endregion

        #region IContentLocatorMethod members

        /// <summary>
        /// Returns the type identifier for compound locator method.
        /// </summary>
        public static string LocatorMethodName
        {
            get { return _compoundLocatorMethodName; }
        }

        public string MethodName
        {
            get { return _compoundLocatorMethodName; }
        }

        public string DisplayName
        {
            get { return _compoundLocatorDisplayName; }
        }

        /// <summary>
        /// The owner setters use plain casts, so an object of another type throws
        /// InvalidCastException while null is accepted.
        /// </summary>
        public void SetOwnerProject( object ownerProject )
        {
            _ownerProject = (Project) ownerProject;
        }

        public void SetOwnerDocumentType( object ownerDocumentType )
        {
            _ownerDocumentType = (DocumentType) ownerDocumentType;
        }

        public void SetOwnerContentLocator( object ownerContentLocator )
        {
            _ownerContentLocator = (ContentLocator) ownerContentLocator;
        }

        /// <summary>
        /// Extraction method for testing. If no subfield is supplied, the complete extraction is run. Otherwise only the
        /// matches of the supplied regex subfield are added to the document.
        /// </summary>
        /// <param name="document"></param>
        /// <param name="subfieldToTest"></param>
        public void ExtractForTest( Document document, string subfieldToTest )
        {
            // Without a subfield name the full extraction pipeline runs.
            if ( subfieldToTest == null )
                this.Extract( document );
            else
            {
                // Unknown names produce nothing, and only Regex subfields produce matches; those
                // are added sentence by sentence without trimming, clustering or sequence checks.
                if ( !this.ContainsFieldName( subfieldToTest ) )
                    return;
                var subfield = this.GetFieldByName( subfieldToTest );
                if ( subfield.Type == CompoundLocatorFieldType.Regex )
                {
                    foreach ( var page in document.Pages )
                    {
                        // Pages outside the owner locator's page limits are skipped, as in
                        // getCandidates.
                        if ( PageLimitHelper.CanUsePage( _ownerContentLocator, page, document ) )
                        {
                            foreach ( var paragraph in page.Paragraphs )
                            {
                                foreach ( var sentence in paragraph.Sentences )
                                {
                                    var subcandis = subfield.extractByRegexWithoutExcluded( sentence );
                                    foreach ( var subcandi in subcandis )
                                    {
                                        // Each regex hit becomes a match named after the locator
                                        // alone, not after the subfield.
                                        subcandi.FirstWordInner.AddContentLocatorMatch(
                                        new ContentLocatorMatch()
                                        {
                                            Words = subcandi.Words,
                                            LocatorName = this.ContentLocatorName,
                                            LocatorMethod = _compoundLocatorMethodName,
                                            Confidence = subcandi.Confidence,
                                            AllowMatchOverlap = this.AllowMatchOverlap,
                                            MatchOverlapPriority = this.MatchOverlapPriority
                                        } );
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each stage consumes the previous stage's list, so the order is fixed: candidates,
        /// trimming, sorting, clustering, the three splitting passes, then compound selection.
        /// </summary>
        public void Extract( Document document )
        {
            List<phraseCandidate> candidates = getCandidates( document );

            // Trimming comes before sorting and clustering because it moves outer words and so
            // changes the offsets both rely on.
            candidates = trimCandidates( candidates );
            // createClusters only compares each candidate with the one before it, so the list must
            // be in page, paragraph and offset order.
            candidates = candidates.OrderBy( c => c.OwnerPage.PageNumber ).ThenBy( c => c.OwnerParagraph.ParagraphIndex ).ThenBy( c => c.FirstWordOuterOffset ).ToList();
            List<clusterCandidate> clusters = createClusters( candidates );

            // The passes build on each other: the first separates overlapping free-text
            // alternatives, the second splits at gaps and free-text pairs, the third adds variants
            // with one or no free text.
            clusters = expandClusterCombinations1( clusters );
            clusters = expandClusterCombinations2( clusters );
            clusters = expandClusterCombinations3( clusters );
            foreach ( var cluster in getCompounds( clusters ) )
            {
                // The expected subfield count includes optional fields, so a compound missing an
                // optional field still loses some confidence; without an owner locator the name
                // starts with the dot, as String.Format writes null as empty.
                var locMatch = new ContentLocatorMatch()
                {
                    Words = cluster.Words,
                    LocatorName = String.Format( "{0}.{1}", this.ContentLocatorName, _fullTextFieldName ),
                    LocatorMethod = _compoundLocatorMethodName,
                    Confidence = cluster.CalculateConfidence( this._readOnlyFields.Count ),
                    Children = new List<ITextMatch>( cluster.Candidates.Count ),
                    AllowMatchOverlap = this.AllowMatchOverlap,
                    MatchOverlapPriority = this.MatchOverlapPriority
                };
                // The full-text match is attached to the earliest outer word of the cluster.
                cluster.FirstWordOuter.AddContentLocatorMatch( locMatch );

                // use the location for the subfield matches but with the inner words!
                foreach ( var subCandidate in cluster.Candidates )
                {
                    var subMatch = new ContentLocatorMatch()
                    {
                        Words = subCandidate.Words,
                        LocatorName = String.Format( "{0}.{1}", this.ContentLocatorName, subCandidate.FieldName ),
                        LocatorMethod = _compoundLocatorMethodName,
                        Confidence = subCandidate.Confidence,
                        Parent = locMatch
                    };
                    // Child matches carry only name, confidence and parent; the overlap settings
                    // are set on the parent match alone.
                    subCandidate.FirstWordInner.AddContentLocatorMatch( subMatch );
                    locMatch.Children.Add( subMatch );
                }
            }
        }

        /// <summary>
        /// This puts the supplied documents into locator knowledgebase which is basically all regular expressions and stop words which are
        /// participating in this locator.
        /// </summary>
        /// <param name="trainingDocuments">the documents containing training sentences of all fields contained in the Document Type this locator is attached to</param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public TrainingResult Train( IList<Document> trainingDocuments, IList<Document> trainingSnippets, TrainingProgressCallback progressCallback )
        {
            // Labels must be written onto words first, because snippet creation and all three
            // training steps read TrainedEntityType and TrainedSubField.
            TrainingResult trainingResult = this.initializeTrainingLabels( trainingDocuments );
            if ( trainingResult != TrainingResult.Ok )
                return trainingResult;

            // Only set during PrepareKnowledgeBase, which also allocates the list being filled.
            if ( _createTrainingSnippets )
                fillTrainingSnippets( trainingDocuments, _trainingSnippets );

            // The page limit helpers receive only the labelled training documents, not the
            // snippets.
            PageLimitHelper.SetAutomaticPageLimits( _ownerContentLocator, trainingDocuments );
            PageLimitHelper.ReportConflicts( _ownerContentLocator, trainingDocuments );
            PageLimitHelper.InitializePageLimits( _ownerContentLocator, trainingDocuments );

            // Snippets are appended after the documents; a null snippet list counts as empty.
            int docCount = trainingDocuments.Count;
            if ( trainingSnippets != null )
                docCount += trainingSnippets.Count;
            List<Document> allTrainingDocuments = new List<Document>( docCount );
            allTrainingDocuments.AddRange( trainingDocuments );
            if ( trainingSnippets != null )
                allTrainingDocuments.AddRange( trainingSnippets );
            // Regexes, stop words and sequences are trained independently from the same list; each
            // step first deletes its own trained, non-excluded entries.
            trainRegexes( allTrainingDocuments );
            trainStopWords( allTrainingDocuments );
            trainSequences( allTrainingDocuments );

            return TrainingResult.Ok;
        }

        /// <summary>
        /// Writes the property block and then the pattern block into one gzip stream, the order in
        /// which Load reads them. The gzip stream is created with leaveOpen, so the caller's stream
        /// stays open afterwards.
        /// </summary>
        public void Save( Stream outputStream )
        {
            if ( outputStream == null )
                throw new ArgumentNullException( "outputStream" );

            using (GZipStream gzBuffer = new GZipStream( outputStream, CompressionMode.Compress, true ))
            {
                internalSaveProperties( gzBuffer );
                internalSavePatterns( gzBuffer );
            }
        }

        /// <summary>
        /// Layout: header, version, field count and fields, AllowAnySequence, prefix count and
        /// strings, prefix case flag, suffix count and strings, suffix case flag, TrainWithProject,
        /// then the regex, stop word and sequence thresholds. Sequences are not part of this block;
        /// they are written with the patterns.
        /// </summary>
        private void internalSaveProperties( Stream stream )
        {
            using (BinaryWriter writer = new NCBinaryWriter(stream, Encoding.UTF8, true))
            { 
                writer.Write( _magicHeader );
                writer.Write( _version );
          
                int fieldCount = this._readOnlyFields.Count();
                writer.Write( fieldCount );
                // IDs are made unique before the fields are written, because patterns refer to
                // subfields by ID and the ToDictionary in internalLoadPatterns throws on duplicate
                // keys.
                this.validateSubfieldIDs();
                for ( int i = 0; i < fieldCount; i++ )
                    _readOnlyFields[ i ].Save( writer );
                writer.Write( _allowAnySequence );

                int prefixCount = _readOnlyPrefixes.Count();
                writer.Write( prefixCount );
                for ( int i = 0; i < prefixCount; i++ )
                    writer.Write( _readOnlyPrefixes[ i ] );
                writer.Write( _prefixIsCaseSensitive );

                int suffixCount = _readOnlySuffixes.Count();
                writer.Write( suffixCount );
                for ( int i = 0; i < suffixCount; i++ )
                    writer.Write( _readOnlySuffixes[ i ] );
                writer.Write( _suffixIsCaseSensitive );

                writer.Write( _trainWithProject );

                writer.Write( _frequencyThresholdRegex );
                writer.Write( _frequencyThresholdStopwords );
                writer.Write( _frequencyThresholdSequence );
            }
        }

        /// <summary>
        /// Writes the pattern count followed by every pattern from GetExtractionPatterns, field by
        /// field and then the sequences.
        /// </summary>
        private void internalSavePatterns( Stream stream )
        {
            IList<IExtractionPattern> patterns = GetExtractionPatterns();

            using (BinaryWriter writer = new NCBinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write( patterns.Count() );
                foreach ( var pattern in patterns )
                    pattern.Save( writer );
            }
        }

        /// <summary>
        /// This checks integrity of field instances. They have to have a unique ID that identifies them.
        /// If they are not unique, the set of fields is rebuilt.
        /// </summary>
        private void validateSubfieldIDs()
        {
            // If any ID repeats, every field is renumbered by position to 0..n-1; unique IDs stay
            // untouched even when they have gaps.
            var subFieldIDs = new HashSet<int>( _readOnlyFields.Select( x => x.ID ) );
            if ( _readOnlyFields.Count() != subFieldIDs.Count )
            {
                // reset the subfield ids
                for ( int i = 0 ; i < _readOnlyFields.Count ; i++ )
                {
                    _readOnlyFields[i].ID = i;
                }
                return;
            }
        }

        /// <summary>
        /// Reads the properties and, from version 5 on, the pattern block from a gzip stream; older
        /// versions keep sequences inside the property block. Loaded fields, prefixes and suffixes
        /// are appended to the current collections, not substituted for them.
        /// </summary>
        public void Load( Stream inputStream )
        {
            if ( inputStream == null )
                throw new ArgumentNullException( "inputStream" );

            using (GZipStream gzBuffer = new GZipStream(inputStream, CompressionMode.Decompress, true))
            {
                int version = internalLoadProperties(gzBuffer, false);
                if (version >= 5)
                    internalLoadPatterns(gzBuffer, version);
            }
        }

        /// <summary>
        /// In merge mode, used by ImportFromKnowledgeBase, only fields with new names are added,
        /// while prefixes and suffixes are still appended and flags and thresholds overwritten.
        /// Returns the stored version so Load knows whether a pattern block follows.
        /// </summary>
        private int internalLoadProperties( Stream stream, bool isMergeMode )
        {
            int version;
            using (BinaryReader reader = new NCBinaryReader(stream, Encoding.UTF8, true))
            {
                uint magicHeader;
                magicHeader = reader.ReadUInt32();
                // Any other value means the stream is not a compound locator property block.
                if ( magicHeader != _magicHeader )
                    throw new InvalidDataException( String.Format( "Wrong data header ({0}) for compound locator detected.", magicHeader ) );

                version = reader.ReadInt32();
                // Zero, negative values and versions above the current one are rejected.
                if ( version < 1 || version > _version )
                    throw new InvalidDataException( String.Format( "Invalid version ({0}) for compound locator detected.", version ) );

                int fieldCount = reader.ReadInt32();
                for ( int i = 0 ; i < fieldCount ; i++ )
                {
                    CompoundLocatorField field = CompoundLocatorField.Load( reader, version );
                    if ( !isMergeMode )
                    {
                        // For version 4 and earlier the field's position becomes its ID.
                        if ( version <= 4 )
                            field.ID = i;

                        _fields.Add( field );
                    }
                    else
                    {
                        if ( !ContainsFieldName( field.Name ) )
                        {
                            // A merged field gets the highest existing ID plus one so it cannot
                            // collide; with no fields present it keeps its stored ID.
                            if ( _readOnlyFields.Count() > 0 )
                                field.ID = _readOnlyFields.Max( r => r.ID ) + 1;
                            _fields.Add( field );
                        }
                    }
                }

                _allowAnySequence = reader.ReadBoolean();

                // Starting with version 5 sentence patterns are not part of a locator any longer. They are
                // stored independent along with their owner subfield. Thefore we must skip reading the sequences
                // here. They are loaded later on after regexes etc. were loaded.
                if ( version <= 4 )
                {
                    // only now read sequences so that fields are known already
                    fieldCount = reader.ReadInt32();
                    // Each stored sequence resolves its fields against those loaded above, which
                    // is why this section comes after the fields; sequences left with no fields
                    // are dropped.
                    for ( int i = 0 ; i < fieldCount ; i++ )
                    {
                        CompoundLocatorSequence sequence = CompoundLocatorSequence.Load( reader, _fields, version );
                        if ( sequence.Fields.Count > 0 )
                            _sequences.Add( sequence );
                    }
                }

                // Prefixes and suffixes exist from version 3, the flags and thresholds from
                // version 4; older streams keep the constructor defaults.
                if ( version >= 3 )
                {
                    fieldCount = reader.ReadInt32();
                    for ( int i = 0 ; i < fieldCount ; i++ )
                        _prefixes.Add( reader.ReadString() );
                    _prefixIsCaseSensitive = reader.ReadBoolean();

                    fieldCount = reader.ReadInt32();
                    for ( int i = 0 ; i < fieldCount ; i++ )
                        _suffixes.Add( reader.ReadString() );
                    _suffixIsCaseSensitive = reader.ReadBoolean();
                }

                if ( version >= 4 )
                {
                    _trainWithProject = reader.ReadBoolean();

                    _frequencyThresholdRegex = reader.ReadInt32();
                    _frequencyThresholdStopwords = reader.ReadInt32();
                    _frequencyThresholdSequence = reader.ReadInt32();
                }
            }
            return version;
        }

        private void internalLoadPatterns( Stream stream, int version )
        {
            // Patterns point at subfields by ID; ToDictionary throws if two fields share one.
            Dictionary<int, CompoundLocatorField> subfields = _readOnlyFields.ToDictionary( x => x.ID, x => x );
            CompoundLocatorField subfield;
            using (BinaryReader reader = new NCBinaryReader(stream, Encoding.UTF8, true))
            {
                int patternCount = reader.ReadInt32();
                for ( int i = 0 ; i < patternCount ; i++ )
                {
                    // Regex and stop-word patterns must name an existing subfield ID or loading
                    // stops with InvalidDataException; sequences are appended directly.
                    CompoundLocatorPattern pattern = new CompoundLocatorPattern( reader, version, _readOnlyFields );
                    switch ( pattern.PatternType )
                    {
                        case CompoundLocatorPatternType.Regex:
                            if ( subfields.TryGetValue( pattern.SubfieldID, out subfield ) )
                                subfield.AddRegex( pattern.Pattern as CustomRegEx );
                            else
                                throw new InvalidDataException( "Error attaching regex to subfield. Missing subfield ID=" + pattern.SubfieldID );
                            break;
                        case CompoundLocatorPatternType.Stopword:
                            if ( subfields.TryGetValue( pattern.SubfieldID, out subfield ) )
                                subfield.AddStopWord( pattern.Pattern as CompoundLocatorStopWord );
                            else
                                throw new InvalidDataException( "Error attaching stop-word to subfield. Missing subfield ID=" + pattern.SubfieldID );
                            break;
                        case CompoundLocatorPatternType.Sequence:
                            AddSequence( pattern.Pattern as CompoundLocatorSequence );
                            break;
                        // Unknown pattern types abort loading.
                        default:
                            throw new NotSupportedException( string.Format( "Wrong compound locator pattern type ({0}).", pattern.PatternType ) );
                    }
                }
            }
        }

        /// <summary>
        /// Field names in collection order with FullText appended last, the name under which
        /// Extract reports the whole compound.
        /// </summary>
        public List<string> Subfields
        {
            get
            {
                var s = new List<string>( _readOnlyFields.Select( f => f.Name ) );
                s.Add( _fullTextFieldName );
                return s;
            }
        }

        /// <summary>
        /// Replaces all fields with new ones named by the list, skipping the reserved FullText
        /// name. Sequences are kept, and AddField throws on blank or repeated names and notifies
        /// the document type when owners are set.
        /// </summary>
        public void InitializeSubfields( IList<string> subfields )
        {
            if ( subfields == null )
                throw new ArgumentNullException();

            _fields.Clear();
            foreach ( var subfield in subfields )
                if ( subfield != _fullTextFieldName )
                    this.AddField( subfield );
        }

        public bool SupportsSubfields
        {
            get { return true; }
        }

        public bool SupportsFieldGroups
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Returns true if the supplied subfield name references a field group. Otherwise(also if the field does not exist), it returns false.
        /// </summary>
        /// <param name="subfieldName"></param>
        /// <returns></returns>
        public bool SupportFieldGroupsInSubfield( string subfieldName )
        {
            return false;
        }

        /// <summary>
        /// Returns the field group instances of a field group's name. If the field group does not exist, it returns null.
        /// </summary>
        /// <param name="subfieldName"></param>
        /// <returns></returns>
        public List<string> GetSubfieldFieldGroup( string subfieldName )
        {
            return null;
        }

        /// <summary>
        /// Training is offered only when TrainWithProject is set.
        /// </summary>
        public bool SupportsTraining
        {
            get { return _trainWithProject; }
        }

        /// <summary>
        /// A subfield reference is matched as 'locator.subfield', the same dotted form Extract uses
        /// for match names.
        /// </summary>
        public bool IsProjectItemReferenced( ProjectItemType itemType, string itemName )
        {
            foreach ( CompoundLocatorField field in _readOnlyFields )
            {
                switch ( itemType )
                {
                    case ProjectItemType.ContentLocator:
                        if ( field.Type == CompoundLocatorFieldType.ContentLocator && field.ContentLocatorName == itemName )
                            return true;
                        break;
                    case ProjectItemType.ContentLocatorSubfield:
                        if ( field.Type == CompoundLocatorFieldType.ContentLocator && field.ContentLocatorName + "." + field.ContentLocatorSubfield == itemName )
                            return true;
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Referencing fields keep their type but lose both names, so getMappedLocators then
        /// ignores them.
        /// </summary>
        public void RemoveReferencedProjectItem( ProjectItemType itemType, string itemName )
        {
            foreach ( CompoundLocatorField field in _readOnlyFields )
            {
                switch ( itemType )
                {
                    case ProjectItemType.ContentLocator:
                        if ( field.Type == CompoundLocatorFieldType.ContentLocator && field.ContentLocatorName == itemName )
                        {
                            field.ContentLocatorName = String.Empty;
                            field.ContentLocatorSubfield = String.Empty;
                        }
                        break;
                    case ProjectItemType.ContentLocatorSubfield:
                        if ( field.Type == CompoundLocatorFieldType.ContentLocator && field.ContentLocatorName + "." + field.ContentLocatorSubfield == itemName )
                        {
                            field.ContentLocatorName = String.Empty;
                            field.ContentLocatorSubfield = String.Empty;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Keeps the field list in step with changes made elsewhere to subfields of the owning
        /// locator, then updates fields that reference renamed locators or subfields. Notifications
        /// whose SourceItem is this instance are ignored. Subfield notifications read the owner
        /// content locator's name, so it must be set for them.
        /// </summary>
        public void AdjustReferencedProjectItem( ProjectItemType itemType, ProjectItemInformation changeInformation )
        {
            ContentLocator owner = this._ownerContentLocator;

            switch ( changeInformation.ChangeAction )
            {
                case ProjectChangeAction.Rename:
                    if ( itemType == ProjectItemType.ContentLocatorSubfield &&
                         changeInformation.ParentName == owner.Name &&
                         !ReferenceEquals( changeInformation.SourceItem, this ) &&
                         !ContainsFieldName( changeInformation.NewItemName ) )
                    {
                        // Skipped when the new name already exists, so a rename that has already
                        // been applied here changes nothing.
                        InternalRenameField( changeInformation.OldItemName, changeInformation.NewItemName );
                    }
                    break;
                case ProjectChangeAction.Add:
                    if ( itemType == ProjectItemType.ContentLocatorSubfield &&
                         changeInformation.ParentName == owner.Name &&
                         !ReferenceEquals( changeInformation.SourceItem, this ) )
                    {
                        if ( !ContainsFieldName( changeInformation.NewItemName ) )
                        {
                            // New IDs continue after the highest one: with IDs 0, 2 and 5 the new
                            // field gets 6.
                            int id = 0;
                            if ( _readOnlyFields.Count() > 0 )
                                id = _readOnlyFields.Max( r => r.ID ) + 1;

                            CompoundLocatorField field = new CompoundLocatorField( changeInformation.NewItemName, id );
                            _fields.Add( field );
                        }
                    }
                    break;
                case ProjectChangeAction.Delete:
                    if ( itemType == ProjectItemType.ContentLocatorSubfield &&
                         changeInformation.ParentName == owner.Name
                         && !ReferenceEquals( changeInformation.SourceItem, this ) )
                    {
                        if ( ContainsFieldName( changeInformation.OldItemName ) )
                        {
                            InternalRemoveField( changeInformation.OldItemName );
                        }
                    }
                    break;
            }

            // Runs for every action, so after a locator rename every ContentLocator field pointing
            // at the old name follows it.
            foreach ( CompoundLocatorField field in _readOnlyFields )
            {
                switch ( itemType )
                {
                    case ProjectItemType.ContentLocator:
                        if ( field.Type == CompoundLocatorFieldType.ContentLocator && field.ContentLocatorName == changeInformation.OldItemName )
                        {
                            field.ContentLocatorName = changeInformation.NewItemName;
                        }
                        break;
                    case ProjectItemType.ContentLocatorSubfield:
                        if ( field.Type == CompoundLocatorFieldType.ContentLocator &&
                             field.ContentLocatorName == changeInformation.ParentName &&
                             field.ContentLocatorSubfield == changeInformation.OldItemName )
                        {
                            field.ContentLocatorSubfield = changeInformation.NewItemName;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The extraction phase of this locator. Locators of higher phases are extracted after others.
        /// </summary>
        public ContentLocatorExtractionPhase ExtractionPhase
        {
            // Phase 3 runs after lower phases, so matches of the locators that ContentLocator
            // fields map to are already on the words when getCandidates reads them.
            get { return ContentLocatorExtractionPhase.Phase3; }
        }

        #endregion

        #region public accessors

        /// <summary>
        /// Returns false: matches of the Compound Locator by default are not paired with overlapping content locator matches.
        /// </summary>
        public bool AllowMatchOverlapDefault
        {
            get { return false; }
        }

        /// <summary>
        /// the threshold that defines how often a regex instance has to occur in order to be incorporated in the model.
        /// </summary>
        public int FrequencyThresholdRegexes
        {
            // Passed to FormatLocator.convertToRegex when regexes are trained.
            get
            {
                return _frequencyThresholdRegex;
            }
            set
            {
                _frequencyThresholdRegex = value;
            }
        }

        /// <summary>
        /// the threshold that defines how often a stop word instance has to occur in order to be incorporated in the model.
        /// </summary>
        public int FrequencyThresholdStopwords
        {
            // trainStopWords keeps a merged candidate when its count is at least this value.
            get
            {
                return _frequencyThresholdStopwords;
            }
            set
            {
                _frequencyThresholdStopwords = value;
            }
        }

        /// <summary>
        /// the threshold that defines how often a subfield sequence must occur in order to be incorporated in the model.
        /// </summary>
        public int FrequencyThresholdSequence
        {
            // trainSequences keeps an order seen in at least this many paragraphs.
            get
            {
                return _frequencyThresholdSequence;
            }
            set
            {
                _frequencyThresholdSequence = value;
            }
        }

        public ReadOnlyObservableCollection<CompoundLocatorField> Fields
        {
            get { return _readOnlyFields; }
        }

        #endregion

        #region public methods

        internal string ContentLocatorName
        {
            // Null without an owner; Extract and ExtractForTest build match names from this value.
            get { return this._ownerContentLocator == null ? null : this._ownerContentLocator.Name; }
        }

        bool AllowMatchOverlap
        {
            // Falls back to AllowMatchOverlapDefault, false, when no owner is set.
            get { return _ownerContentLocator == null ? AllowMatchOverlapDefault : _ownerContentLocator.AllowMatchOverlap; }
        }

        MatchOverlapPriority MatchOverlapPriority
        {
            get { return _ownerContentLocator == null ? MatchOverlapPriority.Normal : _ownerContentLocator.MatchOverlapPriority; }
        }

        /// <summary>
        /// Add a new field.
        /// </summary>
        /// <param name="newName">the name of the new field. This is used as subfield name later on.</param>
        /// <returns>the newly created field</returns>
        public CompoundLocatorField AddField( string newName )
        {
            // Blank names, existing names and the reserved FullText name are rejected before an ID
            // is chosen.
            if ( String.IsNullOrWhiteSpace( newName ) )
                throw new ArgumentNullException( "newName" );

            if ( this.ContainsFieldName( newName ) )
                throw new ArgumentException( "The specified field name already exists." );

            if ( newName == _fullTextFieldName )
                throw new ArgumentException( string.Format( "The field name {0} is reserved. Please use another name", _fullTextFieldName ) );

            // IDs continue after the current maximum so they stay unique after removals.
            int id = 0;
            if ( _readOnlyFields.Count() > 0 )
                id = _readOnlyFields.Max( r => r.ID ) + 1;

            CompoundLocatorField field = new CompoundLocatorField( newName, id );
            _fields.Add( field );

            // The document type is told about the new subfield, with this instance passed in the
            // notification, only when both owners are set.
            if ( _ownerContentLocator != null && _ownerDocumentType != null )
            {
                ProjectItemInformation projectItemInfo = new ProjectItemInformation( null, newName, this.ContentLocatorName, this, ProjectChangeAction.Add );
                _ownerDocumentType.AdjustReferencedProjectItem( ProjectItemType.ContentLocatorSubfield, projectItemInfo, true );
            }
            return field;
        }

        /// <summary>
        /// Remove a field from this content locator.
        /// </summary>
        /// <param name="fieldName">The identifier (e.g. the name) of the field to remove</param>
        public void RemoveField( string fieldName )
        {
            if ( String.IsNullOrWhiteSpace( fieldName ) )
                throw new ArgumentNullException( "fieldName" );

            if ( !this.ContainsFieldName( fieldName ) )
                throw new ArgumentException( "The specified field name does not exist." );

            // The field and its sequence entries are removed here before references elsewhere in
            // the document type are cleared.
            this.InternalRemoveField( fieldName );

            if ( _ownerContentLocator != null && _ownerDocumentType != null )
            {
                // The name passed is the dotted 'locator.field' form that IsProjectItemReferenced
                // compares.
                _ownerDocumentType.RemoveReferencedProjectItem(
                    ProjectItemType.ContentLocatorSubfield,
                    _ownerContentLocator.Name + "." + fieldName,
                    true );

                ProjectItemInformation projectItemInfo = new ProjectItemInformation( fieldName, null, this.ContentLocatorName, this, ProjectChangeAction.Delete );
                _ownerDocumentType.AdjustReferencedProjectItem( ProjectItemType.ContentLocatorSubfield, projectItemInfo, true );
            }
        }

        /// <summary>
        /// Removes the subfield. Used internally by RemoveField and AdjustReferencedProjectItem
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        private void InternalRemoveField( string fieldName )
        {
            // Also strips the field from every sequence and deletes a sequence whose only field it
            // was; the loop runs backwards so RemoveAt leaves the unvisited indexes valid.
            CompoundLocatorField field = this.GetFieldByName( fieldName );
            _fields.Remove( field );

            for ( int i = _sequences.Count - 1 ; i >= 0 ; i-- )
            {
                var sequence = _sequences[i];
                if ( sequence.ContainsFieldName( fieldName ) )
                {
                    if ( sequence.Fields.Count > 1 )
                        sequence.RemoveField( fieldName );
                    else
                        _sequences.RemoveAt( i );
                }
            }
        }

        /// <summary>
        /// Rename a field.
        /// </summary>
        /// <param name="oldName">the old name of the field</param>
        /// <param name="newName">the new name of the field</param>
        public void RenameField( string oldName, string newName )
        {
            if ( !ContainsFieldName( oldName ) )
                throw new ArgumentException( "The specified old field name does not exist." );

            if ( string.IsNullOrWhiteSpace( newName ) )
                throw new ArgumentNullException( "fieldName" );

            // All following checks apply to the trimmed name, and the trimmed name is what gets
            // stored.
            string fieldName = newName.Trim();

            // check that field name doesn't already exist
            if ( ContainsFieldName( fieldName ) )
                throw new ArgumentException( "The specified new field name already exists." );

            if ( fieldName == _fullTextFieldName )
                throw new ArgumentException( string.Format( "The field name {0} is reserved. Please use another name", _fullTextFieldName ) );

            // Names must be valid in both file names and paths.
            if ( fieldName.Intersect( Path.GetInvalidPathChars() ).Any() ||
                fieldName.Intersect( Path.GetInvalidFileNameChars() ).Any() )
                throw new ArgumentException( string.Format( "The field name {0} contains invalid characters.", fieldName ) );

            // The dot separates locator and subfield in the match and reference names built in
            // this class, so a subfield name must not contain one.
            if ( fieldName.Contains( '.' ) )
                throw new ArgumentException( "Dot is an invalid character." );

            InternalRenameField( oldName, fieldName );

            if ( this._ownerContentLocator != null && this._ownerDocumentType != null )
            {
                ProjectItemInformation renameInfo = new ProjectItemInformation( oldName, fieldName, this._ownerContentLocator.Name );
                this._ownerDocumentType.AdjustReferencedProjectItem( ProjectItemType.ContentLocatorSubfield, renameInfo, true );
            }
        }

        private void InternalRenameField( string oldName, string newName )
        {
            // GetFieldByName returns null for an unknown name, so the old name must exist.
            CompoundLocatorField field = GetFieldByName( oldName );
            field.Name = newName;
        }

     
        /// <summary>
        /// Checks if specified field exists in a field collection.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns><value>True</value> if field name exists, otherwise <value>False</value>.</returns>
        public bool ContainsFieldName( string fieldName )
        {
            // Blank names never match; the comparison is ordinal and case-sensitive.
            if ( String.IsNullOrWhiteSpace( fieldName ) )
                return false;

            if ( !_readOnlyFields.Any( f => f.Name == fieldName ) )
                return false;

            return true;
        }

        public CompoundLocatorField GetFieldByName( string name )
        {
            // First field with exactly this name, or null.
            return _readOnlyFields.Where( f => f.Name == name ).FirstOrDefault<CompoundLocatorField>();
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

        public ReadOnlyObservableCollection<string> Prefixes
        {
            get { return _readOnlyPrefixes; }
        }

        public ReadOnlyObservableCollection<string> Suffixes
        {
            get { return _readOnlySuffixes; }
        }

        public bool PrefixIsCaseSensitive
        {
            get
            {
                return _prefixIsCaseSensitive;
            }
            set
            {
                _prefixIsCaseSensitive = value;
            }
        }

        public bool SuffixIsCaseSensitive
        {
            get
            {
                return _suffixIsCaseSensitive;
            }
            set
            {
                _suffixIsCaseSensitive = value;
            }
        }

        /// <summary>
        /// Prefixes and suffixes are patterns passed to CompoundLocatorField.getRegexMatches over
        /// sentence text in getCandidates; null is rejected here.
        /// </summary>
        public void AddPrefix( string newItem )
        {
            if ( newItem == null )
                throw new ArgumentNullException( "newItem" );
            _prefixes.Add( newItem );
        }

        public void AddSuffix( string newItem )
        {
            if ( newItem == null )
                throw new ArgumentNullException( "newItem" );
            _suffixes.Add( newItem );
        }

        public void RemovePrefixAt( int index )
        {
            if ( index < 0 || index >= _readOnlyPrefixes.Count )
                throw new ArgumentOutOfRangeException( "index" );
            _prefixes.RemoveAt( index );
        }

        public void RemoveSuffixAt( int index )
        {
            if ( index < 0 || index >= _readOnlySuffixes.Count )
                throw new ArgumentOutOfRangeException( "index" );
            _suffixes.RemoveAt( index );
        }

        public void ModifyPrefixAt( int index, string newValue )
        {
            if ( index < 0 || index >= _readOnlyPrefixes.Count )
                throw new ArgumentOutOfRangeException( "index" );
            _prefixes[ index ] = newValue;
        }

        public void ModifySuffixAt( int index, string newValue )
        {
            if ( index < 0 || index >= _readOnlySuffixes.Count )
                throw new ArgumentOutOfRangeException( "index" );
            _suffixes[ index ] = newValue;
        }

        /// <summary>
        /// Used to get or set the 'AllowAnySequence' property. If set to true, no subfield instance is rejected because of the order
        /// they are addressed. It is accepted if all required subfields are found in a compound of words. However, if set to false,
        /// the order has to be given in the list of subfield sequences. If this property is changed, you should seriously consider changing
        /// your knowledge base!
        /// </summary>
        public bool AllowAnySequence
        {
            get
            {
                return _allowAnySequence;
            }
            set
            {
                _allowAnySequence = value;
            }
        }

        /// <summary>
        /// Returns the sequences as configured. If AllowAnySequence is set to true, this list is ignored.
        /// </summary>
        public ReadOnlyObservableCollection<CompoundLocatorSequence> Sequences
        {
            get
            {
                return _readOnlySequences;
            }
        }

        public void RemoveSequenceAt( int index )
        {
            if ( index < 0 || index >= _readOnlySequences.Count() )
                throw new ArgumentNullException( "index" );
            _sequences.RemoveAt( index );
        }

        /// <summary>
        /// Appends without looking for an equal sequence; loading and merging both use this.
        /// </summary>
        public void AddSequence( CompoundLocatorSequence newSequence )
        {
            if ( newSequence == null )
                throw new ArgumentNullException( "newSequence" );
            _sequences.Add( newSequence );
        }

        #endregion

        #region Locator Registration

        /// <summary>
        /// Makes the locator available through MethodFactory under its method and display names,
        /// with CompoundLocatorMethodFactory creating new instances.
        /// </summary>
        public static void Register()
        {
            MethodFactory.RegisterContentLocatorFactory( _compoundLocatorMethodName, _compoundLocatorDisplayName,
                new CreateContentLocatorHandler( CompoundLocatorMethodFactory ) );
        }

        public static IContentLocatorMethod CompoundLocatorMethodFactory()
        {
            return new CompoundLocator();
        }

        #endregion

        #region private extraction helpers

        /// <summary>
        /// Builds the candidate list sentence by sentence on pages the owner's page limits allow.
        /// Per sentence it gathers regex hits and mapped content locator matches, resolves overlaps
        /// among them, adds free text next to candidates whose sequence neighbour is a free-text
        /// field, and finally drops candidates outside the prefix and suffix bounds.
        /// </summary>
        private List<phraseCandidate> getCandidates( Document document )
        {
            List<phraseCandidate> candidates = new List<phraseCandidate>();

            // Both lookups depend only on the configuration, so they are built once per document.
            var mappedLocators = getMappedLocators();
            var touchingFields = getTouchingFields();

            foreach ( var page in document.Pages )
            {
                if ( PageLimitHelper.CanUsePage( _ownerContentLocator, page, document ) )
                {
                    foreach ( var paragraph in page.Paragraphs )
                    {
                        foreach ( var sentence in paragraph.Sentences )
                        {
                            List<phraseCandidate> sentenceCandidates = new List<phraseCandidate>();
                            Dictionary<int, int> lineBreaks = new Dictionary<int, int>();
                            // The text is shared by regex, stop word, prefix and suffix matching;
                            // lineBreaks is filled here and lets GetTextItemsFromOffset map a
                            // character range of that text back to words.
                            string text = FormatLocator.GetTextFromSentence( sentence, lineBreaks );

                            // extract all sub-field candidates in this words
                            foreach ( var field in this._fields.Where( x => x.Type == CompoundLocatorFieldType.Regex ) )
                            {
                                // Each Regex field contributes the results of
                                // extractByRegexWithoutExcluded for this sentence.
                                var subcandis = field.extractByRegexWithoutExcluded( sentence, text, lineBreaks );
                                sentenceCandidates.AddRange( subcandis );
                            }

                            if ( mappedLocators.Count > 0 )
                            {
                                // find matches that are content locator (e.g. regex locators) and re-use them as candidates for the CL training
                                // first find all matches of 'mappedLocators' from every word. Because we have to have `phraseCandidate` objects
                                // below.
                                foreach ( var word in sentence.Words )
                                {
                                    // A match from a mapped locator becomes one ContentLocator
                                    // candidate per subfield mapped to that locator name, spanning
                                    // from this word to the match's last word and keeping the
                                    // match's confidence.
                                    if ( word.HasContentLocatorMatches )
                                    {
                                        foreach ( var mappedMatch in word.ContentLocatorMatches )
                                        {
                                            if ( mappedLocators.ContainsKey( mappedMatch.LocatorName ) )
                                            {
                                                foreach ( var subfield in mappedLocators[ mappedMatch.LocatorName ] )
                                                {
                                                    var lastMatchWord = mappedMatch.Words.Last();
                                                    var subcandi = new phraseCandidate()
                                                    {
                                                        FirstWordInner = word,
                                                        FirstWordOuter = word,
                                                        LastWordInner = lastMatchWord,
                                                        LastWordOuter = lastMatchWord,
                                                        FieldName = subfield,
                                                        FieldType = CompoundLocatorFieldType.ContentLocator,
                                                        Confidence = mappedMatch.Confidence
                                                    };

                                                    sentenceCandidates.Add( subcandi );
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Overlaps are resolved before free text is added, so free text is
                            // placed only next to the surviving candidates.
                            sentenceCandidates = resolveOverlappingCandidates( sentenceCandidates );

                            // Free text is searched only when some field has a free-text
                            // neighbour, the sentence already has a candidate to attach to, and
                            // the sentence has text.
                            if ( touchingFields.Count > 0 && sentenceCandidates.Count > 0 && text.Length > 0 )
                            {
                                // create a list of word offsets that are taken by matches of any subfield extraction
                                var allWordOffsets = new HashSet<int>();
                                // WordOffset is a character offset in the sentence, so this marks
                                // every position from the first outer word's start to the last
                                // outer word's start; a word counts as used when its start falls
                                // in that range.
                                foreach ( var candi in sentenceCandidates )
                                {
                                    for ( int i = candi.FirstWordOuter.WordOffset ; i <= candi.LastWordOuter.WordOffset ; i++ )
                                        allWordOffsets.Add( i );
                                }

                                // create a lookup of confirmed stop words for every subfield in the sentence. This is
                                // to be able to detect stop words while examining touching fields.
                                var confirmedStopWordOffsets = new Dictionary<string, HashSet<int>>();

                                // Runs backwards from the last original candidate, so free-text
                                // candidates appended inside this loop never become anchors
                                // themselves.
                                for ( int i = sentenceCandidates.Count - 1 ; i >= 0 ; i-- )
                                {
                                    var candidate = sentenceCandidates[i];
                                    if ( touchingFields.ContainsKey( candidate.FieldName ) )
                                    {
                                        foreach ( var touchingField in touchingFields[ candidate.FieldName ] )
                                        {
                                            HashSet<int> stopWordOffsets;
                                            // Stop word positions are computed once per free-text
                                            // field and sentence, then reused for every anchor
                                            // touching that field.
                                            if ( !confirmedStopWordOffsets.TryGetValue( touchingField.Field.Name, out stopWordOffsets ) )
                                            {
                                                // find all occurrences of the stop words in the field's text
                                                stopWordOffsets = new HashSet<int>();
                                                foreach ( var stopWord in touchingField.Field.StopWords )
                                                {
                                                    if ( !stopWord.IsExcluded && stopWord.Phrase != null )
                                                    {
                                                        // Every hit of a non-excluded stop word raises its
                                                        // usage counter and marks the start offsets of the
                                                        // words it covers; hits that cannot be mapped to
                                                        // words are ignored.
                                                        var matches = CompoundLocatorField.getRegexMatches( text, stopWord.Phrase, touchingField.Field.IsMatchingCaseSensitive );
                                                        if ( matches != null )
                                                        {
                                                            foreach ( Match match in matches )
                                                            {
                                                                var start = match.Index;
                                                                var end = match.Index + match.Length;
                                                                var words = FormatLocator.GetTextItemsFromOffset( start, end, lineBreaks, sentence );
                                                                if ( words != null )
                                                                {
                                                                    stopWord.IncrementUsage();

                                                                    foreach ( var word in words )
                                                                        stopWordOffsets.Add( word.WordOffset );
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                confirmedStopWordOffsets.Add( touchingField.Field.Name, stopWordOffsets );
                                            }
                                            HashSet<int> irrelevantOffsets = null;
                                            Word nextWord = null;
                                            Word nextWord2 = null;
                                            bool foundWord = false;
                                            bool lastWordIsUsed = false;
                                            // IsTouchingLeft false: the free text precedes the
                                            // anchor, so words are scanned from the sentence end
                                            // towards its start.
                                            if ( !touchingField.IsTouchingLeft )
                                            {
                                                for ( int ind = sentence.Words.Count - 1 ; ind >= 0 ; ind-- )
                                                {
                                                    var word = sentence.Words[ind];
                                                    // Only words starting before the anchor count. The
                                                    // first one met is nearest the anchor and becomes
                                                    // the last free-text word; each further word moves
                                                    // the first free-text word left. A used word or a
                                                    // stop word ends the span and marks it as bounded.
                                                    if ( word.WordOffset < candidate.FirstWordOuter.WordOffset )
                                                    {
                                                        if ( allWordOffsets.Contains( word.WordOffset ) || stopWordOffsets.Contains( word.WordOffset ) )
                                                        {
                                                            lastWordIsUsed = true;
                                                            break;
                                                        }

                                                        if ( nextWord2 == null )
                                                            nextWord2 = word;
                                                        nextWord = word;
                                                        foundWord = true;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // The free text follows the anchor. Punctuation or a
                                                // quote starting at most two characters after the
                                                // anchor's last word start is passed over: for an
                                                // anchor '12' at offset 10, a comma at 12 is skipped
                                                // and a word at 14 opens the span. Later words are
                                                // taken up to the first used word or stop word.
                                                var afterCandidateOffset = candidate.LastWordOuter.WordOffset;
                                                var afterCandidateOffset2 = afterCandidateOffset + 2;
                                                foreach ( var word in sentence.Words )
                                                {
                                                    if ( word.WordOffset > afterCandidateOffset )
                                                    {
                                                        if ( word.WordOffset > afterCandidateOffset2 || isPossiblePhraseWord( word ) )
                                                        {
                                                            if ( allWordOffsets.Contains( word.WordOffset ) || stopWordOffsets.Contains( word.WordOffset ) )
                                                            {
                                                                lastWordIsUsed = true;
                                                                break;
                                                            }

                                                            if ( nextWord == null )
                                                                nextWord = word;
                                                            nextWord2 = word;
                                                            foundWord = true;
                                                        }
                                                    }
                                                }
                                            }

                                            // Confidence is 1.0 when a used word or stop word
                                            // ended the span and 0.5 when it ran to the sentence
                                            // edge. If the first word examined is already used, no
                                            // free text is created.
                                            if ( foundWord )
                                            {
                                                sentenceCandidates.Add( new phraseCandidate()
                                                {
                                                    FirstWordInner = nextWord,
                                                    FirstWordOuter = nextWord,
                                                    LastWordInner = nextWord2,
                                                    LastWordOuter = nextWord2,
                                                    FieldName = touchingField.Field.Name,
                                                    FieldType = CompoundLocatorFieldType.FreeText,
                                                    Confidence = lastWordIsUsed ? _safeConfidence : _unsafeConfidence
                                                } );
                                            }
                                        }
                                    }
                                }
                            }

                            // If no prefix matches at all, earliestOffset stays Int32.MaxValue and
                            // every candidate of the sentence is dropped, so with prefixes
                            // configured a sentence needs a prefix hit to contribute anything. A
                            // candidate starting exactly at the prefix is kept.
                            if ( Prefixes.Any() && sentenceCandidates.Count > 0 )
                            {
                                // remove all candidates before the first match of a prefix
                                int earliestOffset = Int32.MaxValue;
                                foreach ( var prefix in Prefixes )
                                {
                                    MatchCollection matches = CompoundLocatorField.getRegexMatches( text, prefix, _prefixIsCaseSensitive );
                                    if ( matches != null )
                                    {
                                        foreach ( Match match in matches )
                                        {
                                            var start = match.Index;
                                            var end = match.Index + match.Length;
                                            var words = FormatLocator.GetTextItemsFromOffset( start, end, lineBreaks, sentence );
                                            if ( words != null && words.Count > 0 )
                                            {
                                                // Sentence offset plus word offset, the same scale
                                                // as FirstWordOuterOffset.
                                                earliestOffset = Math.Min( earliestOffset, words.Min( x => ( x.WordOffset + x.OwnerSentence.SentenceOffset ) ) );
                                            }
                                        }
                                    }
                                }
                                for ( int i = sentenceCandidates.Count - 1 ; i >= 0 ; i-- )
                                {
                                    if ( sentenceCandidates[ i ].FirstWordOuterOffset < earliestOffset )
                                        sentenceCandidates.RemoveAt( i );
                                }
                            }

                            // Mirror of the prefix rule: without any suffix hit latestOffset stays
                            // Int32.MinValue and every candidate of the sentence is dropped.
                            if ( Suffixes.Any() && sentenceCandidates.Count > 0 )
                            {
                                // remove all candidates after the last match of a suffix
                                int latestOffset = Int32.MinValue;
                                foreach ( var suffix in Suffixes )
                                {
                                    MatchCollection matches = CompoundLocatorField.getRegexMatches( text, suffix, _suffixIsCaseSensitive );
                                    if ( matches != null )
                                    {
                                        foreach ( Match match in matches )
                                        {
                                            var start = match.Index;
                                            var end = match.Index + match.Length;
                                            var words = FormatLocator.GetTextItemsFromOffset( start, end, lineBreaks, sentence );
                                            if ( words != null )
                                            {
                                                // Inclusive end of the word, on the scale of
                                                // LastWordOuterOffset but computed with Text.Length.
                                                latestOffset = Math.Max( latestOffset, words.Max( x => ( x.WordOffset + x.OwnerSentence.SentenceOffset + x.Text.Length - 1 ) ) );
                                            }
                                        }
                                    }
                                }
                                for ( int i = sentenceCandidates.Count - 1 ; i >= 0 ; i-- )
                                {
                                    if ( sentenceCandidates[ i ].LastWordOuterOffset > latestOffset )
                                        sentenceCandidates.RemoveAt( i );
                                }
                            }

                            candidates.AddRange( sentenceCandidates );
                        }
                    }
                }
            }

            return candidates;
        }

        /// <summary>
        /// this returns a relation of mapped match names . Key is the full name as specified in the classification documents, e.g. "ConceptLocator.AppellateCourt". Each value is 
        /// a list of subfields that this subfield is to be mapped to, e.g. "Court"
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, List<string>> getMappedLocators()
        {
            var result = new Dictionary<string, List<string>>();
            foreach ( var field in _fields )
            {
                // Only ContentLocator fields with a locator name are mapped; a subfield name
                // without a locator name is ignored. Example: locator 'Dates' with subfield
                // 'Issued' gives the key 'Dates.Issued', and several fields may share a key.
                if ( field.Type == CompoundLocatorFieldType.ContentLocator )
                {
                    string mappedName = null;
                    if ( String.IsNullOrEmpty( field.ContentLocatorSubfield ) )
                    {
                        if ( !String.IsNullOrEmpty( field.ContentLocatorName ) )
                            mappedName = field.ContentLocatorName;
                    }
                    else if ( !String.IsNullOrEmpty( field.ContentLocatorName ) )
                        mappedName = String.Format( "{0}.{1}", field.ContentLocatorName, field.ContentLocatorSubfield );
                    if ( mappedName != null )
                    {
                        if ( !result.ContainsKey( mappedName ) )
                        {
                            result.Add( mappedName, new List<string>() );
                        }
                        result[ mappedName ].Add( field.Name );
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// this returns a list of all field names that are touching stop words in the trained sequences. This means only fields that
        /// are listed in a trained sequences.
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, List<TouchingCompoundLocatorField>> getTouchingFields()
        {
            // Example: a sequence Court, Name, Year with Name as free text gives Court -> (Name,
            // touching left) and Year -> (Name, not touching left); getCandidates then looks for
            // Name text after each Court candidate and before each Year candidate.
            var result = new Dictionary<string, List<TouchingCompoundLocatorField>>();

            // There are two cases to distinguish and consider:
            // 1) The List of all sequences is empty or allow any sequence returns true. Then all stop words touching
            //    all inner locator fields are considered on free text analysis.

            // 2) One (or more) sequences are defined and allow any sequence returns false. In this case we must only
            //    consider stop words touching free text locator fields while looking for the matching free text locator fields

            IEnumerable<CompoundLocatorSequence> sequences;
            // Without usable sequences a single synthetic sequence of all fields in collection
            // order is used, so neighbours follow the order of the field list.
            if ( AllowAnySequence || Sequences.Count == 0 )
            {
                sequences = new List<CompoundLocatorSequence>() { new CompoundLocatorSequence() };
                foreach ( var field in this._fields )
                {
                    sequences.First().AddField( field );
                }
            }
            else
            {
                sequences = this.Sequences;
            }

            // Excluded sequences add no neighbours, and each key, field and side combination is
            // added once.
            foreach ( var sequence in sequences.Where( s => !s.IsExcluded ) )
            {
                for ( int fieldindex = 0 ; fieldindex < sequence.Fields.Count ; fieldindex++ )
                {
                    if ( sequence.Fields[ fieldindex ].Type == CompoundLocatorFieldType.FreeText )
                    {
                        if ( fieldindex > 0 )
                        {
                            // something is on the left
                            string key = sequence.Fields[ fieldindex - 1 ].Name;
                            if ( !result.ContainsKey( key ) )
                            {
                                result.Add( key, new List<TouchingCompoundLocatorField>() );
                            }

                            var touchField = new TouchingCompoundLocatorField() { Field = sequence.Fields[ fieldindex ], IsTouchingLeft = true };
                            if ( !result[ key ].Any( x => x.IsTouchingLeft && x.Field.Name == touchField.Field.Name ) )
                            {
                                result[ key ].Add( touchField );
                            }
                        }
                        if ( fieldindex < sequence.Fields.Count - 1 )
                        {
                            // something is on the right
                            string key = sequence.Fields[ fieldindex + 1 ].Name;
                            if ( !result.ContainsKey( key ) )
                            {
                                result.Add( key, new List<TouchingCompoundLocatorField>() );
                            }

                            var touchField = new TouchingCompoundLocatorField() { Field = sequence.Fields[ fieldindex ], IsTouchingLeft = false };
                            if ( !result[ key ].Any( x => !x.IsTouchingLeft && x.Field.Name == touchField.Field.Name ) )
                            {
                                result[ key ].Add( touchField );
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Removes leading and trailing commas and dots from all initial candidates.
        /// </summary>
        /// <param name="candidates"></param>
        /// <returns></returns>
        private List<phraseCandidate> trimCandidates( List<phraseCandidate> candidates )
        {
            // Runs backwards because a candidate may be removed.
            for ( int i = candidates.Count - 1 ; i >= 0 ; i-- )
            {
                var candi = candidates[ i ];

                // Only an outer word whose whole text is exactly a comma or a dot is trimmed, one
                // word per end; the outer boundary moves one word inwards and the inner boundary
                // follows when it would fall outside.
                var firstChar = candi.FirstWordOuter.Text;
                if ( firstChar == "," || firstChar == "." )
                {
                    var sentence = candi.FirstWordOuter.OwnerSentence;
                    int pos = sentence.Words.IndexOf( candi.FirstWordOuter );
                    // The first word stays when it is the last word of its sentence, as there is
                    // nothing to move to.
                    if ( pos > -1 && pos < sentence.Words.Count - 1 )
                    {
                        candi.FirstWordOuter = sentence.Words[ pos + 1 ];
                        if ( candi.FirstWordInner.WordOffset < candi.FirstWordOuter.WordOffset )
                            candi.FirstWordInner = candi.FirstWordOuter;
                    }
                }
                var lastChar = candi.LastWordOuter.Text;
                if ( lastChar == "," || lastChar == "." )
                {
                    var sentence = candi.LastWordOuter.OwnerSentence;
                    int pos = sentence.Words.IndexOf( candi.LastWordOuter );
                    if ( pos > 0 )
                    {
                        candi.LastWordOuter = sentence.Words[ pos - 1 ];
                        if ( candi.LastWordInner.WordOffset > candi.LastWordOuter.WordOffset )
                            candi.LastWordInner = candi.LastWordOuter;
                    }
                }

                // when a subfield has a value like ",N.V." trimming may leave FirstWordOuter behind LastWordOuter.
                // the compound locator should not crash at this point - therefore we just dismiss this noisy candidate.
                if ( candi.FirstWordOuter.WordOffset > candi.LastWordOuter.WordOffset )
                    candidates.RemoveAt( i );
            }

            return candidates;
        }

        /// <summary>
        /// This is to remove partially overlapping candidates (free text candidates are not considered) in favour of the *longer* one.
        /// If both have the same length, the one with the lower training reference count is removed. If this is equal too,
        /// the later one is removed.
        /// </summary>
        /// <param name="candidates"></param>
        /// <returns></returns>
        private List<phraseCandidate> resolveOverlappingCandidates( List<phraseCandidate> candidates )
        {
            // Fewer than two candidates cannot overlap.
            if ( candidates.Count < 2 )
                return candidates;

            // Indexes are collected first and removed afterwards, backwards, so every comparison
            // sees the full list and a candidate already marked still competes with later ones.
            // Example: overlapping lengths 12 and 8 remove the 8; equal lengths with counts 3 and
            // 5 remove the 3.
            HashSet<int> removeIndexes = new HashSet<int>();
            for ( int i = 0 ; i < candidates.Count - 1 ; i++ )
            {
                var first = candidates[ i ];
                if ( first.FieldType == CompoundLocatorFieldType.FreeText )
                    continue;
                for ( int j = i + 1 ; j < candidates.Count ; j++ )
                {
                    var second = candidates[ j ];
                    if ( second.FieldType == CompoundLocatorFieldType.FreeText )
                        continue;
                    if ( first.PartiallyOverlapsWith( second ) )
                    {
                        // decide what to keep, first or second
                        if ( first.CoveredTextLength > second.CoveredTextLength )
                            removeIndexes.Add( j );
                        else if ( first.CoveredTextLength < second.CoveredTextLength )
                            removeIndexes.Add( i );
                        else if ( first.TrainingReferenceCount < second.TrainingReferenceCount )
                            removeIndexes.Add( i );
                        else
                            removeIndexes.Add( j ); // if both are similar, keep the older one. Meaning the one with lower match offset.
                    }
                }
            }
            for ( int i = candidates.Count - 1 ; i >= 0 ; i-- )
            {
                if ( removeIndexes.Contains( i ) )
                    candidates.RemoveAt( i );
            }
            return candidates;
        }

        /// <summary>
        /// Splits a cluster holding two overlapping free-text candidates into two alternatives: the
        /// original loses the later one (k), and a new cluster gets every candidate except the
        /// earlier one (j). Example: [A, F1, F2, B] with F1 and F2 overlapping becomes [A, F1, B]
        /// plus [A, F2, B]. New clusters are appended and not visited again.
        /// </summary>
        private List<clusterCandidate> expandClusterCombinations1( List<clusterCandidate> clusters )
        {
            for ( int i = clusters.Count - 1 ; i >= 0 ; i-- )
            {
                var candidates = clusters[ i ].Candidates;
                for ( int j = 0 ; j < candidates.Count - 1 ; j++ )
                {
                    var first = candidates[ j ];
                    if ( first.FieldType != CompoundLocatorFieldType.FreeText )
                        continue;
                    for ( int k = j + 1 ; k < candidates.Count ; k++ )
                    {
                        var second = candidates[ k ];
                        if ( second.FieldType != CompoundLocatorFieldType.FreeText )
                            continue;
                        if ( first.PartiallyOverlapsWith( second ) )
                        {
                            // break this into to clusters A and B
                            var newCluster = new clusterCandidate();
                            // Walking backwards keeps the lower indexes stable while k is removed
                            // from the original list.
                            for ( int l = candidates.Count - 1 ; l >= 0 ; l-- )
                            {
                                if ( l != j )
                                    newCluster.Candidates.Insert( 0, candidates[ l ] );
                                if ( l == k )
                                    candidates.RemoveAt( l );
                            }
                            clusters.Add( newCluster );
                            // Decrementing j before breaking makes the loop examine the same
                            // position again against the shortened list.
                            j--;
                            break;
                        }
                    }
                }
            }
            return clusters;
        }

        private List<clusterCandidate> expandClusterCombinations2( List<clusterCandidate> clusters )
        {
            int minClusterSize = getMinClusterSize();

            // split up clusters if there is an optional locator inbetween.
            // some typical cases are "Court Name" optional, "Year" optional
            // Another typical case is a sequence that has optional elements like "Court"
            // "(County of)" "Date" "(A.D.)" "Time" - in this case we do not have any free text
            // element, hence we need this extra iteration.
            for ( int i = clusters.Count - 1 ; i >= 0 ; i-- )
            {
                var cluster = clusters[ i ];
                // Pairs are checked from the end; at a split the tail from j onward moves into a
                // new cluster, which needs no further checks because its pairs were examined
                // already. The tail is kept only at the minimum size or above, and a head below it
                // drops the original cluster.
                for ( int j = cluster.Candidates.Count - 1 ; j > 0 ; j-- )
                {
                    var left = cluster.Candidates[ j - 1 ];
                    var right = cluster.Candidates[ j ];
                    // Two adjacent free-text candidates or a gap over 66 characters mark a split;
                    // across paragraphs GetDistance returns Int32.MaxValue and always splits.
                    if ( ( left.FieldType == CompoundLocatorFieldType.FreeText && right.FieldType == CompoundLocatorFieldType.FreeText ) ||
                         ( left.GetDistance( right ) > _maxCharDistanceNormalFields ) )
                    {
                        var newCluster = new clusterCandidate();
                        for ( int k = cluster.Candidates.Count - 1 ; k >= j ; k-- )
                        {
                            newCluster.Candidates.Insert( 0, cluster.Candidates[ k ] );
                            cluster.Candidates.RemoveAt( k );
                        }

                        if ( newCluster.Candidates.Count >= minClusterSize )
                        {
                            clusters.Add( newCluster );
                        }
                        if ( cluster.Candidates.Count < minClusterSize )
                        {
                            clusters.RemoveAt( i );
                            break;
                        }
                    }
                }
            }
            return clusters;
        }

        /// <summary>
        /// Adds narrowed variants of each cluster with free text: one per free-text candidate,
        /// keeping all other kinds plus that one, and one without free text. Example: [A, F1, B,
        /// F2] adds [A, F1, B], [A, B, F2] and [A, B], and the original stays. Variants below the
        /// minimum size are discarded.
        /// </summary>
        private List<clusterCandidate> expandClusterCombinations3( List<clusterCandidate> clusters )
        {
            int minClusterSize = getMinClusterSize();
            // Marks where the original clusters end, so the first loop narrows only originals and
            // the second loop only splits added variants.
            int existingClusterCount = clusters.Count;

            for ( int i = existingClusterCount - 1 ; i >= 0 ; i-- )
            {
                var cluster = clusters[ i ];
                bool hasWidendFreeText = false;
                foreach ( var candidate in cluster.Candidates.Where( x => x.FieldType == CompoundLocatorFieldType.FreeText ) )
                {
                    var newCluster = new clusterCandidate();
                    foreach ( var oldCandi in cluster.Candidates )
                    {
                        if ( oldCandi.FieldType != CompoundLocatorFieldType.FreeText || oldCandi == candidate )
                            newCluster.Candidates.Add( oldCandi );
                    }
                    if ( newCluster.Candidates.Count >= minClusterSize )
                    {
                        clusters.Add( newCluster );
                    }
                    hasWidendFreeText = true;
                }
                // this is the case if widening does not lead to new cluster combinations
                // for example: "Admin Steering Committee" Year Ordinal
                // Year should be optional (comma. "Admin Steering Committee", 2014 1st)
                // and ordinal (the 1st) should be optional too
                // Hence we should generate admin steering Year Ordinal (without third combi.)
                // but we do not want to see ""Admin Steering Committee", 2014" but not
                // "the 1st"
                if ( hasWidendFreeText )
                {
                    var newCluster = new clusterCandidate();
                    foreach ( var oldCandi in cluster.Candidates )
                    {
                        if ( oldCandi.FieldType != CompoundLocatorFieldType.FreeText )
                            newCluster.Candidates.Add( oldCandi );
                    }
                    if ( newCluster.Candidates.Count >= minClusterSize )
                    {
                        clusters.Add( newCluster );
                    }
                }
            }
            // we might have added clusters to existing, lets see if the new ones need to be broken into pieces..
            for ( int i = clusters.Count - 1 ; i >= existingClusterCount ; i-- )
            {
                // Dropping free text can leave wide gaps between the remaining fields, so added
                // variants are split at gaps over 66 characters like in
                // expandClusterCombinations2, without the free-text pair rule.
                var cluster = clusters[ i ];
                for ( int j = cluster.Candidates.Count - 1 ; j > 0 ; j-- )
                {
                    var left = cluster.Candidates[ j - 1 ];
                    var right = cluster.Candidates[ j ];
                    if ( left.GetDistance( right ) > _maxCharDistanceNormalFields )
                    {
                        var newCluster = new clusterCandidate();
                        for ( int k = cluster.Candidates.Count - 1 ; k >= j ; k-- )
                        {
                            newCluster.Candidates.Insert( 0, cluster.Candidates[ k ] );
                            cluster.Candidates.RemoveAt( k );
                        }

                        if ( newCluster.Candidates.Count >= minClusterSize )
                        {
                            clusters.Add( newCluster );
                        }
                        if ( cluster.Candidates.Count < minClusterSize )
                        {
                            clusters.RemoveAt( i );
                            break;
                        }
                    }
                }
            }

            return clusters;
        }

        /// <summary>
        /// With AllowAnySequence or no sequences this is the number of non-optional fields,
        /// otherwise the length of the shortest sequence, excluded ones included; never below 1.
        /// Example: three fields with one optional give 2.
        /// </summary>
        private int getMinClusterSize()
        {
            int result;
            if ( this.AllowAnySequence || this.Sequences.Count == 0 )
                result = this.Fields.Count( f => !f.IsOptional );
            else
                result = this.Sequences.Min( s => s.Fields.Count );
            return Math.Max( 1, result );
        }

        /// <summary>
        /// Groups the sorted candidates into runs: a candidate joins the current cluster while it
        /// is in the same paragraph and starts at most 100 characters after the previous
        /// candidate's end. Example: previous end 40 and next start 150 give 110 and open a new
        /// cluster. Runs below the minimum cluster size are discarded.
        /// </summary>
        private List<clusterCandidate> createClusters( List<phraseCandidate> candidates )
        {
            int lastLastWordOuterOffset = -1;
            Paragraph prevParagraph = null;
            List<clusterCandidate> clusters = new List<clusterCandidate>();
            clusterCandidate currentCluster = new clusterCandidate();
            int minClusterSize = getMinClusterSize();

            foreach ( var candidate in candidates )
            {
                // Measured from the last candidate appended, not from the cluster's furthest end;
                // overlapping candidates give negative values and stay together.
                int dist = candidate.FirstWordOuterOffset - lastLastWordOuterOffset;
                // -1 means no candidate has been seen, so the first candidate always goes into the
                // first cluster.
                if ( lastLastWordOuterOffset > -1 && ( ( !ReferenceEquals( prevParagraph, candidate.OwnerParagraph ) ) || dist > _maxCharDistance ) )
                {
                    if ( currentCluster.Candidates.Count >= minClusterSize )
                    {
                        clusters.Add( currentCluster );
                    }
                    currentCluster = new clusterCandidate();
                }

                currentCluster.Candidates.Add( candidate );

                prevParagraph = candidate.OwnerParagraph;
                lastLastWordOuterOffset = candidate.LastWordOuterOffset;
            }
            if ( currentCluster.Candidates.Count >= minClusterSize )
            {
                clusters.Add( currentCluster );
            }
            return clusters;
        }

        /// <summary>
        /// For each cluster the extractor produces compound alternatives, per non-excluded sequence
        /// or from the required and optional field sets; overlapping alternatives are thinned first
        /// within the cluster and then across all clusters using IsStrongerThan.
        /// </summary>
        private List<clusterCandidate> getCompounds( List<clusterCandidate> clusters )
        {
            List<clusterCandidate> newClusters = new List<clusterCandidate>();

            ReadOnlyCollection<CompoundLocatorSequence> sequences = null;
            if ( !this.AllowAnySequence && this.Sequences.Count > 0 )
                sequences = this.Sequences;

            foreach ( var cluster in clusters )
            {
                List<clusterCandidate> tmpClusters = new List<clusterCandidate>();
                if ( sequences != null )
                {
                    foreach ( var sequence in sequences.Where( s => !s.IsExcluded ) )
                    {
                        var extractor = new CompoundLocatorExtractor( cluster.Candidates, sequence );
                        tmpClusters.AddRange( extractor.Result );
                    }
                }
                else
                {
                    // Required and optional field names used when no sequence list applies.
                    var noOptionalFields = new HashSet<string>( this.Fields.Where( f => !f.IsOptional ).Select( f => f.Name ) );
                    var optionalFields = new HashSet<string>( this.Fields.Where( f => f.IsOptional ).Select( f => f.Name ) );
                    var extractor = new CompoundLocatorExtractor( cluster.Candidates, noOptionalFields, optionalFields );
                    tmpClusters.AddRange( extractor.Result );
                }

                // Within one cluster an alternative removes each later overlapping one it is
                // stronger than; if it is not stronger it is left out but the other stays to be
                // judged on its own turn. The inner loop runs backwards so RemoveAt keeps the
                // indexes still to be visited valid.
                for ( int i = 0 ; i < tmpClusters.Count ; i++ )
                {
                    var candi = tmpClusters[ i ];
                    bool hasNoOverlap = true;
                    for ( int j = tmpClusters.Count - 1 ; j > i ; j-- )
                    {
                        var otherCandi = tmpClusters[ j ];
                        if ( candi.PartiallyOverlapsWith( otherCandi ) )
                        {
                            if ( candi.IsStrongerThan( otherCandi ) )
                                tmpClusters.RemoveAt( j );
                            else
                                hasNoOverlap = false;
                        }
                    }
                    if ( hasNoOverlap )
                        newClusters.Add( candi );
                }
            }

            // Across clusters a compound is removed when any other overlapping compound is
            // stronger. Ties count as stronger, so of two equal overlapping compounds the one at
            // the higher index goes and the earlier one survives.
            for ( int i = newClusters.Count - 1 ; i >= 0 ; i-- )
            {
                var curCand = newClusters[ i ];
                for ( int j = 0 ; j < newClusters.Count ; j++ )
                {
                    if ( i != j )
                    {
                        var otherCand = newClusters[ j ];
                        if ( otherCand.PartiallyOverlapsWith( curCand ) )
                        {
                            if ( otherCand.IsStrongerThan( curCand ) )
                            {
                                newClusters.RemoveAt( i );
                                break;
                            }
                        }
                    }
                }
            }

            return newClusters;
        }

        /// <summary>
        /// Only punctuation and quotes are excluded from phrases; every other text type counts.
        /// </summary>
        private static bool isPossiblePhraseWord( Word word )
        {
            if ( word.TextType == TextType.Punctuation ||
                word.TextType == TextType.Quote )
                return false;
            return true;
        }

        /// <summary>
        /// Keeps letters and digits and turns each run of other characters between them into one
        /// space, dropping leading and trailing runs. Example: 'inc., ltd.' becomes 'inc ltd'. Null
        /// gives an empty string.
        /// </summary>
        private static string normalizePhrase( string inputText )
        {
            if ( inputText == null )
                return String.Empty;

            StringBuilder sb = new StringBuilder();
            bool addSpaceChar = false;
            bool hasLetterOrDigit = false;
            foreach ( var currentChar in inputText )
            {
                if ( Char.IsLetterOrDigit( currentChar ) )
                {
                    // if there was a space in the phrase (now void) add it as normalized space
                    if ( addSpaceChar )
                    {
                        sb.Append( ' ' );
                        addSpaceChar = false;
                    }
                    sb.Append( currentChar );
                    hasLetterOrDigit = true;
                }
                else
                {
                    // if this was not a whitespace (or similar) character we will (remember to) add a space later
                    if ( hasLetterOrDigit )
                    {
                        addSpaceChar = true;
                    }
                    hasLetterOrDigit = false;
                }
            }
            return sb.ToString();
        }

        // Merge all supplied candidates if:
        // A) One candidate A is a substring of another candidate B, and the counts of A and B are equal or
        //    sufficiently close.
        private static List<stopwordCandidate> mergePhraseCandidates( List<stopwordCandidate> candidates )
        {
            // After ordinal sorting, all phrases beginning with a given phrase follow it directly,
            // so the inner loop can stop at the first one that does not.
            candidates = candidates.OrderBy( x => x.NormalizedPhrase, StringComparer.Ordinal ).ToList();
            for ( int i = 0 ; i < candidates.Count - 1 ; i++ )
            {
                var checkCandidate = candidates[ i ];
                for ( int j = i + 1 ; j < candidates.Count ; j++ )
                {
                    var otherCandidate = candidates[ j ];
                    if ( !otherCandidate.IsOtherSubstring( checkCandidate ) )
                        break;

                    // Check if the are similar enough to be merged: the count for the other candidate has to be equal or close to the count for the
                    // substring candidate.
                    int lengthSub = checkCandidate.Count;
                    int lengthOther = otherCandidate.Count;
                    // The shorter phrase is dropped when a longer phrase beginning with it has a
                    // count ratio above 0.95 or an equal count. Example: 'inc' 20 times and 'inc
                    // ltd' 20 times drops 'inc'; with 19 the ratio 0.95 is not above 0.95 and both
                    // stay. i is decremented so the entry that moved into slot i is checked next.
                    if ( ( lengthSub == lengthOther ) || // remove a candidate that has exactly the same count
                        ( ( ( double ) lengthOther / ( double ) lengthSub ) > 0.95 ) ) // remove a candidate if the *other* has mostly the same count
                    {
                        candidates.RemoveAt( i );
                        i--;
                        break;
                    }
                }
            }
            return candidates;
        }

        /// <summary>
        /// Drops a candidate whose normalized phrase begins an existing stop word key that was
        /// counted at least about as often during this training run, using the same
        /// equal-or-above-0.95 rule as mergePhraseCandidates.
        /// </summary>
        private static List<stopwordCandidate> cleanupPhraseCandidates( List<stopwordCandidate> candidates, Dictionary<string, CompoundLocatorStopWord> excludedStopwords )
        {
            for ( int candiIndex = candidates.Count - 1 ; candiIndex >= 0 ; candiIndex-- )
            {
                var checkCandidate = candidates[ candiIndex ];

                foreach ( var phraseTupel in excludedStopwords )
                {
                    string phrase = phraseTupel.Key;
                    if ( checkCandidate.IsSubstringOf( phrase ) )
                    {
                        // do the following check if the lengths are similar or too different
                        int lengthSub = checkCandidate.Count;
                        int lengthOther = phraseTupel.Value.TrainingReferenceCount;
                        if ( ( lengthSub == lengthOther ) || // remove a candidate that has exactly the same length
                            ( ( ( double ) lengthOther / ( double ) lengthSub ) > 0.95 ) ) // remove a candidate if the *other* has mostly the same length
                        {
                            candidates.RemoveAt( candiIndex );
                            break;
                        }
                    }
                }
            }
            return candidates;
        }

        /// <summary>
        /// Builds the text left of a labelled value, walking back until a word qualifies: not
        /// punctuation or a quote, longer than one character and not in _invalidPrefixes. Words
        /// passed on the way are included, each followed by a space if it had trailing whitespace.
        /// Example: for 'Case No. 12' at '12', with the dot typed as punctuation, the result is
        /// 'Case No. '. Without a qualifying word the whole sentence start is returned; at index 0
        /// it is empty.
        /// </summary>
        private static string getValuePrefix( Sentence sentence, int wordIdx )
        {
            int result = 0;
            StringBuilder sb = new StringBuilder();
            for ( int i = wordIdx - 1 ; i >= 0 && result < 1 ; i-- )
            {
                var word = sentence.Words[ i ];
                if ( isPossiblePhraseWord( word ) && word.Text.Length > 1 && !_invalidPrefixes.Contains( word.Text ) )
                    result++;

                if ( word.FollowingWhitespaces.Count > 0 )
                    sb.Insert( 0, " " );

                sb.Insert( 0, word.Text );
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds one snippet document per paragraph holding at least one labelled word, so it has to
        /// run after the labels are written.
        /// </summary>
        private static void fillTrainingSnippets( IList<Document> trainingDocuments, IList<Document> snippetsToFill )
        {
            foreach ( var document in trainingDocuments )
            {
                foreach ( var page in document.Pages )
                {
                    foreach ( var par in page.Paragraphs )
                    {
                        bool hasSnippet = false;
                        foreach ( var sentence in par.Sentences )
                        {
                            foreach ( var word in sentence.Words )
                            {
                                if ( !String.IsNullOrEmpty( word.TrainedEntityType ) )
                                {
                                    hasSnippet = true;
                                    break;
                                }
                            }
                        }
                        if ( hasSnippet )
                        {
                            var snippet = document.CreateDocumentFromParagraph( par );
                            snippetsToFill.Add( snippet );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This analyses the supplied training documents and returns a list of all positive matched instances that match the supplied subfield name.
        /// Phrases matching excluded or non-trained regexes of the subfield are sorted out.
        /// </summary>
        /// <param name="trainingDocuments"></param>
        /// <param name="subfield"></param>
        /// <returns></returns>
        private static List<TrainingPhrase> extractTrainingPhrases( IList<Document> trainingDocuments, CompoundLocatorField subfield )
        {
            List<TrainingPhrase> basePhrases = new List<TrainingPhrase>();
            // all excluded regexes and all non-trained regexes (the trained non-excluded ones were removed already) are used
            // to sort out training phrases.
            var allExcludedRegexes = FormatLocator.initializeRegexesForTraining( subfield.Regexes.Where( r => r.IsExcluded || !r.IsTrained ).ToList(), subfield.IsMatchingCaseSensitive );
            foreach ( var doc in trainingDocuments )
            {
                // the source of each training phrase is the display filename of the document
                string displayFilename = doc.DisplayFilename;
                // Pages marked SkipPage are left out of training.
                foreach ( var page in doc.Pages.Where( p => !p.SkipPage ) )
                {
                    foreach ( var paragraph in page.Paragraphs )
                    {
                        foreach ( var sentence in paragraph.Sentences )
                        {
                            for ( int wordIdx = 0 ; wordIdx < sentence.Words.Count ; wordIdx++ )
                            {
                                var word = sentence.Words[ wordIdx ];
                                // Each labelled word of this subfield yields one phrase with its
                                // labelled text and the text before it as OuterWordLeft.
                                if ( !String.IsNullOrEmpty( word.TrainedEntityType ) && word.TrainedSubField == subfield.Name )
                                {
                                    var phrase = word.TrainedEntityType;
                                    var prefix = getValuePrefix( sentence, wordIdx );
                                    var completePhrase = prefix + phrase;
                                    // A non-empty prefix is checked together with the value
                                    // against the excluding regexes; otherwise only the value is
                                    // checked.
                                    if ( completePhrase != phrase )
                                    {
                                        if ( !FormatLocator.isMatchAgainstExcludedRegexes( allExcludedRegexes, completePhrase, displayFilename ) )
                                            basePhrases.Add( new TrainingPhrase() { OuterWordLeft = prefix, Phrase = phrase, Filename = displayFilename, FirstWord = word } );
                                    }
                                    else if ( !FormatLocator.isMatchAgainstExcludedRegexes( allExcludedRegexes, phrase, displayFilename ) )
                                        basePhrases.Add( new TrainingPhrase() { Phrase = phrase, Filename = displayFilename, FirstWord = word } );
                                }
                            }
                        }
                    }
                }
            }
            return basePhrases;
        }

        /// <summary>
        /// Collects phrases of up to three words right after each labelled value of the subfield,
        /// each growing prefix being a separate candidate. Example: a value followed by 'Inc Ltd
        /// Co' yields 'Inc', 'Inc Ltd' and 'Inc Ltd Co'. Keys are lowercased unless case-sensitive,
        /// and a phrase stops growing at another label, punctuation, a quote or a match with an
        /// existing stop word.
        /// </summary>
        private static List<stopwordCandidate> extractStopWordCandidates(
                IList<Document> trainingDocuments,
                Dictionary<string, CompoundLocatorStopWord> excludedPhrases,
                string subfieldName,
                bool isCaseSensitive )
        { 
            var candidates = new Dictionary<string, stopwordCandidate>();
            foreach ( var doc in trainingDocuments )
            {
                foreach ( var page in doc.Pages.Where( p => !p.SkipPage ) )
                {
                    // PageNumber plus one, so page index 0 is reported as page 1.
                    string prefix = String.Format( "{0} page {1}", doc.DisplayFilename, page.PageNumber + 1 );
                    foreach ( var paragraph in page.Paragraphs )
                    {
                        foreach ( var sentence in paragraph.Sentences )
                        {
                            for ( int i = 0 ; i < sentence.Words.Count ; i++ )
                            {
                                // The index then skips past the labelled value by its recorded
                                // item count before the next phrase word is searched.
                                if ( sentence.Words[ i ].TrainedEntityType != null && sentence.Words[ i ].TrainedSubField == subfieldName )
                                {
                                    // every char after training phrase is potential candidate
                                    // candidate is max. 3 terms long
                                    i += sentence.Words[ i ].TrainedRoleWordCount;

                                    // find first possible stopword
                                    while ( i < sentence.Words.Count )
                                    {
                                        if ( isPossiblePhraseWord( sentence.Words[ i ] ) )
                                            break;
                                        i++;
                                    }

                                    // now create source phrases
                                    StringBuilder phrase = new StringBuilder();
                                    // j counts taken words up to three while i advances through
                                    // the sentence with it.
                                    for ( int j = 0 ; i < sentence.Words.Count && j < 3 ; j++,i++ )
                                    {
                                        // Stepping i back lets the outer loop's increment land on
                                        // the labelled or punctuation word again.
                                        if ( sentence.Words[ i ].TrainedEntityType != null || !isPossiblePhraseWord( sentence.Words[ i ] ) )
                                        {
                                            i--;
                                            break;
                                        }
                                        // Word text is regex-escaped because stop words are later
                                        // matched as regular expressions against sentence text.
                                        phrase.Append( escapeWordText( sentence.Words[ i ] ) );
                                        if ( sentence.Words[ i ].FollowingWhitespaces != null && sentence.Words[ i ].FollowingWhitespaces.Count > 0 )
                                            phrase.Append( " " );

                                        // A phrase matching an existing stop word stops growing;
                                        // that stop word's own count was raised instead.
                                        if ( saveStopWordCandidate( excludedPhrases, phrase.ToString().Trim(), candidates, prefix, isCaseSensitive ) )
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return candidates.Values.ToList();
        }

        /// <summary>
        /// Adds or counts a phrase unless it matches an existing stop word key, and returns true in
        /// that case so the caller stops extending it. The casing of the first occurrence is kept
        /// as TrainingPhrase.
        /// </summary>
        private static bool saveStopWordCandidate( Dictionary<string, CompoundLocatorStopWord> excludedPhrases, string phrase, Dictionary<string, stopwordCandidate> candidates, string source, bool isCaseSensitive )
        {
            if ( String.IsNullOrEmpty( phrase ) )
                return false;

            string normString = isCaseSensitive ? phrase : phrase.ToLower();

            var hasExcludedStopword = isMatchAgainstExcludedPhrase( excludedPhrases, normString, source );
            if ( !hasExcludedStopword )
            {
                stopwordCandidate candidate;
                if ( candidates.TryGetValue( normString, out candidate ) )
                {
                    candidate.Count++;
                    candidate.Sources.Add( source );
                }
                else
                    candidates.Add( normString, new stopwordCandidate()
                    {
                        TrainingPhrase = phrase,
                        Count = 1,
                        Sources = new List<string>() { source },
                        NormalizedPhrase = normalizePhrase( normString )
                    } );
            }
            return hasExcludedStopword;
        }

        /// <summary>
        /// Exact key lookup; a hit raises that stop word's training count and adds the source,
        /// rebuilding the statistics trainStopWords reset to zero.
        /// </summary>
        private static bool isMatchAgainstExcludedPhrase( Dictionary<string, CompoundLocatorStopWord> excludedPhrases, string phrase, string source )
        {
            CompoundLocatorStopWord excludedPhrase;
            if ( excludedPhrases.TryGetValue( phrase, out excludedPhrase ) )
            {
                excludedPhrase.TrainingReferenceCount++;
                excludedPhrase.Sources.Add( source );
                return true;
            }
            return false;
        }

        /// <summary>
        /// Punctuation and NumRegExp words are copied as they are; every other word text goes
        /// through Regex.Escape.
        /// </summary>
        private static string escapeWordText( Word word )
        {
            // handle word texts with control characters
            if ( word.TextType == TextType.NumRegExp ||
                 word.TextType == TextType.Punctuation )
                return word.Text;
            return Regex.Escape( word.Text );
        }

        /// <summary>
        /// Retrains each free-text field: trained, non-excluded stop words are deleted, the rest
        /// stay with counts reset and act as a dictionary that absorbs repeats, and new candidates
        /// are extracted, merged, cleaned and kept when frequent enough.
        /// </summary>
        private void trainStopWords( IList<Document> trainingDocuments )
        {
            foreach ( var field in _readOnlyFields )
            {
                if ( field.Type == CompoundLocatorFieldType.FreeText )
                {
                    var excludedStopwords = new Dictionary<string, CompoundLocatorStopWord>();

                    // remove existing trained, non-excluded phrases of this field -- keep others
                    for ( int i = field.StopWords.Count - 1 ; i >= 0 ; i-- )
                    {
                        var stopword = field.StopWords[ i ];
                        if ( stopword.IsTrained && !stopword.IsExcluded )
                            field.RemoveStopWordAt( i );
                        else
                        {
                            // also reset own training frequency count. This has to be recalculated!
                            stopword.TrainingReferenceCount = 0;
                            // Keys are lowercased for case-insensitive fields, matching how
                            // saveStopWordCandidate builds its keys.
                            string stopwordString = field.IsMatchingCaseSensitive ? stopword.Phrase : stopword.Phrase.ToLower();
                            // Only the first stop word with a given key collects counts; a later
                            // one with the same key keeps a zero count and its previous sources.
                            if ( !excludedStopwords.ContainsKey( stopwordString ) )
                            {
                                stopword.Sources = new List<string>();
                                excludedStopwords.Add( stopwordString, stopword );
                            }
                        }
                    }

                    // now train new stop words
                    var candidates = extractStopWordCandidates( trainingDocuments, excludedStopwords, field.Name, field.IsMatchingCaseSensitive );
                    // compare them, merge, possible cut out
                    var mergedResults = mergePhraseCandidates( candidates );
                    mergedResults = cleanupPhraseCandidates( mergedResults, excludedStopwords );
                    foreach ( var trainedCandidate in mergedResults )
                    {
                        // The new stop word keeps the escaped phrase of the first occurrence and
                        // every source.
                        if ( trainedCandidate.Count >= _frequencyThresholdStopwords )
                        {
                            var trainedPhrase = new CompoundLocatorStopWord( trainedCandidate.TrainingPhrase );
                            trainedPhrase.IsTrained = true;
                            trainedPhrase.TrainingReferenceCount = trainedCandidate.Count;
                            trainedPhrase.Sources = trainedCandidate.Sources;
                            field.AddStopWord( trainedPhrase );
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Retrains each Regex field: trained, non-excluded regexes are deleted, the others have
        /// counts and original phrases reset, then labelled phrases are encoded, merged and turned
        /// into regexes by FormatLocator using the regex threshold.
        /// </summary>
        private void trainRegexes( IList<Document> trainingDocuments )
        {
            foreach ( var field in _readOnlyFields )
            {
                if ( field.Type == CompoundLocatorFieldType.Regex )
                {
                    // remove existing trained, non-excluded regexes of this field -- keep others
                    for ( int i = field.Regexes.Count - 1 ; i >= 0 ; i-- )
                    {
                        var regex = field.Regexes[ i ];
                        if ( regex.IsTrained && !regex.IsExcluded )
                            field.RemoveRegexAt( i );
                        else
                        {
                            // also reset own training frequency count. This has to be recalculated!
                            regex.TrainingReferenceCount = 0;
                            regex.OriginalPhrases = new List<Tuple<string, string>>();
                        }
                    }

                    // now train new regexes
                    var basePhrases = extractTrainingPhrases( trainingDocuments, field );
                    var encodedPhrases = FormatLocator.createEncodedPhrases( basePhrases );
                    var mergedPhrases = FormatLocator.mergeEncodedPhrases( encodedPhrases, field.IsMatchingCaseSensitive );
                    var trainedRegexes = FormatLocator.convertToRegex( mergedPhrases, _frequencyThresholdRegex );
                    foreach ( var regex in trainedRegexes )
                        field.AddRegex( regex );
                }
            }
        }

        /// <summary>
        /// Finds the document type fields whose result mappings point at entities sourced from this
        /// locator, then labels the training documents. Returns NoEntity or NoField when nothing
        /// links to this locator, and GeneralTrainingError when no label could be placed. Needs the
        /// owner document type.
        /// </summary>
        private TrainingResult initializeTrainingLabels( IList<Document> trainingDocuments )
        {
            // fetch the relevant field types from the document type
            var entities = _ownerDocumentType.Entities.Where( e => e.SourceLocatorName == this.ContentLocatorName ).ToList();
            if ( entities.Count == 0 )
                return TrainingResult.NoEntity;
            var fieldNames = new List<string>();
            foreach ( var fied in this._ownerDocumentType.Fields )
            {
                foreach ( var resultMapping in fied.FieldResultMappings )
                {
                    if ( entities.Where( e => e.Name == resultMapping.EntityTypeName ).FirstOrDefault() != null )
                    {
                        // A field is added once per matching mapping, so names may repeat; later
                        // code only tests membership.
                        fieldNames.Add( fied.Name );
                    }
                }
            }
            if ( fieldNames.Count == 0 )
                return TrainingResult.NoField;

            // then init the labels
            if ( !this.initializeTrainingLabels( trainingDocuments, fieldNames ) )
                return TrainingResult.GeneralTrainingError;

            return TrainingResult.Ok;
        }

        /// <summary>
        /// Clears the labels on every word of each document, then writes one label per field of a
        /// relevant category whose training subfield exists here, on the first Word of the field's
        /// first location. Returns true if any label was written.
        /// </summary>
        private bool initializeTrainingLabels( IList<Document> trainingDocuments, List<string> fieldNames )
        {
            bool found = false;
            foreach ( var document in trainingDocuments )
            {
                // first reset all training labels in this document.
                foreach ( var page in document.Pages )
                {
                    foreach ( var paragraph in page.Paragraphs )
                    {
                        foreach ( var sentence in paragraph.Sentences )
                        {
                            foreach ( var word in sentence.Words )
                            {
                                word.TrainedEntityType = null;
                                word.TrainedSubField = null;
                                word.TrainedRoleWordCount = 0;
                            }
                        }
                    }
                }

                // now mark all training labels again
                foreach ( var fieldCategory in document.FieldCategories )
                {
                    if ( fieldNames.Contains( fieldCategory.CategoryName ) )
                    {
                        foreach ( var field in fieldCategory.Fields )
                        {
                            if ( this.ContainsFieldName( field.TrainingSubfieldName ) )
                            {
                                Word firstWord = null;
                                var location = field.Locations.FirstOrDefault();
                                if ( location != null )
                                {
                                    firstWord = location.TextItems.FirstOrDefault( t => t is Word ) as Word;
                                }

                                if ( firstWord != null )
                                {
                                    // trim whitespaces, newlines and a trailing comma.
                                    var text = field.Text.Replace( "\n", " " ).Trim();
                                    // Example: 'North Ward,' followed by a newline becomes 'North
                                    // Ward, ', is trimmed to 'North Ward,' and loses the comma.
                                    if ( text.EndsWith( "," ) )
                                        text = text.Remove( text.Length - 1 );
                                    firstWord.TrainedEntityType = text;
                                    firstWord.TrainedSubField = field.TrainingSubfieldName;
                                    // Counts all text items of the location;
                                    // extractStopWordCandidates uses it to skip past the value.
                                    firstWord.TrainedRoleWordCount = location.TextItems.Count;
                                    found = true;
                                }
                            }
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Drops orders made of one free-text subfield alone.
        /// </summary>
        private List<sequenceCandidate> removeWrongSequenceCandidates( List<sequenceCandidate> candidates )
        {
            for ( int i = candidates.Count - 1 ; i >= 0 ; i-- )
            {
                var candi = candidates[ i ];
                // remove free text candidates singular (no other candidate inbetween)
                if ( candi.Subfields.Count == 1 && GetFieldByName( candi.Subfields[ 0 ] ).Type == CompoundLocatorFieldType.FreeText )
                {
                    candidates.RemoveAt( i );
                }
            }
            return candidates;
        }

        /// <summary>
        /// Counts subfield orders per paragraph, keyed by
        /// CompoundLocatorSequence.GetSequenceIdentifier. An order matching a kept sequence raises
        /// that sequence's count instead of becoming a candidate, and empty or missing orders are
        /// ignored.
        /// </summary>
        private static List<sequenceCandidate> extractSequenceCandidates( IList<Document> trainingDocuments, Dictionary<string, CompoundLocatorSequence> excludedSequences )
        {
            var candidates = new Dictionary<string, sequenceCandidate>();
            foreach ( var doc in trainingDocuments )
            {
                string prefix = doc.DisplayFilename;
                foreach ( var page in doc.Pages.Where( p => !p.SkipPage ) )
                {
                    foreach ( var paragraph in page.Paragraphs )
                    {
                        var subfields = extractSequenceCandidatesFromParagrah( paragraph );
                        if ( subfields != null && subfields.Count > 0 )
                        {
                            var identifier = CompoundLocatorSequence.GetSequenceIdentifier( subfields );
                            var newPrefix = String.Format( "{0} page {1}", prefix, page.PageNumber + 1 );
                            CompoundLocatorSequence excludedSequence;
                            if ( excludedSequences.TryGetValue( identifier, out excludedSequence ) )
                            {
                                excludedSequence.TrainingReferenceCount++;
                                excludedSequence.Sources.Add( newPrefix );
                            }
                            else
                            {
                                sequenceCandidate candi;
                                if ( candidates.TryGetValue( identifier, out candi ) )
                                {
                                    candi.Count++;
                                    candi.Sources.Add( newPrefix );
                                }
                                else
                                {
                                    candi = new sequenceCandidate()
                                    {
                                        Subfields = subfields,
                                        Count = 1,
                                        Sources = new List<string>() { newPrefix }
                                    };
                                    candidates.Add( identifier, candi );
                                }
                            }
                        }
                    }
                }
            }
            return candidates.Values.ToList();
        }

        /// <summary>
        /// returns null if paragraph contained no valid sequence. Returns an empty sequence if a sequence is starting, but is broken.
        /// Otherwise returns sequence.
        /// </summary>
        /// <param name="paragraph"></param>
        /// <returns></returns>
        private static List<string> extractSequenceCandidatesFromParagrah( Paragraph paragraph )
        {
            // Stays null until the first labelled word is met.
            List<string> candidate = null;
            int sumCharLen = 0;
            foreach ( var sentence in paragraph.Sentences )
            {
                for ( int i = 0 ; i < sentence.Words.Count ; i++ )
                {
                    if ( sentence.Words[ i ].TrainedEntityType != null )
                    {
                        if ( candidate == null )
                            candidate = new List<string>();
                        var fieldName = sentence.Words[ i ].TrainedSubField;
                        // Labels for FullText or without a subfield start the list without adding
                        // to it, which is how an empty list can be returned.
                        if ( fieldName != _fullTextFieldName && fieldName != null )
                        {
                            // verify sub-sequence
                            if ( candidate.Contains( fieldName ) )
                            {
                                // A repeated subfield ends the order at its second occurrence, so
                                // only the first run in a paragraph is learnt.
                                return candidate;
                            }
                            candidate.Add( fieldName );
                            sumCharLen = 0;
                        }
                    }
                    // Only word text counts, not whitespace, and after a label the count restarts
                    // with that word's length. More than 100 characters without a new label end
                    // the order: label A followed by 101 characters of unlabelled words returns
                    // [A].
                    sumCharLen += sentence.Words[ i ].Text.Length;
                    if ( sumCharLen > _maxCharDistance && candidate != null )
                    {
                        return candidate;
                    }
                }
            }
            return candidate;
        }

        /// <summary>
        /// Retrains sequences: trained, non-excluded ones are deleted, the rest stay with counts
        /// and sources reset and absorb repeats by identifier, and new orders seen in at least the
        /// threshold number of paragraphs are added with fields looked up by name.
        /// </summary>
        private void trainSequences( IList<Document> trainingDocuments )
        {
            var excludedSequences = new Dictionary<string, CompoundLocatorSequence>();

            // remove existing trained, non-excluded sequences -- keep others
            for ( int i = _readOnlySequences.Count - 1 ; i >= 0 ; i-- )
            {
                var sequence = _readOnlySequences[ i ];
                if ( sequence.IsExcluded || !sequence.IsTrained )
                {
                    // also reset own training frequency count. This has to be recalculated!
                    sequence.TrainingReferenceCount = 0;
                    sequence.Sources = new List<string>();
                    var sequenceString = sequence.GetSequenceIdentifier();
                    if ( !excludedSequences.ContainsKey( sequenceString ) )
                    {
                        excludedSequences.Add( sequenceString, sequence );
                    }
                }
                else
                {
                    this.RemoveSequenceAt( i );
                }
            }

            var candidates = extractSequenceCandidates( trainingDocuments, excludedSequences );
            candidates = removeWrongSequenceCandidates( candidates );
            foreach ( var candidate in candidates )
            {
                if ( candidate.Count >= _frequencyThresholdSequence )
                {
                    var sequence = new CompoundLocatorSequence();
                    sequence.IsTrained = true;
                    sequence.TrainingReferenceCount = candidate.Count;
                    sequence.Sources = candidate.Sources;
                    foreach ( var fieldName in candidate.Subfields )
                    {
                        var field = GetFieldByName( fieldName );
                        sequence.AddField( field );
                    }
                    this.AddSequence( sequence );
                }
            }
        }

        #endregion

        #region IKnowledgeBaseMethod member

        /// <summary>
        /// Gets the type of the method, e.g. Regex, ContentLocator, DocumentClassifier, Custom ...
        /// </summary>
        public KnowledgeBaseMethodType MethodType
        {
            get { return KnowledgeBaseMethodType.ContentLocator; }
        }

        /// <summary>
        /// Indicates if the method has subfields or not. The SubfieldPresenter is shown in right part of Knowledgebase window
        /// when HasSubfield returns true.
        /// </summary>
        public bool HasSubfields
        {
            get { return true; }
        }

        /// <summary>
        /// Gets all field definitions.
        /// </summary>
        public List<KBSubfield> KBSubfields
        {
            get
            {
                // Name and ID of each field; FullText is not listed.
                var s = new List<KBSubfield>();
                foreach ( CompoundLocatorField field in _readOnlyFields )
                {
                    s.Add( new KBSubfield() { Name = field.Name, ID = field.ID } );
                }
                return s;
            }
        }

        /// <summary>
        /// Clears previously prepared knowledge base and collect trainig snippets from supplied training document.
        /// Snippets for training are collected only for the text in fields for the current locator.
        /// </summary>
        /// <param name="trainingDocuments">Documents having training entities aka snippet in it.</param>
        /// <param name="progressCallback">Callback method for indicating training progress.</param>
        /// <returns></returns>
        public bool PrepareKnowledgeBase( IList<Document> trainingDocuments, TrainingProgressCallback progressCallback )
        {
            // The snippet list is replaced before training and the flag makes Train fill it; the
            // flag is cleared after Train returns, and only TrainingResult.Ok gives true.
            _trainingSnippets = new List<Document>();
            _createTrainingSnippets = true;
            _trainingDocCountForKB = trainingDocuments.Count;

            TrainingResult result = Train( trainingDocuments, null, progressCallback );

            _createTrainingSnippets = false;

            return result == TrainingResult.Ok;
        }

        /// <summary>
        /// Gets deep copy of current locator.
        /// </summary>
        IKnowledgeBaseMethod IKnowledgeBaseMethod.Clone()
        {
            // Copies through a Save and Load round trip in memory, so everything Save writes,
            // patterns included, is duplicated; the owner document type and content locator are
            // then shared with this instance, and no owner project is set.
            CompoundLocator result = new CompoundLocator();
            using (MemoryStream stream = new MemoryStream())
            {
                this.Save( stream );
                using ( MemoryStream sr = new MemoryStream( stream.ToArray() ) )
                {
                    result.Load( sr );
                }
            }
            result.SetOwnerDocumentType( _ownerDocumentType );
            result.SetOwnerContentLocator( _ownerContentLocator );
            return result;
        }

        /// <summary>
        /// Store knowledge base properties to stream param. It stores the fields, sequences, etc.
        /// </summary>
        /// <param name="stream"></param>
        public void StoreMethodProperties( Stream stream )
        {
            if ( stream == null )
                throw new ArgumentNullException( "stream" );

            // Writes only the property block and without compression, unlike Save;
            // ImportFromKnowledgeBase reads this same uncompressed form.
            internalSaveProperties( stream );
        }

        /// <summary>
        /// Gets statistics about knowledgebase method.
        /// </summary>
        /// <returns>Knowledge base statistics.</returns>
        public KnowledgeBaseStatistics GetKBStatistics()
        {
            // The pattern count is every regex and stop word of every field plus all sequences.
            // The locator counts as trained as soon as any regex, stop word or sequence is
            // trained, and model size and conflict level are reported as zero.
            KnowledgeBaseStatistics statistics = new KnowledgeBaseStatistics();
            int countOfExtractionPatterns = 0;
            bool isCompoundLocatorTrained = false;

            foreach ( var field in _readOnlyFields )
            {
                countOfExtractionPatterns += field.Regexes.Count + field.StopWords.Count;
                if ( !isCompoundLocatorTrained )
                {
                    // if we found a regex or a stop word that is trained we consider the whole locator as trained.
                    if ( !field.Regexes.Any( x => x.IsTrained ) )
                    {
                        if ( !field.StopWords.Any( x => x.IsTrained ) )
                            continue;
                    }
                    isCompoundLocatorTrained = true;
                }
            }

            countOfExtractionPatterns += _readOnlySequences.Count();
            if ( !isCompoundLocatorTrained )
            {
                if ( _readOnlySequences.Any( x => x.IsTrained ) )
                    isCompoundLocatorTrained = true;
            }

            statistics.AverageConflictLevel = 0.0;
            statistics.ExtractionPatternCount = countOfExtractionPatterns;
            statistics.IsTrained = isCompoundLocatorTrained;
            statistics.ModelSize = 0;
            statistics.TrainingDocumentCount = this._trainingDocCountForKB;
            statistics.TrainingSnippetCount = 0;
            if ( _trainingSnippets != null )
                statistics.TrainingSnippetCount = _trainingSnippets.Count;

            return statistics;
        }

        /// <summary>
        /// Gets training snippets.
        /// </summary>
        /// <returns>Entities extracted from training document during PrepareKnowledgeBase method.</returns>
        public IList<Document> GetTrainingSnippets()
        {
            return _trainingSnippets;
        }

        /// <summary>
        /// Gets all trained or un-trained extraction entries: the entries of a regular expression knowledge base.
        /// </summary>
        /// <returns>the training data as list of IExtractionPattern</returns>
        public IList<IExtractionPattern> GetExtractionPatterns()
        {
            // Regex fields contribute their regexes and free-text fields their stop words, each
            // tagged with the field ID; ContentLocator fields contribute nothing, and sequences
            // come last.
            List<IExtractionPattern> patterns = new List<IExtractionPattern>();
            foreach ( var field in _readOnlyFields )
            {
                switch ( field.Type )
                {
                    case CompoundLocatorFieldType.Regex:
                        foreach ( var pattern in field.Regexes )
                        {
                            CompoundLocatorPattern clPattern = new CompoundLocatorPattern(
                                CompoundLocatorPatternType.Regex, pattern, field.ID );
                            patterns.Add( clPattern );
                        }
                        break;
                    case CompoundLocatorFieldType.FreeText:
                        foreach ( var pattern in field.StopWords )
                        {
                            CompoundLocatorPattern clPattern = new CompoundLocatorPattern(
                                CompoundLocatorPatternType.Stopword, pattern, field.ID );
                            patterns.Add( clPattern );
                        }
                        break;
                }
            }
            foreach ( var sequence in _readOnlySequences )
            {
                CompoundLocatorPattern clPattern = new CompoundLocatorPattern( CompoundLocatorPatternType.Sequence, sequence );
                patterns.Add( clPattern );
            }
            return patterns;
        }

        /// <summary>
        /// Does nothing as sentence sequences are now independent of the method itself.
        /// </summary>
        /// <param name="stream"></param>
        public void StoreModelData( Stream stream )
        {
            // function intentionally left blank
        }

        /// <summary>
        /// Imports entries to the compound locator method.
        /// </summary>
        /// <param name="propertyStream">Stream of properties.</param>
        /// <param name="modelStream">Stream of model data.</param>
        public void ImportFromKnowledgeBase( Stream propertyStream, Stream modelStream )
        {
            // Only the property stream is read, uncompressed and in merge mode; modelStream is not
            // used.
            if ( propertyStream == null )
                throw new ArgumentNullException( "propertyStream" );

            // create all the fields (by name and ID) from the property stream file, after
            // that extraction patterns can be imported ...
            this.internalLoadProperties( propertyStream, true );
        }

        /// <summary>
        /// Gets training data, merges it with current training data of this method.
        /// </summary>
        /// <param name="extractionPatterns">Entries obtained from the training data</param>
        /// <param name="fieldIDMapping">Mapping from source KB subfield id to target KB subfield ID</param>
        public void MergeExtractionPatterns( IList<IExtractionPattern> extractionPatterns, Dictionary<int, int> fieldIDMapping )
        {
            // iterate through extraction pattern and merge patterns from training data
            if ( extractionPatterns == null || extractionPatterns.Count == 0 )
                return;

            // Existing patterns are indexed by HashCode, and the first pattern with a given hash
            // is the one kept.
            Dictionary<int, CompoundLocatorField> subfields = _readOnlyFields.ToDictionary( x => x.ID, x => x );
            CompoundLocatorField subfield;
            Dictionary<long, CompoundLocatorPattern> targetPatterns = new Dictionary<long, CompoundLocatorPattern>();
            foreach ( var pattern in GetExtractionPatterns() )
            {
                if ( !targetPatterns.ContainsKey( pattern.HashCode ) )
                    targetPatterns.Add( pattern.HashCode, pattern as CompoundLocatorPattern );
            }
            foreach ( var extPattern in extractionPatterns )
            {
                // a common pattern (even a regex) should be stored with a common hashcode
                // otherwise extract the correct type of pattern and add it
                CompoundLocatorPattern pattern = extPattern as CompoundLocatorPattern;
                if ( pattern == null )
                    throw new ArgumentException( "Invalid extraction pattern passed for merging" );
                int targetSuubfieldID;
                // Source IDs without a mapping keep their value; the incoming pattern object
                // itself is changed.
                if ( fieldIDMapping.TryGetValue( pattern.SubfieldID, out targetSuubfieldID ) )
                {
                    pattern.SubfieldID = targetSuubfieldID;
                }

                CompoundLocatorPattern existant;
                // A known pattern only merges statistics; a new one is attached and indexed, so
                // later duplicates in the same input merge into it. Regexes or stop words with an
                // unknown field ID are skipped here, whereas internalLoadPatterns throws for them.
                if ( targetPatterns.TryGetValue( pattern.HashCode, out existant ) )
                {
                    existant.MergeStatistics( pattern );
                }
                else
                {
                    switch ( pattern.PatternType )
                    {
                        case CompoundLocatorPatternType.Regex:
                            if ( subfields.TryGetValue( pattern.SubfieldID, out subfield ) )
                                subfield.AddRegex( pattern.Pattern as CustomRegEx );
                            break;
                        case CompoundLocatorPatternType.Stopword:
                            if ( subfields.TryGetValue( pattern.SubfieldID, out subfield ) )
                                subfield.AddStopWord( pattern.Pattern as CompoundLocatorStopWord );
                            break;
                        case CompoundLocatorPatternType.Sequence:
                            this.AddSequence( pattern.Pattern as CompoundLocatorSequence );
                            break;
                        default:
                            throw new NotSupportedException( string.Format( "Wrong compound locator pattern type ({0}).", pattern.PatternType ) );
                    }
                    targetPatterns.Add( pattern.HashCode, pattern );
                }
            }
        }

        /// <summary>
        /// Removes knowledgebase entries having specified locator method type and provenance.
        /// </summary>
        /// <param name="KBID">Provenance of training data.</param>
        /// <returns>Number of entries removed.</returns>
        public int RemoveExtractionPatterns( int KBID )
        {
            // Zero is rejected; matching regexes, stop words and sequences are removed backwards
            // by index and counted.
            if ( KBID == 0 )
                throw new ArgumentException( "KBID" );
            int result = 0;

            foreach ( var field in _readOnlyFields )
            {
                for ( int i = field.Regexes.Count - 1 ; i >= 0 ; i-- )
                {
                    if ( field.Regexes[ i ].KBID == KBID )
                    {
                        field.RemoveRegexAt( i );
                        result++;
                    }
                }
                for ( int i = field.StopWords.Count - 1 ; i >= 0 ; i-- )
                {
                    if ( field.StopWords[ i ].KBID == KBID )
                    {
                        field.RemoveStopWordAt( i );
                        result++;
                    }
                }
            }

            for ( int i = _readOnlySequences.Count - 1 ; i >= 0 ; i-- )
            {
                if ( _readOnlySequences[ i ].KBID == KBID )
                {
                    this.RemoveSequenceAt( i );
                    result++;
                }
            }

            return result;
        }

        public IExtractionPattern LoadExtractionPattern( BinaryReader binReader, int version )
        {
            // Reads one pattern record, handing it the current fields.
            return new CompoundLocatorPattern( binReader, version, _readOnlyFields );
        }

        /// <summary>
        /// Defines the most recent version of knowledge base method.
        /// </summary>
        public int ExtractionPatternStorageVersion
        {
            get { return _version; }
        }

        #endregion

        #region IMethodStorage member

        public int StorageVersion
        {
            get { return _version; }
        }

        #endregion
    }
}
