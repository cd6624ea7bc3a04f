namespace Alnonex.Common.Import
{
    /// <summary>
    /// Describes on how dual stream files shall be named to identify them as a pair.
    /// </summary>
    public enum DualStreamFilenameMapping
    {
        /// <summary>
        /// No naming convention is used. Both files are named the same
        /// </summary>
        SameFilename,

        /// <summary>
        /// File Name is {number}.{extension} and the Index File should be named {number + 1}.{IndexFileExtension}
        /// </summary>
        Filename_Plus_1,

        /// <summary>
        /// File Name is {number}.{extension} and the Index File should be named {number - 1}.{IndexFileExtension}
        /// </summary>
        Filename_Minus_1
    }
}
