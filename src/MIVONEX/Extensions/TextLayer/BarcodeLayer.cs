using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using MIVONEX.RT.API.Document;

namespace MIVONEX.Extensions.TextLayer
{
    /// <summary>
    /// Stores barcodes as well. Useful if we export search results
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class BarcodeLayer : MIVONEXExtensionBase, ITextLayer
    {
        /// <summary>
        /// List of barcodes
        /// </summary>
        [JsonProperty(PropertyName = "b")] 
        private List<Barcode> _barcodes;


        /// <summary>
        /// CTor
        /// </summary>
        /// <param name="xres"></param>
        /// <param name="yres"></param>
        public BarcodeLayer(double xres, double yres)
        {
            // Resolutions are stored exactly as passed. No range check is made, so zero or
            // negative values are kept.
            XResolution = xres;
            YResolution = yres;
            // Starts empty, so a freshly built layer gives no lines and an empty page text.
            _barcodes = new List<Barcode>();
        }

        /// <summary>
        /// Getter for list of barcodes
        /// </summary>
        public List<Barcode> Barcodes
        {
            // Returns the live list. Barcodes are added here, and each later GetTextLines call
            // picks them up.
            get { return _barcodes; }
        }

        #region Interface implementation

        /// <summary>
        /// Returns the page text as a string, lines separated with newline
        /// </summary>
        /// <returns></returns>
        public string GetPageText()
        {
            var text = new StringBuilder();
            // Each barcode becomes one line, so the page text has one newline-terminated line per
            // barcode, the last one included.
            foreach (var line in GetTextLines())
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
            // A new list is built and each barcode is converted again on every call, so callers
            // get a snapshot rather than the stored list.
            var lines = new List<ITextLine>(_barcodes.Count);
            foreach (var barcode in _barcodes)
            {
                lines.Add(barcode.AsITextline());
            }
            return lines;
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
