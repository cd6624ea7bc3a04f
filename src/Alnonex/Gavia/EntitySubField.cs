using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;

namespace Alnonex.Gavia
{
  /// <summary>
  /// Represents a subfield of an entity instance.
  /// These are typically fields related to the main text which are extracted from the entity instance.
  /// For example reading address and postcode as separate text fields for the same entity instance.
  /// </summary>
  public class EntitySubField
  {
    /// <summary>
    /// These names form the saved XML format. Renaming one makes previously saved subfields
    /// unreadable.
    /// </summary>
    internal const string XML_ELEMENT_ENTITYSUBFIELD = "Subfield";
    private const string XML_ATTRIBUTE_TEXT = "text";
    private const string XML_ATTRIBUTE_NAME = "name";
    private const string XML_ELEMENT_LOCATIONS = "Locations";

    private Entity _ownerEntity;
    private string _fieldText;
    private string _fieldName;
    private ObservableCollection<EntityLocation> _locations;
    private ReadOnlyObservableCollection<EntityLocation> _readOnlyLocations;

    internal EntitySubField(Entity ownerEntity, string fieldName)
    {
      _ownerEntity = ownerEntity;
      _fieldName = fieldName;
      _locations = new ObservableCollection<EntityLocation>();
      _readOnlyLocations = new ReadOnlyObservableCollection<EntityLocation>(_locations);
    }

    /// <summary>
    /// The reader must be on a Subfield element. Attributes other than name and text are ignored,
    /// and a missing text attribute leaves Text null.
    /// </summary>
    internal EntitySubField(XmlTextReader reader, Entity ownerEntity, Document ownerDocument)
    {
      string ownerNodeName = reader.Name;
      bool hasNextAttribute = false;
      _ownerEntity = ownerEntity;
      _locations = new ObservableCollection<EntityLocation>();
      _readOnlyLocations = new ReadOnlyObservableCollection<EntityLocation>(_locations);

      // Iterate through all attributes and set properties accordingly
      hasNextAttribute = reader.MoveToFirstAttribute();
      while (hasNextAttribute)
      {
        switch (reader.Name)
        {
          case XML_ATTRIBUTE_NAME:
            _fieldName = reader.ReadContentAsString();
            break;
          case XML_ATTRIBUTE_TEXT:
            _fieldText = reader.ReadContentAsString();
            break;
        }
        hasNextAttribute = reader.MoveToNextAttribute();
      }
      reader.MoveToElement();

      if (!reader.IsEmptyElement)
      {
        bool hasNext = true;
        while (hasNext)
        {
          hasNext = reader.Read();
          switch (reader.NodeType)
          {
            // Load the locations when the locations element starts
            case XmlNodeType.Element:
              string elementName = reader.Name;
              switch (elementName)
              {
                case XML_ELEMENT_LOCATIONS:
                  // Locations are loaded straight into the backing collection, so the read-only
                  // view shows them right away.
                  EntityLocation.internalLoadLocations(_locations, reader, ownerDocument, null);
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
        // Reaching the end of the stream before this element's end tag is an error.
        throw new XmlException(string.Format("Missing XML end node for node '{0}'", ownerNodeName));
      }
    }
    /// <summary>
    /// Each Subfield constructor reads through its own end tag, so only the container's end tag
    /// ends this loop. Any other child element is skipped.
    /// </summary>
    internal static void internalLoadSubfields(List<EntitySubField> subfields, XmlTextReader reader, Entity ownerEntity, Document ownerDocument)
    {
      string ownerNodeName = reader.Name;
      if (!reader.IsEmptyElement)
      {
        bool hasNext = true;
        while (hasNext)
        {
          hasNext = reader.Read();
          switch (reader.NodeType)
          {
            // Add new subfield when starting a subfield element
            case XmlNodeType.Element:
              string elementName = reader.Name;
              switch (elementName)
              {
                case XML_ELEMENT_ENTITYSUBFIELD:
                  EntitySubField newSubfield = new EntitySubField(reader, ownerEntity, ownerDocument);
                  subfields.Add(newSubfield);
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
    /// The text of the subfield
    /// </summary>
    public string Text
    {
      get { return _fieldText; }
      set { _fieldText = value; }
    }
    /// <summary>
    /// The name of the subfield
    /// </summary>
    public string Name { get { return _fieldName; } }
    /// <summary>
    /// The entity to which this subfield belongs
    /// </summary>
    public Entity OwnerEntity { get { return _ownerEntity; } }
    /// <summary>
    /// The locations of this subfield, the locations tells where text was found when the entity was extracted.
    /// </summary>
    public ReadOnlyObservableCollection<EntityLocation> Locations { get { return _readOnlyLocations; } }

    /// <summary>
    /// Removes a location from this subfield.
    /// </summary>
    /// <param name="location">The location to remove</param>
    public void RemoveLocation(EntityLocation location)
    {
      // Removing a location that is not present does nothing.
      if (_locations.Contains(location))
      {
        _locations.Remove(location);
      }
    }

    /// <summary>
    /// Adds a location to this specific subfield.
    /// </summary>
    /// <param name="location">The location to add</param>
    public void AddLocation(EntityLocation location)
    {
      // A location already present is not added again, so each location appears at most once under
      // the collection's equality.
      if (!_locations.Contains(location))
      {
        _locations.Add(location);
      }
    }

    /// <summary>
    /// Internal method to save the subfield
    /// </summary>
    /// <param name="writer"></param>
    internal void internalSave(XmlTextWriter writer)
    {
      writer.WriteStartElement(XML_ELEMENT_ENTITYSUBFIELD);
      writer.WriteAttributeString(XML_ATTRIBUTE_TEXT, _fieldText);
      writer.WriteAttributeString(XML_ATTRIBUTE_NAME, _fieldName);
      // An empty Locations element is never written. Loading a subfield without one leaves the
      // collection empty, which matches.
      if (_locations.Count > 0)
      {
        writer.WriteStartElement(XML_ELEMENT_LOCATIONS);
        foreach (EntityLocation location in _locations)
        {
          location.internalSave(writer);
        }
        writer.WriteEndElement();
      }
      writer.WriteEndElement();
    }
    /// <summary>
    /// Internal method to copy the text and clones of the locations into a subfield.
    /// </summary>
    /// <param name="subfield"></param>
    internal void CopyTo(Alnonex.Gavia.Subfield subfield)
    {
      subfield.Text = Text;
      foreach (EntityLocation location in _locations)
      {
        subfield.AddLocation(location.Clone());
      }
    }
  }
}
