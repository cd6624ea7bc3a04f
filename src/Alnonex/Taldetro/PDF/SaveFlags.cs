namespace Alnonex.Taldetro.PDF
{
	/// <summary>Flags for saving a PDF document (passed to FPDF_SaveAsCopy).</summary>
	public enum SaveFlags
	{
		/// <summary>
		/// Zero passes no flags to FPDF_SaveAsCopy.
		/// </summary>
		Default = 0,
	}
}
