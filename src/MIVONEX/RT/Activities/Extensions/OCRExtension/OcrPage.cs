using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MIVONEX.RT.API.Document;
using MIVONEX.Common.DTO.Metadata;
using Newtonsoft.Json;

namespace MIVONEX.RT.Activities.Extensions.OCRExtension
{
    /// <summary>
    /// Represents the OCR results for a Single Page in a MIVONEX PDF document
    /// </summary>
    public class OcrPage : MIVONEXExtensionBase
    {
        /// <summary>
        /// An enumberable collection of all lines of OCR text in this document
        /// </summary>
        public IList<OCRLine> Lines { get; set; }

        /// <summary>
        /// The full OCR text of this page
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string Text
        {
            get
            {
                // Rebuilt from Lines on every read, so repeated access repeats the work. A null
                // Lines list throws here.
                StringBuilder ret = new StringBuilder();
                foreach (var line in Lines)
                {
                    ret.Append(line.Text);
                    // Lines are always separated by "\r\n", whatever platform this runs on.
                    ret.Append("\r\n");
                }
                // Trim removes the final "\r\n". Empty lines at the start or end also disappear,
                // while empty lines between others stay as blank lines.
                return ret.ToString().Trim();
            }
        }

        /// <summary>
        /// The width of the original page in pixels of the original image size OCR was done at
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// The height of the original page in pixels of the original image size OCR was done at
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// The OCR-d images horizontal resolution
        /// </summary>
        public double XResolution { get; set; }

        /// <summary>
        /// The OCR-d images vertical resolution
        /// </summary>
        public double YResolution { get; set; }
    }
}
