using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;


namespace Alnonex.Gavia
{
	/// <summary>
	/// A location as pertains to TextItems
	/// </summary>
	public class EntityLocation
	{
		#region ConstructorsAndData
		/// <summary>
		/// Every coordinate and the page index start at -1 to mean unset; a width of -1 is what
		/// marks a location as not being a zone.
		/// </summary>
		public EntityLocation()
		{
			_textItems = new ObservableCollection<TextItem>();
			_textItemsReadOnly = new ReadOnlyObservableCollection<TextItem>(_textItems);
			_keywords = new ObservableCollection<TextItem>();
			_displayPageIndex = -1;
			_left = -1;
			_top = -1;
			_width = -1;
			_height = -1;
		}

		/// <summary>
		/// Reads one Location element: its attributes first, then child elements until the matching
		/// end element. The reader must be positioned on that element.
		/// </summary>
		internal EntityLocation(XmlTextReader reader, Document ownerDocument, Field ownerField)
			: this()
		{
			// The name is captured before the attribute loop moves the reader, so the end element
			// can be matched later.
			string nodeName = reader.Name;
			_ownerField = ownerField;

			// Parse the attributes of the current node
			bool exitNode = reader.MoveToFirstAttribute();
			while (exitNode)
			{
				switch (reader.Name)
				{
					case XML_ATTRIBUTE_DISPLAY_PAGE_INDEX:
						// Throws if the attribute is not an integer. Attributes that are absent
						// keep their -1 defaults.
						_displayPageIndex = reader.ReadContentAsInt();
						break;
					case XML_ATTRIBUTE_LEFT:
						_left = reader.ReadContentAsInt();
						break;
					case XML_ATTRIBUTE_TOP:
						_top = reader.ReadContentAsInt();
						break;
					case XML_ATTRIBUTE_WIDTH:
						_width = reader.ReadContentAsInt();
						break;
					case XML_ATTRIBUTE_HEIGHT:
						_height = reader.ReadContentAsInt();
						break;
					default:
						// do nothing
						break;
				}
				exitNode = reader.MoveToNextAttribute();
			}

			// End the attribute list, and move to the element node
			reader.MoveToElement();

			// Process the subnodes of the current node (should be TextItems)
			if (!reader.IsEmptyElement)
			{
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							switch (reader.Name)
							{
								case XML_ELEMENT_TEXT_ITEMS:
									// Items are resolved against ownerDocument rather than created
									// fresh, so that document must already hold them.
									TextItem.internalLoadTextItemsByID(_textItems, reader, ownerDocument);
									break;
								default:
									// do nothing
									break;
							}
							break;

						case XmlNodeType.EndElement:
							// The first end element with this name ends the location, which leaves
							// the reader on that end node.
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
		public ReadOnlyObservableCollection<TextItem>	TextItems
		{
			get
			{
				return _textItemsReadOnly;
			}
		}

		public ObservableCollection<TextItem> Keywords
		{
			get
			{
				return _keywords;
			}
		}

		public Paragraph	Paragraph
		{
			get
			{
				return _paragraph;
			}
			set
			{
				_paragraph = value;

				// Update the display page index when needed
				if (null != _paragraph)
				{
					// Requires the paragraph to have an OwnerPage. Setting null leaves the current
					// page index as it is.
					_displayPageIndex = _paragraph.OwnerPage.PageNumber;
				}
			}
		}

		public int	DisplayPageIndex
		{
			get
			{
				return _displayPageIndex;
			}
		}

		public int	Left
		{
			get
			{
				return _left;
			}
			set
			{
				if( _left != value )
				{
					_left = value;
				}
			}
		}

		public int	Top
		{
			get
			{
				return _top;
			}
			set
			{
				if (_top != value)
				{				
					_top = value;
				}
			}
		}

		public int	Width
		{
			get
			{
				return _width;
			}
			set
			{
				if (_width != value)
				{
					_width = value;					
				}
			}
		}

		public int	Height
		{
			get
			{
				return _height;
			}
			set
			{
				if (_height != value)
				{
					_height = value;					
				}
			}
		}

		public bool	IsInZoneMode
		{
			get
			{
				// Only the width is checked, so a zone with width -1 is not treated as a zone, and
				// is not saved as one.
				return (_width != -1);
			}
		}

        public Field OwnerField
        {
            get
            {
                return _ownerField;
            }
            set
            {
                _ownerField = value;
            }
        }
		#endregion Properties

		#region Methods
		/// <summary>
		/// Remove the TextItem and update the dirty flag
		/// </summary>
		/// <param name="textItem"></param>
		public void RemoveTextItem(TextItem textItem)
		{
			if (_textItems.Contains(textItem))
			{
				_textItems.Remove(textItem);

				// Mark related field structures are dirty
				setFieldModifiedFlag();
			}
		}

		/// <summary>
		/// Remove the TextItems
		/// </summary>
		public void RemoveTextItems()
		{
			// Unlike RemoveTextItem, this does not mark the owner field as modified.
			_textItems.Clear();
		}

		/// <summary>
		/// Insert the TextItem and update the dirty flag
		/// </summary>
		/// <param name="textItem"></param>
		public void AddTextItem(TextItem textItem)
		{
			if (null == textItem)
				throw new ArgumentNullException("textItem"); 

			// update the display page
			if ((0 == _textItems.Count)
				&& (null != textItem.OwnerSentence)
				&& (null != textItem.OwnerSentence.OwnerParagraph)
				&& (null != textItem.OwnerSentence.OwnerParagraph.OwnerPage))
			{
				// Set the display page from the first item's location
				_displayPageIndex = textItem.OwnerSentence.OwnerParagraph.OwnerPage.PageNumber;
			}

			if (_textItems.Contains(textItem))
				return;

			// sortedInsert the textItem
			if (	(textItem.OwnerTextSnippet == null)
				||	(textItem.OwnerTextSnippet.OwnerTextLine == null))
			{
				InsertSortedByParagraph(textItem);
			}
			else
			{
				InsertSortedByTextline(textItem);
			}

			// Mark related field structures are dirty
			setFieldModifiedFlag();
		}

		public void SetLocationZone(int left, int top, int width, int height, int pageIndex)
		{
			// set values
			_left			= left;
			_top			= top;
			_width			= width;
			_height			= height;
			_displayPageIndex	= pageIndex;
		}

		/// <summary>
		/// Orders by paragraph index, then sentence offset, then word offset. With an equal word
		/// offset the new item goes in front. Example: existing items in paragraphs 1 and 3, new
		/// item in paragraph 2 → insertIndex 1. OwnerSentence and OwnerParagraph must be non-null
		/// on every item compared.
		/// </summary>
		private void InsertSortedByParagraph(TextItem textItem)
		{
			int insertIndex = 0;

			for (int index = 0; index < _textItems.Count; index++)
			{
				TextItem existingItem = _textItems[index];

				if (textItem.OwnerSentence.OwnerParagraph.ParagraphIndex > existingItem.OwnerSentence.OwnerParagraph.ParagraphIndex)
				{
					// sort after the others for this higher paragraph index
					insertIndex = index + 1;	// put this after the existing one
				}
				else if (textItem.OwnerSentence.OwnerParagraph.ParagraphIndex < existingItem.OwnerSentence.OwnerParagraph.ParagraphIndex)
				{
					// found the correct paragraph index
					insertIndex = index;		// put this in front of the other one
					break;
				}
				else
				{
					// Found the right paragraph, so check the sentence
					if (textItem.OwnerSentence.SentenceOffset > existingItem.OwnerSentence.SentenceOffset)
					{
						// sort after the others in the same paragraph for higher sentenceoffset
						insertIndex = index + 1;	// put this after the existing one
					}
					else if (textItem.OwnerSentence.SentenceOffset < existingItem.OwnerSentence.SentenceOffset)
					{
						// found the right sentence
						insertIndex = index;		// put this in front of the other one
						break;
					}
					else
					{
						// Found the right paragraph and sentence
						if (textItem.WordOffset > existingItem.WordOffset)
						{
							// sort after the others in the same paragraph, sentence for higher wordoffset
							insertIndex = index + 1;	// put this after the existing one
						}
						else
						{
							insertIndex = index;		// put this in front of the other one
							break;
						}
					}
				}
				
			}
			
			// Do the insert
			if (insertIndex >= _textItems.Count)
			{
				_textItems.Add(textItem);
			}
			else
			{
				_textItems.Insert(insertIndex, textItem);
			}
		}

		/// <summary>
		/// Items with no text line stay in front. The rest are ordered by line Top, then by Left
		/// within the same line, and ties go after the existing item. Example: existing Tops 10 and
		/// 30, new Top 20 → inserted at index 1.
		/// </summary>
		private void InsertSortedByTextline(TextItem textItem)
		{
			int insertIndex = 0;
			TextLine parentTextLineOfItemToAdd = textItem.OwnerTextSnippet.OwnerTextLine;

			for (int index = 0; index < _textItems.Count; index++)
			{
				TextItem existingItem = _textItems[index];
				TextLine thisTextLine = (existingItem.OwnerTextSnippet == null) ? null : existingItem.OwnerTextSnippet.OwnerTextLine;

				if (thisTextLine == null)
				{
					// sort after items that have no text line
					insertIndex = index + 1;
					continue;
				}

				if (parentTextLineOfItemToAdd != thisTextLine)
				{					
					if (parentTextLineOfItemToAdd.Top < thisTextLine.Top)
					{
						insertIndex = index;		// put this in front of the other one
						break;
					}
					else
					{
						// sort after the others for this lower line index
						insertIndex = index + 1;	// put this after the existing one
					}
				}
				else
				{
					if (textItem.Left < existingItem.Left)
					{
						insertIndex = index;		// put this in front of the other one
						break;
					}
					else
					{
						// sort after the others for this lower line index
						insertIndex = index + 1;	// put this after the existing one
					}
				}
			}

			// Do the insert
			if (insertIndex >= _textItems.Count)
			{
				_textItems.Add(textItem);
			}
			else
			{
				_textItems.Insert(insertIndex, textItem);
			}
		}

		public void AddKeyword(TextItem keyword)
		{
			if( !_keywords.Contains( keyword ) )
			{
				_keywords.Add( keyword );
			}
		}

		/// <summary>
		/// A location with no owner field, such as a fresh clone, marks nothing.
		/// </summary>
		private void setFieldModifiedFlag()
		{
			if (null != _ownerField)
			{
				_ownerField.setFieldModifiedFlag();
			}
		}
		#endregion Methods

		#region XmlPersistence
		/// <summary>
		/// Saves the current instance to the provided XML stream
		/// </summary>
		/// <param name="writer">XML stream to be written to</param>
		internal void internalSave(XmlTextWriter writer)
		{
			writer.WriteStartElement(XML_ELEMENT_LOCATION);

			// Save the display page index
			writer.WriteAttributeString(XML_ATTRIBUTE_DISPLAY_PAGE_INDEX, _displayPageIndex.ToString(CultureInfo.InvariantCulture));

			// save the zone data if present
			if (_width != -1)
			{
				writer.WriteAttributeString(XML_ATTRIBUTE_LEFT, _left.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString(XML_ATTRIBUTE_TOP, _top.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString(XML_ATTRIBUTE_WIDTH, _width.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString(XML_ATTRIBUTE_HEIGHT, _height.ToString(CultureInfo.InvariantCulture));
			}

			// Save out the text items
			if (_textItems != null && _textItems.Count > 0)
			{
				writer.WriteStartElement(XML_ELEMENT_TEXT_ITEMS);

				foreach (TextItem ti in _textItems)
				{
					// Only references are written; loading resolves them by ID.
					ti.internalSaveReference(writer);
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Loads the current instance from the provided XML stream
		/// </summary>
		/// <param name="reader">XML stream to be read and hydrated from</param>
		internal static void internalLoadLocations(ObservableCollection<EntityLocation> locations, XmlTextReader reader, Document ownerDocument, Field ownerField)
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
							case XML_ELEMENT_LOCATION:
								// The constructor consumes the whole Location element, so its
								// children are not seen by this loop.
								EntityLocation textLocation = new EntityLocation(reader, ownerDocument, ownerField);
								locations.Add(textLocation);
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
		#endregion XmlPersistence

		#region CloneMethods
		/// <summary>
		/// The TextItems and keywords are shared with the original, not copied. OwnerField is not
		/// carried over.
		/// </summary>
		public EntityLocation	Clone()
		{
			EntityLocation	clone = new EntityLocation();
			
			// copy the associated TextItems
			foreach( TextItem textItem in _textItems )
			{
				// AddTextItem sorts the items again and sets the page from the first one.
				clone.AddTextItem( textItem );
			}

			foreach( TextItem keyword in _keywords )
			{
				clone.AddKeyword( keyword );
			}

			// copy the paragraph
			clone.Paragraph	=	this.Paragraph;

			if( this.IsInZoneMode )
			{
				clone.SetLocationZone( _left, _top, _width, _height, this._displayPageIndex );
			}

			return	clone;
		}
		#endregion CloneMethods

		#region PrivateConstants
		private const string	XML_ELEMENT_LOCATION		= "Location";
		private const string	XML_ATTRIBUTE_DISPLAY_PAGE_INDEX	= "pageIndex";
		private const string	XML_ATTRIBUTE_LEFT			= "left";
		private const string	XML_ATTRIBUTE_TOP			= "top";
		private const string	XML_ATTRIBUTE_WIDTH			= "width";
		private const string	XML_ATTRIBUTE_HEIGHT		= "height";
		private const string	XML_ELEMENT_TEXT_ITEMS		= "Items";
		#endregion PrivateConstants

		#region PrivateData
		private	ObservableCollection<TextItem> _textItems;
		private ReadOnlyObservableCollection<TextItem> _textItemsReadOnly;
		private ObservableCollection<TextItem> _keywords;

		private Paragraph	_paragraph;
		private int _displayPageIndex = -1;

		private int	_left;
		private int	_top;
		private int	_width;
		private int	_height;

		Field _ownerField;
		#endregion PrivateData

	}
}
