namespace Alnonex.Gavia
{
  /// <summary>
  /// Contains all customizable information for an entity.
  /// </summary>
  public class RoleData
  {
    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    /// <value>The name.</value>
    public string Name
    {
      // There is no constructor, so Name starts null and ID starts 0 until set.
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the ID.
    /// </summary>
    /// <value>The ID.</value>
    public int ID
    {
      get;
      set;
    }
  }
}
