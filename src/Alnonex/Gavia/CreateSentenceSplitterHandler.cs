namespace Alnonex.Gavia
{
    /// <summary>
    /// Defines the create sentence splitter method signature.
    /// </summary>
    public delegate ISentenceSplitter CreateSentenceSplitterHandler();
}
