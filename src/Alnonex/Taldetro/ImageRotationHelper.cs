using System;

namespace Alnonex.Taldetro
{
    /// <summary>
    /// Provides a collection of methods to rotate image data by a given angle.
    /// </summary>
    internal static class ImageRotationHelper
    {
        /// <summary>
        /// Rotate upside down an image using raw data containing ImagePixelFormat.Gray8 or ImagePixelFormat.Bgr32 data.
        /// </summary>
        /// <param name="inputData">input data to rotate</param>
        /// <param name="width">input image width in pixels</param>
        /// <param name="height">input image height in pixels</param>
        /// <param name="stride">input image stride, number of bytes for one line</param>
        /// <returns>Upside down image as an array of bytes</returns>
        public static unsafe byte[] RotateUpsidedownGray8(byte[] inputData, int width, int height, int stride)
        {
            // Output keeps the input stride, so any padding bytes after width stay 0. Output row i
            // is input row height-1-i read from its last pixel backwards. With height 4 and width
            // 3, row 0 gets input bytes stride*3+2, +1 and +0.
            byte[] outputArray = new byte[stride * height];

            // &inputData[0] and &outputArray[0] throw IndexOutOfRangeException when either array
            // is empty, for example when height or stride is 0. The same holds for every fixed
            // block in this class.
            fixed (byte* lpInput = &inputData[0], lpOutput = &outputArray[0])
            {
                byte* lpSrc, lpDst;

                for (int i = 0; i < height; i++ )
                {
                    lpSrc = lpInput + (stride * (height - 1 - i) + width - 1);
                    lpDst = lpOutput + (stride * i);
                    for (int j = 0; j < width; j ++)
                    {
                        *lpDst = *lpSrc;
                        lpDst++;
                        lpSrc--;
                    }
                }
            }

            return outputArray;
        }

        /// <summary>
        /// Rotate clockwise an image using raw data containing ImagePixelFormat.Gray8 data.
        /// </summary>
        /// <param name="inputData">input data to rotate</param>
        /// <param name="inputWidth">input image width in pixels</param>
        /// <param name="inputHeight">input image height in pixels</param>
        /// <param name="inputStride">input image stride, number of bytes for one line</param>
        /// <returns>Output image with ImagePixelFormat.Gray8 pixel format rotated 
        /// clockwise stored in array of bytes</returns>
        public static unsafe byte[] RotateClockwiseGray8(byte[] inputData, int inputWidth, int inputHeight, int inputStride)
        {
            // Output rows are packed with no padding: inputWidth rows of inputHeight bytes each.
            // inputStride is used only to step down the source.
            int outputWidth = inputHeight;
            int outputHeight = outputWidth;
            int outputStride = inputWidth;

            // So we collect the reversed image
            byte[] outputArray = new byte[outputHeight * outputStride];

            fixed (byte* lpInput = &inputData[0], lpOutput = &outputArray[0])
            {
                byte* lpSrc, lpDst;

                for (int i = 0; i < inputWidth; i++)
                {
                    // Input column i becomes output row i, filled from its right end as the source
                    // walks down, so input row 0 lands in the last output column. With inputHeight
                    // 3, the top pixel of column i goes to byte i*3+2.
                    lpSrc = lpInput + i;
                    lpDst = lpOutput + i * outputHeight + inputHeight - 1;
                    for (int j = 0; j < inputHeight; j++)
                    {
                        *lpDst = *lpSrc;
                        lpSrc += inputStride;
                        lpDst--;
                    }
                }
            }

            return outputArray;
        }

        /// <summary>
        /// Rotate counterclockwise an image using raw data containing ImagePixelFormat.Gray8 data.
        /// </summary>
        /// <param name="inputData">input data to rotate</param>
        /// <param name="inputWidth">input image width in pixels</param>
        /// <param name="inputHeight">input image height in pixels</param>
        /// <param name="inputStride">input image stride, number of bytes for one line</param>
        /// <returns>Output image with ImagePixelFormat.Gray8 pixel format rotated 
        /// counterclockwise stored in array of bytes</returns>
        public static unsafe byte[] RotateCounterclockwiseGray8(byte[] inputData, int inputWidth, int inputHeight, int inputStride)
        {
            int outputWidth = inputHeight;
            int outputHeight = outputWidth;
            int outputStride = inputWidth;

            // So we collect the reversed image
            byte[] outputArray = new byte[outputHeight * outputStride];

            fixed (byte* lpInput = &inputData[0], lpOutput = &outputArray[0])
            {
                byte* lpSrc, lpDst;

                for (int i = 0; i < inputWidth; i++)
                {
                    // Input column inputWidth-1-i becomes output row i, filled left to right as
                    // the source walks down. The last input column therefore becomes output row 0.
                    lpSrc = lpInput + (inputWidth - i - 1);
                    lpDst = lpOutput + (i * outputHeight);
                    for (int j = 0; j < inputHeight; j++)
                    {
                        *lpDst = *lpSrc;
                        lpSrc += inputStride;
                        lpDst++;
                    }
                }
            }

            return outputArray;
        }
        /// <summary>
        /// Rotate an image by the specified angle
        /// </summary>
        /// <param name="inData">the input data containing ImagePixelFormat.Gray8 image</param>
        /// <param name="inWidth">width in pixels</param>
        /// <param name="inHeight">width in pixels</param>
        /// <param name="inStride">input stride, number bytes per line</param>
        /// <param name="angle">rotation angle in degrees</param>
        /// <param name="outX">x offset in the rotated point</param>
        /// <param name="outY">y offset in the rotated point</param>
        /// <param name="outWidth">output width</param>
        /// <param name="outHeight">output height</param>
        /// <returns>Rotated input as bytes containing Gray8 image</returns>
        public static unsafe byte[] RotateGray8(byte[] inData, int inWidth, int inHeight, int inStride, double angle, int outX, int outY, int outWidth, int outHeight)
        {
            // Output rows are packed. For each output pixel the source position is inY = outY +
            // oh*cos - ow*sin and inX = outX + oh*sin + ow*cos, sampled bilinearly. Pixels whose
            // 2x2 neighbourhood leaves the input get 0xff.
            int outStride = outWidth;

            // Create the target image
            byte[] outArray = new byte[outStride * outHeight];

            // Degrees to radians. An angle of 90 gives sine 1 but cosine about 6e-17 rather than
            // exactly 0, so sample positions can carry tiny fractions.
            double sine = Math.Sin(angle * Math.PI / 180.0);
            double cosine = Math.Cos(angle * Math.PI / 180.0);

            fixed (byte* pIn = &inData[0], pOut = &outArray[0])
            {
                byte* pOutRow;

                // Loop over output image and pick up pixel value from the input image
                for (int oh = 0; oh < outHeight; ++oh)
                {
                    pOutRow = pOut + (oh * outStride);

                    // Move to row start
                    double xStart = outY + (cosine * oh);
                    double yStart = outX + (sine * oh);

                    for (int ow = 0; ow < outWidth; ++ow)
                    {
                        // Move to column start and calculate input raster column index and row index
                        double inY = xStart - (sine * ow);
                        double inX = yStart + (cosine * ow);

                        int inYFloor = (int)inY;
                        int inYCeil = inYFloor + 1;
                        int inXFloor = (int)inX;
                        int inXCeil = inXFloor + 1;
                        // If not out of input image, interpolate and set
                        if (inYFloor >= 0 && inYCeil < inHeight && inXFloor >= 0 && inXCeil < inWidth)
                        {
                            byte p00 = pIn[(inYFloor * inStride) + inXFloor];
                            byte p01 = pIn[(inYFloor * inStride) + inXCeil];
                            byte p10 = pIn[(inYCeil * inStride) + inXFloor];
                            byte p11 = pIn[(inYCeil * inStride) + inXCeil];

                            double dx = inX - inXFloor;
                            double dy = inY - inYFloor;
                            double dx1 = 1.0 - dx;
                            double dy1 = 1.0 - dy;

                            double v = dx1 * p00 + dx * p01;
                            double v1 = dx1 * p10 + dx * p11;

                            // The weights lie in 0..1 and sum to 1, so the value stays within
                            // 0..255 and the byte cast does not wrap. Math.Round sends halves to
                            // the even neighbour: 10 and 21 with dx 0.5 and dy 0 give 15.5, stored
                            // as 16.
                            int v2 = (int)Math.Round(dy1 * v + dy * v1);

                            *(pOutRow) = (byte)v2;
                        }
                        else
                        {
                            *(pOutRow) = 0xff;
                        }

                        pOutRow++;
                    }
                }
            }

            return outArray;
        }

        /// <summary>
        /// Spreads the eight pixels of an MSB-first byte over eight bytes, counted from least
        /// significant: byte k becomes 1 when bit 7-k of arg is set, else 0. The multiply copies
        /// arg into every byte without carries, since arg is below 256. The first mask keeps bit
        /// 7-k in byte k. The right shifts smear that bit downwards, and the final mask keeps bit 0
        /// of each byte, which only the bit from the same byte can reach. 0x80 gives 0x1; 0x01
        /// gives 0x0100000000000000.
        /// </summary>
        private static ulong ExpandByteToUInt64Low(byte arg)
        {
            ulong ul = ((ulong)arg * 0x0101010101010101UL) & (0x0102040810204080UL);
            ul = ul | (ul >> 1);
            ul = ul | (ul >> 2);
            return ((ul | (ul >> 4)) & (0x0101010101010101UL));
        }

        /// <summary>
        /// Same spread, but each pixel lands in bit 7 of its byte: 0x80 gives 0x80, and 0x01 gives
        /// 0x8000000000000000.
        /// </summary>
        private static ulong ExpandByteToUInt64High(byte arg)
        {
            ulong ul = ((ulong)arg * 0x0101010101010101UL) & (0x0102040810204080UL);
            ul = ul | (ul << 1);
            ul = ul | (ul << 2);
            return ((ul | (ul << 4)) & (0x8080808080808080UL));
        }

        /// <summary>
        /// Rotate an bitonal image clockwise by 90 degrees.
        /// </summary>
        /// <param name="inputData">the input data containing ImagePixelFormat.BlackWhite image 
        /// with MSB order</param>
        /// <param name="inputWidth">width in pixels</param>
        /// <param name="inputHeight">height in pixels</param>
        /// <param name="inputStride">input stride, number bytes per line</param>
        /// <param name="outputStride">output stride, number bytes per line</param>
        /// <returns>Rotated input as bytes containing bitonal image with MSB order</returns>
        public static unsafe byte[] RotateClockwiseBitonal(byte[] inputData, int inputWidth, int inputHeight, int inputStride, int outputStride)
        {
            // One input byte column of 8 pixels, taken across a group of up to 8 rows, forms an
            // 8x8 bit block. Transposing it yields 8 output bytes, one per output row. Groups are
            // taken from the top while the output byte column j counts down from the last, so
            // input row 0 ends in the rightmost output pixel.
            int outputHeight = inputWidth;
            int outputStridePlusPad = outputStride;
            // So we collect the reversed image
            byte[] outputArray = new byte[outputStridePlusPad * outputHeight];

            fixed (byte* lpInput = &inputData[0], lpOutput = &outputArray[0])
            {
                for (int i = 0, j = (inputHeight - 1) / 8; i < inputHeight; j--)
                {
                    int width = 8;
                    if (i == 0)
                    {
                        // Only the first group can be short, so every later group is full and j
                        // reaches 0 exactly. inputHeight 20 gives groups of 4, 8 and 8 rows for j
                        // = 2, 1 and 0.
                        width = (inputHeight - 1) % 8 + 1;
                    }

                    for (int index = 0; index < inputWidth; index += 8)
                    {
                        ulong ul = 0;
                        int x = index / 8;
                        for (int k = 0; k < width; ++k)
                        {
                            ulong first = ExpandByteToUInt64High(lpInput[(i + k) * inputStride + x]);
                            // Shifting right before OR-ing leaves the last row of the group in bit
                            // 7, the leftmost pixel, and the first row in bit 8-width. In a short
                            // group the unused low bits, which are the padding of the last output
                            // byte, stay 0.
                            ul >>= 1;
                            ul |= first;
                        }

                        // pBytes[k] is the k-th least significant byte of ul only on little-endian
                        // hardware, which is how the expand helpers number byte k.
                        byte* pBytes = (byte*)&ul;

                        // The last input byte column may hold fewer than 8 pixels; its padding
                        // bits produce no output rows.
                        int numToWrite = Math.Min(8, inputWidth - index);
                        for (int k = 0; k < numToWrite; ++k)
                        {
                            lpOutput[j + ((index + k) * outputStridePlusPad)] = pBytes[k];
                        }
                    }
                    i += width;
                }
            }

            return outputArray;
        }

        /// <summary>
        /// Rotate an bitonal image counterclockwise by 90 degrees.
        /// </summary>
        /// <param name="inputData">the input data containing ImagePixelFormat.BlackWhite image with MSB order</param>
        /// <param name="inputWidth">width in pixels</param>
        /// <param name="inputHeight">width in pixels</param>
        /// <param name="inputStride">input stride, number bytes per line</param>
        /// <param name="outputStride">output stride, number bytes per line</param>
        /// <returns>Rotated input as bytes containing a BlackWhite image with MSB order</returns>
        public static unsafe byte[] RotateCounterclockwiseBitonal(byte[] inputData, int inputWidth, int inputHeight, int inputStride, int outputStride)
        {
            // Same 8x8 bit transpose. Row groups go from the top to output byte columns counting
            // up, and input column c goes to output row inputWidth-1-c.
            int outputHeight = inputWidth;
            int outputStridePlusPad = outputStride;
            // So we collect the reversed image
            byte[] outputArray = new byte[outputStridePlusPad * outputHeight];

            fixed (byte* inputPointer = &inputData[0], outputPointer = &outputArray[0])
            {
                for (int rowIndex = 0, outputRow = 0; rowIndex < inputHeight; outputRow++)
                {
                    int width = Math.Min(8, inputHeight - rowIndex);
                    for (int colIndex = 0; colIndex < inputWidth; colIndex += 8)
                    {
                        ulong ul = 0;
                        int inputColumn = colIndex / 8;
                        int wordIndex = 0;
                        for (; wordIndex < width; ++wordIndex)
                        {
                            ulong first = ExpandByteToUInt64Low(inputPointer[(rowIndex + wordIndex) * inputStride + inputColumn]);
                            ul <<= 1;
                            ul |= first;
                        }

                        if (wordIndex < 8)
                        {
                            // In a short last group the first row sits below bit 7. This shift
                            // lifts it there so the padding ends up in the low bits: 3 rows in
                            // bits 2..0 move to bits 7..5.
                            ul <<= 8 - wordIndex;
                        }

                        byte* pBytes = (byte*)&ul;
                        int numToWrite = Math.Min(8, inputWidth - colIndex);
                        for (int wordIndex2 = 0; wordIndex2 < numToWrite; ++wordIndex2)
                        {
                            outputPointer[outputRow + ((inputWidth - 1 - (colIndex + wordIndex2)) * outputStridePlusPad)] = pBytes[wordIndex2];
                        }

                    }
                    rowIndex += width;
                }
            }

            return outputArray;
        }

        /// <summary>
        /// Reverses the bit order of a byte using a multiply, a mask and a modulo by 1023, where
        /// 2^10 leaves remainder 1. 0x01 gives 0x80 and 0xE0 gives 0x07.
        /// </summary>
        private static byte BitReversal(byte inputByte)
        {
            return (byte)((((ulong)inputByte * 0x0202020202ul & 0x010884422010ul) % 1023));
        }

        /// <summary>
        /// Rotate upside down an image using raw data containing ImagePixelFormat.BlackWhite data.
        /// </summary>
        /// <param name="inputData">input data to rotate</param>
        /// <param name="inputWidth">input image width in pixels</param>
        /// <param name="inputHeight">input image height in pixels</param>
        /// <param name="inputStride">input image stride, number of bytes for one line</param>
        /// <param name="outputStride">output image stride, number of bytes for one line</param>
        /// <returns>Upside down image as an array of bytes</returns>
        public static unsafe byte[] RotateUpsidedownBitonal(byte[] inputData, int inputWidth, int inputHeight, int inputStride, int outputStride)
        {
            // Output rows come in reverse order and each row is mirrored bit by bit. When
            // inputWidth is a multiple of 8, reversing every byte and the byte order is enough.
            int outputWidth = inputWidth;
            int outputHeight = inputHeight;
            int outputStridePlusPad = outputStride;

            // Create the target image
            byte[] outputArray = new byte[outputStridePlusPad * outputHeight];

            // Optimized algorithm in pointers
            // When there is no pad, which is most of the time
            if ((inputWidth % 8) == 0)
            {
                fixed (byte* lpInput = &inputData[0], lpOutput = &outputArray[0])
                {
                    for (int inRow = 0; inRow < inputHeight; inRow++)
                    {
                        byte* lpSrc = &lpInput[inRow * inputStride];
                        byte* lpDst = &lpOutput[(outputHeight - 1 - inRow) * outputStridePlusPad + (outputWidth / 8) - 1];

                        for (int w = 0; w < inputWidth; w += 8)
                        {
                            var byt = BitReversal(*lpSrc++);
                            *lpDst-- = byt;
                        }
                    }
                }
            }
            else
            {
                // Otherwise the reversed row would start with the pad bits, so each output byte
                // joins two neighbouring reversed source bytes shifted by the pad. With width 12
                // (offset 4), the output byte 1 written first holds input pixels 3..0 in its high
                // nibble, and byte 0 holds pixels 11..4. Source pad bits are shifted out, so
                // output padding is 0.
                int offset = inputWidth % 8;
                fixed (byte* lpInput = &inputData[0], lpOutput = &outputArray[0])
                {
                    for (int h = 0; h < inputHeight; h++)
                    {
                        byte* lpSrc = &lpInput[h * inputStride];
                        // Starts at byte outputWidth/8, the last, partly filled byte of the output
                        // row.
                        byte* lpDst = &lpOutput[(outputHeight - 1 - h) * outputStridePlusPad + (outputWidth / 8)];

                        var first = BitReversal(*lpSrc++);
                        *lpDst-- = (byte)(first << (8 - offset));
                        for (int index = 8; index < inputWidth; index += 8)
                        {
                            var second = BitReversal(*lpSrc++);
                            var shiftedByte = (byte)((second << (8 - offset)) | (first >> offset));
                            *lpDst-- = shiftedByte;
                            first = second;
                        }
                    }
                }
            }
            return outputArray;
        }

        /// <summary>
        /// Rotate upside down an image using raw data containing ImagePixelFormat.Rgb24 or ImagePixelFormat.Bgr24 data.
        /// </summary>
        /// <param name="inputData">input data to rotate</param>
        /// <param name="width">input image width in pixels</param>
        /// <param name="height">input image height in pixels</param>
        /// <param name="stride">input image stride, number of bytes for one line</param>
        /// <returns>Upside down image as an array of bytes</returns>
        public static unsafe byte[] RotateUpsidedown24bitImage(byte[] inputData, int width, int height, int stride)
        {
            // Output keeps the input stride, so padding after width pixels stays 0. Each output
            // row is input row height-1-i copied one sizeof(RGB)-byte pixel at a time from its
            // last pixel backwards.
            byte[] outputArray = new byte[stride * height];

            fixed (byte* lpInput = &inputData[0], lpOutput = &outputArray[0])
            {
                RGB* lpSrc;
                RGB* lpDst;

                for (int i = 0; i < height; i++)
                {
                    lpSrc = (RGB*)(lpInput + (stride * (height - 1 - i) + width * sizeof(RGB) - sizeof(RGB)));
                    lpDst = (RGB*)(lpOutput + (stride * i));
                    for (int j = 0; j < width; j++)
                    {
                        *lpDst = *lpSrc;
                        lpDst++;
                        lpSrc--;
                    }
                }
            }

            return outputArray;
        }

        /// <summary>
        /// Rotate clockwise an image using raw data containing ImagePixelFormat.Rgb24 or ImagePixelFormat.Bgr24 data.
        /// </summary>
        /// <param name="inputData">input data to rotate</param>
        /// <param name="inputWidth">input image width in pixels</param>
        /// <param name="inputHeight">input image height in pixels</param>
        /// <param name="inputStride">input image stride, number of bytes for one line</param>
        /// <param name="outputStride">output image stride, number of bytes for one line</param>
        /// <returns>Output image rotated clockwise stored in array of bytes</returns>
        public static unsafe byte[] RotateClockwise24bitImage(byte[] inputData, int inputWidth, int inputHeight, int inputStride, int outputStride)
        {
            // Input column i becomes output row i, filled from its last pixel leftwards as the
            // source walks down. outputStride must be at least inputHeight*sizeof(RGB).
            int outputWidth = inputHeight;
            int outputHeight = inputWidth;

            // So we collect the reversed image
            byte[] outputArray = new byte[outputStride * outputHeight];

            fixed (byte* lpInput = &inputData[0], lpOutput = &outputArray[0])
            {
                byte* lpSrc;
                RGB* lpDst;

                for (int i = 0; i < inputWidth; i++)
                {
                    lpSrc = lpInput + (i * sizeof(RGB));
                    lpDst = (RGB*)(lpOutput + i * outputStride + outputWidth * sizeof(RGB) - sizeof(RGB));
                    for (int j = 0; j < inputHeight; j++)
                    {
                        (*lpDst).R = lpSrc[0];
                        (*lpDst).G = lpSrc[1];
                        (*lpDst).B = lpSrc[2];
                        lpSrc += inputStride;
                        lpDst--;
                    }
                }
            }

            return outputArray;
        }

        /// <summary>
        /// Rotate counterclockwise an image using raw data containing ImagePixelFormat.Rgb24 or ImagePixelFormat.Bgr24 data.
        /// </summary>
        /// <param name="inputData">input data to rotate</param>
        /// <param name="inputWidth">input image width in pixels</param>
        /// <param name="inputHeight">input image height in pixels</param>
        /// <param name="inputStride">input image stride, number of bytes for one line</param>
        /// <param name="outputStride">output image stride, number of bytes for one line</param>
        /// <returns>Output image rotated counterclockwise stored in array of bytes</returns>
        public static unsafe byte[] RotateCounterclockwise24bitImage(byte[] inputData, int inputWidth, int inputHeight, int inputStride, int outputStride)
        {
            // Input column inputWidth-1-i becomes output row i, filled left to right as the source
            // walks down. outputStride must be at least inputHeight*sizeof(RGB).
            int outputWidth = inputHeight;
            int outputHeight = inputWidth;

            // So we collect the reversed image
            byte[] outputArray = new byte[outputStride * outputHeight];

            fixed (byte* lpInput = &inputData[0], lpOutput = &outputArray[0])
            {
                byte* lpSrc;
                RGB* lpDst;

                for (int i = 0; i < inputWidth; i++)
                {
                    lpSrc = lpInput + ((inputWidth - i) * sizeof(RGB) - sizeof(RGB));
                    lpDst = (RGB*)(lpOutput + i * outputStride);
                    for (int j = 0; j < outputWidth; j++)
                    {
                        (*lpDst).R = lpSrc[0];
                        (*lpDst).G = lpSrc[1];
                        (*lpDst).B = lpSrc[2];
                        lpSrc += inputStride;
                        lpDst++;
                    }
                }
            }

            return outputArray;
        }

        /// <summary>
        /// Rotate upside down an image using raw data containing ImagePixelFormat.Bgr32 data.
        /// </summary>
        /// <param name="inputData">input data to rotate</param>
        /// <param name="width">input image width in pixels</param>
        /// <param name="height">input image height in pixels</param>
        /// <param name="stride">input image stride, number of bytes for one line</param>
        /// <returns>Upside down image as an array of bytes</returns>
        public static unsafe byte[] RotateUpsidedown32bitImage(byte[] inputData, int width, int height, int stride)
        {
            // Same as the 24-bit version, with sizeof(RGBA)-byte pixels.
            byte[] outputArray = new byte[stride * height];

            fixed (byte* lpInput = &inputData[0], lpOutput = &outputArray[0])
            {
                RGBA* lpSrc;
                RGBA* lpDst;

                for (int i = 0; i < height; i++)
                {
                    lpSrc = (RGBA*)(lpInput + (stride * (height - 1 - i) + width * sizeof(RGBA) - sizeof(RGBA)));
                    lpDst = (RGBA*)(lpOutput + (stride * i));
                    for (int j = 0; j < width; j++)
                    {
                        *lpDst = *lpSrc;
                        lpDst++;
                        lpSrc--;
                    }
                }
            }

            return outputArray;
        }

        /// <summary>
        /// Rotate clockwise an image using raw data containing ImagePixelFormat.Bgr32 data.
        /// </summary>
        /// <param name="inputData">input data to rotate</param>
        /// <param name="inputWidth">input image width in pixels</param>
        /// <param name="inputHeight">input image height in pixels</param>
        /// <param name="inputStride">input image stride, number of bytes for one line</param>
        /// <param name="outputStride">output image stride, number of bytes for one line</param>
        /// <returns>Output image rotated clockwise stored in array of bytes</returns>
        public static unsafe byte[] RotateClockwise32bitImage(byte[] inputData, int inputWidth, int inputHeight, int inputStride, int outputStride)
        {
            // Same mapping as the 24-bit clockwise version, copying four bytes per pixel.
            // outputStride must be at least inputHeight*sizeof(RGBA).
            int outputWidth = inputHeight;
            int outputHeight = inputWidth;

            // So we collect the reversed image
            byte[] outputArray = new byte[outputStride * outputHeight];

            fixed (byte* lpInput = &inputData[0], lpOutput = &outputArray[0])
            {
                byte* lpSrc;
                RGBA* lpDst;

                for (int i = 0; i < inputWidth; i++)
                {
                    lpSrc = lpInput + (i * sizeof(RGBA));
                    lpDst = (RGBA*)(lpOutput + i * outputStride + outputWidth * sizeof(RGBA) - sizeof(RGBA));
                    for (int j = 0; j < inputHeight; j++)
                    {
                        (*lpDst).R = lpSrc[0];
                        (*lpDst).G = lpSrc[1];
                        (*lpDst).B = lpSrc[2];
                        (*lpDst).A = lpSrc[3];
                        lpSrc += inputStride;
                        lpDst--;
                    }
                }
            }

            return outputArray;
        }

        /// <summary>
        /// Rotate counterclockwise an image using raw data containing ImagePixelFormat.Bgr32 data.
        /// </summary>
        /// <param name="inputData">input data to rotate</param>
        /// <param name="inputWidth">input image width in pixels</param>
        /// <param name="inputHeight">input image height in pixels</param>
        /// <param name="inputStride">input image stride, number of bytes for one line</param>
        /// <param name="outputStride">output image stride, number of bytes for one line</param>
        /// <returns>Output image rotated counterclockwise stored in array of bytes</returns>
        public static unsafe byte[] RotateCounterclockwise32bitImage(byte[] inputData, int inputWidth, int inputHeight, int inputStride, int outputStride)
        {
            // Same mapping as the 24-bit counterclockwise version, copying four bytes per pixel.
            int outputWidth = inputHeight;
            int outputHeight = inputWidth;

            // So we collect the reversed image
            byte[] outputArray = new byte[outputStride * outputHeight];

            fixed (byte* lpInput = &inputData[0], lpOutput = &outputArray[0])
            {
                byte* lpSrc;
                RGBA* lpDst;

                for (int i = 0; i < inputWidth; i++)
                {
                    lpSrc = lpInput + ((inputWidth - i) * sizeof(RGBA) - sizeof(RGBA));
                    lpDst = (RGBA*)(lpOutput + i * outputStride);
                    for (int j = 0; j < outputWidth; j++)
                    {
                        (*lpDst).R = lpSrc[0];
                        (*lpDst).G = lpSrc[1];
                        (*lpDst).B = lpSrc[2];
                        (*lpDst).A = lpSrc[3];
                        lpSrc += inputStride;
                        lpDst++;
                    }
                }
            }

            return outputArray;
        }
    }
}
