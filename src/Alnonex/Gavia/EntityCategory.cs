using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Packaging;
using System.Xml;

namespace Alnonex.Gavia
{
	public class RoleSchemaChangedEventArgs : EventArgs
	{
		public RoleSchemaChangedEventArgs()
			: base()
		{
		}
	}

	/// <summary>
	///  Simple class for a set of entities of a given category
	/// </summary>
	public class EntityCategory
	{
		/// <summary>
		/// Raised only by SetRoleSchemaNames.
		/// </summary>
		public event EventHandler<RoleSchemaChangedEventArgs> OnRoleSchemasChanged;

		#region ConstructorsAndData
		public EntityCategory()
		{
			_entities = new ObservableCollection<Entity>();
			_readOnlyEntities = new ReadOnlyObservableCollection<Entity>(_entities);
		}

		/// <summary>
		/// Expects the reader on the Category start element.
		/// </summary>
		internal EntityCategory(XmlTextReader reader, Document ownerDocument)
			: this()
		{
			internalLoadXml(reader, ownerDocument);
		}
		#endregion ConstructorsAndData

		#region Properties
		/// <summary>
		/// The set of entities in this category
		/// </summary>
		public ReadOnlyObservableCollection<Entity> Entities
		{
			get
			{
				return _readOnlyEntities;
			}
		}

		/// <summary>
		/// The ID of the category
		/// </summary>
		public string CategoryName
		{
			get
			{
				return _categoryName;
			}
			set
			{
				_categoryName = value;
			}
		}

		/// <summary>
		/// The role schema names used by featurette owners of this category.
		/// </summary>
		public IList<string> EntityRoleSchemaNames
		{
			get
			{
				return _roleSchemaNames;
			}
		}
		/// <summary>
		/// Set the role schemas for this category.
		/// </summary>
		/// <param name="roleSchemaNames"></param>
		public void SetRoleSchemaNames(List<string> roleSchemaNames)
		{
			_roleSchemaNames = roleSchemaNames;
			
			if (null != OnRoleSchemasChanged)
			{
				OnRoleSchemasChanged(this, new RoleSchemaChangedEventArgs());
			}
		}

		/// <summary>
		/// Remove the entity
		/// </summary>
		/// <param name="entity">Entity to remove</param>
		public void RemoveEntity(Entity entity)
		{
			if (_entities.Contains(entity))
			{
				_entities.Remove(entity);
				entity.OwnerCategory = null;
			}
		}

		/// <summary>
		/// Insert the entity
		/// </summary>
		/// <param name="entity">Entity to add</param>
		public void AddEntity(Entity entity)
		{
			if (!_entities.Contains(entity))
			{
				_entities.Add(entity);
				entity.OwnerCategory = this;
			}
		}

		/// <summary>
		/// Clear the entity collection.
		/// </summary>
		public void Clear()
		{
			_entities.Clear();
		}
		#endregion Properties

		#region XmlPersistence
		/// <summary>
		/// Saves the current instance to the provided file
		/// </summary>
		/// <param name="package">Package where the category will be saved</param>
		/// <param name="categoryBasePath">Basepath that the other category URIs will be placed under</param>
		internal void Save(Package package, string categoryBasePath)
		{
			Uri uri = new Uri(categoryBasePath + CategoryEntryURL, UriKind.Relative);

			// delete previous instance
			package.DeletePart(uri);

			// create the new entry
			PackagePart packagePartCategoryEntry = package.CreatePart(uri, "text/xml", CompressionOption.Normal);

			// fill the entry with data
			InternalSaveCategoryEntry(packagePartCategoryEntry);
		}

		#region Saving
		private void InternalSaveCategoryEntry(PackagePart packagePartCategoryEntry)
		{
			using (Stream s = packagePartCategoryEntry.GetStream(FileMode.Create, FileAccess.Write))
			{
				// Written as UTF-16 without indentation.
				XmlTextWriter writer = new XmlTextWriter(s, System.Text.Encoding.Unicode);
				writer.Formatting = Formatting.None;

				writer.WriteStartDocument();
				internalSaveXml(writer);
				writer.WriteEndDocument();
				writer.Flush();
			}
		}

		/// <summary>
		/// Saves the current instance to the provided XML stream
		/// </summary>
		/// <param name="writer">XML stream to be written to</param>
		internal void internalSaveXml(XmlTextWriter writer)
		{
			writer.WriteStartElement(XML_ELEMENT_CATEGORY);

			writer.WriteAttributeString(XML_ATTRIBUTE_CATEGORY_NAME, this._categoryName);

			// A null or empty role list writes no Roles element, and loading then leaves
			// _roleSchemaNames null.
			if ((null != this._roleSchemaNames) && (this._roleSchemaNames.Count > 0))
			{
				SaveRoleNames(writer);
			}

			// Save out the entities
			if (_entities != null && _entities.Count > 0)
			{
				writer.WriteStartElement(XML_ELEMENT_ENTITIES);

				foreach (Entity entity in _entities)
				{
					entity.internalSave(writer);
				}

				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		private void SaveRoleNames(XmlTextWriter writer)
		{
			writer.WriteStartElement(XML_ELEMENT_ROLES);

			foreach (string roleSchemaName in _roleSchemaNames)
			{
				writer.WriteStartElement(XML_ELEMENT_ROLE);
				writer.WriteString(roleSchemaName);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}
		#endregion Saving

		#region Loading
		/// <summary>
		/// Expects the reader on the Entities element. Entities are added straight to the
		/// collection, with no duplicate check, and each gets its owner through the Entity
		/// constructor.
		/// </summary>
		private static void internalLoadEntityList(ObservableCollection<Entity> entities, XmlTextReader reader, EntityCategory ownerCategory, Document ownerDocument)
		{
			string nodeName = reader.Name;

			// if our list-holding node is empty, we're done
			if (reader.IsEmptyElement)
			{
				return;
			}

			// load up the nodes within the list node
			while (reader.Read())
			{
				XmlNodeType nodeType = reader.NodeType;

				switch (nodeType)
				{
					case XmlNodeType.Element:
						switch (reader.Name)
						{
							case Entity.XML_ELEMENT_ENTITY:
								Entity entity = new Entity(reader, ownerCategory, ownerDocument);
								entities.Add(entity);
								break;
							default:
								// ignore unexpected nodes
								break;
						} // end switch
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

		/// <summary>
		/// Loads the current instance from the provided XML stream
		/// </summary>
		/// <param name="reader">XML stream to be read and hydrated from</param>
		private void internalLoadXml(XmlTextReader reader, Document ownerDocument)
		{
			// Reads the name attribute, then walks every descendant node until the matching end
			// element.
			string nodeName = reader.Name;

			// Parse the attributes of the current node
			bool exitNode = reader.MoveToFirstAttribute();
			while (exitNode)
			{
				switch (reader.Name)
				{
					case XML_ATTRIBUTE_CATEGORY_NAME:
						_categoryName = reader.ReadContentAsString();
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
				bool needRead = false;
				// ReadElementContentAsString leaves the reader on the node after the Role end
				// element. needRead skips the next Read() so that node, which may be another Role,
				// is still handled.
				while (needRead || reader.Read())
				{
					needRead = false;
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							switch (reader.Name)
							{
								case XML_ELEMENT_ENTITIES:
									internalLoadEntityList(_entities, reader, this, ownerDocument);
									break;
								case XML_ELEMENT_ROLES:
									// Role elements are appended to the list created here, so
									// Roles must come before any Role.
									_roleSchemaNames = new List<string>();
									break;
								case XML_ELEMENT_ROLE:
									string roleSchemaName = reader.ReadElementContentAsString();
									needRead = true;
									_roleSchemaNames.Add(roleSchemaName);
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
		#endregion Loading

		/// <summary>
		/// Loads the current instance from the provided file
		/// </summary>
		/// <param name="package">Package where the category will be found</param>
		/// <param name="categoryBasePath">Basepath that the category is found under</param>
		internal void Load(Package package, string categoryBasePath, Document ownerDocument)
		{
			// get the entry
			Uri uri = new Uri(categoryBasePath + CategoryEntryURL, UriKind.Relative);
			// GetPart throws if the category entry is not in the package.
			PackagePart packagePartCategoryEntry = package.GetPart(uri);

			// fill the entry with data
			InternalLoadCategoryEntry(packagePartCategoryEntry, ownerDocument);
		}

		private void InternalLoadCategoryEntry(PackagePart packagePartCategoryEntry, Document ownerDocument)
		{
			// While s is non-null the finally block owns it. It is cleared as soon as the reader
			// wraps it, so the finally disposes it only if creating the reader failed.
			Stream s = null;
			try
			{
				s = packagePartCategoryEntry.GetStream(FileMode.Open, FileAccess.Read);
				using (XmlTextReader reader = new XmlTextReader(s))
				{
					s = null;
					reader.WhitespaceHandling = WhitespaceHandling.None;
					// No resolver is set, so external DTDs and entities are never fetched while
					// parsing.
					reader.XmlResolver = null;

					while (reader.Read())
					{
						switch (reader.NodeType)
						{
							case XmlNodeType.Element:
								switch (reader.Name)
								{
									case XML_ELEMENT_CATEGORY:
										internalLoadXml(reader, ownerDocument);
										// Only the first Category element is loaded. If there is
										// none, the category is left unchanged without an error.
										return;
									default:

										// ignore unexpected notes
										break;
								} // end switch
								break;
							default:
								// ignore all others
								break;
						} // end switch
					} // end while
				} // end using
			} // end try
			finally
			{
				if (null != s)
				{
					s.Dispose();
				}
			} // end finally
		}

		#endregion XmlPersistence

		#region PrivateConstants
		public const string	XML_ELEMENT_CATEGORY = "Category";
		private const string	XML_ATTRIBUTE_CATEGORY_NAME = "name";
		internal const string	XML_ELEMENT_ENTITIES = "Entities";
		private const string	XML_ELEMENT_ROLES = "Roles";
		private const string	XML_ELEMENT_ROLE = "Role";
		private const string	CategoryEntryURL = "CategoryMain.xml";
		#endregion PrivateConstants

		#region PrivateData
		private string							_categoryName;

		private ObservableCollection<Entity>	_entities;
		private ReadOnlyObservableCollection<Entity>	_readOnlyEntities;

		private List<string>					_roleSchemaNames;
		#endregion PrivateData
	}
}
