using BitMiracle.LibTiff.Classic;

namespace Alnonex.Taldetro.ImageFilter
{
  public partial class ImageFilterLibTiff
  {
    /// <summary>
    /// Unpacks the packed RGBA raster read by LibTiff into 24-bit R, G, B bytes.
    /// </summary>
    private static void convertRGB32toRGB24(int[] rgba, byte[] rgb, int width, int height)
    {
      for (int i = 0; i < width * height; i++)
      {
        rgb[i * 3] = (byte)Tiff.GetR(rgba[i]);
        rgb[i * 3 + 1] = (byte)Tiff.GetG(rgba[i]);
        rgb[i * 3 + 2] = (byte)Tiff.GetB(rgba[i]);
      }
    }
  }
}
