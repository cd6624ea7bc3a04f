using System;
using System.Diagnostics.CodeAnalysis;
using BitMiracle.LibTiff.Classic;

namespace Alnonex.Taldetro.ImageFilter
{
  /// <summary>
  /// Errors are turned into a LibTiffException so the running LibTiff operation is aborted rather
  /// than only reported, while warnings are silently dropped.
  /// </summary>
  internal class MyErrorHandler : TiffErrorHandler
  {
    public override void ErrorHandler(Tiff tif, string module, string fmt, params object[] ap)
    {
      string message;

      // A null or empty module yields the formatted text alone; otherwise the module name and " -
      // " come first.
      if (String.IsNullOrEmpty(module))
      {
        message = String.Format(fmt, ap);
      }
      else
      {
        message = module + " - " + String.Format(fmt, ap);
      }

      throw new LibTiffException(message);
    }

    public override void WarningHandler(Tiff tif, string module, string fmt, params object[] ap)
    {
      // Do nothing, ignore the warning error hander
    }
  }

  /// <summary>
  /// Is used in the TiffErrorHandler (this file).
  /// </summary>
  [Serializable]
  [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "Simple since not used by user")]
  public class LibTiffException : Exception
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="LibTiffException"/> class.
    /// </summary>
    public LibTiffException()
      : base()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LibTiffException"/> class.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public LibTiffException(string message)
      : base(message)
    {
    }
  }
}
