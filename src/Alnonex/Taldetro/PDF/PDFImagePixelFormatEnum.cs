namespace Alnonex.Taldetro.PDF
{
	/// <summary>Pixel format of a 'PDFImage' (the same members as Alnonex.Taldetro.PixelFormatEnum).</summary>
	public enum PDFImagePixelFormatEnum
	{
		/// <summary>
		/// Unknown is 0, the default value of the enum.
		/// </summary>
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
