namespace Alnonex.Gavia
{
    /// <summary>
    /// The feature licences the locators activate on their Taldetro classification projects
    /// (FormsRegistration passes 1 for the "Gavia Zone Locator" layout licence, ParagraphLocator 2 for the content classifier).
    /// </summary>
    internal enum EFEATURE_LICENSE
    {
        /// <summary>
        /// The explicit value is the licence number itself, so it must not be renumbered.
        /// </summary>
        FEATURE_LICENSE_LAYOUT = 1
    }
}
