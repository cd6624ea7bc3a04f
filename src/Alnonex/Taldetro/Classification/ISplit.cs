using System;
using System.Diagnostics.CodeAnalysis;

namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	///  Defines the type of page within a document of connected pages,
	///  i.e. a start page, a middle page, an end page or a single page.
	/// </summary>
	public enum PageType
	{
		/// <summary>
		/// This value defines the page type "Start page".
		/// </summary>
		StartPageType = 0,
		/// <summary>
		///  This value defines the page type "Middle page".
		/// </summary>
		MiddlePageType = 1,
		/// <summary>
		/// This value defines the page type "End page".
		/// </summary>
		EndPageType = 2,
		/// <summary>
		/// This value defines the page type "Single page".
		/// </summary>
		SinglePageType = 3,
		/// <summary>
		/// No page type is proposed yet.
		/// </summary>
		UndefinedPageType = 4
	}

	/// <summary>
	/// Contains some common constants for defining the number of page types currently in use.
	/// </summary>
	public static class PageTypeConstants
	{
		/// <summary>
		/// The length of the page type array, i.e. 'StartPageType','MiddlePageType','EndPageType','SinglePageType'.
		/// </summary>
		public const Int32 PageTypeCount = 4;
	}
}
