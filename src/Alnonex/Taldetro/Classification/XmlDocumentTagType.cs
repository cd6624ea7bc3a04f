namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// Tag Type for a Document.
   /// A document tag can be based on text or image fragments - 
   /// a default document tag does simply not hold any of both tag information.
   /// </summary>
   public enum XmlDocumentTagType
   {
      /// <summary>
      /// A default tag is constructed without any region information.
      /// This enum value is equal to boolean "false".
      /// </summary>
      Default = 0,
      /// <summary>
      /// A text tag is constructed with texeither a prefix text (region of the text)
      /// or a pattern.
      /// </summary>
      Text = 1,
      /// <summary>
      /// An image tag is constructed either by an image region or a pattern
      /// </summary>
      Image = 2,
   }
}
