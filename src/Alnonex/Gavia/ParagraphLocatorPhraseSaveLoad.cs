/*
 * Holds a phrase string with its training and exclusion flags, reference counts, creation and
 * last-use times and KBID. It saves them to a binary stream and reads them back in the same fixed
 * order. Setting PhraseString, including from either constructor, recomputes the cached HashCode.
 */
using System;
using System.IO;

namespace Alnonex.Gavia
{
    public class ParagraphLocatorPhrase : IExtractionPattern
    {
        /// <summary>
        /// A new phrase gets DateCreated and DateLastUsed set to the same local DateTime.Now value,
        /// and its flags and counts start at false and zero.
        /// </summary>
        public ParagraphLocatorPhrase( string phraseString )
        {
            PhraseString = phraseString;
            DateCreated = DateTime.Now;
            DateLastUsed = DateCreated;
        }

        /// <summary>
        /// Reads fields in exactly the order Save writes them, so changing one side alone misaligns
        /// every later read. FromBinary restores the DateTime Kind that ToBinary stored.
        /// </summary>
        public ParagraphLocatorPhrase(BinaryReader binReader, int version)
        {
           PhraseString = binReader.ReadString();
           IsTrained = binReader.ReadBoolean();
           IsExcluded = binReader.ReadBoolean();
           TrainingReferenceCount = binReader.ReadInt32();
           UsageReferenceCount = binReader.ReadInt32();
           Int64 value = binReader.ReadInt64();
           DateCreated = DateTime.FromBinary(value);
           value = binReader.ReadInt64();
           DateLastUsed = DateTime.FromBinary(value); 
           KBID = binReader.ReadInt32();
        }

        public void Save(BinaryWriter binWriter)
        {
            binWriter.Write(PhraseString);
            binWriter.Write(IsTrained);
            binWriter.Write(IsExcluded);
            binWriter.Write(TrainingReferenceCount);
            binWriter.Write(UsageReferenceCount);
            binWriter.Write(DateCreated.ToBinary());
            binWriter.Write(DateLastUsed.ToBinary());
            binWriter.Write(KBID);
        }


        #region IExtractionPattern Members

        public bool IsTrained { get; set; }
        public bool IsExcluded { get; set; }

        public int TrainingReferenceCount { get; set; }
        public int UsageReferenceCount { get; set; }

        public DateTime DateCreated { get; set; }
        public DateTime DateLastUsed { get; set; }

        public int KBID { get; set; }

        public string PhraseString
        {
            get
            {
                return _phraseString;
            }
            set
            {
                _phraseString = value;
                UpdateHashCode();
            }
        }

        private void UpdateHashCode()
        {
            // The phrase goes through string.Format with {0}, so a null phrase is hashed as an
            // empty string.
            _hashCode = StringHash.CalculateHashCode( string.Format( "{0}", _phraseString ) );
        }

        long _hashCode;
        public long HashCode
        {
            get { return _hashCode; }
        }

        /// <summary>
        /// TrainingConflictLevel and UsageConflictCount are not written by Save, so a phrase loaded
        /// from a stream starts with both at zero.
        /// </summary>
        private int _trainingConflictLevel;
        public int TrainingConflictLevel
        {
            get
            {
                return _trainingConflictLevel;
            }
            set
            {
                _trainingConflictLevel = value;
            }
        }

        private int _usageConflictCount;
        public int UsageConflictCount
        {
            get
            {
                return _usageConflictCount;
            }
            set
            {
                _usageConflictCount = value;
            }
        }

        private string _phraseString;

        #endregion
    }
}
