using System.Diagnostics.CodeAnalysis;

namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	/// The event handler delegate for the LogMessage event
	/// </summary>
	/// <param name="message">Logging message</param>
	public delegate void LogMessageHandler(string message);

	/// <summary>
	/// Interface for logging events
	/// </summary>
	public interface IClassificationEventLogging
	{
		/// <summary>
		/// Log message event
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
		event LogMessageHandler LogMessage;
	}
}
