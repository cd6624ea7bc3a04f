using System.ComponentModel;
using Newtonsoft.Json;

namespace MIVONEX.Extensions.TextLayer
{
    /// <summary>
    /// Word with full page level informations (fonts etc.)
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class FullPageWord : ITextWord
    {
        /// <summary>
        /// Default CTor
        /// </summary>
        public FullPageWord()
        {
            // These defaults mirror the DefaultValue attributes, so values omitted under
            // DefaultValueHandling.Ignore read back unchanged. Text and BoundingRectangle stay
            // unset here.
            Baseline = -1;
            FollowingWhitespace = Whitespace.Space;
            FontSize = -1;
        }

        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="text"></param>
        /// <param name="left"></param>
        /// <param name="top"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public FullPageWord(string text, int left, int top, int width, int height) : this()
        {
            // Unlike CharLevelWord, text and bounds are stored and serialized directly rather than
            // derived from characters. Text is not checked, so null is kept as given.
            Text = text;
            // The four values are handed on in the order received: left, top, width, height.
            BoundingRectangle = new Rectangle(left, top, width, height);
        }

        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="text"></param>
        /// <param name="rectangle"></param>
        public FullPageWord(string text, Rectangle rectangle) : this()
        {
            Text = text;
            BoundingRectangle = rectangle;
        }

        /// <summary>
        /// Text
        /// </summary>
        [JsonProperty(PropertyName = "t")]
        public string Text { get; set; }


        #region ITextWord interface implementation
        /// <summary>
        /// Dictionary check
        /// </summary>
        [JsonProperty(PropertyName = "d", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsWordFromDictionary { get; set; }

        /// <summary>
        /// Italic check
        /// </summary>
        [JsonProperty(PropertyName = "i", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Italic { get; set; }

        /// <summary>
        /// Bold check
        /// </summary>
        [JsonProperty(PropertyName = "b", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Bold { get; set; }

        /// <summary>
        /// Underlined check
        /// </summary>
        [JsonProperty(PropertyName = "u", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Underlined { get; set; }

        /// <summary>
        /// Baseline level
        /// </summary>
        [JsonProperty(PropertyName = "bl", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [DefaultValue(-1)]
        public int Baseline { get; set; }

        /// <summary>
        /// Bounding rectangle info of word
        /// </summary>
        [JsonProperty(PropertyName = "r", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Rectangle BoundingRectangle { get; set; }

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
        [DefaultValue(-1)]
        [JsonProperty(PropertyName = "fs", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int FontSize { get; set; }

        /// <summary>
        /// Maps FollowingWhitespace to the literal separator appended after the word. Newline gives
        /// a bare "\n".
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
            // Returns null when Text was never set.
            return Text;
        }
        #endregion
    }
}
