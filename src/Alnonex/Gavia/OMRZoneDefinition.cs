/*
 * Holds one OMR zone's name, its checkbox count, one subfield per checkbox when there are two or
 * more, and labels that point at subfields by name. Both lists are private observable collections
 * that callers see only through read-only wrappers, so every change goes through this class.
 * Changing NumberOfCheckboxes grows or trims the subfields, and renaming a subfield also updates
 * matching labels and the owner document type's references. Save writes fields in the order the
 * binary constructor reads them for version 2 and later.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Alnonex.Gavia
{
	/// <summary>
	/// Describing T152 and T156 OMR zone type location's restrictions.
	/// </summary>
	public class OMRZoneDefinition
	{
		private string _name;
		/// <summary>
		/// Stays 0 after loading data older than version 2, because that path never assigns it.
		/// </summary>
		private int _numberOfCheckboxes;
		/// <summary>
		/// May be null; RenameSubfield checks for that, while AddLabel and RemoveLabelAt call it
		/// directly.
		/// </summary>
		private OMRLocator _ownerOmrLocator;

		private ObservableCollection<OMRSubfieldDefinition> _subfieldDefinitions;
		/// <summary>
		/// The wrapper views the same collection, so callers see every addition and removal made
		/// here.
		/// </summary>
		private ReadOnlyObservableCollection<OMRSubfieldDefinition> _readOnlySubfieldDefinitions;

		private ObservableCollection<OMRLabelDefinition> _labelDefinitions;
		private ReadOnlyObservableCollection<OMRLabelDefinition> _readOnlyLabelDefinitions;

		/// <summary>
		/// Constructor to create new custom OMR zone definition.
		/// </summary>
		/// <param name="ownerOmrLocator">The OMRZoneDefinition's owner locator.</param>
		/// <param name="name">T152 or T156 name</param>
		internal OMRZoneDefinition(OMRLocator ownerOmrLocator, string name)
		{
			_ownerOmrLocator = ownerOmrLocator;
			_name = name;

			_subfieldDefinitions = new ObservableCollection<OMRSubfieldDefinition>();
			_readOnlySubfieldDefinitions = new ReadOnlyObservableCollection<OMRSubfieldDefinition>(_subfieldDefinitions);

			_labelDefinitions = new ObservableCollection<OMRLabelDefinition>();
			_readOnlyLabelDefinitions = new ReadOnlyObservableCollection<OMRLabelDefinition>(_labelDefinitions);

			// A new zone starts with one checkbox and no subfields.
			_numberOfCheckboxes = 1;
		}

		internal OMRZoneDefinition(OMRLocator ownerOmrLocator, BinaryReader binReader, int version)
        {
			_ownerOmrLocator = ownerOmrLocator;

			_subfieldDefinitions = new ObservableCollection<OMRSubfieldDefinition>();
			_readOnlySubfieldDefinitions = new ReadOnlyObservableCollection<OMRSubfieldDefinition>(_subfieldDefinitions);

			_labelDefinitions = new ObservableCollection<OMRLabelDefinition>();
			_readOnlyLabelDefinitions = new ReadOnlyObservableCollection<OMRLabelDefinition>(_labelDefinitions);

			// Load the zone name.
            this._name = binReader.ReadString();

            // Data before version 2 holds only the name, so the count stays 0 and both lists stay
            // empty.
            if (version >= 2)
			{
				_numberOfCheckboxes = binReader.ReadInt32();

				// Load the subfield definitions.
				int subfieldDefinitionsListCount = binReader.ReadInt32();
				for (int i = 0; i < subfieldDefinitionsListCount; i++)
				{
					// Each entry reads its own fields from the stream, so entries must be read in
					// the order Save wrote them.
					_subfieldDefinitions.Add(new OMRSubfieldDefinition(binReader, version));
				}

				// Load the label definitions.
				int lblDefinitionsListCount = binReader.ReadInt32();
				for (int i = 0; i < lblDefinitionsListCount; i++)
				{
					_labelDefinitions.Add(new OMRLabelDefinition(binReader, version));
				}
			}
		}

        /// <summary>
        /// Saves the zone definition into the binary writer.
        /// </summary>
        /// <param name="binWriter">Writer to save the zone definition params.</param>
		internal void Save(BinaryWriter binWriter)
        {
			// Write the zone name.
			binWriter.Write(_name);
			binWriter.Write(_numberOfCheckboxes);

			// Save subfields definitions.
			int subfieldsCount = _subfieldDefinitions.Count;
			// Each list is prefixed with its count so the reader knows how many entries follow.
			binWriter.Write(subfieldsCount);
			for (int i = 0; i < subfieldsCount; i++)
			{
				_subfieldDefinitions[i].Save(binWriter);
			}

			int labelsCount = _labelDefinitions.Count;
			binWriter.Write(labelsCount);
			for (int i = 0; i < labelsCount; i++)
			{
				_labelDefinitions[i].Save(binWriter);
			}		
        }

		/// <summary>
		/// Gets the name of the zone.
		/// </summary>
		public string Name
		{
			get { return _name; }
			internal set { _name = value; }
		}

		/// <summary>
		/// Gets or sets the number of checkboxes.
		/// </summary>
		public int NumberOfCheckboxes
		{
			get
			{
				// Values below 1, such as the 0 left by old data, are reported as 1.
				if (_numberOfCheckboxes < 1)
					return 1;

				return _numberOfCheckboxes;
			}
			set
			{
				if (_numberOfCheckboxes != value)
				{
					_numberOfCheckboxes = value;

					// A single checkbox needs no subfields.
					if(_numberOfCheckboxes == 1)
					{
						_subfieldDefinitions.Clear();
						return;
					}

					// Shrinking drops subfields from the end and keeps the earlier names; a value
					// of 0 or less empties the list and adds nothing back.
					while (_subfieldDefinitions.Count > _numberOfCheckboxes)
						_subfieldDefinitions.RemoveAt(_subfieldDefinitions.Count - 1);

					// Growing from no subfields to two gives Yes/No; other growth pads with
					// OptionN, N being the new position, so going from Yes/No to 4 adds Option3
					// and Option4.
					if (_numberOfCheckboxes == 2 && _subfieldDefinitions.Count == 0)
					{
						_subfieldDefinitions.Add(new OMRSubfieldDefinition("Yes"));
						_subfieldDefinitions.Add(new OMRSubfieldDefinition("No"));
					}
					else
						while (_subfieldDefinitions.Count < _numberOfCheckboxes)
						{
							string optionName = string.Format("Option{0}", _subfieldDefinitions.Count + 1);
							_subfieldDefinitions.Add(new OMRSubfieldDefinition(optionName));
						}
				}
			}
		}

		/// <summary>
		/// Reads the raw field, so a 0 from old data also counts as simple.
		/// </summary>
		public bool IsSimpleOMRZone
		{
			get { return _numberOfCheckboxes < 2; }
		}

		/// <summary>
		/// Gets a read only collection of subfield definitions.
		/// </summary>
		public ReadOnlyObservableCollection<OMRSubfieldDefinition> SubfieldDefinitions
		{
			get
			{
				return _readOnlySubfieldDefinitions;
			}
		}

		/// <summary>
		/// Gets a read only collection of label definitions.
		/// </summary>
		public ReadOnlyObservableCollection<OMRLabelDefinition> LabelDefinitions
		{
			get
			{
				return _readOnlyLabelDefinitions;
			}
		}

		/// <summary>
		/// All checks run before anything changes, so a rejected name leaves the zone untouched.
		/// Names compare exactly; a trimmed new name equal to the old one fails as already
		/// existing.
		/// </summary>
		public void RenameSubfield(string oldName, string newName)
		{
			OMRSubfieldDefinition sfDef = _subfieldDefinitions.FirstOrDefault(zd => zd.Name == oldName);
			if (sfDef == null)
				throw new ArgumentException("The specified old subfield name does not exist.");

			if (string.IsNullOrWhiteSpace(newName))
				throw new ArgumentNullException("newName");

			string newSfName = newName.Trim();

			if (_subfieldDefinitions.FirstOrDefault(zd => zd.Name == newSfName) != null)
				throw new ArgumentException("The specified new subfield name already exists.");

			// The name must be valid in both a path and a file name, and must not contain a dot.
			if ((newSfName.Intersect(Path.GetInvalidPathChars()).Any()) || (newSfName.Intersect(Path.GetInvalidFileNameChars()).Any()))
				throw new ArgumentException(string.Format("The subfield name {0} contains invalid characters.", newSfName));

			if (newSfName.Contains("."))
				throw new ArgumentException("Dot is an invalid name character.");

			sfDef.Name = newSfName;

			// Write zone back to the training document OMRLayout
			if (this._ownerOmrLocator != null && this._ownerOmrLocator.OwnerDocumentType != null)
			{
				// The item information carries the zone's name in both name slots, plus the
				// locator's content locator name.
				ProjectItemInformation itemInfo = new ProjectItemInformation(
					this.Name,
					this.Name,
					this._ownerOmrLocator.ContentLocatorName,
					this._ownerOmrLocator, 
					ProjectChangeAction.Rename);

				this._ownerOmrLocator.OwnerDocumentType.AdjustReferencedProjectItem(
					ProjectItemType.ContentLocatorSubfield, 
					itemInfo, 
					recursive: true);
			}

			// Labels refer to subfields by name, so those using the old name move to the new one.
			foreach (OMRLabelDefinition labelDef in _labelDefinitions)
			{
				if (labelDef.SubfieldName == oldName)
					labelDef.SubfieldName = newSfName;
			}
		}

		/// <summary>
		/// Requires a non-null owner locator, whose dictionaries are cleared after the label is
		/// added.
		/// </summary>
		public OMRLabelDefinition AddLabel(string newLabelText)
		{
			OMRLabelDefinition labelDefAdded = new OMRLabelDefinition();
			labelDefAdded.LabelText = newLabelText;

			_labelDefinitions.Add(labelDefAdded);
			_ownerOmrLocator.ClearDictionaries();

			return labelDefAdded;
		}

		public void RemoveLabelAt(int labelIndex)
		{
			// Out-of-range indexes throw before the list or the owner locator is touched.
			if (labelIndex < 0 || labelIndex >= _labelDefinitions.Count)
				throw new ArgumentOutOfRangeException("labelIndex");

			_labelDefinitions.RemoveAt(labelIndex);
			_ownerOmrLocator.ClearDictionaries();			
		}
	}
}
