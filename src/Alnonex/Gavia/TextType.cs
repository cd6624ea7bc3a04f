/*
 * Classifies a text item's content; Word saves and reloads it as an integer, so member order must
 * stay fixed.
 */
namespace Alnonex.Gavia
{
	public enum TextType
	{
		Undefined = 0,
		WhiteSpace,
		Letters,
		Digits,
        Numbers,
		Punctuation,
		Brackets,
		CurrencySymbol,
		OtherSymbol,
		Other,
        Phrase,
        Quote,
        Handwritten,
        SpecialWord,
        NumRegExp
	}
}
