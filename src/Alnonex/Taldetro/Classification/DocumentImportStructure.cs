namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// enum values to define how documents should be constructed
   /// </summary>
   public enum DocumentImportStructure
   {
      /// <summary>
      /// each file is one single document (e.g. one page per file)
      /// </summary>
      OneFileIsOneDocument,
      /// <summary>
      /// each subfolder is one document, each file is a page of the document.
      /// </summary>
      OneFolderIsOneDocument,
   }
}
