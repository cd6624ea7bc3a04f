using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnonex.Gavia
{
	/// <summary>
	/// This class implements the statistics regarding trained documents needed by Gavia
	/// </summary>
	/// <remarks>
	/// If you add any members here, update the DocumentType merging code.
	/// </remarks>
	public class DocumentStatistics
	{
		private bool _hasTrainedFields;
		private bool _isTrainingSnippet;
		private Dictionary<string, int> _fieldCounters;

		/// <summary>
		/// Initializes a new instance of the DocumentStatistics class
		/// </summary>
		public DocumentStatistics()
		{
			_fieldCounters = new Dictionary<string, int>();
			_hasTrainedFields = false;
		}

		/// <summary>
		/// Increments the field counter of a specific content locator
		/// </summary>
		/// <param name="fieldName">The name of the content locator</param>
		public void IncrementFieldCounter(string fieldName)
		{
			// Rejects null as well as empty names before they reach the dictionary.
			if (String.IsNullOrEmpty(fieldName))
			{
				throw new ArgumentException("The fieldName must not be empty");
			}

			int counter = 0;
			// A missing key leaves counter at 0, so the first increment for a name stores 1 and
			// later ones add to it.
			_fieldCounters.TryGetValue(fieldName, out counter);

			_fieldCounters[fieldName] = counter + 1;
			// Only this method sets the flag, and this class never clears it.
			_hasTrainedFields = true;
		}

		/// <summary>
		/// Returns a value that indicates whether at least one field counter was increased
		/// </summary>
		public bool HasTrainedFields
		{
			get
			{
				return _hasTrainedFields;
			}
		}

		/// <summary>
		/// This property defines if this document has been loaded from a training snippet or not.
		/// </summary>
		public bool IsTrainingSnippet
		{
			get
			{
				return _isTrainingSnippet;
			}

			set
			{
				_isTrainingSnippet = value;
			}
		}

		/// <summary>
		/// Returns a list of the defined field names
		/// </summary>
		/// <returns>A list of field names</returns>
		public IList<string> GetFieldNames()
		{
			// Returns a copy of the keys, so later increments do not change the returned list.
			return _fieldCounters.Keys.ToList();
		}

		/// <summary>
		/// Returns the counter for a specific field
		/// </summary>
		/// <param name="fieldName">The name of the field</param>
		/// <returns>The counter for this field or 0 if no field with that name is available</returns>
		public int GetFieldCounter(string fieldName)
		{
			if (String.IsNullOrEmpty(fieldName))
			{
				throw new ArgumentException("The fieldName must not be empty");
			}

			int returnValue = 0;
			// An unknown name yields 0 and does not add an entry.
			_fieldCounters.TryGetValue(fieldName, out returnValue);
			return returnValue;
		}

		/// <summary>
		/// Returns the live dictionary rather than a copy; entries added through it do not set
		/// HasTrainedFields.
		/// </summary>
		public Dictionary<string, int> GetFieldCounters
		{
			get
			{
				return _fieldCounters;
			}
		}
	}
}
