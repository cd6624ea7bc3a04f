/*
 * Pairs a filter property with the integer value requested for it.
 */
namespace Alnonex.Taldetro
{
	#region Classes

	public class ImageFilterPropertyValue
	{
		public ImageFilterProperty PropertyType { get; set; }
		public int Value { get; set; }
	}

	#endregion // Classes
}
