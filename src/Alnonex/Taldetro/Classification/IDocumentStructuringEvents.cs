using System;
using System.Diagnostics.CodeAnalysis;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// This interface adds functionality for custom methods to be called after the page split
    /// and before and after classification is performed for a page during the structuring process.
    /// </summary>
    public interface IDocumentStructuringEvents
    {
        /// <summary>
        /// Called on classification system initialization only once.
        /// </summary>
        /// <param name="parameters">parameters used for initialization</param>
        void Initialize(String parameters);

        /// <summary>
        /// Called after the page split, document wide.
        /// </summary>
        /// <param name="doc">instance of the currently processed document</param>
        /// <param name="pageIndex">index of the page preceeding the current split location</param>
        /// <param name="arg">event arguments containing information and controlling method for the split process</param>
        void AfterPageSplit(Document doc, Int32 pageIndex, PageSplitEventArg arg);

        /// <summary>
        /// Called for each page before classification package within structuring.
        /// </summary>
        /// <param name="doc">instance of the currently processed document</param>
        /// <param name="pageIndex">index of the currently processed page</param>
        /// <param name="arg">event arguments containing information and controlling method for the classification within the structuring process</param>
        void BeforePageClassification(Document doc, int pageIndex, ClassificationStructuringEventArg arg);

        /// <summary>
        /// Called for each page after classification package within structuring.
        /// </summary>
        /// <param name="doc">instance of the currently processed document</param>
        /// <param name="pageIndex">index of the currently processed page</param>
        /// <param name="arg">event arguments containing information about the classification within the structuring process</param>
        void AfterPageClassification(Document doc, int pageIndex, ClassificationStructuringEventArg arg);
    }
}
