using System.Collections.Generic;
using System.IO;

// When defining a page sequence validation several sets are defined. A current page value, a previous page value set and a following page value set.

namespace Alnonex.Taldetro.Classification {
    /// <summary>
    /// Represents a verification rule for determining validity of a particular value from PCR within
    /// a sequence of page values. Simply put, if the PCR result for a particular page is the specified
    /// value, as defined by this object, then the current value is verified by checking the preceeding
    /// PCR values as well as the following PCR values. The rule as a whole is verified through an and
    /// operation between the preceeding value check (preceeding values must be defined if this rule is
    /// not to be void/ignored) and the following value check (note that following values too need to be
    /// defined if the rule is not to be void/ignored). The rule for verifying a preceeding value or a
    /// following value is defined through an or operation of the possible values - i.e. if the preceeding
    /// value is the same as any of the values defined in PreviousPageValues then the preceeding value check
    /// is valid (likewise for the following values as well). Overall, the rule as a whole can be defined as
    /// follows: if the validation simply checks if the previous field value is one of the valid values and
    /// so is the following value and the current value is the defined one, then the current value should be
    /// accepted as correct
    /// </summary>
    public class PageSequenceRule {
        int _currentPageValue;
        int _currentPageValueInstanceCount;
        int _replacementValue;
        List<int> _previousPageValues;
        List<int> _followingPageValues;

        /// <summary>
        /// Constructs a default PageSequenceValidation
        /// </summary>
        public PageSequenceRule() {
            _currentPageValue = 0;
            _previousPageValues = new List<int>();
            _followingPageValues = new List<int>();
            _currentPageValueInstanceCount = 0;
        }
        /// <summary>
        /// Only a negative version is rejected; every other version reads the same layout. All
        /// fields are Int32 and are read in this order: current value, instance count, replacement
        /// value, the previous-value count and items, then the following-value count and items. The
        /// order must match Save.
        /// </summary>
        internal PageSequenceRule(BinaryReader binReader, int version) {
            // There should only be one version right now, so no special check for it!
            if (version < 0) {
                throw new InvalidDataException("The storage data for the PageSequenceValidation are in an invalid format");
            }
            _previousPageValues = new List<int>();
            _followingPageValues = new List<int>();
            _currentPageValue = binReader.ReadInt32();
            _currentPageValueInstanceCount = binReader.ReadInt32();
            _replacementValue = binReader.ReadInt32();
            // A negative count reads no items. A count larger than the data left in the stream
            // makes BinaryReader throw at the end of the stream.
            int listLen = binReader.ReadInt32();
            for (int i = 0; i < listLen; i++) {
                int value = binReader.ReadInt32();
                _previousPageValues.Add(value);
            }
            listLen = binReader.ReadInt32();
            for (int i = 0; i < listLen; i++) {
                int value = binReader.ReadInt32();
                _followingPageValues.Add(value);
            }
        }

        /// <summary>
        /// Accesses or modifies the value verification rule is triggered by
        /// </summary>
        public int CurrentPageValue {
            get { return _currentPageValue; }
            set { _currentPageValue = value; }
        }

        /// <summary>
        /// Accesses or modifies the value with which CurrentValue is replaced
        /// </summary>
        public int ReplacementValue {
            get { return _replacementValue; }
            set { _replacementValue = value; }
        }

        /// <summary>
        /// Defines the instance count which specifies how many times the value CurrentValue can occur consecutively;
        /// this was created for the document prepadding for the separation, based on non-training data (we found that
        /// a low number of consective appearences wasn't verified as such, while the over a certain number of
        /// appearences the values were considered valid
        /// </summary>
        public int CurrentPageValueInstanceCount {
            get { return _currentPageValueInstanceCount; }
            set { _currentPageValueInstanceCount = value; }
        }

        /// <summary>
        /// Accesses or modifies the values which are valid for the preceeding value, i.e. the rule is verified
        /// for a value if the preceeding PCR value (in the same sequence) appears in this list as well
        /// </summary>
        public IList<int> PreviousPageValues {
            // Returns the live list, so edits made through it change the rule and are written by
            // Save. After SetPreviousPageValues, a reference obtained earlier still points to the
            // old list.
            get { return _previousPageValues; }
        }

        /// <summary>
        /// Accesses or modifies the values which are valid for the following value, i.e. the rule is verified
        /// for a value if the following PCR value (in the same sequence) appears in this list as well
        /// </summary>
        public IList<int> FollowingPageValues {
            get { return _followingPageValues; }
        }

        /// <summary>
        /// Sets the list of values which are considered valid for the preceeding value
        /// </summary>
        /// <param name="previousPageValues">Enumeration containing the valid values</param>
        public void SetPreviousPageValues(IList<int> previousPageValues) {
            // The values are copied, so later changes to the argument do not affect the rule. A
            // null argument throws ArgumentNullException.
            _previousPageValues = new List<int>(previousPageValues);
        }

        /// <summary>
        /// Sets the list of values which are considered valid for the following value
        /// </summary>
        /// <param name="followingPageValues">Enumeration containing the valid values</param>
        public void SetFollowingPageValues(IList<int> followingPageValues) {
            // The values are copied, just as with the previous values, so the caller's list stays
            // separate from the rule.
            _followingPageValues = new List<int>(followingPageValues);
        }

        /// <summary>
        /// No version number is written; the reading constructor receives it from its caller. Any
        /// change to the field order here must be made in that constructor as well.
        /// </summary>
        internal void Save(BinaryWriter binWriter) {
            binWriter.Write(_currentPageValue);
            binWriter.Write(_currentPageValueInstanceCount);
            binWriter.Write(_replacementValue);
            int listLen = _previousPageValues.Count;
            binWriter.Write(listLen);
            for (int i = 0; i < _previousPageValues.Count; i++) {
                binWriter.Write(_previousPageValues[i]);
            }
            listLen = _followingPageValues.Count;
            binWriter.Write(listLen);
            for (int i = 0; i < _followingPageValues.Count; i++) {
                binWriter.Write(_followingPageValues[i]);
            }
        }
    }
}
