using System;
using System.Diagnostics.CodeAnalysis;

namespace Alnonex.Taldetro.Classification
{
    /// <summary>
    /// This interface adds functionality for custom event methods before and after the page classification process.
    /// </summary>
    public interface IPageClassificationEvents
    {
        /// <summary>
        /// Called on classification system initialization only once
        /// </summary>
        /// <param name="parameters">parameters used for initialization</param>
        void Initialize(String parameters);

        /// <summary>
        /// Called before classification process, document wide
        /// </summary>
        /// <param name="doc">instance of the currently processed document</param>
        /// <param name="pageIndex">index of the currently processed page</param>
        /// <param name="arg">event arguments containing information and controlling method for the classification process</param>
        void BeforePageClassification(Document doc, int pageIndex, ClassificationEventArg arg);

        /// <summary>
        /// Called after classification process, document wide
        /// </summary>
        /// <param name="doc">instance of the currently processed document</param>
        /// <param name="pageIndex">index of the currently processed page</param>
        /// <param name="arg">event arguments containing information about the classification process</param>
        void AfterPageClassification(Document doc, int pageIndex, ClassificationEventArg arg);
    }
}
