using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions; //for Regex

namespace Alnonex.Gavia
{
	/// <summary>
	/// The <see cref="ContentLocator"/> class represents an named entity inside documents that can be located or found.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The <see cref="ContentLocator"/> class represents an named entity inside documents that can be located or found. Examples are the title, the sub-title or dates. It uses methods, that are adapted to the concrete problem and needs to be trained for success. The locator methods are applied using addin components.
	/// </para>
	/// <para>
	/// <i><b>Content locator</b></i><br/>
	/// This sections describes the internal behaviour of the content locator method. A content locator method extracts a specific content object from a document, such as the title text of a document.
	/// </para>
	/// <para>
	/// <i><b>Overview</b></i><br/>
	/// There once was a time when most of the information was stored in printed documents. People stacked sheet upon sheet in huge piles with all the valuable expert reports, memorandums and letters. But fortunately today most of the prints are transformed to electronic documents. Acrobat PDF is a widespread format for this transformation. Using the PDF format documents can be easily stored, edited and converted to paper. But wait, the structure of a paper document is a linear list of pages, whilst computers work best with structured information. A human user can ignore blank and structuring pages when reading a document, but a computer can not. Human beings also can identify information fields such as the invoice total amount on an invoice document without any complications, simply by using local structuring elements such as tables or labels. The process of structuring or classifying documents can automatically be done with the help of specialized text mining programs such as Gavia.
	/// </para>
	/// </remarks>
	public class ContentLocator : INamedItem
	{
		/// <summary>
		/// Event that is fired if the item is renamed.
		/// </summary>
		public event ItemRenamed OnItemRenamed;

		private string _name = null;
		private bool _isDerived = false;
		private bool _aggregateTrainset = true;
		private DocumentType _ownerDocumentType = null;
		private bool _useParentContentDetection = false;

		private Guid _guid = Guid.Empty;

		private bool _allowMatchOverlap;
		private MatchOverlapPriority _matchOverlapPriority;

		private bool _useParentPageLimitation = false;
		private PageLimitation _pageLimitation;
		private int _startPagesCount;
		private int _endPagesCount;

		private IContentLocatorMethod _method = null;

		/// <summary>
		/// Creates a new <see cref="ContentLocator"/> object.
		/// </summary>
		/// <param name="name">The name of the content locator.</param>
		/// <param name="ownerDocumentType">Reference to the owning <see cref="DocumentType"/> object.</param>
		public ContentLocator(string name, DocumentType ownerDocumentType)
		{
			_name = name;
			_ownerDocumentType = ownerDocumentType;
			_method = null;

			//assign unique identifier
			_guid = Guid.NewGuid();

			// These are the defaults for a new locator; the loading constructor uses the same ones
			// for missing values.
			_startPagesCount = -1;
			_endPagesCount = 0;
		}

		/// <summary>
		/// Creates a new <see cref="ContentLocator"/> object.
		/// </summary>
		/// <param name="name">The name of the content locator.</param>
		/// <param name="ownerDocumentType">Reference to the owning <see cref="DocumentType"/> object.</param>
		/// <param name="tfData">Content locator data that was loaded from the project file.</param>
		internal ContentLocator(string name, DocumentType ownerDocumentType, _ContentLocatorDefinitionData tfData)
		{
			_name = name;
			_isDerived = tfData.IsDerived;
			_ownerDocumentType = ownerDocumentType;
			_useParentContentDetection = tfData.UseParentContentDetection;
			_guid = tfData.Guid;

			_allowMatchOverlap = tfData.AllowMatchOverlap;
			_matchOverlapPriority = (MatchOverlapPriority)tfData.MatchOverlapPriority;

			_aggregateTrainset = tfData.AggregateTrainset;

			_useParentPageLimitation = tfData.UseParentPageLimitation;
			_pageLimitation = (PageLimitation)tfData.PageLimitation;
			// Missing counts fall back to the same defaults as the public constructor: -1 for
			// start and 0 for end.
			_startPagesCount = (tfData.StartPagesCount.HasValue ? tfData.StartPagesCount.Value : -1);
			_endPagesCount = (tfData.EndPagesCount.HasValue ? tfData.EndPagesCount.Value : 0);

			//in case there is no guid assigned
			if (Guid.Empty == _guid)
			{
				// Loaded data may carry an empty Guid. A fresh one ensures every locator has a
				// non-empty identifier.
				_guid = Guid.NewGuid();
			}

			if (!String.IsNullOrEmpty(tfData.MethodName))
			{
				try
				{
					// The factory may return null. The locator then has no method, and IsDefined
					// is false.
					_method = MethodFactory.CreateContentLocatorMethod(tfData.MethodName);

					if (_method != null)
					{
						// Owners are wired in the same order as in SetMethod, so loaded and newly
						// set methods are configured alike.
						_method.SetOwnerProject(_ownerDocumentType.OwnerProject);
						_method.SetOwnerDocumentType(_ownerDocumentType);
						_method.SetOwnerContentLocator(this);
					}
				}
				catch (ArgumentException ex)
				{
					// Only an ArgumentException from the factory is handled. With IgnoreLoadErrors
					// the locator loads without a method and a warning is recorded. Any other
					// exception type always propagates.
					if (_ownerDocumentType.OwnerProject.IgnoreLoadErrors == true)
					{
						// the ContentLocatorMethod could not be created because it isn't registered
						ProjectLoadWarning projectLoadWarning = new ProjectLoadWarning
							(
							  _ownerDocumentType.CombinedDisplayName
							, tfData.MethodName
							, this._name
							, ex.Message
							);

						_ownerDocumentType.OwnerProject.AddLoadWarning(projectLoadWarning);
					}
					else
					{
						// A bare throw keeps the original stack trace and aborts the load.
						throw;
					}
				}
			}
			else
			{
				_method = null;
			}
		}

		/// <summary>
		/// Returns the content locator that is equivalent to this content content locator.
		/// </summary>
		/// <returns>A struct representing the content locator.</returns>
		internal _ContentLocatorDefinitionData GetContentLocatorData(string internalName)
		{
			_ContentLocatorDefinitionData newTF = new _ContentLocatorDefinitionData();
			newTF.Name = this.Name;
			newTF.IsDerived = this._isDerived;
			newTF.UseParentContentDetection = this._useParentContentDetection;
			newTF.InternalName = internalName;
			newTF.Guid = this._guid;

			newTF.AllowMatchOverlap = this._allowMatchOverlap;
			newTF.MatchOverlapPriority = (int)this._matchOverlapPriority;

			newTF.AggregateTrainset = this._aggregateTrainset;

			newTF.UseParentPageLimitation = this._useParentPageLimitation;
			newTF.PageLimitation = (int)this._pageLimitation;
			newTF.StartPagesCount = this._startPagesCount;
			newTF.EndPagesCount = this._endPagesCount;

			// The method name is written only when this locator detects content itself. With
			// parent detection it stays unset, so a reload through the loading constructor creates
			// no own method.
			if (_method != null && _useParentContentDetection == false)
			{
				// Every method is assumed to also implement IMethodStorage; otherwise this cast
				// throws InvalidCastException.
				newTF.MethodName = ((IMethodStorage)this._method).MethodName;
			}

			return newTF;
		}

		/// <summary>
		/// Saves method information to an already opened stream.
		/// </summary>
		/// <param name="binaryStream">Output stream to write the data to.</param>
		internal void SaveMethod(System.IO.Stream binaryStream)
		{
			// Nothing is written when no method exists, and LoadMethod likewise reads nothing.
			// Both sides must agree on whether a method exists, or the rest of the stream is read
			// out of step.
			if (_method != null)
			{
				((IMethodStorage)_method).Save(binaryStream);
			}
		}

		/// <summary>
		/// Loads method information from an already opened stream.
		/// </summary>
		/// <param name="inputStream">Input stream to read the data from.</param>
		internal void LoadMethod(System.IO.Stream inputStream)
		{
			if (_method != null)
			{
				((IMethodStorage)_method).Load(inputStream);
			}
		}

		#region Properties
		/// <summary>
		/// Gets or sets the name of the content locator.
		/// </summary>
		/// <remarks>Name has to be unique within a document and can not be empty.</remarks>
		public string Name
		{
			get
			{
				return _name;
			}

			private set
			{
				// The field is updated before the event fires, so handlers reading Name see the
				// new value.
				_name = value;

				if (OnItemRenamed != null)
				{
					OnItemRenamed(_name);
				}
			}
		}

		/// <summary>
		/// Renaming goes only through INamedItem, because the Name setter is private.
		/// </summary>
		void INamedItem.SetName(string newName)
		{
			Name = newName;
		}

		/// <summary>
		/// Gets a value indicating if the content locator is derived from the parent content locator (this is only true for
		/// document types that have a parent document type).
		/// </summary>
		public bool IsDerived
		{
			get
			{
				return _isDerived;
			}

			internal set
			{
				_isDerived = value;
			}
		}

		/// <summary>
		/// Gets a content locator method instance.
		/// </summary>
		public IContentLocatorMethod Method
		{
			get
			{
				// With parent detection, the lookup goes to the parent document type's locator of
				// the same name, which may itself delegate further up. Without a parent, this
				// locator's own method is returned.
				if (_useParentContentDetection == true)
				{
					var parent = _ownerDocumentType.Parent;

					if (parent != null)
					{
						return parent.GetContentLocatorByName(_name).Method;
					}
				}

				return this._method;
			}
		}

		/// <summary>
		/// Sets a new content locator method.
		/// </summary>
		/// <param name="newMethod">The new content locator method.</param>
		/// <remarks>
		/// <para>
		/// Pass null to delete the current method implementation.
		/// </para>
		/// </remarks>
		public void SetMethod(IContentLocatorMethod newMethod)
		{
			this._method = newMethod;

			if (_method != null)
			{
				_method.SetOwnerProject(this._ownerDocumentType.OwnerProject);
				_method.SetOwnerDocumentType(this._ownerDocumentType);
				_method.SetOwnerContentLocator(this);

				// Assigning a method overwrites any earlier AllowMatchOverlap value with the
				// method's default. Passing null leaves the overlap setting unchanged.
				this._allowMatchOverlap = _method.AllowMatchOverlapDefault;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the <see cref="ContentLocator"/> is specified by a particular method.
		/// </summary>
		public bool IsDefined
		{
			get
			{
				// Only this locator's own method counts here. With parent detection this can be
				// false while Method returns the parent's method.
				return this._method != null;
			}
		}

		/// <summary>
		/// Gets a reference to the owning document type.
		/// </summary>
		public DocumentType OwnerDocumentType
		{
			get
			{
				return _ownerDocumentType;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating if content is detected by the parent content locator.
		/// </summary>
		public bool UseParentContentDetection
		{
			get
			{
				return _useParentContentDetection;
			}

			set
			{
				_useParentContentDetection = value;
			}
		}

		/// <summary>
		/// Gets or sets a value that indicates if the trainset should be aggregated with the parent content locator (this is only used if
		/// the document type is derived from some parent document type).
		/// </summary>
		public bool AggregateTrainset
		{
			get
			{
				return this._aggregateTrainset;
			}

			set
			{
				this._aggregateTrainset = value;
			}
		}

		/// <summary>
		/// Gets an unique service key.
		/// </summary>
		public Guid Guid
		{
			get
			{
				return this._guid;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating if matching fields are allowed to overlap with fields found by other locators.
		/// </summary>
		public bool AllowMatchOverlap
		{
			get
			{
				if (_useParentContentDetection == true)
				{
					var parent = _ownerDocumentType.Parent;

					if (parent != null)
					{
						return parent.GetContentLocatorByName(_name).AllowMatchOverlap;
					}

					// With parent detection but no parent, overlap is reported as disallowed
					// rather than taken from this locator's own field.
					return false;
				}

				return _allowMatchOverlap;
			}

			set
			{
				_allowMatchOverlap = value;
			}
		}

		/// <summary>
		/// Gets or sets a value defining how match overlap is handled in case a final answer for a subfield is searched.
		/// </summary>
		public MatchOverlapPriority MatchOverlapPriority
		{
			get
			{
				if (_useParentContentDetection == true)
				{
					var parent = _ownerDocumentType.Parent;

					if (parent != null)
					{
						return parent.GetContentLocatorByName(_name).MatchOverlapPriority;
					}

					return default(MatchOverlapPriority);
				}

				return _matchOverlapPriority;
			}

			set
			{
				_matchOverlapPriority = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating if the page limitation should be taken from the parent content locator (this is only used if
		/// the document type is derived from some parent document type).
		/// </summary>
		public bool UseParentPageLimitation
		{
			get
			{
				return _useParentPageLimitation;
			}
			set
			{
				_useParentPageLimitation = value;
			}
		}

		/// <summary>
		/// Gets or sets the Page Limitation value. This restricts the pages that are considered as candidates for extracting this entity.
		/// </summary>
		public PageLimitation PageLimitation
		{
			get
			{
				// Page settings are inherited when either flag is set. Parent detection therefore
				// implies the parent's page limitation as well.
				if (_useParentContentDetection == true ||
					_useParentPageLimitation == true)
				{
					var parent = _ownerDocumentType.Parent;

					if (parent != null)
					{
						return parent.GetContentLocatorByName(_name).PageLimitation;
					}

					return default(PageLimitation);
				}

				return _pageLimitation;
			}

			set
			{
				_pageLimitation = value;
			}
		}

		/// <summary>
		/// Gets or sets the number of pages that are considered starting from the first document page.
		/// </summary>
		public int StartPagesCount
		{
			get
			{
				if (_useParentContentDetection == true ||
					_useParentPageLimitation == true)
				{
					var parent = _ownerDocumentType.Parent;

					if (parent != null)
					{
						return parent.GetContentLocatorByName(_name).StartPagesCount;
					}

					// Without a parent, the start count falls back to -1, the same as this
					// locator's unset default.
					return -1;
				}

				return _startPagesCount;
			}

			set
			{
				_startPagesCount = value;
			}
		}

		/// <summary>
		/// Gets or sets the number of pages that are considered starting from the last document page.
		/// </summary>
		public int EndPagesCount
		{
			get
			{
				if (_useParentContentDetection == true ||
					_useParentPageLimitation == true)
				{
					var parent = _ownerDocumentType.Parent;

					if (parent != null)
					{
						return parent.GetContentLocatorByName(_name).EndPagesCount;
					}

					// Without a parent, this returns -1, whereas this locator's own unset end
					// count is 0.
					return -1;
				}

				return _endPagesCount;
			}

			set
			{
				_endPagesCount = value;
			}
		}

		#endregion

		#region Public Methods
		/// <summary>
		/// Locates the <see cref="ContentLocator"/> object on a specific document.
		/// </summary>
		/// <param name="document">The document to locate the content on.</param>
		public void Extract(Document document)
		{
			// With parent detection and no parent, nothing is extracted at all. The own method is
			// not used as a fallback, unlike in the Method getter.
			if (_useParentContentDetection == true)
			{
				var parent = _ownerDocumentType.Parent;

				if (parent != null)
				{
					parent.GetContentLocatorByName(_name).Extract(document);
				}
			}
			else
			{
				if (_method != null)
				{
					_method.Extract(document);
				}
			}
		}

		/// <summary>
		/// Locates the <see cref="ContentLocator"/> object on a specific document. With a second parameter the method can be
		/// repeated using a specific parameter, like a different region selection.
		/// </summary>
		/// <param name="document">The document to locate the content on.</param>
		/// <param name="subfield">Subfield parameter. (e.g. left or right side).</param>
		public void ExtractForTest(Document document, string subfield)
		{
			if (_useParentContentDetection == true)
			{
				var parent = _ownerDocumentType.Parent;

				if (parent != null)
				{
					parent.GetContentLocatorByName(_name).ExtractForTest(document, subfield);
				}
			}
			else
			{
				if (_method != null)
				{
					_method.ExtractForTest(document, subfield);
				}
			}
		}

		/// <summary>
		/// Trains the <see cref="ContentLocator"/> object according to the settings.
		/// </summary>
		/// <param name="trainingDocuments">The documents to train the method with.</param>
		/// <param name="trainingSnippets">Any user defined snippets.</param>
		/// <param name="progressCallback">A callback that can be used to report progress.</param>
		/// <returns>Result of the training method.</returns>
		public TrainingResult TrainLocatorMethod(IList<Document> trainingDocuments, IList<Document> trainingSnippets, TrainingProgressCallback progressCallback)
		{
			// Training always uses this locator's own method, even when detection is taken from
			// the parent.
			if (_method == null)
			{
				return TrainingResult.MethodNotDefined;
			}

			return _method.Train(trainingDocuments, trainingSnippets, progressCallback);
		}
		#endregion

		#region Internal Methods
		/// <summary>
		/// Checks if a specific project item is referenced by this <see cref="ContentLocator"/>.
		/// </summary>
		/// <param name="itemType">The type of the project item.</param>
		/// <param name="itemName">The name of the project item.</param>
		/// <returns>True if the project item is referenced, otherwise false.</returns>
		internal bool IsProjectItemReferenced(ProjectItemType itemType, string itemName)
		{
			// Only this locator's own method is checked for references to project items.
			if (_method != null)
			{
				return _method.IsProjectItemReferenced(itemType, itemName);
			}

			return false;
		}

		/// <summary>
		/// Removes the reference to a specific project item from this <see cref="ContentLocator"/>.
		/// </summary>
		/// <param name="itemType">The type of the project item.</param>
		/// <param name="itemName">The name of the project item.</param>
		internal void RemoveReferencedProjectItem(ProjectItemType itemType, string itemName)
		{
			if (_method != null)
			{
				_method.RemoveReferencedProjectItem(itemType, itemName);
			}
		}

		/// <summary>
		/// Adjusts the reference to a specific project item.
		/// </summary>
		/// <param name="projectItemType">The type of the project item.</param>
		/// <param name="renameInformation">Information about the rename operation.</param>
		internal void RenameReferencedProjectItem(ProjectItemType projectItemType, ProjectItemInformation renameInformation)
		{
			if (_method != null)
			{
				_method.AdjustReferencedProjectItem(projectItemType, renameInformation);
			}
		}

		/// <summary>
		/// Gets version information for the current method.
		/// </summary>
		/// <returns>A <see cref="MethodVersionInfo"/> instance.</returns>
		internal MethodVersionInfo GetVersionInfo()
		{
			// This returns null when no method is set. The display version is fixed text, not read
			// from the method.
			if (_method == null)
			{
				return null;
			}

			return new MethodVersionInfo
			{
				Name = ((IMethodStorage)this._method).MethodName,
				MethodType = "ContentLocator",
				VersionNumber = this._method.StorageVersion,
				DisplayVersion = "1.3 Beta 1"
			};
		}
		#endregion
	}
}
