using System;

namespace Alnonex.Gavia
{
    /// <summary>
    /// Delegate CreatePOSTaggerHandler.
    /// </summary>
    public delegate IPOSTagger CreatePOSTaggerHandler();
}
