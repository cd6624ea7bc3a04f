using System;

namespace Alnonex.Taldetro
{
	/// <summary>
	/// Describes pixel formats.
	/// </summary>
	public struct ImagePixelFormat
	{
		/// <summary>
		/// A default ImagePixelFormat holds Unknown because it is the zero member, so all three
		/// size properties report 0.
		/// </summary>
		private PixelFormatEnum _pixelFormatType;

		/// <summary>
		/// Initializes a new instance of the <see cref="ImagePixelFormat"/> class.
		/// </summary>
		/// <param name="pixelFormatType">Type of the pixel format.</param>
		public ImagePixelFormat(PixelFormatEnum pixelFormatType)
		{
			_pixelFormatType = pixelFormatType;
		}

		/// <summary>
		/// Gets the number of bits per pixel.
		/// </summary>
		/// <value>The bits per pixel.</value>
		public int BitsPerPixel
		{
			get
			{
				// For every known format, BitsPerPixel equals ColorsPerPixel times
				// BitsPerColorChannel. For example, Bgr32 gives 4 x 8 = 32 and BlackWhite gives 1
				// x 1 = 1. Keep the three switches in step when adding a format.
				switch (PixelFormatType)
				{
					case PixelFormatEnum.Unknown:
						return 0;
					case PixelFormatEnum.BlackWhite:
						return 1;
					case PixelFormatEnum.Gray8:
						return 8;
					case PixelFormatEnum.Gray16:
						return 16;
					case PixelFormatEnum.Rgb24:
						return 24;
					case PixelFormatEnum.Bgr24:
						return 24;
					case PixelFormatEnum.Bgr32:
						return 32;
					case PixelFormatEnum.Bgra32:
						return 32;
				}

				// Reached only for an integer cast to PixelFormatEnum that names no member. It is
				// treated like Unknown.
				return 0;
			}
		}

		/// <summary>
		/// Gets the number of color channels per pixel.
		/// </summary>
		/// <value>The colors per pixel.</value>
		public int ColorsPerPixel
		{
			get
			{
				switch (PixelFormatType)
				{
					case PixelFormatEnum.Unknown:
						return 0;
					case PixelFormatEnum.BlackWhite:
						return 1;
					case PixelFormatEnum.Gray8:
						return 1;
					case PixelFormatEnum.Gray16:
						return 1;
					case PixelFormatEnum.Rgb24:
						return 3;
					case PixelFormatEnum.Bgr24:
						return 3;
					case PixelFormatEnum.Bgr32:
						// Bgr32 counts four channels like Bgra32, so both report 32 bits per
						// pixel.
						return 4;
					case PixelFormatEnum.Bgra32:
						return 4;
				}

				return 0;
			}
		}

		/// <summary>
		/// Gets the number of bits per color channel.
		/// </summary>
		/// <value>The bits per color channel.</value>
		public int BitsPerColorChannel
		{
			get
			{
				switch (PixelFormatType)
				{
					case PixelFormatEnum.Unknown:
						return 0;
					case PixelFormatEnum.BlackWhite:
						return 1;
					case PixelFormatEnum.Gray8:
						return 8;
					case PixelFormatEnum.Gray16:
						return 16;
					case PixelFormatEnum.Rgb24:
						return 8;
					case PixelFormatEnum.Bgr24:
						return 8;
					case PixelFormatEnum.Bgr32:
						return 8;
					case PixelFormatEnum.Bgra32:
						return 8;
				}

				return 0;
			}
		}

		/// <summary>
		/// Gets the type of the pixel format.
		/// </summary>
		/// <value>The type of the pixel format.</value>
		public PixelFormatEnum PixelFormatType
		{
			get { return _pixelFormatType; }
		}

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="ImagePixelFormat"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Equality compares only the format type, so the enum value alone keeps equal
            // instances hashing alike.
            return (int) _pixelFormatType;
        }

		/// <summary>
		/// Representation of <see cref="ImagePixelFormat"/> is equal with given <see cref="ImagePixelFormat"/>
		/// </summary>
		/// <param name="left">ImagePixelFormat</param>
		/// <param name="right">ImagePixelFormat</param>
		/// <returns>True if 'left' equals 'right', otherwise False.</returns>
		public static bool Equals(ImagePixelFormat left, ImagePixelFormat right)
		{
            if (left.PixelFormatType == right.PixelFormatType)
            {
                return true;
            }

			return false;
		}

		/// <summary>
		/// Check for value equality.
		/// </summary>
		/// <param name="obj">Another object to compare.</param>
		/// <returns>True if 'this' equals 'obj', otherwise False.</returns>
		public override bool Equals(object obj)
		{
			// Null and any other type return false.
			if (!(obj is ImagePixelFormat))
			{
				return false;
			}

            // This resolves to the static two-argument overload above, not object.Equals.
            return Equals(this, (ImagePixelFormat)obj);
		}

		/// <summary>
		/// Check if left side is equal to right side.
		/// </summary>
		/// <param name="left">Left side of the comparison.</param>
		/// <param name="right">Right side of the comparison.</param>
		/// <returns>Returns true if left side is equal to right side.</returns>
        public static bool operator ==(ImagePixelFormat left, ImagePixelFormat right)
		{
			// This calls the object overload, so right is boxed on every comparison.
			return left.Equals(right);
		}

        /// <summary>
        /// Check if left side is not equal to right side.
        /// </summary>
        /// <param name="left">Left side of the comparison.</param>
        /// <param name="right">Right side of the comparison.</param>
        /// <returns>Returns true if left side is not equal to right side.</returns>
        public static bool operator !=(ImagePixelFormat left, ImagePixelFormat right)
        {
            return !left.Equals(right);
        }
    }



    /// <summary>
    /// These are shared instances for each PixelFormatEnum member. Equality depends only on the
    /// type, so one compares equal to any ImagePixelFormat built from the same member.
    /// </summary>
    public static class ImagePixelFormats
    {
        private static ImagePixelFormat _blackWhite = new ImagePixelFormat (PixelFormatEnum.BlackWhite);
        public static ImagePixelFormat BlackWhite
        {
            get { return _blackWhite; }
        }

        private static ImagePixelFormat _gray8 = new ImagePixelFormat(PixelFormatEnum.Gray8);
        public static ImagePixelFormat Gray8
        {
            get { return _gray8; }
        }

        private static ImagePixelFormat _gray16 = new ImagePixelFormat(PixelFormatEnum.Gray16);
        public static ImagePixelFormat Gray16
        {
            get { return _gray16; }
        }

        private static ImagePixelFormat _rgb24 = new ImagePixelFormat(PixelFormatEnum.Rgb24);
        public static ImagePixelFormat Rgb24
        {
            get { return _rgb24; }
        }

        private static ImagePixelFormat _bgr24 = new ImagePixelFormat(PixelFormatEnum.Bgr24);
        public static ImagePixelFormat Bgr24
        {
            get { return _bgr24; }
        }

        private static ImagePixelFormat _bgr32 = new ImagePixelFormat(PixelFormatEnum.Bgr32);
        public static ImagePixelFormat Bgr32
        {
            get { return _bgr32; }
        }

		private static ImagePixelFormat _bgra32 = new ImagePixelFormat(PixelFormatEnum.Bgra32);
		public static ImagePixelFormat Bgra32
		{
			get { return _bgra32; }
		}

        private static ImagePixelFormat _unknown = new ImagePixelFormat(PixelFormatEnum.Unknown);
        public static ImagePixelFormat Unknown
        {
            get { return _unknown; }
        }
    }

    /// <summary>
    /// Unknown must stay the zero member so that default structs read as Unknown. The switches in
    /// ImagePixelFormat match on these names, and every new member needs a case in each of them.
    /// </summary>
    public enum PixelFormatEnum
    {
        Unknown,
        BlackWhite,
        Gray8,
        Gray16,
        Rgb24,
        Bgr24,
        Bgr32,
		Bgra32,
    }
}
