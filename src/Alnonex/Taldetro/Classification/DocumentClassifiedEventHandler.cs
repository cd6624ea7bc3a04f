using System;

namespace Alnonex.Taldetro.Classification {
    /// <summary>
    /// Handler that classification modules may support to signal progress if asynchronous methods where used.
    /// </summary>
    public delegate void DocumentClassifiedEventHandler(Object sender, DocumentClassifiedEventArgs e);

}
