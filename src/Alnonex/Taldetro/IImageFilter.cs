using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Alnonex.Taldetro
{
    /// <summary>
    /// <see cref="IImageFilter"/> interface
    /// </summary>
    public interface IImageFilter
    {

        /// <summary>
        /// Decodes the image from given stream
        /// </summary>
        /// <param name="stream">The input stream</param>
        /// <param name="pageIndex">Index of the image page</param>
        /// <param name="width">Width in pixels</param>
        /// <param name="height">Height in pixels</param>
        /// <param name="stride">Stride in pixels</param>
        /// <param name="xresolution">X resolution in DPI</param>
        /// <param name="yresolution">Y resolution in DPI</param>
        /// <param name="pixelFormat">Pixel format</param>
        /// <param name="imageData">Outputs actual image data</param>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters")]
        void Decode(Stream stream, int pageIndex, out int width, out int height, out int stride, out double xresolution, out double yresolution, out ImagePixelFormat pixelFormat, out byte[] imageData);

        /// <summary>
        /// Gets the frame count.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <returns>Number of image pages in the stream</returns>
        int GetFrameCount(Stream stream);

        /// <summary>
        /// Encodes the specified <see cref="Image"/>
        /// </summary>
        /// <param name="image">The image to be encoded</param>
        /// <param name="stream">The output stream</param>
        /// <param name="imageEncodingType">Type of the encoding</param>
        /// <param name="properties">Encoding properties if any.</param>
        void Encode(Image image, Stream stream, ImageEncodingType imageEncodingType, Dictionary<ImageFilterProperty, int> properties);


        /// <summary>
        /// Initializes multi-frame encoding
        /// </summary>
        /// <param name="imageEncodingType">The type of encoding</param>
        void InitFrames(ImageEncodingType imageEncodingType);

        /// <summary>
        /// Adds the next frame to multi-frame encoding
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="properties">properties</param>
        void AddFrame(Image image, Dictionary<ImageFilterProperty, int> properties);

        /// <summary>
        /// Saves the multi-frame image to the given stream
        /// </summary>
        /// <param name="stream">The output stream</param>
        void SaveFrames(Stream stream);

        /// <summary>
        /// Gets the supported image types.
        /// </summary>
        /// <value>The list of <see cref="ImageEncodingType"/>, which are supported by particular image filter.</value>
        IDictionary<ImageEncodingType, ImageFilterImportance> SupportedTypes { get; }

        /// <summary>
        /// Check if image filter support particular property with the value
        /// </summary>
        /// <returns>If image filter support particular property with the value</returns>
        bool CheckEncodingCapability(ImageEncodingType imageEncodingType, ImageFilterPropertyValue property);
    }

    /// <summary>
    /// Image encoding types
    /// </summary>
    public enum ImageEncodingType
    {
        /// <summary>
        /// Value has not been assigned directly
        /// </summary>
        ImageEncodingTypeUnknown,
        /// <summary>
        /// These members take implicit values counting up from Unknown at zero, so inserting or
        /// reordering one renumbers every member after it.
        /// </summary>
        ImageEncodingTypeTiff,
        ImageEncodingTypeBmp,
        ImageEncodingTypeJpg,
        ImageEncodingTypePng,
        ImageEncodingTypeGif,
        ImageEncodingTypeWmp,
        /// <summary>
        /// Adding a new type after Pdf leaves the numbers of the existing members unchanged.
        /// </summary>
        ImageEncodingTypePdf

    }

    /// <summary>
    /// Importance of given encoder. Can be used for sorting / arranging items.
    /// </summary>
    public enum ImageFilterImportance
    {
        /// <summary>
        /// Values rise from Low at 0 to High at 2, so a plain numeric sort puts the least important
        /// filter first. A default value reads as Low.
        /// </summary>
        Low,
        Medium,
        /// <summary>
        /// A filter whose SupportedTypes entry is High sorts after Medium and Low in ascending
        /// order.
        /// </summary>
        High
    }
}
