/*
 * Kinds of whitespace a text item can hold; None is zero.
 */
namespace Alnonex.Gavia
{
	public enum WhitespaceType
	{
		None = 0,
		Space,
		NewLine,
		Tab
	}
}
