using System;

namespace Alnonex.Taldetro
{
	/// <summary>
	/// Static helper class for performing bit/binary operations on byte arrays.
	/// </summary>
	internal static class ImageBitHelper
	{
		/// <summary>
		/// This array converts a decimal number to its binary value with all '1' to the left of '0'.  
		/// This lets us shift the bits of a byte with zeroes showing up on the "right" wrap around to the left (see ShiftLineLeft)
		/// index = shift; result = binary number in decimal.  (index==2 => binary= 11000000= 192).  Must be 1-7
		/// </summary>
		private static byte[] _leftBits = new byte[] { 0, 128, 192, 224, 240, 248, 252, 254 };

		/// <summary>
		/// This array converts a decimal number to its binary value with all '0' to the left of '1'.
		/// This gives us the mask to pick off the bits that would wrap to the left.
		/// index = shift; result = binary number in decimal.  (index==1 => binary= 1.  index==2 => binary=11 = 3.
		/// index==3 => binary 111= 7 etc. Must be 1-7
		/// </summary>
		private static byte[] _rightBits = new byte[] { 0, 1, 3, 7, 15, 31, 63, 127 };

		/// <summary>
		/// This array converts a decimal number to its binary value with index '0' bits on the left followed by '1' bits.
		/// This gives us a mask to extract the bits to the right of bitPosition.
		/// index = shift; result = binary number in decimal.  (index==1 => binary= 01111111 = 127.  index==2 => binary=00111111 = 63.
		/// index==3 => binary 00011111= 31 etc. Must be 1-7
		/// </summary>
		private static byte[] _leftZeroes = new byte[] { 0, 127, 63, 31, 15, 7, 3, 1 };

		/// <summary>
		/// Counts the bits in a byte.
		/// </summary>
		/// <param name="value">The byte to count bits for.</param>
		/// <returns>Count of bits.</returns>
		internal static uint CountBits(byte value)
		{
			int count = 0;
			while (value != 0)
			{
				count += (value & 1);
				value >>= 1;
			}
			return (uint)(count);
		}

		/// <summary>
		///  This shifts a byte array by shiftBits bits left.  Left refers to the highest order bits (ie MSB).  Zeroes are added
		///  on the right (LSB).
		/// </summary>
		/// <param name="arr">The array to shift.</param>
		/// <param name="arraySize">Size of the array.</param>
		/// <param name="shiftBits">The bits to shift by.</param>
		internal static unsafe void ShiftArrayLeft(byte* arr, int arraySize, int shiftBits)
		{
			if (shiftBits < 1 || shiftBits > 7)
			{
				throw new ArgumentException("must be in range 1 to 7", "shiftBits");
			}
			// The mask takes the top shiftBits bits, which leave this byte and land in the low
			// bits of the byte before it. With shift 3 the mask is 224: 0xE5 pushes 0xE0, which
			// arrives as 0x07 after the shift right by 5.
			byte mask = _leftBits[shiftBits];
			int rshift = 8 - shiftBits;
			int lastByte = 0; // This holds the lastByte for bitwise pushout

			// We start with the last array byte and work backwards to the beginning.  
			//  We do this because we need to gain access to the last byte again to compute
			//  the push from the next byte
			for (int j = arraySize - 1; j >= 0; j--)
			{
				// The carry into arr[j] comes from arr[j+1], so the walk runs backwards and each
				// byte is read before it is shifted. The top bits of arr[0] are dropped, and the
				// last byte gets zeroes because lastByte starts at 0.
				int curbyte = arr[j];
				int temp = curbyte & mask;		// figure out what we are going to push into the next byte
				// The compound shift on a byte casts back to byte, so bits above bit 7 are
				// discarded here.
				arr[j] <<= shiftBits;			//  shift the byte left and push zeroes on the right
				arr[j] |= (byte)(lastByte >> rshift); // push in the last byte shifted right causes wrap around
				lastByte = temp;				// save new lastByte 
			}
		}

		/// <summary>
		///  This shifts a byte array by shiftBits bits right.  Right refers to the lower order bits (ie LSB).  Zeroes are added
		///  on the left (MSB).
		/// </summary>
		/// <param name="arr">The array to shift.</param>
		/// <param name="arraySize">Size of the array.</param>
		/// <param name="shiftBits">The bits to shift by.</param>
		internal static unsafe void ShiftArrayRight(byte* arr, int arraySize, int shiftBits)
		{
			if (shiftBits < 1 || shiftBits > 7)
			{
				throw new ArgumentException("must be in range 1 to 7", "shiftBits");
			}
			// The mask keeps the low shiftBits bits, which move into the top of the next byte.
			// With shift 2, 0x07 becomes 0x01 and hands 3, which the next byte receives as 0xC0.
			byte mask = _rightBits[shiftBits];
			int lshift = 8 - shiftBits; // We do this once and save it.
			int lastByte = 0;           // This holds the lastByte for bitwise pushout

			// We start with the first array byte and work to the last.  
			//  We do this because we need to gain access to the last byte again to compute
			//  the push from the next byte
			for (int j = 0; j < arraySize; j++)
			{
				// The walk runs forwards because arr[j] takes its carry from arr[j-1]. The low
				// bits of the last byte are dropped. A size of 0 or less changes nothing.
				int currentByte = arr[j];
				int temp = currentByte & mask;	// figure out what we are going to push into the next byte
				arr[j] >>= shiftBits;			//  shift the byte right and push zeroes on the left
				arr[j] |= (byte)(lastByte << lshift);// push in the last byte shifted left causes wrap around
				lastByte = temp;				// save new lastByte 
			}
		}

		/// <summary>
		///  This takes two bytes and blends them at bitPosition--that is it takes bitPosition bits from the left byte
		///  and 8-bitPosition bits from the right byte to form a new byte.  This method expects bitPosition to be in the range [1,7]. 
		/// </summary>
		/// <param name="leftByte">The left byte.</param>
		/// <param name="rightByte">The right byte.</param>
		/// <param name="bitPosition">The bit position.</param>
		/// <returns>The merged bytes.</returns>
		/// <exception cref="ArgumentException">bitPosition is not in range [1, 7]</exception>
		internal static byte MergeBytes(byte leftByte, byte rightByte, int bitPosition)
		{
			if (bitPosition < 1 || bitPosition > 7)
			{
				throw new ArgumentException("must be in range 1 to 7", "bitPosition");
			}
			// With bitPosition 3 the mask is 00011111, so the result has the top 3 bits of
			// leftByte and the low 5 of rightByte; left 0xFF with right 0x00 gives 0xE0.
			byte mask = _leftZeroes[bitPosition];	 // give us a mask to extract the needed
			return (byte)((leftByte & ~mask) |		 // bits and combine them
				(rightByte & mask));
		}

		/// <summary>
		/// This takes two bytes and merges them but then uses bits from the right foreground byte starting at bitPosition
		/// and extending to the left foreground byte at bitPosition+1.  This method expects bitPosition to be in the range [1,7] 
		/// and bitPositionRight to be greater than bitPositionLeft.
		/// </summary>
		/// <param name="backgroundByte">The background byte.</param>
		/// <param name="foregroundByte">The foreground byte.</param>
		/// <param name="bitPositionLeft">The bit position left.</param>
		/// <param name="bitPositionRight">The bit position right.</param>
		/// <returns>The merged bytes.</returns>
		/// <exception cref="ArgumentException">bitPosition is not in range [1, 7]</exception>
		internal static byte MergeBytes(byte backgroundByte, byte foregroundByte, int bitPositionLeft, int bitPositionRight)
		{
			if (bitPositionLeft < 1 || bitPositionLeft > 7)
			{
				throw new ArgumentException("must be in range 1 to 7", "bitPositionLeft");
			}
			if (bitPositionRight < 1 || bitPositionRight > 7)
			{
				throw new ArgumentException("must be in range 1 to 7", "bitPositionRight");
			}
			// Right must exceed left so the foreground window is at least one bit wide.
			if (bitPositionRight <= bitPositionLeft)
			{
				throw new ArgumentException("bitPositionRight must be greater than bitPositionLeft");
			}
			int frgTemp = (int)foregroundByte;
			int maskLeft = (int)_leftZeroes[bitPositionLeft];			// Bits to the right of bitPositionLeft are set, bits to the left are cleared.
			// The ~ operator promotes to int, so every bit above 7 is set. ANDing with frgTemp,
			// which is in 0..255, keeps the result a byte value.
			int maskRight = (int)~_leftZeroes[bitPositionRight];		// Bits to the right of bitPositionRight are cleared, bits to the left are set.
			int frgExtracted = frgTemp & maskLeft & maskRight;			// extract foreground bits

			byte backgroundMask = (byte)_leftBits[bitPositionLeft];		// Bits to the right of bitPositionLeft are cleared, bits to the left are set.
			byte backgroundMask2 = (byte)_leftZeroes[bitPositionRight];
			// With left 2 and right 5, the background keeps 11000111 and the foreground fills
			// 00111000; background 0xFF with foreground 0x00 gives 0xC7.
			return (byte)((backgroundByte & (backgroundMask | backgroundMask2)) | frgExtracted); // mask background
		}
	}
}
