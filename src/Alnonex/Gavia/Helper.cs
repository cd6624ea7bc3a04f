/*
 * Holds the working data for encoding training phrases. A TrainingPhrase carries a phrase with its
 * file and outer words, and StringEnc turns it into an encoded form that owns a list of SnippetEnc
 * pieces. StringEnc instances can be folded together with Merge, which adds up their counts and
 * originals. SnippetEnc compares pieces by encoding code, ignoring case when allowed, and by a
 * loose length test. CreateLetterPattern reads the snippet list back into one string, so it
 * returns an empty string until snippets have been added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alnonex.Gavia.DB;
using Alnonex.Gavia;

namespace Alnonex.Gavia
{
    internal class StringEnc
    {
        #region properties
        public string Original { get; set; }

        /// <summary>
        /// Encoded phrase
        /// </summary>
        public string Enc { get; set; }

        /// <summary>
        /// Frequency count
        /// </summary>
        public int Count { get; set; }
        /// <summary>
        /// Starts empty in the constructor; CreateLetterPattern walks it in list order.
        /// </summary>
        public List<SnippetEnc> Snippets { get; set; }
        /// <summary>
        /// Maps each original text seen to the file it came from. Merge adds only keys not yet
        /// present, so the first file recorded for a text is kept.
        /// </summary>
        public Dictionary<string, string> Originals { get; set; }
        public string Filename { get; set; }
        #endregion


        public StringEnc(TrainingPhrase phrase, string encoded)
        {
            Filename = phrase.Filename;
            // Count starts at 1 because a new instance stands for a single occurrence; Merge then
            // adds the other instance's Count.
            Count = 1;
            Snippets = new List<SnippetEnc>();
            Originals = new Dictionary<string, string>();

            if (string.IsNullOrEmpty(phrase.OuterWordLeft))
            {
                Enc = encoded;
                Original = phrase.Phrase;
                Originals.Add(Original, Filename);
            }
            else
            {
                // With a left outer word, both texts are wrapped after that word. For example,
                // OuterWordLeft "Total" and encoded "x" give Enc "Total⦅x⦆". The Originals key
                // joins word and phrase without brackets, so it differs from Original.
                Enc = String.Format("{0}⦅{1}⦆", phrase.OuterWordLeft, encoded);
                Original = String.Format("{0}⦅{1}⦆", phrase.OuterWordLeft, phrase.Phrase);
                Originals.Add(String.Format("{0}{1}", phrase.OuterWordLeft, phrase.Phrase), Filename);
            }
        }

        /// <summary>
        /// Emits one character per snippet from its encoding code. Snippets carrying either of the
        /// two codes tested below contribute their whole original text instead.
        /// </summary>
        public string CreateLetterPattern()
        {
            StringBuilder letterPattern = new StringBuilder();

            foreach (SnippetEnc snippet in Snippets)
            {
                if (snippet.EncCode == '\u24B6' || snippet.EncCode == '\u24D0')
                {
                    letterPattern.Append(snippet.Original);
                }
                else
                {
                    letterPattern.Append(snippet.EncCode);
                }
            }

            return letterPattern.ToString();
        }

        /// <summary>
        /// Merges an existing StringEnc into this one
        /// </summary>
        /// <param name="other"></param>
        public void Merge(StringEnc other)
        {
            // Only the count and the originals are combined; Enc, Original, Filename and Snippets
            // of this instance stay unchanged.
            Count += other.Count;
            foreach (var entry in other.Originals)
            {
                if (!Originals.ContainsKey(key: entry.Key))
                {
                    Originals.Add(entry.Key, entry.Value);
                }
            }
        }
    }


    internal class SnippetEnc
    {
        #region properties
        /// <summary>
        /// The encoding letter.
        /// </summary>
        public char EncCode { get; set; }
        /// <summary>
        /// Minimum number of chars
        /// </summary>
        public int CharCountMin { get; set; }
        /// <summary>
        /// Maximum number of chars
        /// </summary>
        public int CharCountMax { get; set; }
        public string Original { get; set; }
        #endregion

        public SnippetEnc(char encCode, int count, string originalText)
        {
            EncCode = encCode;
            // Minimum and maximum both start at the single observed length.
            CharCountMin = count;
            CharCountMax = count;
            Original = originalText;
        }

        public bool HaveSimilarLength(SnippetEnc other)
        {
            double midThis = (((double)CharCountMin) + CharCountMax) / 2;
            double midOther = (((double)other.CharCountMin) + other.CharCountMax) / 2;
            // Two snippets are similar when their mid lengths differ by at most twice the smaller
            // mid. For example, 2..4 (mid 3) against 8 gives a limit of 6 and a difference of 5,
            // so true; against 10 the difference of 7 gives false. A mid of 0 allows only an exact
            // match.
            double maxDev = Math.Min(midThis, midOther) * 2;//double = max allowed percentage for deviation * 2
            if (Math.Abs(midThis - midOther) > maxDev)
            {
                return false;
            }
            else
            {
                return true;
            }
        }


        /// <summary>
        /// Compares the encoding characters, ignoring Caseing if required.
        /// </summary>
        /// <param name="other"></param>
        /// <param name="isCaseSensitive"></param>
        /// <returns></returns>
        public bool EqualsEncCode(SnippetEnc other, bool isCaseSensitive)
        {
            // Case is ignored only when the caller asks for it and FormatLocator.isNotEncoded
            // accepts both codes; otherwise the raw characters must be equal.
            if(!isCaseSensitive &&
                FormatLocator.isNotEncoded(EncCode)
                && FormatLocator.isNotEncoded(other.EncCode))
            {
                return Char.ToLower(EncCode) == Char.ToLower(other.EncCode);
            }
            else
            {
                return EncCode == other.EncCode;
            }
        }
    }


    internal class TrainingPhrase
    {
        #region properties
        public string Phrase { get; set; }
        public string Filename { get; set; }

        /// <summary>
        /// Phrase can consist of several Word objects. We only reference the first one
        /// </summary>
        public Word FirstWord { get; set; }

        /// <summary>
        /// Word to the left of the trainingPhrase
        /// </summary>
        public string OuterWordLeft { get; set; }

        /// <summary>
        /// Word to the right of the trainingPhrase
        /// </summary>
        public string OuterWordRight { get; set; }
        #endregion

        public TrainingPhrase()
        {
        }
    }
}
