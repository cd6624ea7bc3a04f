using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	/// Exception definition if classification is canceled.
	/// </summary>
	[Serializable()]
	public class ClassificationCanceledException : Exception
	{
		/// <summary>
		/// The parameterless constructor reports a user cancel by default.
		/// </summary>
		public ClassificationCanceledException() : base("Classification was canceled by user") { }
		public ClassificationCanceledException(string message) : base(message) { }
		public ClassificationCanceledException(string message, Exception innerException) : base(message, innerException) { }
		/// <summary>
		/// Lets the exception be rebuilt when it is deserialized, for example across an AppDomain
		/// boundary.
		/// </summary>
		protected ClassificationCanceledException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	/// <summary>
	/// Exception definition for errors raised inside a custom extension method.
	/// </summary>
	[SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
	[SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable")]
	public class CustomExtensionException : Exception
	{
		/// <summary>
		/// Name of the extension method in which the error occurred
		/// </summary>
		public string EventMethod { get; private set; }

		/// <summary>
		/// Message containing the extension method name and the inner error message
		/// </summary>
		public override string Message
		{
			get
			{
				// The base gets a null message, so the text is built here on every read; with
				// EventMethod "AfterClassification" and inner message "x" it reads "Error inside
				// the extension method AfterClassification\nx", and a null inner exception leaves
				// the second line empty.
				return string.Format("Error inside the extension method {0}\n{1}", EventMethod,
					InnerException == null ? "" : InnerException.Message);
			}
		}

		/// <summary>
		/// Only this constructor exists, so every instance carries the method name and the wrapped
		/// error.
		/// </summary>
		public CustomExtensionException(string eventMethod, Exception innerException) : base(null, innerException)
		{
			EventMethod = eventMethod;
		}
	}
}
