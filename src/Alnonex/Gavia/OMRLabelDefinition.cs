/*
 * Describes an OMR label: its text, its position and distance relative to the checkbox area, the
 * area's size, its subfield, training and usage counters, and creation and last-use times. Reading
 * from a stream depends on the version and fills in older data with defaults, while Save always
 * writes the full newest layout. It also compares label texts from the end, for ordering labels
 * and for detecting texts that are substrings at either end.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Alnonex.Gavia
{
    public class OMRLabelDefinition
    {
        string _labelText;
        string _subfieldName;
        OMRLabelPosition _labelPosition;
        double _labelDistance;
        double _checkboxAreaWidth;
        double _checkboxAreaHeight;
        bool _isTrained;
        bool _isExcluded;
        int _trainingReferenceCount;
        int _usageReferenceCount;
        int _trainingConflictLevel;
        DateTime _dateCreated;
        DateTime _dateLastUsed;
        /// <summary>
        /// Neither read nor written by the stream code, so it stays null until it is set
        /// internally.
        /// </summary>
        List<string> _sources;
        /// <summary>
        /// These counters, like _sources, are not saved or loaded, so they are zero after reading.
        /// </summary>
        int _trainingPositiveMatches;
        int _trainingNegativeMatches;

        /// <summary>
        /// The label text stays null until it is set, and ToString, Save and the comparison helpers
        /// all use it.
        /// </summary>
        public OMRLabelDefinition()
        {
            _subfieldName = string.Empty;
            _dateCreated = DateTime.Now;
            _dateLastUsed = _dateCreated;
        }

        /// <summary>
        /// Must read in the order that Save writes. For streams below version 4, the width, flags,
        /// counters and dates keep their default values, so both dates are DateTime.MinValue.
        /// </summary>
        internal OMRLabelDefinition(BinaryReader binReader, int version)
        {
            _labelText = binReader.ReadString();
            _labelPosition = (OMRLabelPosition)binReader.ReadInt32();
            _labelDistance = binReader.ReadDouble();
            _subfieldName = binReader.ReadString();

            if (version >= 4)
            {
                _checkboxAreaWidth = binReader.ReadDouble();
                _isTrained = binReader.ReadBoolean();
                _isExcluded = binReader.ReadBoolean();
                _trainingReferenceCount = binReader.ReadInt32();
                _usageReferenceCount = binReader.ReadInt32();

                long ticks = binReader.ReadInt64();
                _dateCreated = DateTime.FromBinary(ticks);
                ticks = binReader.ReadInt64();
                _dateLastUsed = DateTime.FromBinary(ticks);
            }

            // Before version 6 there is no height, so it is set to the width, and the label
            // distance is reduced by half the width and clamped at zero. Distance 10 with width 6
            // gives 7; distance 2 with width 6 gives -1, which becomes 0. Below version 4 the
            // width is 0, so the distance is unchanged.
            if (version >= 6)
                _checkboxAreaHeight = binReader.ReadDouble();
            else
            {
                _checkboxAreaHeight = _checkboxAreaWidth;
                _labelDistance -= (_checkboxAreaWidth / 2);
                if (_labelDistance < 0)
                    _labelDistance = 0;
            }

            // Streams before version 7 leave the conflict level at zero.
            if (version >= 7)
                _trainingConflictLevel = binReader.ReadInt32();
        }

        /// <summary>
        /// Writes every field in the order read for version 7 and above, so the two must change
        /// together. BinaryWriter throws on a null string, so LabelText and SubfieldName must be
        /// set.
        /// </summary>
        internal void Save(BinaryWriter binWriter)
        {
            binWriter.Write(_labelText);
            binWriter.Write((int)_labelPosition);
            binWriter.Write(_labelDistance);
            binWriter.Write(_subfieldName);
            binWriter.Write(_checkboxAreaWidth);
            binWriter.Write(_isTrained);
            binWriter.Write(_isExcluded);
            binWriter.Write(_trainingReferenceCount);
            binWriter.Write(_usageReferenceCount);
            // ToBinary and FromBinary keep the DateTime kind along with the ticks.
            binWriter.Write(_dateCreated.ToBinary());
            binWriter.Write(_dateLastUsed.ToBinary());
            binWriter.Write(_checkboxAreaHeight);
            binWriter.Write(_trainingConflictLevel);
        }

        public string LabelText { get { return _labelText; } set { _labelText = value; } }
        public OMRLabelPosition LabelPosition { get { return _labelPosition; } set { _labelPosition = value; } }
        public double LabelDistance { get { return _labelDistance; } set { _labelDistance = value; } }
        public double CheckboxAreaWidth { get { return _checkboxAreaWidth; } set { _checkboxAreaWidth = value; } }
        public double CheckboxAreaHeight { get { return _checkboxAreaHeight; } set { _checkboxAreaHeight = value; } }
        public string SubfieldName { get { return _subfieldName; } set { _subfieldName = value; } }
        public bool IsTrained { get { return _isTrained; } set { _isTrained = value; } }
        public bool IsExcluded { get { return _isExcluded; } set { _isExcluded = value; } }
        public int TrainingReferenceCount { get { return _trainingReferenceCount; } set { _trainingReferenceCount = value; } }
        public int UsageReferenceCount { get { return _usageReferenceCount; } set { _usageReferenceCount = value; } }
        public DateTime DateCreated { get { return _dateCreated; } set { _dateCreated = value; } }
        public DateTime DateLastUsed { get { return _dateLastUsed; } set { _dateLastUsed = value; } }
        public List<string> Sources { get { return _sources; } internal set { _sources = value; } }
        public int TrainingConflictLevel { get { return _trainingConflictLevel; } internal set { _trainingConflictLevel = value; } }
        internal int TrainingPositiveMatches { get { return _trainingPositiveMatches; } set { _trainingPositiveMatches = value; } }
        internal int TrainingNegativeMatches { get { return _trainingNegativeMatches; } set { _trainingNegativeMatches = value; } }

        /// <summary>
        /// Compares characters by code from the last one backwards. When one text is a suffix of
        /// the other, the shorter text sorts first. "ab" against "cb" gives -1 because 'a' &lt;
        /// 'c'. "box" against "inbox" matches x, o and b, then runs out of characters in "box" and
        /// gives -1.
        /// </summary>
        internal int ReverseStringCompareTo(OMRLabelDefinition other)
        {
            int i1 = LabelText.Length - 1;
            int i2 = other.LabelText.Length - 1;

            for (; i1 >= 0 && i2 >= 0; i1--, i2--)
            {
                if (LabelText[i1] < other.LabelText[i2])
                    return -1;

                if (LabelText[i1] > other.LabelText[i2])
                    return 1;
            }

            if (i1 < 0 && i2 < 0)
                return 0;

            if (i1 < 0)
                return -1;

            if (i2 < 0)
                return 1;

            return 0;
        }

        /// <summary>
        /// True when this text ends with the other text, as "Yes" does with "es"; an empty other
        /// text always gives true. Unlike the character comparison above, EndsWith(string) uses
        /// culture-sensitive comparison.
        /// </summary>
        internal bool IsPrefixSubstring(OMRLabelDefinition otherCandidate)
        {
            return LabelText.EndsWith(otherCandidate.LabelText);
        }

        /// <summary>
        /// True when this text starts with the other text, as "Yesno" does with "Yes"; this is also
        /// culture-sensitive.
        /// </summary>
        internal bool IsSuffixSubstring(OMRLabelDefinition otherCandidate)
        {
            return LabelText.StartsWith(otherCandidate.LabelText);
        }

        public override string ToString()
        {
            return LabelText;
        }
    }
}
