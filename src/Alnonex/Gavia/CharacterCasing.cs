/*
 * Casing classes returned by Word.CalculateCasing; words that are not letters get Unknown, which
 * is zero.
 */
namespace Alnonex.Gavia
{
	public enum CharacterCasing
	{
		Unknown = 0,
		LowerCase = 1,
		UpperCase = 2,
		CapitalCase = 3
	}//enum CharacterCasing
}
