/*
 * Names barcode symbologies as string constants for Barcode.BarcodeType, which accepts any string,
 * so matching is plain case-sensitive string comparison.
 */
using System;

namespace MIVONEX.Extensions.TextLayer
{
    /// <summary>
    /// Barcode type constants
    /// </summary>
    public static class BarcodeTypes
    {
        /// <summary>
        /// Type not set
        /// </summary>
        public const string Unknown = "Unknonw";
        /// <summary>
        /// Barcode serializes the type as this string, so changing a value breaks matching with
        /// JSON already stored. Retail linear codes come first.
        /// </summary>
        public const string EAN13 = "EAN13";
        public const string EAN8 = "EAN8";
        public const string UPCA = "UPCA";
        public const string UPCE = "UPCE";
        public const string Code3Of9 = "Code3Of9";
        public const string Code128 = "Code128";
        public const string CodeInterleaved2Of5 = "CodeInterleaved2Of5";
        public const string Codabar = "Codabar";
        public const string UCCEAN128 = "UCCEAN128";
        public const string Code93 = "Code93";
        public const string EANEXT5 = "EANEXT5";
        public const string EANEXT2 = "EANEXT2";
        public const string MSI = "MSI";
        public const string Code11 = "Code11";
        public const string CodeStandard2Of5 = "CodeStandard2Of5";
        /// <summary>
        /// The stacked DataBar forms are listed separately, after the postal codes.
        /// </summary>
        public const string GS1Databar = "GS1Databar";
        public const string GS1DatabarLimited = "GS1DatabarLimited";
        public const string GS1DatabarExpanded = "GS1DatabarExpanded";
        public const string PatchCode = "PatchCode";
        /// <summary>
        /// Postal symbologies used for mail sorting.
        /// </summary>
        public const string PostNet = "PostNet";
        public const string Planet = "Planet";
        public const string AustralianPost4State = "AustralianPost4State";
        public const string RoyalMail4State = "RoyalMail4State";
        public const string USPS4State = "USPS4State";
        public const string GS1DatabarStacked = "GS1DatabarStacked";
        public const string GS1DatabarExpandedStacked = "GS1DatabarExpandedStacked";
        /// <summary>
        /// Stacked and two-dimensional symbologies run from here through MicroQR.
        /// </summary>
        public const string PDF417 = "PDF417";
        public const string MicroPDF417 = "MicroPDF417";
        public const string Datamatrix = "Datamatrix";
        public const string QR = "QR";
        public const string Aztec = "Aztec";
        public const string Maxi = "Maxi";
        public const string MicroQR = "MicroQR";
        public const string PharmaCode = "PharmaCode";
        public const string IATA = "IATA";
    }
}
