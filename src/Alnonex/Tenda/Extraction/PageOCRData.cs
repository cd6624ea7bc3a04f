using System.Collections.Generic;
using Alnonex.Tenda.Common.Model;

namespace Alnonex.Tenda.Extraction
{
    /// <summary>
    /// Anything page related that needs OCR will be stored here
    /// This will standardize storing all OCR based information
    /// </summary>
    class PageOCRData : ModelObject
    {
        // Items are from a simpler OCR text extraction
        public List<Word> Words {
            get
            {
                // The key string must match the one the setter uses, or reads and writes would go
                // to different entries.
                return GetValue<List<Word>>("Words");
            }
            set {
                SetValue<List<Word>>("Words", value);
            }
        }

        // Items are from advanced OCR text extraction
        public List<TextLine> TextLines {
            get
            {
                return GetValue<List<TextLine>>("TextLines");
            }
            set {
                SetValue<List<TextLine>>("TextLines", value);
            }
        }


        public PageOCRData()
        {
            // Both lists start empty rather than unset, so callers can add items without creating
            // them first.
            Words = new List<Word>();
            TextLines = new List<TextLine>();
            SaveInSeparateStream = true;
        }
    }
}
