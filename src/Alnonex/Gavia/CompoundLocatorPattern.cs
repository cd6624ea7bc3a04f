/*
 * Wraps one extraction pattern (a regex, a stop word or a field sequence) together with a type tag
 * and the ID of the subfield it applies to. The statistics properties all pass through to the
 * wrapped pattern, so the wrapper holds no counts of its own. The binary layout begins with the
 * type, then the subfield ID for regexes and stop words, then the wrapped pattern's own record.
 * The reading constructor follows the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Alnonex.Gavia
{
    public class CompoundLocatorPattern : IExtractionPattern
    {
        private CompoundLocatorPatternType _patternType;
        private IExtractionPattern _pattern;
        private int _subfieldID;

        public CompoundLocatorPattern(CompoundLocatorPatternType patternType, IExtractionPattern pattern, int subfieldID)
        {
            _patternType = patternType;
            _pattern = pattern;
            _subfieldID = subfieldID;
        }

        /// <summary>
        /// Used where no subfield applies, as for sequences, with -1 marking that case.
        /// </summary>
        public CompoundLocatorPattern(CompoundLocatorPatternType patternType, IExtractionPattern pattern)
        {
            _patternType = patternType;
            _pattern = pattern;
            _subfieldID = -1;
        }

        /// <summary>
        /// compoundLocatorFields is needed only for sequences, whose record stores field names that
        /// are resolved against these fields. Any other type value throws InvalidDataException,
        /// leaving the stream partly read.
        /// </summary>
        public CompoundLocatorPattern(BinaryReader binReader, int version, IEnumerable<CompoundLocatorField> compoundLocatorFields)
        {
            _patternType = (CompoundLocatorPatternType)binReader.ReadInt32();
            switch (_patternType)
            {
                case CompoundLocatorPatternType.Regex:
                    _subfieldID = binReader.ReadInt32();
                    int regexType = binReader.ReadInt32();
                    _pattern = new CustomRegEx(binReader, regexType);
                    break;
                case CompoundLocatorPatternType.Stopword:
                    _subfieldID = binReader.ReadInt32();
                    _pattern = new CompoundLocatorStopWord(binReader, version);
                    break;
                case CompoundLocatorPatternType.Sequence:
                    _subfieldID = -1;
                    _pattern = CompoundLocatorSequence.Load(binReader, compoundLocatorFields, version);
                    break;
                default:
                    throw new InvalidDataException(string.Format("Wrong compound locator pattern type ({0}) detected.", _patternType));
            }

            return;
        }

        public void Save(BinaryWriter binWriter)
        {
            binWriter.Write((int)_patternType);

            if (_patternType == CompoundLocatorPatternType.Regex)
            {
                binWriter.Write(_subfieldID);
                // This fixed value is the regex type number that the reading constructor reads
                // back and passes to CustomRegEx.
                binWriter.Write(8);
            }

            if (_patternType == CompoundLocatorPatternType.Stopword)
            {
                binWriter.Write(_subfieldID);
            }

            _pattern.Save(binWriter);
        }

        public CompoundLocatorPatternType PatternType
        {
            get { return _patternType; }
        }

        public IExtractionPattern Pattern
        {
            get { return _pattern; }
        }

        public int SubfieldID
        {
            get { return _subfieldID; }
            set { _subfieldID = value; }
        }

        /// <summary>
        /// Combines the pattern hash with the subfield ID and the type, so the same pattern under
        /// another subfield or type usually hashes differently. Example: pattern hash 5000,
        /// subfield 3 and type value t give 5300 + t. A sequence's subfield ID of -1 subtracts 100.
        /// </summary>
        public long HashCode
        {
            get
            {
                return _pattern.HashCode + _subfieldID * 100 + (int)_patternType;
            }
        }

        public int TrainingReferenceCount
        {
            get { return _pattern.TrainingReferenceCount; }
            set { _pattern.TrainingReferenceCount = value; }
        }

        public int UsageReferenceCount
        {
            get { return _pattern.UsageReferenceCount; }
            set { _pattern.UsageReferenceCount = value; }
        }

        public int TrainingConflictLevel
        {
            get { return _pattern.TrainingConflictLevel; }
            set { _pattern.TrainingConflictLevel = value; }
        }
        public int UsageConflictCount
        {
            get { return _pattern.UsageConflictCount; }
            set { _pattern.UsageConflictCount = value; }
        }

        public int KBID
        {
            get { return _pattern.KBID; }
            set { _pattern.KBID = value; }
        }

        public DateTime DateCreated
        {
            get { return _pattern.DateCreated; }
            set { _pattern.DateCreated = value; }
        }

        public DateTime DateLastUsed
        {
            get { return _pattern.DateLastUsed; }
            set { _pattern.DateLastUsed = value; }
        }

        /// <summary>
        /// Adds the four counters of merged to this pattern's counters. KBID and the dates are left
        /// as they are.
        /// </summary>
        internal void MergeStatistics(CompoundLocatorPattern merged)
        {
            this.TrainingReferenceCount += merged.TrainingReferenceCount;
            this.TrainingConflictLevel += merged.TrainingConflictLevel;
            this.UsageConflictCount += merged.UsageConflictCount;
            this.UsageReferenceCount += merged.UsageReferenceCount;
        }
    }
}
