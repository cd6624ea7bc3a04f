/*
 * Letter-case categories for a word, valued 0–3 to fit two bits.
 */
namespace Alnonex.Gavia.Matching
{
	public enum CharacterCase : int
	{
		AllLowerCase = 0,
		FirstUpperCase = 1,
		CapitalCase = 2,
		IrregularCase = 3
	}
}
