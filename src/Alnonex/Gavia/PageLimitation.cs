namespace Alnonex.Gavia
{
	/// <summary>
	/// What kind of page limitation should be used when doing tree based parsing
	/// </summary>
	public enum PageLimitation
	{
		/// <summary>
		/// Always use all pages in the document
		/// </summary>
		UseAllPages,
		/// <summary>
		/// Let the system choose automatically how many
		/// pages should be used
		/// </summary>
		Automatic,
		/// <summary>
		/// Let the user choose how many pages should be used
		/// </summary>
		Manual
	}//enum PageLimitation
}
