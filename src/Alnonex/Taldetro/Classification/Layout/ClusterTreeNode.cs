using System.Collections.Generic;
using System.IO;
using Alnonex.Taldetro.ImageProcessing;
using Taldetro.Classification.Layout.Properties;

namespace Alnonex.Taldetro.Classification.Layout
{
  ///<summary>
  /// Represents a node in the tree of cluster (first classification module algorithm) thumbnails.
  /// Upon its construction, an instance can be optionally initialized from a stream (file).
  ///</summary>
  public class ClusterTreeNode
  {
   ///<summary> The module's current version - for saving and loading tree object from a stream (file) </summary>
    public const int CurrentStorageVersion = 1; //!!! this version must be changed at every storage (serialization) structure change 

    ///<summary>
    /// Constructor.
    ///</summary>
    public ClusterTreeNode()
    {
      Children = new List<ClusterTreeNode>();
    }

    ///<summary>
    /// Constructor.
    ///</summary>
    ///<param name="reader">Memory reader to initialize the instance from</param>
    ///<param name="clusterTreeNodeVersion">Version of the layout classification tree node</param>
    ///<param name="clusterThumbnailVersion">Version of the layout classification cluster (node) thumbnail</param>
    public ClusterTreeNode(BinaryReader reader, int clusterTreeNodeVersion, int clusterThumbnailVersion)
    {
      // The list must exist before Load, which appends the loaded children to it.
      Children = new List<ClusterTreeNode>();
      Load(reader, clusterTreeNodeVersion, clusterThumbnailVersion);
    }

    ///<summary>
    /// Gets or sets the parent node for this node.
    ///</summary>
    public ClusterTreeNode Parent { get; set; }
    ///<summary>
    /// Gets the child nodes of this node.
    ///</summary>
    public List<ClusterTreeNode> Children { get; private set; }

    ///<summary>
    /// Gets or sets the cluster's thumbnail image container.
    ///</summary>
    public ClusterThumbnail NodeThumbnail { get; set; }

    ///<summary>
    /// Adds a node to the list of its children.
    ///</summary>
    ///<param name="childNode">New child node</param>
    public void AddChildNode(ClusterTreeNode childNode)
    {
      childNode.Parent = this;
      Children.Add(childNode);
    }

    ///<summary>
    /// Saves the current instance to memory.
    ///</summary>
    ///<param name="writer">Memory writer to write thumbnails and tree node structure</param>
    public void Save(BinaryWriter writer)
    {
      // NodeThumbnail must be set before saving; every node in the subtree writes one.
      NodeThumbnail.Save(writer);
      var childrenCount = 0;
      if (Children != null)
      {
        childrenCount = Children.Count;
      }
      // The stored layout is pre-order: a node's thumbnail, an Int32 child count, then each child
      // subtree in turn. Load reads the fields in exactly this order.
      writer.Write(childrenCount);
      for (var i = 0; i < childrenCount; i++)
      {
        Children[i].Save(writer);
      }
    }

    ///<summary>
    /// Initializes the instance from memory (stream), recursively.
    ///</summary>
    ///<param name="reader">Memory reader to read layout classification tree nodes and cluster thumbnails from</param>
    ///<param name="clusterTreeNodeVersion">Version of the layout classification tree node</param>
    ///<param name="clusterThumbnailVersion">Version of the cluster thumbnail to load in the layout classification tree node</param>
    private void Load(BinaryReader reader, int clusterTreeNodeVersion, int clusterThumbnailVersion)
    {
      // Only versions newer than this module are rejected; older ones are read with the same
      // layout.
      if (clusterTreeNodeVersion > CurrentStorageVersion)
      {
        throw new System.Exception(global::Taldetro.Classification.Layout.Properties.Resources.ClusterTreeNode_Load_Error_Version);
      }
      NodeThumbnail = new ClusterThumbnail(reader, clusterThumbnailVersion);

      var childrenCount = 0;
      childrenCount = reader.ReadInt32();
      // A negative count can only come from damaged data. Zero makes this node a leaf.
      if (childrenCount < 0)
      {
        throw new System.Exception(global::Taldetro.Classification.Layout.Properties.Resources.ClusterTreeNode_Load_Error_Data);
      }
      for (var i = 0; i < childrenCount; i++)
      {
        // Parent is assigned only after the child's constructor returns, so it is still null while
        // that child and its subtree are being loaded. Every level reuses the same two versions.
        var child = new ClusterTreeNode(reader, clusterTreeNodeVersion, clusterThumbnailVersion) { Parent = this };
        Children.Add(child);
      }
    }
  }
}
