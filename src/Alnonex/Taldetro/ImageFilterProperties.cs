namespace Alnonex.Taldetro
{
    /// <summary>
    /// Keys of the property dictionaries passed to Encode and AddFrame. Every value is an int.
    /// </summary>
    public enum ImageFilterProperty
    {
        None,
        /// <summary>
        /// The value is an ImageFilterCompressionType number. TIFF output uses 1, 3, 4, 5 and 8 and
        /// ignores any other value.
        /// </summary>
        CompressionType,
        /// <summary>
        /// The value goes unchanged to the JPEG encoder as its quality level.
        /// </summary>
        CompressionLevel,
        BilevelConversionMode
    }

    /// <summary>
    /// How to compress image
    /// </summary>
    public enum ImageFilterCompressionType
    {
        /// <summary>
        /// The default compression mode. This directs the encoder to select the compression mode.
        /// </summary>
        Default = 0,
        /// <summary>
        /// The image is not compressed.
        /// </summary>
        None = 1,
        /// <summary>
        /// CCITT 3 compression.
        /// </summary>
        Ccitt3 = 3,
        /// <summary>
        /// CCITT 4 compression.
        /// </summary>
        Ccitt4 = 4,
        /// <summary>
        /// LZW compression.
        /// </summary>
        LZW = 5,
        /// <summary>
        /// Packbits compression.
        /// </summary>
        Packbits = 6,
        /// <summary>
        /// JPEG compression.
        /// </summary>
        Jpeg = 7,
        /// <summary>
        /// Zip compression.
        /// </summary>
        Zip = 8
    }
}
