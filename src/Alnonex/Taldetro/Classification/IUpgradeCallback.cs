namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// Interface for receiving upgrade events
   /// </summary>
   public interface IUpgradeCallback
   {
      /// <summary>
      /// Invoked after an ST document is upgraded
      /// </summary>
      /// <param name="currentIndex">index of the iteration</param>
      /// <param name="totalCount">total number of iterations</param>
      /// <returns>true if the upgrade process should continue, false otherwise</returns>
      bool DocumentUpgraded(int currentIndex, int totalCount);
      /// <summary>
      /// Invoked on upgrade error
      /// </summary>
      /// <param name="filename">file on which the error occurred</param>
      /// <param name="message">error message</param>
      /// <returns>true if the upgrade should continue, false otherwise</returns>
      bool UpgradeError(string filename, string message);
   }
}
