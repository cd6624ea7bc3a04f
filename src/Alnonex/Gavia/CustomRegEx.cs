using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;


namespace Alnonex.Gavia
{
	/// <summary>
	/// Custom RegEx class to hold a custom format in a C# structure
	/// </summary>
	public class CustomRegEx : IExtractionPattern
	{
		/// <summary>
		/// Initializes a new instance of the CustomRegEx class
		/// </summary>
		/// <param name="format">The custom format</param>
		public CustomRegEx(string format)
		{
			Format = format;
			DateCreated = DateTime.Now;
			// A new pattern starts with its last-used time equal to its creation time.
			DateLastUsed = DateCreated;
		}

		/// <summary>
		/// Creates a CustomRegEx from a binary representation
		/// </summary>
		/// <param name="binReader">A BinaryReader instance</param>
		/// <param name="version">Version number of the data</param>
		public CustomRegEx(BinaryReader binReader, int version)
		{
			// Format is read first on purpose. Its setter clears KBID and the error flag, so
			// reading it after those fields would wipe the stored values.
			Format = binReader.ReadString();
			if (version >= 2)
			{
				_hasErrors = binReader.ReadBoolean();
			}
			if (version >= 3)
			{
				IsTrained = binReader.ReadBoolean();
				IsExcluded = binReader.ReadBoolean();
				TrainingReferenceCount = binReader.ReadInt32();
			}
			if (version >= 4)
			{
				UsageReferenceCount = binReader.ReadInt32();

				long ticks = binReader.ReadInt64();
				// FromBinary pairs with ToBinary in Save, so the DateTimeKind survives a round
				// trip.
				DateCreated = DateTime.FromBinary(ticks);

				ticks = binReader.ReadInt64();
				DateLastUsed = DateTime.FromBinary(ticks);
			}
			// Versions 5 and 6 add no fields here. KBID is read only from version 7 on and stays 0
			// for older data.
			if (version >= 7)
			{
				KBID = binReader.ReadInt32();
			}
		}

		/// <summary>
		/// Gets or sets the regular expression format
		/// </summary>
		public string Format
		{
			get
			{
				return _regExFormat;
			}
			set
			{
				// Assigning the same text changes nothing. A new text rehashes, clears KBID and
				// the error flag, and drops both cached regexes so the next access recompiles.
				if (_regExFormat != value)
				{
					_regExFormat = value;
					UpdateHashCode();
					KBID = 0;

					_regex1 = null;
					_regex2 = null;
					_hasErrors = false;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value that indicates whether the format is case sensitive
		/// </summary>
		public bool IsCaseSensitive
		{
			get
			{
				return _isCaseSensitive;
			}
			set
			{
				if (_isCaseSensitive != value)
				{
					// A case change drops the compiled regexes but leaves the error flag as it is.
					_isCaseSensitive = value;
					_regex1 = null;
					_regex2 = null;
				}
			}
		}

		/// <summary>
		/// Gets the regular expression instance 1 (loose requirements)
		/// </summary>
		public Regex Regex1
		{
			get
			{
				// The regex is built lazily with a second null check inside the lock. It is not
				// attempted when the format is null or empty, or when an earlier compile failed,
				// so callers can get null back.
				if (_regex1 == null && !_hasErrors && !String.IsNullOrEmpty(_regExFormat))
				{
					lock (this)
					{
						if (_regex1 == null)
						{
							_regex1 = CreateRegularExpression(_regExFormat);
						}
					}
				}
				return _regex1;
			}
		}

		/// <summary>
		/// Gets the regular expression instance 2 (stricter requirements)
		/// </summary>
		public Regex Regex2
		{
			get
			{
				if (_regex2 == null && !_hasErrors && !String.IsNullOrEmpty(_regExFormat))
				{
					lock (this)
					{
						if (_regex2 == null)
						{
							// The format is wrapped in a non-capturing group so an alternation
							// stays inside the word boundaries. For example "a|b" becomes
							// \b(?:a|b)\b rather than \ba|b\b.
							_regex2 = CreateRegularExpression(@"\b(?:" + _regExFormat + @")\b");
						}
					}
				}
				return _regex2;
			}
		}

		/// <summary>
		/// Helper method to create a RegEx from the format
		/// </summary>
		/// <param name="regExFormat">The RegEx format</param>
		/// <returns>A new RegEx instance</returns>
		private Regex CreateRegularExpression(string regExFormat)
		{
			// Build a regex specification. The "RegexOptions.Multiline" option is required in order to
			// use "^" and "$" to instruct the regex system to match all line starts and ends, not just the whole
			// document's, that is, to match candidates across multiple lines. 
			RegexOptions options;

			if (_isCaseSensitive)
			{
				options = RegexOptions.Multiline | RegexOptions.CultureInvariant;
			}
			else
			{
				options = RegexOptions.Multiline | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;
			}


			try
			{
				Regex regex = new Regex(regExFormat, options);
				_hasErrors = false;
				return regex;
			}
			catch (ArgumentException)
			{
				// The regular expression is invalid.
				// This can happen with legacy custom regular expressions created before we
				// added the error check at project load time.
				_hasErrors = true;
				// A failed compile sets the error flag. Both getters then stop retrying until
				// Format changes and clears the flag.
				return null;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the format contains an error
		/// </summary>
		public bool HasError
		{
			get
			{
				// Compiling Regex1 here is what sets the flag, so HasError reports the current
				// format.
				if (_regex1 == null && !String.IsNullOrEmpty(_regExFormat) && _hasErrors == false)
				{
					// This will check the regex and initialize _hasErrors
					Regex r1 = Regex1;
				}
				return _hasErrors;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this regular expression has a training reference
		/// </summary>
		public bool IsTrained
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether this custom regular expression should not be suggested by the generic regular expressions creator
		/// </summary>
		public bool IsExcluded
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets training reference count of this regular expression
		/// </summary>
		public int TrainingReferenceCount
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets usage reference count of this regular expression
		/// </summary>
		public int UsageReferenceCount
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the time the regular expression was created.
		/// </summary>
		public DateTime DateCreated
		{
			get;
			set;
		}


		/// <summary>
		/// Gets or sets the time the regular expression was last used
		/// </summary>
		public DateTime DateLastUsed
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the reference id of this regular expression format (for clients who can't make a difference)
		/// </summary>
		public int KBID
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the original phrases to export
		/// </summary>
		public List<Tuple<string, string>> OriginalPhrases
		{
			get;
			set;
		}

		/// <summary>
		/// Increments the usage reference count
		/// </summary>
		public void IncrementUsage()
		{
			UsageReferenceCount++;
			DateLastUsed = DateTime.Now;
		}

		/// <summary>
		/// Updates the cached hash code for the regular expression
		/// </summary>
		private void UpdateHashCode()
		{
			// The hash covers only the format text, not case sensitivity.
			_hashCode = StringHash.CalculateHashCode(String.Format("{0}", _regExFormat));
		}

		/// <summary>
		/// Gets the hash code
		/// </summary>
		public long HashCode
		{
			get { return _hashCode; }
		}

		/// <summary>
		/// Gets or sets conflict level
		/// 0 = No/unknown conflicts,
		/// 1 = Low number of conflicts per reference,
		/// 2 = High number of conflicts per reference,
		/// 3 = Total conflicts, i.e. the regular expression is not useful at all.
		/// </summary>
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

		/// <summary>
		/// Gets or sets the number of conflicts encountered by using the regular expression in "check only" mode
		/// </summary>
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

		/// <summary>
		/// Save the pattern to a binary stream
		/// </summary>
		/// <param name="binWriter">The binary stream</param>
		public void Save(BinaryWriter binWriter)
		{
			// Save always writes the full field set in the same order the reading constructor
			// uses. Reading and writing must change together.
			binWriter.Write(Format);
			// HasError can compile the regular expression as a side effect of saving.
			binWriter.Write(HasError);
			binWriter.Write(IsTrained);
			binWriter.Write(IsExcluded);
			binWriter.Write(TrainingReferenceCount);
			binWriter.Write(UsageReferenceCount);
			binWriter.Write(DateCreated.ToBinary());
			binWriter.Write(DateLastUsed.ToBinary());
			binWriter.Write(KBID);
		}

		internal void MergeStatistics(CustomRegEx mergedRegEx)
		{
			// The four statistics are summed. Format, dates, flags and KBID keep this instance's
			// values.
			TrainingReferenceCount += mergedRegEx.TrainingReferenceCount;
			this._trainingConflictLevel += mergedRegEx.TrainingConflictLevel;
			this._usageConflictCount += mergedRegEx.UsageConflictCount;
			UsageReferenceCount += mergedRegEx.UsageReferenceCount;
		}

		private long _hashCode;
		private int _trainingConflictLevel;
		private int _usageConflictCount;
		private string _regExFormat;
		private Regex _regex1;
		private Regex _regex2;
		private bool _hasErrors;
		private bool _isCaseSensitive;
	}
}
