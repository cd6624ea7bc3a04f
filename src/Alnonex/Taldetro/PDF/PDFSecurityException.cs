using System;

namespace Alnonex.Taldetro.PDF
{
	/// <summary>  
	/// This exception is presented when there are some errors with PDF file such as invalid file 
	/// format or accessing a protected PDF file which cannot be opened with the specified password.  
	/// </summary> 
	/// <remarks>Inherits from 'Exception' class.</remarks> 
	/// <seealso cref="T:Alnonex.Taldetro.PDF.PDFParsingException" />
	public class PDFSecurityException : Exception
	{
		/// <summary>Initializes a new instance of the 'PDFSecurityException' class.</summary> 
		/// <remarks>No initial message.</remarks> 
		public PDFSecurityException() {}
		
		/// <summary>Initializes a new instance of the 'PDFSecurityException' class. </summary> 
		/// <param name="message"> The message that describes the error.</param>
		public PDFSecurityException(string message) : base(message) {}
		
		/// <summary>Initializes a new instance of the 'PDFSecurityException' class. </summary> 
		/// <param name="message"> The message that describes the error.</param> 
		/// <param name="inner"> The exception that is the cause of the current exception.</param> 
		/// <remarks>If the value of the innerException parameter is non-null, the current exception is raised 
		/// in a catch block that handles the inner exception.</remarks>
		public PDFSecurityException(string message, System.Exception inner) : base(message, inner){}
	}
}
