/*
 * Holds one OCR word: its text plus the position and size of its box, all freely settable with no
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MIVONEX.RT.Activities.Extensions.OCRExtension
{
    public class OCRWord
    {
        /// <summary>
        /// The OCR text of this word
        /// </summary>
        public string Text { get; set; }

        public int Top { get; set; }

        public int Left { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }
}
