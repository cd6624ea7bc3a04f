namespace Alnonex.Gavia
{
	using System.Collections.Generic;
	using Taldetro.Classification;


	/// <summary>
	/// Represents a collection of training layout pages for a specific document type.
	/// </summary>
	internal class TrainingLayoutCluster
	{
		/// <summary>
		/// The list reference is stored as given, so later changes by the caller show up in Pages.
		/// </summary>
		public TrainingLayoutCluster(int classificationID, List<TrainingLayoutPage> pages)
		{
			ClassificationID = classificationID;
			Pages = pages;
		}


		public List<TrainingLayoutPage> Pages
		{
			get;
			private set;
		}


		public int ClassificationID
		{
			get;
			private set;
		}
	}
}
