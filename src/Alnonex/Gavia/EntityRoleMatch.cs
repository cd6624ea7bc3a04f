using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using Alnonex.Gavia;

namespace Alnonex.Gavia
{
  /// <summary>
  /// Information about a role match for an entity instance, storing information about what the entity was considered to resolve to
  /// </summary>
  public class EntityRoleMatch
  {
    private string _roleSchema;
    private string _roleName;
    private int _roleID;
    private double _confidence;

    /// <summary>
    /// These names form the saved XML format. Renaming one makes previously saved role matches
    /// unreadable.
    /// </summary>
    private const string XML_ELEMENT_ROLEMATCH = "RoleMatch";
    private const string XML_ATTRIBUTE_ROLEDEF = "RoleDef";
    private const string XML_ATTRIBUTE_ROLENAME = "RoleName";
    private const string XML_ATTRIBUTE_ROLEID = "ID";
    private const string XML_ATTRIBUTE_CONFIDENCE = "Conf";

    /// <summary>
    /// Creates a role match with a specific role schema
    /// </summary>
    /// <param name="roleSchemaName">The role schema to use in this role match</param>
    public EntityRoleMatch(string roleSchemaName)
    {
      _roleSchema = roleSchemaName;
      _confidence = 0;
    }

    /// <summary>
    /// Creates a role match from a reader
    /// </summary>
    /// <param name="reader"></param>
    private EntityRoleMatch(XmlReader reader)
    {
      // The reader must be on a RoleMatch element. Unknown attributes are ignored, and any missing
      // attribute keeps its default: null, 0 or 0.
      string ownerNodeName = reader.Name;
      bool hasNextAttribute = false;

      // Iterate through all attributes and set properties accordingly
      hasNextAttribute = reader.MoveToFirstAttribute();
      while (hasNextAttribute)
      {
        switch (reader.Name)
        {
          case XML_ATTRIBUTE_ROLEDEF:
            _roleSchema = reader.ReadContentAsString();
            break;
          case XML_ATTRIBUTE_ROLENAME:
            _roleName = reader.ReadContentAsString();
            break;
          case XML_ATTRIBUTE_ROLEID:
            _roleID = reader.ReadContentAsInt();
            break;
          case XML_ATTRIBUTE_CONFIDENCE:
            _confidence = reader.ReadContentAsDouble();
            break;
        }
        hasNextAttribute = reader.MoveToNextAttribute();
      }
      reader.MoveToElement();

      // An empty element is finished here. Otherwise its child content is skipped until the end
      // tag with the same name. Reaching the end of the stream first throws.
      if (!reader.IsEmptyElement)
      {
        bool hasNext = true;
        while (hasNext)
        {
          hasNext = reader.Read();
          switch (reader.NodeType)
          {
            // Exit function when the end element is found for the owner element
            case XmlNodeType.EndElement:
              if (reader.Name == ownerNodeName)
                return;
              break;
          }
        }
        throw new XmlException(string.Format("Missing XML end node for node '{0}'", ownerNodeName));
      }
    }

    /// <summary>
    /// The role schema this match was from
    /// </summary>
    public string RoleSchema { get { return _roleSchema; } private set { _roleSchema = value; } }

    /// <summary>
    /// The role that was matched or will be matched
    /// </summary>
    public string RoleName { get { return _roleName; } set { _roleName = value; } }

    /// <summary>
    /// The ID of the role that was matched, or will be matched
    /// </summary>
    public int RoleID { get { return _roleID; } set { _roleID = value; } }

    /// <summary>
    /// The confidence level of the match ranging from 0 (no confidence) to 1 (base certainty)
    /// </summary>
    public double Confidence { get { return _confidence; } set { _confidence = value; } }

    /// <summary>
    /// Internal use, do not use!
    /// </summary>
    /// <param name="writer"></param>
    internal void internalSave(XmlTextWriter writer)
    {
      writer.WriteStartElement(XML_ELEMENT_ROLEMATCH);
      writer.WriteAttributeString(XML_ATTRIBUTE_ROLEDEF, _roleSchema);
      writer.WriteAttributeString(XML_ATTRIBUTE_ROLENAME, _roleName);
      writer.WriteAttributeString(XML_ATTRIBUTE_ROLEID, _roleID.ToString());
      // A confidence of zero or below is not written, and loading then leaves it at 0. F4 keeps
      // four decimals, so 0.123456 is saved as "0.1235".
      if (_confidence > 0)
        writer.WriteAttributeString(XML_ATTRIBUTE_CONFIDENCE, _confidence.ToString("F4", CultureInfo.InvariantCulture));
      writer.WriteEndElement();
    }

    /// <summary>
    /// Internal use, do not use!
    /// </summary>
    /// <param name="roleMatches"></param>
    /// <param name="reader"></param>
    internal static void internalLoadRoleMatches(ObservableCollection<EntityRoleMatch> roleMatches, XmlTextReader reader)
    {
      // The reader must be on the container element. Each RoleMatch constructor reads through its
      // own end tag, so that end tag is not mistaken for the container's. Other child elements are
      // skipped.
      string ownerNodeName = reader.Name;
      if (!reader.IsEmptyElement)
      {
        bool hasNext = true;
        while (hasNext)
        {
          hasNext = reader.Read();
          switch (reader.NodeType)
          {
            // Add new role match when starting a role match element
            case XmlNodeType.Element:
              string elementName = reader.Name;
              switch (elementName)
              {
                case XML_ELEMENT_ROLEMATCH:
                  EntityRoleMatch newRoleMatch = new EntityRoleMatch(reader);
                  roleMatches.Add(newRoleMatch);
                  break;
              }
              break;

            // Exit function when the end element is found for the owner element
            case XmlNodeType.EndElement:
              if (reader.Name == ownerNodeName)
                return;
              break;
          }
        }
        throw new XmlException(string.Format("Missing XML end node for node '{0}'", ownerNodeName));
      }
    }

    /// <summary>
    /// Creates a clone of this instance
    /// </summary>
    /// <returns>a new instance with the role schema, role ID and role name of this instance</returns>
    internal EntityRoleMatch Clone()
    {
      // Confidence is not copied, so a clone always starts at 0.
      return new EntityRoleMatch(_roleSchema)
      {
        RoleID = RoleID,
        RoleName = RoleName
      };
    }
  }
}
