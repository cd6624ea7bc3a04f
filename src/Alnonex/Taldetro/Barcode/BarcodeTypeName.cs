namespace Alnonex.Taldetro.Barcode
{
    /// <summary>
    /// The barcode types asked for and reported. Every name has a value of its own: the barcode reader activity matches
    /// results to its configuration by name (Enum.GetName), which is ambiguous between names of one value.
    /// </summary>
    public enum BarcodeTypeName
    {
        // the engine's types (BC_Types)
        BC_NONE,
        BC_INTERLEAVED25,
        BC_CODE39,
        BC_CODABAR,
        BC_CODE39EXT,
        BC_EAN128,
        BC_CODE93,
        BC_EAN13,
        BC_PDF417,
        BC_CODE128,
        BC_INDUSTRIE25,
        BC_EAN8,
        BC_DATAMATRIX,
        BC_UPC_A,
        BC_UPC_E,
        BC_CODABLOCK,
        BC_25_IATA,
        BC_25_3MATRIX,
        BC_25_3DATALOGIC,
        BC_25_BCDMATRIX,
        BC_25_INVERTIERT,
        BC_CODE32,
        BC_PHARMA,
        BC_CODE93EXT,
        BC_PATCHCODE,
        BC_CODE11,
        BC_QRCode,
        BC_AZTEC,
        /// <summary>
        /// Stands for the engine's whole default linear set. A result gets this name only when its
        /// type code equals that combined mask.
        /// </summary>
        BC_DEFAULT_LINEAR,

        // types the engine has no type for: never found
        BC_MSI,
        BC_UPC_2DIG,
        BC_BC412,
        BC_KOOP_CODE,
        BC_OCR,
        BC_OCRB,
        BC_PLESSEY,
        BC_AZTEC_RUNE,
        BC_RSS_14,
        BC_RSS_14TRUNC,
        BC_RSS_14STACKED,
        BC_RSS_14STACKED_OMNIDIR,
        BC_RSS_EXPANDED,
        BC_RSS_EXPANDED_STACKED,
        BC_RSS_LTD,
        BC_POSTNET,
        BC_4_STATE_CUSTOMER,
        BC_4_STATE,
        BC_AU_POST,
        BC_ANSI_39,
        BC_MICR,
        // GS1 names of the barcode reader's configuration
        BC_GS1_EAN13,
        /// <summary>
        /// Like the block above, these GS1 names add no engine flag when asked for, and no engine
        /// code maps back to them.
        /// </summary>
        BC_GS1_DATABAR,
        BC_GS1_DATABAR_STACKED,
        BC_GS1_DATABAR_EXP,
        BC_GS1_DATABAR_EXP_STACKED,
        BC_GS1_DATABAR_LIMITED
    }
}
