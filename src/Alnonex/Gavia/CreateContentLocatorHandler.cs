using System;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Delegate CreateContentLocatorHandler.
    /// </summary>
    public delegate IContentLocatorMethod CreateContentLocatorHandler();
}
