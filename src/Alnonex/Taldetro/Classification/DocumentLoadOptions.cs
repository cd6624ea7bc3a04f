namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// Enumeration of load options for Document.Load(Stream)
   /// </summary>
   public enum DocumentLoadOptions
   {
      /// <summary>
      /// Load only the basic document properties
      /// </summary>
      LoadOptionsBasic = 0,

      /// <summary>
      /// Indicate that the image of the document should be loaded
      /// </summary>
      LoadOptionImage = 1,

      /// <summary>
      /// Indicate that the page text ( = text of the document) should be loaded
      /// </summary>
      LoadOptionPageText = 2,

      /// <summary>
      /// Indicate that the OCR Data of the document should be loaded
      /// </summary>
      LoadOptionOCRData = 4,

      /// <summary>
      /// Indicate that the ClassificationResults of the document should be loaded
      /// </summary>
      LoadOptionClsResults = 8,

      /// <summary>
      /// Indicate that the First Page of the document should be loaded
      /// </summary>
      LoadOptionFirstPage = 16,
      /// <summary>
      /// Page flags are single bits, so they combine with OR, e.g. LoadOptionFirstPage |
      /// LoadOptionLastPage gives 144.
      /// </summary>
      LoadOptionSecondPage = 32,
      LoadOptionThirdPage = 64,
      LoadOptionLastPage = 128,
      LoadOptionMiddlePages = 256,

      /// <summary>
      /// Equals 496, the five page bits only; image, page text, OCR data and classification results
      /// are not included.
      /// </summary>
      LoadOptionAllPages = LoadOptionFirstPage | LoadOptionSecondPage | LoadOptionThirdPage | LoadOptionLastPage |
      LoadOptionMiddlePages,

      /// <summary>
      /// Sets all sixteen low bits, covering every flag above (highest 256) plus the unassigned
      /// bits up to 32768.
      /// </summary>
      LoadOptionAll = 0xFFFF,
   }
}
