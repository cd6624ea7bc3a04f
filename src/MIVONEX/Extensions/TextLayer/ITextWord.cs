namespace MIVONEX.Extensions.TextLayer
{
    /// <summary>
    /// Common interface for text words
    /// </summary>
    public interface ITextWord
    {
        /// <summary>
        /// Text
        /// </summary>
        string Text { get; }

        /// <summary>
        /// Bounding rectangle info of word
        /// </summary>
        Rectangle BoundingRectangle { get; }

        /// <summary>
        /// Is the word bold
        /// </summary>
        bool Bold { get; }
        
        /// <summary>
        /// Is the word italic
        /// </summary>
        bool Italic { get; }

        /// <summary>
        /// Is the word underlined
        /// </summary>
        bool Underlined { get; }

        /// <summary>
        /// Baseline level
        /// </summary>
        int Baseline { get; }

        /// <summary>
        /// The whitespace type following the word in text
        /// </summary>
        Whitespace FollowingWhitespace { get; }

        /// <summary>
        /// Is the the word a dictionary word?
        /// </summary>
        bool IsWordFromDictionary { get; }

        /// <summary>
        /// The name of font rendered
        /// </summary>
        string FontName { get; }

        /// <summary>
        /// The font size. -1 if unknown.
        /// </summary>
        int FontSize { get; }
    }

    /// <summary>
    /// The different whitespace types
    /// </summary>
    public enum Whitespace
    {
        /// <summary>
        /// No whitespace
        /// </summary>
        None = 0,

        /// <summary>
        /// Space
        /// </summary>
        Space = 1,

        /// <summary>
        /// Tab
        /// </summary>
        Tab = 2,

        /// <summary>
        /// Newline
        /// </summary>
        Newline = 3
    }
}
