using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using Alnonex.Gavia.Annotation;

namespace Alnonex.Gavia
{
	/// <summary>
	///  Simple class for entity, consisting of entityText
	///  and locations where that text appears in the document
	/// </summary>
	public class Entity
	{
		#region ConstructorsAndData
		/// <summary>
		/// The read-only wrappers are views over the private lists, so every change made through
		/// AddLocation or AddRoleMatch shows up in Locations and RoleMatches.
		/// </summary>
		public Entity()
		{
			_isConfirmed = false;
			_locations = new ObservableCollection<EntityLocation>();
			_readOnlyLocations = new ReadOnlyObservableCollection<EntityLocation>(_locations);
			_roleMatches = new ObservableCollection<EntityRoleMatch>();
			_readonlyRoleMatches = new ReadOnlyObservableCollection<EntityRoleMatch>(_roleMatches);
		}

		/// <summary>
		/// Expects the reader on the entity's start element. Returns once the end element with the
		/// same name is read, and throws XmlException if the input ends first.
		/// </summary>
		internal Entity(XmlTextReader reader, EntityCategory ownerCategory, Document ownerDocument)
			: this()
		{
			string nodeName = reader.Name;
			_ownerCategory = ownerCategory;

			// Parse the attributes of the current node
			bool exitNode = reader.MoveToFirstAttribute();
			// Unknown attributes are skipped. A "conf" value that does not parse as a double makes
			// ReadContentAsDouble throw.
			while (exitNode)
			{
				switch (reader.Name)
				{
					case XML_ATTRIBUTE_EXTERNAL_ID:
						_externalID = reader.ReadContentAsString();
						break;
					case XML_ATTRIBUTE_TEXT:
						_entityText = reader.ReadContentAsString();
						break;
					case XML_ATTRIBUTE_CONFIRMED:
						// ReadContentAsBoolean accepts "1"/"0" as well as "true"/"false", so the
						// "1"/"0" that internalSave writes reads back correctly.
						_isConfirmed = reader.ReadContentAsBoolean();
						break;
					case XML_ATTRIBUTE_CONFIDENCE:
						_confidence = reader.ReadContentAsDouble();
						break;
					default:
						// do nothing
						break;
				}
				exitNode = reader.MoveToNextAttribute();
			}

			// End the attribute list, and move to the sub-content of the node
			reader.MoveToElement();

			// Process the subnodes of the current node for sub-information
			if (!reader.IsEmptyElement)
			{
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							switch (reader.Name)
							{
								case XML_ELEMENT_LOCATIONS:													
									EntityLocation.internalLoadLocations(_locations, reader, ownerDocument, null);
									break;
								case XML_ELEMENT_ROLEMATCHES:
									EntityRoleMatch.internalLoadRoleMatches(_roleMatches, reader);
									break;
								// The subfield list only exists when a Subfields element is
								// present, which keeps HasSubfields false for entities saved
								// without one.
								case XML_ELEMENT_SUBFIELDS:
									_subfields = new List<EntitySubField>();
									EntitySubField.internalLoadSubfields(_subfields, reader, this, ownerDocument);
									break;
								default:
									// do nothing
									break;
							}
							break;

						case XmlNodeType.EndElement:
							if (reader.Name == nodeName)
							{
								return;
							}
							break;

						default:
							// ignore unexpected notes
							break;
					} // end switch
				} // end while

				// didn't find the end node
				throw new XmlException(String.Format("Missing XML end node for node '{0}'", nodeName));
			}
		}
		#endregion ConstructorsAndData

		#region Properties
		/// <summary>
		/// The raw value of the entity.
		/// E.g. "Value: $200 Dollars" -> "$200"
		/// </summary>
		public string Text
		{
			get
			{
				return _entityText;
			}
			set
			{
				_entityText = value;
			}
		}

		public string ExternalID
		{
			get
			{
				return _externalID;
			}
			set
			{
				_externalID = value;
			}
		}

		/// <summary>
		/// Back link to the owning category object
		/// </summary>
		public EntityCategory OwnerCategory
		{
			get
			{
				return _ownerCategory;
			}
			set
			{
				_ownerCategory = value;
			}
		}

		/// <summary>
		/// The set of locations (in the document) where this entity was located
		/// </summary>
		public ReadOnlyObservableCollection<EntityLocation> Locations
		{
			get
			{
				return _readOnlyLocations;
			}
		}
		
		/// <summary>
		/// The set of role matches of this entity
		/// </summary>
		public ReadOnlyObservableCollection<EntityRoleMatch> RoleMatches
		{
			get
			{
				return _readonlyRoleMatches;
			}
		}
		
		/// <summary>
		/// The confirmation status of the entity.
		/// </summary>
		public bool IsConfirmed
		{
			get
			{
				return _isConfirmed;
			}
			set
			{
				_isConfirmed = value;
			}
		}
		
		/// <summary>
		/// Confidences in the range of [0.0->1.0]
		/// </summary>
		public double Confidence
		{
			get
			{
				return _confidence;
			}
			set
			{
				_confidence = value;
			}
		}

		/// <summary>
		/// Indicates whether the entity has subfields.
		/// </summary>
		public bool HasSubfields
		{
			get
			{
				// A null list means "no subfields". InitializeSubfields never leaves an empty
				// list, but a loaded empty Subfields element can.
				return (null != _subfields);
			}
		}

		/// <summary>
		/// Collection of subfields of the entity.
		/// If the entity doesn't have subfields (<see cref="HasSubfields"/> property returns false) the collection is null.
		/// </summary>
		public IList<EntitySubField> SubFields
		{
			get
			{
				return _subfields;
			}
		}
		#endregion Properties

		#region Methods
		/// <summary>
		/// Remove the location
		/// </summary>
		/// <param name="location"></param>
		public void RemoveLocation(EntityLocation location)
		{
			if (_locations.Contains(location))
			{
				_locations.Remove(location);
			}
		}

		/// <summary>
		/// Insert the location
		/// </summary>
		/// <param name="location"></param>
		public void AddLocation(EntityLocation location)
		{
			if (!_locations.Contains(location))
			{
				_locations.Add(location);
			}
		}

		/// <summary>
		/// Keeps at most one match per role schema: any earlier match with the same RoleSchema is
		/// replaced, and the new one goes to the end.
		/// </summary>
		public void AddRoleMatch(EntityRoleMatch roleMatch)
		{
			if (roleMatch == null)
				throw new ArgumentNullException("roleMatch");

			string roleSchemaToAdd = roleMatch.RoleSchema;

			// remove any previous instances
			for (int i = _roleMatches.Count - 1; i >= 0; i--)
			{
				if (_roleMatches[i].RoleSchema == roleSchemaToAdd)
					_roleMatches.RemoveAt(i);
			}

			_roleMatches.Add(roleMatch);
		}

		public bool HasRoleMatch(string roleSchemaName)
		{
			EntityRoleMatch roleMatch = _roleMatches.FirstOrDefault(rm => rm.RoleSchema == roleSchemaName);

			return (null != roleMatch);
		}

		public void ClearRoleMatches()
		{
			_roleMatches.Clear();
		}

		/// <summary>
		/// Initializes subfields of <c>this</c> entity.
		/// </summary>
		/// <param name="subfieldNames">Names of subfields to be initialized.</param>
		public void InitializeSubfields(IList<string> subfieldNames)
		{
			// An empty list is rejected with the same ArgumentNullException as a null one. Any
			// existing subfields are replaced.
			if ((null == subfieldNames) || (0 == subfieldNames.Count))
			{
				throw new ArgumentNullException("subfieldNames");
			}

			// check for duplicate subfield names
			HashSet<string> hashSet = new HashSet<string>();

			// The list is assigned before the names are validated. If a later name throws, the
			// entity is left with only the subfields added before it.
			_subfields = new List<EntitySubField>(subfieldNames.Count);

			foreach (string subfieldName in subfieldNames)
			{
				if (string.IsNullOrEmpty(subfieldName))
				{
					throw new ArgumentException("Empty subfield names are not allowed.");
				}

				if (hashSet.Contains(subfieldName))
				{
					throw new ArgumentException(string.Format("Duplicate subfield names are not allowed: {0}.", subfieldName));
				}

				hashSet.Add(subfieldName);

				_subfields.Add(new EntitySubField(this, subfieldName));
			}
		}

		/// <summary>
		/// Gets the subfield by the specified name.
		/// </summary>
		/// <param name="subfieldName">Name of the subfield.</param>
		/// <returns></returns>
		public EntitySubField GetSubfieldByName(string subfieldName)
		{
			// With no subfields this returns null even for an empty name; the argument check
			// applies only when subfields exist.
			if (null == _subfields)
			{
				return null;
			}

			if (string.IsNullOrEmpty(subfieldName))
			{
				throw new ArgumentNullException("subfieldName");
			}

			EntitySubField subfield = _subfields.FirstOrDefault((sf) => { return (sf.Name == subfieldName); });

			return subfield;
		}

		/// <summary>
		/// Converts this object and all subobjects into the corresponding field-related structures 
		/// for use in persisting fields against the Document Repository schema. The resulting object
		/// is a copy of the original and is not linked in any way.
		/// </summary>
		/// <returns></returns>
		public Field CopyIntoField()
		{
			Field newField = new Field();

			// set its basic properties
			newField.Text = this.Text;
			newField.Confidence = this.Confidence;
			newField.ExternalID = this.ExternalID;
			// OwnerCategory must be set, because the category name is read directly from it.
			newField.SourceEntityType = this.OwnerCategory.CategoryName;

			// load up the locaitions
			foreach (EntityLocation oldLocation in this.Locations)
			{
				// copy the object
				EntityLocation newLocation = oldLocation.Clone();

				// put it on the new
				newField.AddLocation(newLocation);
			}

			// load up the subfields
			if (this.HasSubfields)
			{
				// create the subfield structure
				List<string>	subfieldNames = new List<string>();
				foreach (EntitySubField subfield in this.SubFields)
				{
					subfieldNames.Add(subfield.Name);
				}
				newField.InitializeSubfields(subfieldNames);

				// move the subfield content into the structure
				for (int subfieldIndex = 0; subfieldIndex < this.SubFields.Count; subfieldIndex++)
				{
					this.SubFields[subfieldIndex].CopyTo(newField.Subfields[subfieldIndex]);
				}
			}

			// load up the role matches
			foreach (EntityRoleMatch oldRoleMatch in this._roleMatches)
			{
				EntityRoleMatch newRoleMatch = oldRoleMatch.Clone();

				newField.AddRoleMatch(newRoleMatch);
			}

			return newField;
		}
		#endregion Methods

		#region XmlPersistence
		/// <summary>
		/// Saves the current instance to the provided XML stream
		/// </summary>
		/// <param name="writer">XML stream to be written to</param>
		internal void internalSave(XmlTextWriter writer)
		{
			writer.WriteStartElement(XML_ELEMENT_ENTITY);

			// An entity is written as attributes plus optional Locations, RoleMatches and
			// Subfields children. This matches what the XML constructor reads.
			writer.WriteAttributeString(XML_ATTRIBUTE_EXTERNAL_ID, _externalID);
			writer.WriteAttributeString(XML_ATTRIBUTE_TEXT, _entityText);
			writer.WriteAttributeString(XML_ATTRIBUTE_CONFIRMED, _isConfirmed ? "1" : "0");
			// A confidence of zero or below is not written, so it reloads as 0. "F4" with the
			// invariant culture always uses '.' and four decimals, e.g. 0.123456 -> "0.1235".
			if (_confidence > 0)
			{
				writer.WriteAttributeString(XML_ATTRIBUTE_CONFIDENCE, _confidence.ToString("F4", CultureInfo.InvariantCulture));
			}
			// No XML_ATTRIBUTE_ROLE saving currently done

			// save the locations
			if (_locations.Count > 0)
			{
				writer.WriteStartElement(XML_ELEMENT_LOCATIONS);
				foreach (EntityLocation location in _locations)
				{
					location.internalSave(writer);
				}
				writer.WriteEndElement();
			}

			// save the rolematches
			if (_roleMatches.Count > 0)
			{
				writer.WriteStartElement(XML_ELEMENT_ROLEMATCHES);
				foreach (EntityRoleMatch roleMatch in _roleMatches)
				{
					roleMatch.internalSave(writer);
				}
				writer.WriteEndElement();
			}

			// save the subfields
			if (HasSubfields)
			{
				writer.WriteStartElement(XML_ELEMENT_SUBFIELDS);
				foreach (EntitySubField subfield in _subfields)
				{
					subfield.internalSave(writer);
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}
		#endregion XmlPersistence

		#region PrivateConstants
		internal const string XML_ELEMENT_ENTITY = "Entity";
		private const string XML_ATTRIBUTE_TEXT = "text";
		private const string XML_ATTRIBUTE_EXTERNAL_ID = "extID";
		private const string XML_ATTRIBUTE_CONFIRMED = "confirmed";
		private const string XML_ATTRIBUTE_ROLE = "role";
		private const string XML_ATTRIBUTE_CONFIDENCE = "conf";
		private const string XML_ELEMENT_LOCATIONS = "Locations";
		internal const string XML_ELEMENT_ROLEMATCHES = "RoleMatches";
		private const string XML_ELEMENT_SUBFIELDS = "Subfields";
		#endregion PrivateConstants

		#region PrivateData
		private string _entityText;
		private string _externalID;
		private bool _isConfirmed;
		private EntityCategory _ownerCategory;
		private double _confidence;
		private ObservableCollection<EntityLocation> _locations;
		private ReadOnlyObservableCollection<EntityLocation> _readOnlyLocations;
		private ObservableCollection<EntityRoleMatch> _roleMatches;
		private ReadOnlyObservableCollection<EntityRoleMatch> _readonlyRoleMatches;

		private List<EntitySubField> _subfields;
		#endregion PrivateData
	}
}
