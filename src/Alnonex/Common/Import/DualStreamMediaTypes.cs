namespace Alnonex.Common.Import
{
    /// <summary>
    /// Media Types that are added to the corresponding index file for image files
    /// </summary>
    public enum DualStreamMediaTypes
    {
        /// <summary>
        /// Declaration order fixes the underlying values: JPG=0, TIF=1, PDF=2.
        /// </summary>
        JPG,
        TIF,
        PDF
    }
}
