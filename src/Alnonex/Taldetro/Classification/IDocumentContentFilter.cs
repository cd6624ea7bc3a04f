using System;
using System.Diagnostics.CodeAnalysis;

namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	/// This interface defines the functions to implement provide a content filter to a given classification system.
	/// This is a concept to prevent that e.g. signature area ink used by the writer of a cheque can
	/// affect the classifiers statistical predictions, which are usually built on text feature or image statistics.
	/// So these filters replace content so certain areas are blanked out.
	/// </summary>
	public interface IDocumentContentFilter
	{
		/// <summary>
		/// Returns a filtered text page of the specified TaggedTrainingDocument using the inner ground truth information to apply a filter area specific content filter.
		/// This filter can, for example, blank signature areas etc; To achieve this, at the moment an OCRDocument is required within the TaggedTrainingDocument.
		/// </summary>
		/// <param name="doc">TaggedTrainingDocument: Must contain an OCRDocument. OCRDocument must contain text page to filter.</param>
		/// <param name="pageIndex">page number of the page to filter</param>
		/// <returns>The content-filtered text page as String.</returns>
		String FilterPageText(TaggedTrainingDocument doc, int pageIndex);

		/// <summary>
		/// Returns a filtered image page of the specified TaggedTrainingDocument using the inner ground truth information to apply a filter area specific content filter.
		/// This filter can, for example, blank signature areas etc; To achieve this, at the moment an OCRDocument or an ImageDocument
		/// is required within the TaggedTrainingDocument.
		/// </summary>
		/// <param name="doc">TaggedTrainingDocument: Must contain an OCRDocument and/or ImageDocument. An ImageDocument must contain an image page to filter.</param>
		/// <param name="pageIndex">page number of the page to filter</param>
		/// <returns>The content-filtered image page as Alnonex.Taldetro.Image.</returns>
		Alnonex.Taldetro.Image FilterPageImage(TaggedTrainingDocument doc, int pageIndex);
	}
}
