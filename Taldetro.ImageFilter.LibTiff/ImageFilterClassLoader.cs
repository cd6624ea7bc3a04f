using System.Diagnostics.CodeAnalysis;

namespace Alnonex.Taldetro.ImageFilter
{
  /// <summary>
  /// Provides a method that loads an instance of the <see cref="IImageFilter"/>.
  /// </summary>
  public static class ImageFilterClassLoader
  {
    /// <summary>
    /// Loads the image filter instance.
    /// </summary>
    /// <returns>Image filter instance</returns>
    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Object life time managed by ImageFilterManager")]
    public static IImageFilter LoadImageFilterInstance()
    {
      // Each call creates a new filter; its lifetime passes to the caller, which is why it is not
      // disposed here.
      return new ImageFilterLibTiff();
    }
  }
}
