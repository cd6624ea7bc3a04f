/*
 * Represents a stop word phrase as an extraction pattern with training and usage statistics.
 * HashCode is derived from the phrase and recomputed whenever Phrase changes. Any change of phrase
 * also resets KBID to 0. The binary record holds the usage count and the phrase, then from version
 * 4 the flags, training count and dates, and from version 6 the KBID.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Alnonex.Gavia
{
    public class CompoundLocatorStopWord : IExtractionPattern
    {
        private string _phrase;

        public bool IsTrained
        {
            get;
            set;
        }

        public bool IsExcluded
        {
            get;
            set;
        }

        public int TrainingReferenceCount
        {
            get;
            set;
        }

        public int UsageReferenceCount
        {
            get;
            set;
        }

        public int TrainingConflictLevel
        {
            get;
            set;
        }

        public int UsageConflictCount
        {
            get;
            set;
        }

        public DateTime DateCreated { get; set; }

        public DateTime DateLastUsed { get; set; }

        public List<string> Sources { get; set; }

        public long HashCode { get; private set; }

        public int KBID { get; set; }

        public string Phrase
        {
            get
            {
                return _phrase;
            }
            // Assigning the same phrase changes nothing, so the hash and KBID are kept.
            set
            {
                if (_phrase != value)
                {
                    _phrase = value;
                    updateHashCode();
                    this.KBID = 0;
                }
            }
        }

        /// <summary>
        /// Sets both dates to now and hashes the phrase directly, without the KBID reset that the
        /// setter does.
        /// </summary>
        public CompoundLocatorStopWord(string phrase)
        {
            _phrase = phrase;
            DateCreated = DateTime.Now;
            DateLastUsed = this.DateCreated;
            updateHashCode();
        }

        /// <summary>
        /// Leaves the phrase null, HashCode 0 and both dates at their defaults until they are set.
        /// </summary>
        public CompoundLocatorStopWord()
        { }





        /// <summary>
        /// Phrase is assigned through its setter so the hash gets computed. The setter also sets
        /// KBID to 0 before the version 6 value is read.
        /// </summary>
        public CompoundLocatorStopWord(BinaryReader binReader, int version)
        {
            UsageReferenceCount = binReader.ReadInt32();
            this.Phrase = binReader.ReadString();

            if (version >= 4)
            {
                IsTrained = binReader.ReadBoolean();
                IsExcluded = binReader.ReadBoolean();
                TrainingReferenceCount = binReader.ReadInt32();
                Int64 dateBinTemp = binReader.ReadInt64();
                DateCreated = DateTime.FromBinary(dateBinTemp);
                dateBinTemp = binReader.ReadInt64();
                DateLastUsed = DateTime.FromBinary(dateBinTemp);
            }

            if (version >= 6)
            {
                KBID = binReader.ReadInt32();
            }
        }

        public void IncrementUsage()
        {
            UsageReferenceCount++;
            this.DateLastUsed = DateTime.Now;
        }

        /// <summary>
        /// Always writes the newest layout, so a record saved now must be read with version 6 or
        /// later.
        /// </summary>
        public void Save(BinaryWriter binWriter)
        {
            binWriter.Write(UsageReferenceCount);
            binWriter.Write(this.Phrase);

            binWriter.Write(IsTrained);
            binWriter.Write(IsExcluded);
            binWriter.Write(TrainingReferenceCount);
            binWriter.Write(DateCreated.ToBinary());
            binWriter.Write(DateLastUsed.ToBinary());
            binWriter.Write(KBID);
        }

        private void updateHashCode()
        {
            this.HashCode = StringHash.CalculateHashCode(String.Format("{0}", _phrase));
        }
    }

    /// <summary>
    /// A plain value type of settable properties with no logic; as a struct, each assignment copies
    /// all of its values.
    /// </summary>
    public struct _ContentLocatorDefinitionData
    {
        public string Name { get; set; }
        public string MethodName { get; set; }
        public bool IsDerived { get; set; }
        public bool UseParentContentDetection { get; set; }
        public string InternalName { get; set; }
        public Guid Guid { get; set; }
        
        public bool AllowMatchOverlap { get; set; }
        public int MatchOverlapPriority { get; set; }
        public bool AggregateTrainset { get; set; }
        
        public bool UseParentPageLimitation { get; set; }
        public int PageLimitation { get; set; }
        public int? StartPagesCount { get; set; }
        public int? EndPagesCount { get; set; }
    }
}
