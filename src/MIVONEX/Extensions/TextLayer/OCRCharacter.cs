using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace MIVONEX.Extensions.TextLayer
{
    /// <summary>
    /// Single character
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class OCRCharacter
    {
        /// <summary>
        /// Default CTor
        /// </summary>
        public OCRCharacter()
        {
            // Zero is also the DefaultValue, so a zero confidence is omitted from JSON and
            // restored by this constructor on reading.
            Confidence = 0;
        }

        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="value"></param>
        /// <param name="confidence"></param>
        public OCRCharacter(char value, double confidence)
        {
            // Confidence is not range-checked. Value has no DefaultValueHandling, so it is always
            // written.
            Value = value;
            Confidence = confidence;
        }

        /// <summary>
        /// The confidence value
        /// </summary>
        [JsonProperty(PropertyName = "C", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [DefaultValue(0d)]
        public double Confidence { get; set; }

        /// <summary>
        /// The char content
        /// </summary>
        [JsonProperty(PropertyName = "V")]
        public char Value { get; set; }


    }
}
