using System;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Delegate CreateNamedEntityTaggerHandler.
    /// </summary>
    public delegate INamedEntityTagger CreateNamedEntityTaggerHandler();
}
