namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// Tyoe of stream content, mostly used to hint the UI parts and tool chain to
   /// be aware of useful and meaningful ways to handle a stream or even a tag
   /// in the UI (e.g. display text, barchart, image, etc.)
   /// </summary>
   public enum StreamFormat
   {
      /// <summary>
      /// the stream data consists of XML
      /// </summary>
      StreamFormatXML = 0,
   	
      /// <summary>
      /// the stream data consists of text lines
      /// </summary>
      StreamFormatText = 1,

      /// <summary>
      /// the stream data consists of a single image data object
      /// </summary>
      StreamFormatImage = 2,

      /// <summary>
      /// the stream data is a PDF document
      /// </summary>
      StreamFormatPDF = 3
#region StreamFormatText_UTF7_UTF8_UTF16LE
   // It seems that Microsoft .NET - and also Java - is able to find out the correct UTF version
   // codification from a text file, so there should NOT (!!!) be the necessity to use another readers for
   // Unicode Text.

      /// <summary>
      /// the stream data is UTF7 encoded text
      /// </summary>
      ,StreamFormatText_UTF7 = 4

      /// <summary>
      /// the stream data is UTF8 encoded text
      /// </summary>
      , StreamFormatText_UTF8 = 5

      /// <summary>
      /// the stream data is UTF16 LittleEndian encoded text
      /// </summary>
      , StreamFormatText_UTF16_LE = 6
#endregion AddedUnicodeFormats
   }
}
