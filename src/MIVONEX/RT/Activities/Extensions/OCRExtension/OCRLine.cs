/*
 * Holds one OCR line as its list of words plus a bounding box, and builds the line's text from the
 * words each time it is read.
 */
using Newtonsoft.Json;
using MIVONEX.Common.DTO.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MIVONEX.RT.Activities.Extensions.OCRExtension
{
    public class OCRLine
    {
        /// <summary>
        /// The words that make up the line
        /// </summary>
        public IList<OCRWord> Words { get; set; }

        /// <summary>
        /// The full OCR text of this line
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string Text
        {
            get
            {
                StringBuilder ret = new StringBuilder();
                foreach (var word in Words)
                {
                    ret.Append(word.Text);
                    ret.Append(" ");
                }
                // Each word is followed by a space, and Trim drops the last one, so words "A" and
                // "B" give "A B". An empty word list gives an empty string.
                return ret.ToString().Trim();
            }
        }

        public int Top { get; set; }
        
        public int Left { get; set; }
        
        public int Width { get; set; }

        public int Height { get; set; }

        public bool StartsParagraph { get; set; }
    }
}
