using System.Windows.Media.Imaging;

namespace Alnonex.Taldetro
{
    /// <summary>
    /// Image interface for resizing in Viewer
    /// </summary>
    public interface IViewerImage
    {
        /// <summary>
        /// Gets the width in pixels
        /// </summary>
        /// <value>The width in pixels</value>
        int Width { get; }

        /// <summary>
        /// Gets the height in pixels
        /// </summary>
        /// <value>The height in pixels</value>
        int Height { get; }

        /// <summary>
        /// Gets the X-resolution in DPI
        /// </summary>
        /// <value>The X-resolution in DPI</value>
        double XResolution { get; }

        /// <summary>
        /// Gets the Y-resolution in DPI
        /// </summary>
        /// <value>The Y-resolution in DPI</value>
        double YResolution { get; }

        /// <summary>
        /// Stride of the bitmap
        /// </summary>
        /// <value>Image stride</value>
        int Stride { get; }

        /// <summary>
        /// Converts to <see cref="BitmapSource"/>
        /// </summary>
        BitmapSource ConvertToBitmapSource();
    }
}
