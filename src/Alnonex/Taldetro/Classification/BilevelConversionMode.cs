namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// How an encoder converts an image to two gray levels (value of ImageFilterProperty.BilevelConversionMode).
   /// </summary>
   public enum BilevelConversionMode
   {
      /// <summary>
      /// Dithering by error diffusion.
      /// </summary>
      ErrorDiffusion
   }
}
