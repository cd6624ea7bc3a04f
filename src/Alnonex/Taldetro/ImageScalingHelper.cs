/*
 * Shrinks 8-bit gray or 1-bit bitonal pixel buffers into packed 8-bit gray buffers whose stride
 * equals their width. ScaleGrayscaleImage maps each target pixel to a block of source pixels and
 * averages it. The three bitonal entry points differ only in the fixed factor they pass to
 * downScaleBitonal.
 */
namespace Alnonex.Taldetro
{
	internal static class ImageScalingHelper
	{
		// Area averaging when shrinking, nearest pixel when enlarging; the resolution follows the size.
		public static byte[] ScaleGrayscaleImage(byte[] sourceData, int width, int height, int stride, double dpiX, double dpiY,
			int newWidth, int newHeight, out int newStride, out double newDpiX, out double newDpiY)
		{
			newStride = newWidth;
			// The resolution scales with the size ratio, e.g. 300 dpi at width 2000 scaled to 500
			// gives 75 dpi.
			newDpiX = dpiX * newWidth / width;
			newDpiY = dpiY * newHeight / height;
			byte[] result = new byte[newStride * newHeight];
			for (int y = 0; y < newHeight; y++)
			{
				int y0 = (int)((long)y * height / newHeight);
				// Forcing at least one source row keeps the block non-empty when enlarging, so the
				// division below never hits zero. The long cast keeps y * height from overflowing.
				// Example: height 100 to 200, y = 3 gives y0 = 1 and y1 = 2, which is a single
				// nearest row.
				int y1 = System.Math.Max(y0 + 1, (int)((long)(y + 1) * height / newHeight));
				for (int x = 0; x < newWidth; x++)
				{
					int x0 = (int)((long)x * width / newWidth);
					int x1 = System.Math.Max(x0 + 1, (int)((long)(x + 1) * width / newWidth));
					int sum = 0;
					for (int sy = y0; sy < y1; sy++)
					{
						for (int sx = x0; sx < x1; sx++)
						{
							sum += sourceData[sy * stride + sx];
						}
					}
					result[y * newStride + x] = (byte)(sum / ((y1 - y0) * (x1 - x0)));
				}
			}
			return result;
		}

		public static byte[] DownScaleByFactor16Bitonal(byte[] sourceData, int width, int height, int stride, out int newWidth, out int newHeight, out int newStride)
		{
			return downScaleBitonal(sourceData, width, height, stride, 16, out newWidth, out newHeight, out newStride);
		}

		public static byte[] DownScaleByFactor8Bitonal(byte[] sourceData, int width, int height, int stride, out int newWidth, out int newHeight, out int newStride)
		{
			return downScaleBitonal(sourceData, width, height, stride, 8, out newWidth, out newHeight, out newStride);
		}

		public static byte[] DownScaleByFactor4Bitonal(byte[] sourceData, int width, int height, int stride, out int newWidth, out int newHeight, out int newStride)
		{
			return downScaleBitonal(sourceData, width, height, stride, 4, out newWidth, out newHeight, out newStride);
		}

		// Each factor x factor block of the bitonal image (set bit = white) becomes one gray pixel: its share of white.
		private static byte[] downScaleBitonal(byte[] sourceData, int width, int height, int stride, int factor, out int newWidth, out int newHeight, out int newStride)
		{
			// Integer division drops the leftover edge pixels, e.g. width 1001 with factor 8 gives
			// 125 columns and ignores the last pixel.
			newWidth = width / factor;
			newHeight = height / factor;
			newStride = newWidth;
			byte[] result = new byte[newStride * newHeight];
			for (int y = 0; y < newHeight; y++)
			{
				for (int x = 0; x < newWidth; x++)
				{
					int white = 0;
					for (int sy = y * factor; sy < (y + 1) * factor; sy++)
					{
						for (int sx = x * factor; sx < (x + 1) * factor; sx++)
						{
							// Bits are read most significant first, so pixel sx sits at bit 7 -
							// (sx & 7) of its byte.
							white += (sourceData[sy * stride + (sx >> 3)] >> (7 - (sx & 7))) & 1;
						}
					}
					// For example, factor 4 with 8 white bits out of 16 gives 8 * 255 / 16 = 127.
					result[y * newStride + x] = (byte)(white * 255 / (factor * factor));
				}
			}
			return result;
		}
	}
}
