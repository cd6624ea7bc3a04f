/*
 * Defines an ordered list of compound locator fields that must be found in this order, plus the
 * training and usage statistics shared by all extraction patterns. Any change to the field list or
 * its order resets KBID to 0. Save writes field names rather than whole fields, so Load must be
 * given the already loaded fields to rebuild the list by name. HashCode is based on the identifier
 * string built from the field names in order, so reordering fields changes the hash.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

namespace Alnonex.Gavia
{
    public class CompoundLocatorSequence : IExtractionPattern
    {
        /// <summary>
        /// AddField keeps field names unique, which lets Load and RemoveField find fields by name.
        /// </summary>
        private ObservableCollection<CompoundLocatorField> _fields;
        private ReadOnlyObservableCollection<CompoundLocatorField> _readOnlyFields;
        private bool _isTrained;
        private bool _isExcluded;
        private int _trainingReferenceCount;
        private int _usageReferenceCount;
        private int _trainingConflictLevel;
        private int _usageConflictCount;
        private int _kbid;
        private DateTime _dateCreated;
        private DateTime _dateLastUsed;
        private List<string> _sources;

        /// <summary>
        /// Both dates start at the creation time; Load overwrites them for version 4 and later
        /// records.
        /// </summary>
        public CompoundLocatorSequence()
        {
            _fields = new ObservableCollection<CompoundLocatorField>();
            _readOnlyFields = new ReadOnlyObservableCollection<CompoundLocatorField>(_fields);

            _dateCreated = DateTime.Now;
            _dateLastUsed = _dateCreated;
        }

        public ReadOnlyObservableCollection<CompoundLocatorField> Fields
        {
            get { return _readOnlyFields; }
        }

        public bool IsTrained
        {
            get { return _isTrained; }
            set { _isTrained = value; }
        }

        public bool IsExcluded
        {
            get { return _isExcluded; }
            set { _isExcluded = value; }
        }

        public int TrainingReferenceCount
        {
            get { return _trainingReferenceCount; }
            set { _trainingReferenceCount = value; }
        }

        public int UsageReferenceCount
        {
            get { return _usageReferenceCount; }
            set { _usageReferenceCount = value; }
        }

        public int TrainingConflictLevel
        {
            get { return _trainingConflictLevel; }
            set { _trainingConflictLevel = value; }
        }

        public int UsageConflictCount
        {
            get { return _usageConflictCount; }
            set { _usageConflictCount = value; }
        }

        public int KBID
        {
            get { return _kbid; }
            set { _kbid = value; }
        }

        public DateTime DateCreated
        {
            get { return _dateCreated; }
            set { _dateCreated = value; }
        }

        public DateTime DateLastUsed
        {
            get { return _dateLastUsed; }
            set { _dateLastUsed = value; }
        }

        public List<string> Sources
        {
            get { return _sources; }
            internal set { _sources = value; }
        }

        public long HashCode
        {
            get
            {
                return StringHash.CalculateHashCode(this.GetSequenceIdentifier());
            }
        }

        public void AddField(CompoundLocatorField newField)
        {
            if (newField == null)
            {
                throw new ArgumentNullException("newName");
            }
            if (this.ContainsFieldName(newField.Name))
            {
                throw new ArgumentException("The specified field name already exists.");
            }

            // Currently all fields are added at the end of the list
            _fields.Add(newField);
            this.KBID = 0;
        }

        /// <summary>
        /// Throws for a blank name, for an unknown name, or when the named field is the only one,
        /// since a sequence keeps at least one field.
        /// </summary>
        public void RemoveField(string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                throw new ArgumentNullException("fieldName");
            }
            if (!this.ContainsFieldName(fieldName))
            {
                throw new ArgumentException("The specified field name does not exist.");
            }
            else if (_readOnlyFields.Count == 1)
            {
                throw new InvalidOperationException("Cannot delete last field. Delete entire sequence instead.");
            }

            CompoundLocatorField fieldToRemove = _readOnlyFields.Where(f => f.Name == fieldName).First();
            _fields.Remove(fieldToRemove);
            this.KBID = 0;
        }

        /// <summary>
        /// Returns false for null or whitespace names without searching. Otherwise it compares
        /// names exactly, including case.
        /// </summary>
        public bool ContainsFieldName(string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName) || !(from f in _readOnlyFields where f.Name == fieldName select f).Any())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Valid indexes run from 1 to Count - 1, since the first field has no left neighbour. With
        /// 3 fields, index 2 swaps with index 1.
        /// </summary>
        public void MoveFieldLeft(int index)
        {
            if (index < 1 || index >= _fields.Count)
            {
                throw new ArgumentException("index");
            }
            _fields.Move(index, index - 1);
            this.KBID = 0;
        }

        /// <summary>
        /// Valid indexes run from 0 to Count - 2, since the last field has no right neighbour.
        /// </summary>
        public void MoveFieldRight(int index)
        {
            if (index < 0 || index > (_fields.Count - 2))
            {
                throw new ArgumentException("index");
            }
            _fields.Move(index, index + 1);
            this.KBID = 0;
        }

        /// <summary>
        /// Rebuilds the field list by looking up each stored name in fields. Names with no match
        /// are skipped, so the loaded sequence can be shorter than the saved one. Statistics and
        /// dates are read from version 4 and KBID from version 6; older records keep the
        /// constructor values.
        /// </summary>
        internal static CompoundLocatorSequence Load(BinaryReader binReader, IEnumerable<CompoundLocatorField> fields, int version)
        {
            CompoundLocatorSequence sequence = new CompoundLocatorSequence();
            int fieldCount = binReader.ReadInt32();
            for (int i = 0; i < fieldCount; i++)
            {
                string fieldName = binReader.ReadString();
                CompoundLocatorField field = fields.Where(f => f.Name == fieldName).FirstOrDefault();
                if (field != null)
                {
                    sequence._fields.Add(field);
                }
            }

            if (version >= 4)
            {
                sequence.IsTrained = binReader.ReadBoolean();
                sequence.IsExcluded = binReader.ReadBoolean();
                sequence.TrainingReferenceCount = binReader.ReadInt32();
                sequence.UsageReferenceCount = binReader.ReadInt32();
                Int64 dateBinTemp = binReader.ReadInt64();
                sequence.DateCreated = DateTime.FromBinary(dateBinTemp);
                dateBinTemp = binReader.ReadInt64();
                sequence.DateLastUsed = DateTime.FromBinary(dateBinTemp);
            }

            if (version >= 6)
            {
                sequence.KBID = binReader.ReadInt32();
            }

            return sequence;
        }

        /// <summary>
        /// Always writes the newest layout, which Load reads fully for version 6 and later. The
        /// conflict counters and Sources are not part of the record.
        /// </summary>
        public void Save(BinaryWriter binWriter)
        {
            int fieldCount = Fields.Count();
            binWriter.Write(fieldCount);
            for (int j = 0; j < fieldCount; j++)
            {
                binWriter.Write(Fields[j].Name);
            }
            binWriter.Write(_isTrained);
            binWriter.Write(_isExcluded);
            binWriter.Write(_trainingReferenceCount);
            binWriter.Write(_usageReferenceCount);
            binWriter.Write(_dateCreated.ToBinary());
            binWriter.Write(_dateLastUsed.ToBinary());
            binWriter.Write(_kbid);
        }

        /// <summary>
        /// The extractor calls this once for each cluster it finds for this sequence.
        /// </summary>
        public void IncrementUsage()
        {
            this.UsageReferenceCount++;
            this.DateLastUsed = DateTime.Now;
        }

        public string GetSequenceIdentifier()
        {
            return GetSequenceIdentifier(Fields.Select(s => s.Name));
        }

        /// <summary>
        /// Appends a comma after each name, so Street and City give "Street,City,". An empty input
        /// gives an empty string.
        /// </summary>
        public static string GetSequenceIdentifier(IEnumerable<string> subfields)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string subfield in subfields)
            {
                sb.Append(subfield);
                sb.Append(",");
            }
            return sb.ToString();
        }
    }
}
