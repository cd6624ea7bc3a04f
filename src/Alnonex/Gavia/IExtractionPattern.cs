using System;
using System.IO;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Interface IExtractionPattern.
    /// </summary>
    public interface IExtractionPattern
    {
        /// <summary>
        /// Gets the hash code.
        /// </summary>
        /// <value>The hash code.</value>
        long HashCode { get; }

        /// <summary>
        /// Gets or sets the KBID.
        /// </summary>
        /// <value>The KBID.</value>
        int KBID { get; set; }

        /// <summary>
        /// Gets or sets the training reference count.
        /// </summary>
        /// <value>The training reference count.</value>
        int TrainingReferenceCount { get; set; }

        /// <summary>
        /// Gets or sets the usage reference count.
        /// </summary>
        /// <value>The usage reference count.</value>
        int UsageReferenceCount { get; set; }

        /// <summary>
        /// Gets or sets the training conflict level.
        /// </summary>
        /// <value>The training conflict level.</value>
        int TrainingConflictLevel { get; set; }

        /// <summary>
        /// Gets or sets the usage conflict count.
        /// </summary>
        /// <value>The usage conflict count.</value>
        int UsageConflictCount { get; set; }

        /// <summary>
        /// Gets or sets the date created.
        /// </summary>
        /// <value>The date created.</value>
        DateTime DateCreated { get; set; }

        /// <summary>
        /// Gets or sets the date last used.
        /// </summary>
        /// <value>The date last used.</value>
        DateTime DateLastUsed { get; set; }

        /// <summary>
        /// Only saving is declared here. Loading goes through
        /// IKnowledgeBaseMethod.LoadExtractionPattern, which takes a BinaryReader and a version
        /// number. HashCode is a long, separate from object.GetHashCode, which returns int, so the
        /// two are not interchangeable.
        /// </summary>
        void Save(BinaryWriter binWriter);
    }
}
