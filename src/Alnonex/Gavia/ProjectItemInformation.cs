namespace Alnonex.Gavia
{
  /// <summary>
  /// The Information about what is changed in a project.
  /// </summary>
  public class ProjectItemInformation
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="ProjectItemInformation"/> class. Used for renaming things.
    /// </summary>
    /// <param name="oldName">The old name.</param>
    /// <param name="newName">The new name.</param>
    public ProjectItemInformation(string oldName, string newName)
    {
      // This rename form sets no parent, so ParentName stays null and both indexes stay 0.
      OldItemName = oldName;
      NewItemName = newName;
      ChangeAction = ProjectChangeAction.Rename;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ProjectItemInformation"/> class. Used for renaming things.
    /// </summary>
    /// <param name="oldName">The old name.</param>
    /// <param name="newName">The new name.</param>
    /// <param name="parentName">Name of the parent.</param>
    public ProjectItemInformation(string oldName, string newName, string parentName)
    {
      OldItemName = oldName;
      NewItemName = newName;
      ParentName = parentName;
      // ChangeAction is fixed to Rename. Only the name fields and ParentName carry meaning, and
      // OldIndex and NewIndex remain 0.
      ChangeAction = ProjectChangeAction.Rename;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ProjectItemInformation"/> class.
    /// </summary>
    /// <param name="oldName">The old name.</param>
    /// <param name="newName">The new name.</param>
    /// <param name="parentName">Name of the parent.</param>
    /// <param name="sourceItem">The source item.</param>
    /// <param name="changeAction">The change action.</param>
    public ProjectItemInformation(string oldName, string newName, string parentName, object sourceItem, ProjectChangeAction changeAction)
    {
      OldItemName = oldName;
      NewItemName = newName;
      ParentName = parentName;
      SourceItem = sourceItem;
      // This is the only constructor that takes ChangeAction from the caller; nothing checks that
      // the supplied names or item fit that action.
      ChangeAction = changeAction;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ProjectItemInformation"/> class. Used for moving things.
    /// </summary>
    /// <param name="oldIndex">The old index.</param>
    /// <param name="newIndex">The new index.</param>
    /// <param name="parentName">Name of the parent.</param>
    /// <param name="sourceItem">The source item.</param>
    public ProjectItemInformation(int oldIndex, int newIndex, string parentName, object sourceItem)
    {
      // This move form leaves OldItemName and NewItemName null, so a consumer must read the
      // indexes whenever ChangeAction is Move. Neither index is range-checked.
      OldIndex = oldIndex;
      NewIndex = newIndex;
      ParentName = parentName;
      SourceItem = sourceItem;
      ChangeAction = ProjectChangeAction.Move;
    }

    /// <summary>
    /// Gets or sets the name of the old item.
    /// </summary>
    /// <value>The name of the old item.</value>
    public string OldItemName
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the name of the new item.
    /// </summary>
    /// <value>The name of the new item.</value>
    public string NewItemName
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the name of the parent.
    /// </summary>
    /// <value>The name of the parent.</value>
    public string ParentName
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the source item object.
    /// </summary>
    /// <value>The source item object.</value>
    public object SourceItem
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the old index.
    /// </summary>
    /// <value>The old index.</value>
    public int OldIndex
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the new index.
    /// </summary>
    /// <value>The new index.</value>
    public int NewIndex
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the change action.
    /// </summary>
    /// <value>The change action.</value>
    public ProjectChangeAction ChangeAction
    {
      // ChangeAction tells a consumer which of the other members were filled. Every setter stays
      // public, so a later assignment can leave the object inconsistent with that action.
      get;
      set;
    }
  }
}
