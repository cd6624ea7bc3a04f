using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace MIVONEX.Extensions.TextLayer
{
    /// <summary>
    /// Word with Character level informations (confidence, alternativs etc)
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class CharLevelWord : ITextWord
    {
        /// <summary>
        /// Default CTor
        /// </summary>
        public CharLevelWord()
        {
            // These defaults must match the DefaultValue attributes below. Under
            // DefaultValueHandling.Ignore a value equal to its attribute default is not written,
            // and on reading a missing one keeps the value set here.
            Baseline = -1;
            FollowingWhitespace = Whitespace.Space;
            FontSize = -1;
            // Starts empty rather than null so that Text and BoundingRectangle can iterate it. An
            // empty list is still written to JSON, since only null counts as the default for a
            // list.
            CharacterInfos = new List<OCRCharacterInfo>();
        }

        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="charInfos"></param>
        public CharLevelWord(List<OCRCharacterInfo> charInfos) : this()
        {
            // Both null and empty input raise ArgumentNullException, so a word built this way
            // always has at least one character.
            if (charInfos == null || charInfos.Count == 0)
            {
                throw new ArgumentNullException("charInfos");
            }
            // The list is copied, so later changes to the caller's list leave this word alone. The
            // OCRCharacterInfo objects themselves are shared.
            CharacterInfos = new List<OCRCharacterInfo>(charInfos);
        }

        /// <summary>
        /// Character informations
        /// </summary>
        [JsonProperty(PropertyName = "CI", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<OCRCharacterInfo> CharacterInfos { get; set; }

        /// <summary>
        /// Alternatives at word level
        /// </summary>
        [JsonProperty(PropertyName = "WA", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<CharLevelWordAlternative> WordAlternatives { get; set; }


        #region ITextWord interface implementation

        /// <summary>
        /// Text value
        /// </summary>
        public string Text
        {
            get
            {
                var sb = new StringBuilder(CharacterInfos.Count);
                foreach (var character in CharacterInfos)
                {
                    // Only the primary character is used. Character alternatives and
                    // WordAlternatives never affect Text.
                    sb.Append(character.Character.Value);
                }
                return sb.ToString();
            }
        }


        /// <summary>
        /// Is the the word a dictionary word?
        /// </summary>
        [JsonProperty(PropertyName = "d", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsWordFromDictionary { get; set; }

        /// <summary>
        /// Is the word italic
        /// </summary>
        [JsonProperty(PropertyName = "i", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Italic { get; set; }

        /// <summary>
        /// Is the word bold
        /// </summary>
        [JsonProperty(PropertyName = "b", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Bold { get; set; }

        /// <summary>
        /// Is the word underlined
        /// </summary>
        [JsonProperty(PropertyName = "u", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Underlined { get; set; }

        /// <summary>
        /// -1 marks an unknown baseline and is left out of the JSON. It must stay in step with the
        /// constructor default.
        /// </summary>
        [JsonProperty(PropertyName = "bl", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [DefaultValue(-1)]
        public int Baseline { get; set; }

        /// <summary>
        /// Bounding rectangle info of word
        /// </summary>
        public Rectangle BoundingRectangle
        {
            get
            {
                var rect = new Rectangle();
                // Derived only from CharacterInfos on every read and not serialized, so the bounds
                // follow any change to the characters.
                foreach (var character in CharacterInfos)
                {
                    rect.Union(character.BoundingRectangle);
                }
                return rect;
            }
        }

        /// <summary>
        /// The whitespace type following the word in text
        /// </summary>
        [JsonProperty(PropertyName = "w", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [DefaultValue(Whitespace.Space)]
        public Whitespace FollowingWhitespace { get; set; }

        /// <summary>
        /// The name of font rendered
        /// </summary>
        [JsonProperty(PropertyName = "fn", DefaultValueHandling = DefaultValueHandling.Ignore)] 
        public string FontName { get; set; }

        /// <summary>
        /// The font size. -1 if unknown.
        /// </summary>
        [JsonProperty(PropertyName = "fs", DefaultValueHandling = DefaultValueHandling.Ignore)] 
        [DefaultValue(-1)]
        public int FontSize { get; set; }

        /// <summary>
        /// Maps FollowingWhitespace to the literal separator used by CharLevelTextLine.GetText.
        /// Newline gives a bare "\n".
        /// </summary>
        public string GetFollowingWhitespace()
        {
            // Values outside the enum, such as a stray number read from JSON, fall through and are
            // treated as a space.
            switch (FollowingWhitespace)
            {
                case Whitespace.None:
                    return string.Empty;
                case Whitespace.Space:
                    return " ";
                case Whitespace.Tab:
                    return "\t";
                case Whitespace.Newline:
                    return "\n";
            }
            // base for enums
            return " ";
        }

        #endregion

        #region object override

        /// <summary>
        /// ToString() override
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Text;
        }
        #endregion

    }
}
