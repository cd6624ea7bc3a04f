using Newtonsoft.Json;
using System.Collections.Generic;

namespace MIVONEX.Extensions.TextLayer
{
    /// <summary>
    /// OCR character info
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class OCRCharacterInfo
    {
        /// <summary>
        /// Default CTor
        /// </summary>
        public OCRCharacterInfo()
        {
            // Character and BoundingRectangle start non-null because word Text and bounds read
            // them for every character.
            Character = new OCRCharacter();
            // Null means no alternatives and is left out of JSON. An empty list would still be
            // written.
            Alternatives = null;
            BoundingRectangle = new Rectangle();
        }

        /// <summary>
        /// CTor with parameters
        /// </summary>
        /// <param name="value"></param>
        /// <param name="confidence"></param>
        /// <param name="left"></param>
        /// <param name="top"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public OCRCharacterInfo(char value, double confidence, int left, int top, int width, int height)
        {
            // Confidence and rectangle values are passed on without any check.
            Character = new OCRCharacter(value, confidence);
            BoundingRectangle = new Rectangle(left, top, width, height);
            Alternatives = null;
        }

        /// <summary>
        /// The char
        /// </summary>
        [JsonProperty(PropertyName = "C")]
        public OCRCharacter Character { get; set; }

        /// <summary>
        /// The char alternatives
        /// </summary>
        [JsonProperty(PropertyName = "A", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<OCRCharacter> Alternatives { get; set; }

        /// <summary>
        /// Bounding rectangle info
        /// </summary>
        [JsonProperty(PropertyName = "R")]
        public Rectangle BoundingRectangle { get; set; }

    }
}
