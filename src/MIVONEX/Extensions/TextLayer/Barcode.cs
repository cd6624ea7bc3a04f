/*
 * Holds one barcode found on a page: its decoded text or raw bytes, its type name, bounding
 * rectangle, rotation angle and a confidence flag. Json.NET writes it with only the attributed
 * members, under one-letter names. The constructors reject missing content or position.
 * AsITextline recasts the barcode as a one-word text line so BarcodeLayer can expose barcodes
 * through ITextLayer.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;

namespace MIVONEX.Extensions.TextLayer
{
    /// <summary>
    /// Barcode class
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Barcode
    {
        /// <summary>
        /// Default CTor
        /// </summary>
        public Barcode()
        {
            // True matches [DefaultValue(true)], so a confident barcode omits "c" from JSON, and
            // JSON read back without "c" stays true.
            IsConfident = true;
        }

        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="stringValue"></param>
        /// <param name="barcodeType"></param>
        /// <param name="rectangle"></param>
        public Barcode(string stringValue, string barcodeType, Rectangle rectangle)
        {
            if (string.IsNullOrEmpty(stringValue))
            {
                // An empty string is rejected like null, both as ArgumentNullException.
                throw new ArgumentNullException("stringValue");
            }
            if (rectangle == null)
            {
                throw new ArgumentNullException("rectangle");
            }
            StringValue = stringValue;
            // The type is stored unchecked, null included, so the BarcodeTypes constants are only
            // a convention.
            BarcodeType = barcodeType;
            BoundingRectangle = rectangle;
            Angle = 0;
            IsConfident = true;
        }

        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="byteValue"></param>
        /// <param name="barcodeType"></param>
        /// <param name="rectangle"></param>
        public Barcode(byte[] byteValue, string barcodeType, Rectangle rectangle)
        {
            // Each constructor sets one value; here StringValue stays null.
            if (byteValue == null || byteValue.Length == 0)
            {
                throw new ArgumentNullException("byteValue");
            }
            if (rectangle == null)
            {
                throw new ArgumentNullException("rectangle");
            }
            ByteValue = byteValue;
            BarcodeType = barcodeType;
            BoundingRectangle = rectangle;
            Angle = 0;
            IsConfident = true;
        }

        /// <summary>
        /// Bounding rectangle
        /// </summary>
        [JsonProperty(PropertyName = "r", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Rectangle BoundingRectangle { get; set; }

        /// <summary>
        /// Barcode type
        /// </summary>
        [JsonProperty(PropertyName = "t", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string BarcodeType { get; set; }

        /// <summary>
        /// String value of barcode
        /// </summary>
        [JsonProperty(PropertyName = "v", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string StringValue { get; set; }

        /// <summary>
        /// Byte value of barcode
        /// </summary>
        [JsonProperty(PropertyName = "b", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public byte[] ByteValue { get; set; }

        /// <summary>
        /// Confidence
        /// </summary>
        [JsonProperty(PropertyName = "c", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [DefaultValue(true)]
        public bool IsConfident { get; set; }

        /// <summary>
        /// Angle of barcode
        /// </summary>
        [JsonProperty(PropertyName = "a", DefaultValueHandling = DefaultValueHandling.Include)]
        [DefaultValue(0d)]
        public double Angle { get; set; }

        /// <summary>
        /// BarcodeLayer.GetTextLines calls this once per barcode, so each barcode becomes its own
        /// line.
        /// </summary>
        internal ITextLine AsITextline()
        {
            var tl = new FullPageTextLine();
            // Only StringValue and the same rectangle object reach the word; ByteValue, Angle and
            // IsConfident do not.
            var tword = new FullPageWord(StringValue, BoundingRectangle);
            // ITextWord has no type field, so FontName carries the barcode type.
            tword.FontName = BarcodeType;
            // None stops GetText from appending a space, so the line text is just the barcode
            // string.
            tword.FollowingWhitespace = Whitespace.None;
            tl.Words.Add(tword);
            return tl;
        }
    }
}
