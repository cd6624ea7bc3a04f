using System;

namespace Alnonex.Taldetro
{
	internal static class ImageColorHelper
	{
		public static Image ConvertToGrayscale(Image image)
		{
			// Gray8 input comes back as the same instance, not a copy.
			if (image.PixelFormat == ImagePixelFormats.Gray8)
			{
				return image;
			}
			if (image.PixelFormat == ImagePixelFormats.BlackWhite)
			{
				int grayStride;
				return new Image(
					ConvertBitonalToGrayScale(image.GetPixels(), image.Width, image.Height, image.Stride, out grayStride),
					image.Width,
					image.Height,
					image.XResolution,
					image.YResolution,
					grayStride,
					ImagePixelFormats.Gray8);
			}
			if (image.PixelFormat == ImagePixelFormats.Bgr24)
			{
				int grayStride;
				return new Image(
					ConvertBGR24ToGrayScale(image.GetPixels(), image.Width, image.Height, image.Stride, out grayStride),
					image.Width,
					image.Height,
					image.XResolution,
					image.YResolution,
					grayStride,
					ImagePixelFormats.Gray8);
			}
			if (image.PixelFormat == ImagePixelFormats.Rgb24)
			{
				int grayStride;
				return new Image(
					ConvertRGB24ToGrayScale(image.GetPixels(), image.Width, image.Height, image.Stride, out grayStride),
					image.Width,
					image.Height,
					image.XResolution,
					image.YResolution,
					grayStride,
					ImagePixelFormats.Gray8);
			}
			// Bgra32 shares the 32-bit path; its fourth byte is skipped and does not affect the
			// gray value.
			if (image.PixelFormat == ImagePixelFormats.Bgr32 || image.PixelFormat == ImagePixelFormats.Bgra32)
			{
				int grayStride;
				return new Image(
					ConvertBGR32ToGrayScale(image.GetPixels(), image.Width, image.Height, image.Stride, out grayStride),
					image.Width,
					image.Height,
					image.XResolution,
					image.YResolution,
					grayStride,
					ImagePixelFormats.Gray8);
			}
			throw new NotSupportedException("Convert to grayscale is not supported for this image type");
		}

		public static unsafe byte[] ConvertBitonalToGrayScale(byte[] bitonalImageData, int width, int height, int bitonalStride, out int grayStride)
		{
			// Gray rows are packed, one byte per pixel, so the stride equals the width.
			grayStride = width;
			byte[] grayImageData = new byte[grayStride * height];

			// With zero width or height the output array is empty, and taking &grayImageData[0]
			// throws IndexOutOfRangeException.
			fixed (byte* pinputArr = &bitonalImageData[0], poutputArr = &grayImageData[0])
			{
				// this is a boolean operation.
				// only process each byte 
				byte* ptrLineo, ptrByteb; // points to start of each line of bitonal and ptrBytes into the bitonal line.

				for (int nLine = 0; nLine < height; nLine++)
				{
					ptrLineo = poutputArr + (grayStride * nLine); // start of each line in output
					ptrByteb = pinputArr + (nLine * bitonalStride);  // start of each line in in

					int nBit = 0;
					for (int j = 0; j < width; j++)
					{
						// Bits are read MSB first, and each row starts at bit 0 of its own byte,
						// so padding bits past the width are never read. Clear bits stay 0 because
						// new arrays are zeroed; set bits become 255.
						if (nBit == 8) // each byte of bitonal has 8 pixels
						{
							// use the next bitonal byte
							++ptrByteb;
							nBit = 0;
						}
						if ((*ptrByteb & (0x80 >> nBit)) != 0) // check to see if the bit is on.
						{
							// if so set byte as white
							*ptrLineo = 0xff;
						}
						++ptrLineo;
						++nBit;
					}
				} //row
			}
			return grayImageData;
		}

		public static unsafe byte[] ConvertBGR24ToGrayScale(byte[] colorImageData, int width, int height, int colorStride, out int grayStride)
		{
			grayStride = width;
			byte[] grayImageData = new byte[grayStride * height];
			fixed (byte* pinputArr = &colorImageData[0], poutputArr = &grayImageData[0])
			{
				byte* ptrLineo;    // points to start of each line of input and output
				byte* ptrByteB, ptrByteG, ptrByteR;    //points to individual bytes containing color info.

				for (int nLine = 0; nLine < height; nLine++)
				{
					ptrLineo = poutputArr + grayStride * nLine;
					ptrByteB = pinputArr + colorStride * nLine; // color stride
					ptrByteG = ptrByteB + 1;
					ptrByteR = ptrByteB + 2;

					for (int j = 0; j < width; j++) // width pixels
					{
						*ptrLineo = (byte)(0.299 * *ptrByteR
								+ 0.587 * *ptrByteG
								+ 0.114 * *ptrByteB + 0.5);
						ptrByteR += 3;
						ptrByteG += 3;
						ptrByteB += 3;
						++ptrLineo;
					}
				} //row
			}
			return grayImageData;
		}

		public static unsafe byte[] ConvertRGB24ToGrayScale(byte[] colorImageData, int width, int height, int colorStride, out int grayStride)
		{
			grayStride = width;
			byte[] grayImageData = new byte[grayStride * height];
			fixed (byte* pinputArr = &colorImageData[0], poutputArr = &grayImageData[0])
			{
				byte* ptrLineo;    // points to start of each line of input and output
				byte* ptrByteB, ptrByteG, ptrByteR;    //points to individual bytes containing color info.

				for (int nLine = 0; nLine < height; nLine++)
				{
					ptrLineo = poutputArr + grayStride * nLine;
					// In this layout R is at offset 0 and B at offset 2, the reverse of the BGR24
					// path.
					ptrByteR = pinputArr + colorStride * nLine; // color stride
					ptrByteG = ptrByteR + 1;
					ptrByteB = ptrByteR + 2;

					for (int j = 0; j < width; j++) // width pixels
					{
						*ptrLineo = (byte)(0.299 * *ptrByteR
								+ 0.587 * *ptrByteG
								+ 0.114 * *ptrByteB + 0.5);
						ptrByteR += 3;
						ptrByteG += 3;
						ptrByteB += 3;
						++ptrLineo;
					}
				} //row
			}
			return grayImageData;
		}

		public static unsafe byte[] ConvertBGR32ToGrayScale(byte[] colorImageData, int width, int height, int colorStride, out int grayStride)
		{
			grayStride = width;
			byte[] grayImageData = new byte[grayStride * height];
			fixed (byte* pinputArr = &colorImageData[0], poutputArr = &grayImageData[0])
			{
				byte* ptrLineo;    // points to start of each line of input and output
				byte* ptrByteB, ptrByteG, ptrByteR;    //points to individual bytes containing color info.

				for (int nLine = 0; nLine < height; nLine++)
				{
					ptrLineo = poutputArr + grayStride * nLine;
					ptrByteB = pinputArr + colorStride * nLine; // color stride
					ptrByteG = ptrByteB + 1;
					ptrByteR = ptrByteB + 2;

					for (int j = 0; j < width; j++) // width pixels
					{
						*ptrLineo = (byte)(0.299 * *ptrByteR
								+ 0.587 * *ptrByteG
								+ 0.114 * *ptrByteB + 0.5);
						ptrByteR += 4;
						ptrByteG += 4;
						ptrByteB += 4;
						++ptrLineo;
					}
				} //row
			}
			return grayImageData;
		}

		public static unsafe double GetBlacknessBitonal(byte[] imageData, int inputStride, int x, int y, int width, int height)
		{
			uint blackness = 0;
			// With x 5 and width 10: leftIndex 0, rightIndex 2 (a count of bytes spanned, not an
			// index), localx 5, localxRight 1. The masks are 0x07 and 0xFE, which count 3 + 7 = 10
			// pixels.
			int leftIndex = x / 8;
			int rightIndex = ((x + width + 7) / 8) - leftIndex;
			int localx = x % 8;
			int localxRight = 8 - ((x + width) % 8);

			// This mask will mask the left if necessary
			byte maskLeft = 0xff;
			if (localx != 0)
			{
				// This clears the first localx bits; localx 3 gives 0x1F.
				maskLeft = 0x7F;
				maskLeft >>= (localx - 1);
			}

			// This mask will mask the right if necessary
			byte maskRight = 0xff;
			if (localxRight != 8)
			{
				// This clears the last localxRight bits, and the shift truncates to a byte;
				// localxRight 3 gives 0xF8. When x+width is a multiple of 8, localxRight is 8 and
				// the mask stays 0xFF.
				maskRight = 0xFE;
				maskRight <<= (localxRight - 1);
			}

			fixed (byte* pimageData = &imageData[0])
			{
				if (rightIndex > 1)
				{
					for (int i = 0; i < height; i++)
					{
						byte* cptr = pimageData + ((y + i) * inputStride) + leftIndex;
						// Start with the far left byte, masked by width
						blackness += ImageBitHelper.CountBits((byte)(*(cptr++) & maskLeft)); // Count Left byte and increment cptr
						// now start counting whole bits to the right
						for (int j = 1; j < rightIndex - 1; j++) blackness += ImageBitHelper.CountBits(*(cptr++));

						// now mask and count the last byte
						byte rightByte = (byte)(*cptr & maskRight);
						blackness += ImageBitHelper.CountBits(rightByte);
					} //row
				}
				else if (rightIndex == 1)
				{
					// Here the region lies inside one byte, so both masks apply to it; the pointer
					// steps one stride per row.
					byte* cptr = pimageData + (y * inputStride) + leftIndex; // first byte
					for (int i = 0; i < height; i++)
					{
						// this byte contains bits on the left and right masked to 0
						byte temp = *cptr;		//grab the single byte and count its bits
						temp &= maskLeft;		// Mask the byte
						temp &= maskRight;		// Mask the right
						blackness += ImageBitHelper.CountBits(temp);
						cptr += inputStride;
					}
				}
			}
			// Set bits are white, so this is the fraction of black pixels; an all-black region
			// gives 1.0.
			return (1.0 - blackness / (double)(width * height));
		}

		public static unsafe double GetBlacknessGrayscale(byte[] imageData, int inputStride, int x, int y, int width, int height)
		{
			ulong blackness = 0;
			fixed (byte* pimageData = &imageData[0])
			{
				for (int i = 0; i < height; ++i)
				{
					byte* cptr = pimageData + ((y + i) * inputStride) + x;
					for (int j = 0; j < width; ++j)
					{
						blackness += *cptr++;
					}
				}
			}
			var roiArea = width * height;
			// This is 1 minus the mean over 255: all 0 gives 1.0 and all 255 gives 0.0. A
			// zero-area region divides 0 by 0.0 and gives NaN instead of throwing.
			return 1.0 - (blackness / (roiArea * 255.0));
		}

		public static unsafe double GetBlacknessRgb24(byte[] imageData, int inputStride, int x, int y, int width, int height)
		{
			ulong blackness = 0;
			fixed (byte* pimageData = &imageData[0])
			{
				for (int i = 0; i < height; ++i)
				{
					byte* cptr = pimageData + ((y + i) * inputStride) + (x * 3);
					for (int j = 0; j < width; ++j)
					{
						blackness += *cptr++;
						blackness += *cptr++;
						blackness += *cptr++;
					}
				}
			}
			var roiArea = width * height;
			// All three channels weigh equally, so channel order does not matter here.
			return 1.0 - (blackness / (roiArea * 255.0 * 3));
		}

		public static unsafe double GetBlacknessRgb32(byte[] imageData, int inputStride, int x, int y, int width, int height)
		{
			ulong blackness = 0;
			fixed (byte* pimageData = &imageData[0])
			{
				for (int i = 0; i < height; ++i)
				{
					byte* cptr = pimageData + ((y + i) * inputStride) + (x * 4);
					for (int j = 0; j < width; ++j)
					{
						blackness += *cptr++;
						blackness += *cptr++;
						blackness += *cptr++;
						++cptr;
					}
				}
			}
			var roiArea = width * height;
			return 1.0 - (blackness / (roiArea * 255.0 * 3));
		}
	}
}
