namespace Alnonex.Taldetro.Classification.Integration {
	/// <summary>
	/// This enumeration defines set of UI control types as may be used by integration application.
	/// </summary>
	public enum PropertyInputType
	{
		/// <summary>
		/// Standard string input (can by limited to set of predefined 
		/// choices using Choices element or length, but not unlike as numeric value offers standard set of ranges).
		/// 
		/// This is default input type.
		/// </summary>
		String,

		/// <summary>
		/// Numeric value that can by limited by set of predefined ranges
		/// </summary>
		Numeric,
		/// <summary>
		/// It is strictly logic property type, allowed values are true or false
		/// </summary>
		Boolean,
		/// <summary>
		/// Date time value
		/// </summary>
		DateTime
	}
}
