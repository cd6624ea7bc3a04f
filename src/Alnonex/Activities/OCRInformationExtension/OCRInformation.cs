using MIVONEX.RT.API.Document;

using System;

namespace Alnonex.Activities.OCRInformationExtension
{
    /// <summary>
    /// Extension to store and read OCR information.
    /// </summary>
    public class OCRInformation : MIVONEXExtensionBase
    {
        /// <summary>
        /// Every property is set here so a new instance has empty rather than null names, a zero
        /// DPI in both axes and an Undefined source until a caller fills them in.
        /// </summary>
        public OCRInformation()
            : base()
        {
            this.OcrSource = OcrSourceType.Undefined;
            this.OcrSourceName = String.Empty;
            this.OriginalMediaName = String.Empty;
            this.OriginalMediaDpiX = 0.0;
            this.OriginalMediaDpiY = 0.0;
        }

        /// <summary>
        /// Where the OCR informtion is derived from.
        /// </summary>
        public OcrSourceType OcrSource { get; set; }

        /// <summary>
        /// The name of the media from which the OCR information 
        /// is derived.
        /// </summary>
        public String OcrSourceName { get; set; }

        /// <summary>
        /// Name of the original media.
        /// The name of the media for which the OCR information 
        /// was computed.
        /// </summary>
        public String OriginalMediaName { get; set; }

        /// <summary>
        /// The DPI value in the X of the original media.
        /// </summary>
        public double OriginalMediaDpiX { get; set; }

        /// <summary>
        /// The DPI value in the Y of the original media.
        /// </summary>
        public double OriginalMediaDpiY { get; set; }              

        /// <summary>
        /// Where the OCR information is derived from.
        /// </summary>
        public enum OcrSourceType
        {
            /// <summary>
            /// Keep Undefined first, because as value zero it is what an unassigned OcrSourceType
            /// field or default(OcrSourceType) yields.
            /// </summary>
            Undefined,                  // Source cannot be determined (default value).

            DocumentTextLayer,          // Text document layer.

            OcrEngine                   // Computed usign OCR engine.
        }  
    }
}
