using System;

namespace Alnonex.Taldetro.PDF
{
	/// <summary>  
	/// This exception is presented when there are some errors with PDF file such as invalid file format. 
	/// If the PDF file cannot be opened with the specified password, PDFSecurityException will be thrown.  
	/// </summary> 
	/// <remarks>Inherits from 'Exception' class.</remarks> 
	/// <seealso cref="T:Alnonex.Taldetro.PDF.PDFSecurityException" />
	public class PDFParsingException : Exception
	{
		/// <summary>Initializes a new instance of the 'PDFParsingException' class.</summary>
		/// <remarks>No initial message.</remarks>		
		public PDFParsingException() {}
		
		/// <summary>Initializes a new instance of the 'PDFParsingException' class.</summary>
		/// <param name="message"> The message that describes the error.</param>
		public PDFParsingException(string message) : base(message) {}
		
		/// <summary>Initializes a new instance of the 'PDFParsingException' class.</summary>
		/// <param name="message"> The message that describes the error.</param>
		/// <param name="inner"> The exception that is the cause of the current exception.</param>
		/// <remarks>If the value of the innerException parameter is non-null, the current exception is raised 
		/// in a catch block that handles the inner exception.</remarks>
		public PDFParsingException(string message, System.Exception inner) : base(message, inner){}
	}
}
