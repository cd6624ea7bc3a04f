namespace Alnonex.Gavia
{
  /// <summary>
  /// KBSubfield class which represent the subfields defined in a configuration.
  /// </summary>
  public class KBSubfield
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="KBSubfield"/> class.
    /// </summary>
    public KBSubfield()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="KBSubfield"/> class.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="id">The id.</param>
    public KBSubfield(string name, int id)
    {
      // Neither value is checked, so a null name or any ID is stored as given.
      Name = name;
      // The parameterless constructor leaves Name null and ID 0 until a caller sets them.
      ID = id;
    }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    /// <value>The name.</value>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the id.
    /// </summary>
    /// <value>The id.</value>
    public int ID { get; set; }
  }
}
