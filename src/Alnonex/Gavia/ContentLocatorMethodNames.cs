/*
 * Pairs a content locator's registry key with its display name; MethodFactory records one when a
 * locator factory is registered.
 */
namespace Alnonex.Gavia
{
  public class ContentLocatorMethodNames
  {
    public string InternalName { get; set; }
    public string DisplayName { get; set; }

    /// <summary>
    /// Stores both strings as given, without null or empty checks.
    /// </summary>
    public ContentLocatorMethodNames(string internalName, string displayName)
    {
      InternalName = internalName;
      DisplayName = displayName;
    }
  }
}
