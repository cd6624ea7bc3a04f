using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace MIVONEX.Extensions.TextLayer
{
    /// <summary>
    /// Text line with full pages level text
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class FullPageTextLine : ITextLine
    {
        /// <summary>
        /// List pf words
        /// </summary>
        [JsonProperty(PropertyName = "w")]
        private List<FullPageWord> _words;
        
        /// <summary>
        /// CTor
        /// </summary>
        public FullPageTextLine()
        {
            // Words has no setter, so this list is the one instance callers add to and that is
            // serialized as "w".
            _words = new List<FullPageWord>();
        }

        /// <summary>
        /// Getter for list of words
        /// </summary>
        public List<FullPageWord> Words
        {
            get { return _words; }
        }

        /// <summary>
        /// Bounding rectangle
        /// </summary>
        public Rectangle BoundingRectangle
        {
            // Recomputed on every get by uniting word rectangles into a fresh empty one. Words
            // with null or empty rectangles do not contribute, and a line with no usable
            // rectangles yields 0,0,0,0.
            get
            {
                var rect = new Rectangle();
                foreach (var word in _words)
                {
                    if (word.BoundingRectangle != null)
                    {
                        rect.Union(word.BoundingRectangle);
                    }
                }
                return rect;
            }
        }

        /// <summary>
        /// Get text with whitespaces
        /// </summary>
        /// <returns></returns>
        public string GetText()
        {
            // Every word, including the last, is followed by its own whitespace, so the text can
            // end in trailing whitespace.
            var sb = new StringBuilder();
            foreach (var word in _words)
            {
                sb.Append(word.Text);
                sb.Append(word.GetFollowingWhitespace());
            }
            return sb.ToString();
        }

        /// <summary>
        /// ToString() override
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return GetText();
        }

        #region ITextLine interface implementation

        /// <summary>
        /// Get the words
        /// </summary>
        /// <returns></returns>
        public IReadOnlyCollection<ITextWord> GetWords()
        {
            // Returns a read-only snapshot; words added to Words later do not appear in it.
            return _words.Cast<ITextWord>().ToList().AsReadOnly();
        }

        #endregion
    }
}
