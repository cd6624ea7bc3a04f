namespace Alnonex.Gavia
{
    /// <summary>
    /// Helper class responsible for registering all known built-in methods at startup
    /// </summary>
    public static class MethodRegistryHelper
    {
        /// <summary>
        /// Registers all known methods
        /// </summary>
        public static void RegisterAll()
        {
            // Each built-in locator must be listed here to be registered; the calls run in this
            // fixed order.
            FormatLocator.Register();
            DictionaryLocator.Register();
            TrainableFieldLocator.Register();
            CompoundLocator.Register();
            ParagraphLocator.Register();
            AddressLocator.Register();
            ZoneLocator.Register();
            OMRLocator.Register();
        }
    }
    
}
