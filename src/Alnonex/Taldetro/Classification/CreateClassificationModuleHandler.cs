namespace Alnonex.Taldetro.Classification {
    /// <summary>
    /// Handler that creates a new, empty classification module.
    /// </summary>
    /// <param name="projectCallback">The project callback the new module reports to</param>
    /// <returns>A new <see cref="IClassificationModule"/>.</returns>
    public delegate IClassificationModule CreateClassificationModuleHandler(
        IClassificationModuleCallback projectCallback);

}
