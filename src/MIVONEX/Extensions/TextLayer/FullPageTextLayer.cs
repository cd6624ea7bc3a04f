using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using MIVONEX.RT.API.Document;

namespace MIVONEX.Extensions.TextLayer
{
    /// <summary>
    /// Full page text layer
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class FullPageTextLayer : MIVONEXExtensionBase, ITextLayer
    {
        /// <summary>
        /// List of lines
        /// </summary>
        [JsonProperty(PropertyName = "l")] 
        private List<FullPageTextLine> _lines;

        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="xres"></param>
        /// <param name="yres"></param>
        public FullPageTextLayer(double xres, double yres)
        {
            XResolution = xres;
            YResolution = yres;
            // Starts empty, so GetPageText on a new layer returns an empty string.
            _lines = new List<FullPageTextLine>();
        }

        /// <summary>
        /// Getter for list of lines
        /// </summary>
        public List<FullPageTextLine> Textlines
        {
            // Returns the live list, not a copy. Lines are added through it.
            get { return _lines; }
        }

        #region Interface implementation

        /// <summary>
        /// Returns the page text as a string, lines separated with newline
        /// </summary>
        /// <returns></returns>
        public string GetPageText()
        {
            var text = new StringBuilder();
            // AppendLine ends every line, the last included, with Environment.NewLine. Words may
            // carry their own "\n", so separators can be mixed.
            foreach (var line in _lines)
            {
                text.AppendLine(line.GetText());
            }
            return text.ToString();
        }

        /// <summary>
        /// Get the list of ITextLines
        /// </summary>
        /// <returns></returns>
        public IReadOnlyCollection<ITextLine> GetTextLines()
        {
            // Copies into a read-only list, so later changes to Textlines are not reflected in the
            // returned collection.
            return _lines.Cast<ITextLine>().ToList().AsReadOnly();
        }

        /// <summary>
        /// X resolution of page
        /// </summary>
        [JsonProperty(PropertyName = "xres")]
        public double XResolution { get; set; }

        /// <summary>
        /// Y resolution of page
        /// </summary>
        [JsonProperty(PropertyName = "yres")]
        public double YResolution { get; set; }
        #endregion
    }
}
