using System;

namespace Alnonex.Taldetro.Classification.Layout
{
    /// <summary>
    /// Enum contains predefined document layouts.
    /// </summary>
    public enum DocumentLayout
    {
        /// <summary>
        /// Members take implicit values 0, 1, 2, so reordering or inserting changes their numbers.
        /// </summary>
        Form,
        Invoice,
        IDCard
    }
}
