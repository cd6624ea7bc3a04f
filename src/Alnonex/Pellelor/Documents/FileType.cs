namespace Alnonex.Pellelor.Documents
{
    /// <summary>
    /// Enumerates the file types that the Analyzer supports.
    /// </summary>
    public enum FileType
    {        
        /// <summary>TIFF file type.</summary>
        Tif=20,
        /// <summary>PDF file type.</summary>
        Pdf = 10,
        /// <summary>Unknown file type.</summary>
        Unknown=30
    }
}
