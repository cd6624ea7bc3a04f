namespace Alnonex.Gavia
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;

	/// <summary>
	/// Contains statistic information about a training set
	/// </summary>
	public class TrainingSetStatistics
	{
		private int						_totalDocumentCount;
		private int						_labeledDocumentCount;
		private int						_unlabeledDocumentCount;
		private int						_trainingSnippetCount;
		private Dictionary<string, int>	_fieldCounters;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="T:TrainingSetStatistics"/> class.
		/// </summary>
		public TrainingSetStatistics()
		{
			_totalDocumentCount			= 0;
			_labeledDocumentCount		= 0;
			_unlabeledDocumentCount		= 0;
			_trainingSnippetCount		= 0;
			_fieldCounters				= new Dictionary<string, int>();
		}


		/// <summary>
		/// Adds the document statistics to this training set statistics.
		/// </summary>
		/// <param name="docStats">The document stats.</param>
		public void AddDocument(DocumentStatistics docStats)
		{
			if (docStats == null)
			{
				throw new ArgumentNullException("docStats");
			}
			// Snippets count only as snippets, never in the total, labeled or unlabeled counts.
			// This keeps Total = Labeled + Unlabeled.
			if (docStats.IsTrainingSnippet)
			{
				_trainingSnippetCount++;
			}
			else
			{
				_totalDocumentCount++;
				if (docStats.HasTrainedFields)
				{
					_labeledDocumentCount++;
				}
				else
				{
					_unlabeledDocumentCount++;
				}
			}

			// Field counts are added for snippets too, whenever they have trained fields.
			if (docStats.HasTrainedFields)
			{
				foreach (string fieldname in docStats.GetFieldNames())
				{
					int counter;
					// Counts are summed per field across documents. A field counted 2 in one
					// document and 3 in another gives 5.
					if (_fieldCounters.TryGetValue(fieldname, out counter))
					{
						_fieldCounters[fieldname] = counter + docStats.GetFieldCounter(fieldname);
					}
					else
					{
						_fieldCounters[fieldname] = docStats.GetFieldCounter(fieldname);
					}
				}
			}
		}


		/// <summary>
		/// Increments the training snippet counter.
		/// </summary>
		public void IncrementTrainingSnippetCounter()
		{
			// Only the snippet count rises; no field counts are added.
			_trainingSnippetCount++;
		}


		/// <summary>
		/// Gets the total document count.
		/// </summary>
		public int TotalDocumentCount
		{
		 	get
			{
				return _totalDocumentCount;
			}
		}


		/// <summary>
		/// Gets the labeled document count.
		/// </summary>
		public int LabeledDocumentCount
		{
		 	get
			{
				return _labeledDocumentCount;
			}
		}


		/// <summary>
		/// Gets the unlabeled document count.
		/// </summary>
		public int UnlabeledDocumentCount
		{
		 	get
			{
				return _unlabeledDocumentCount;
			}
		}


		/// <summary>
		/// Gets the training snippet count.
		/// </summary>
		public int TrainingSnippetCount
		{
		 	get
			{
				return _trainingSnippetCount;
			}
		}


		/// <summary>
		/// Returns the field names.
		/// </summary>
		public IList<string> GetFieldNames()
		{
			// Returns a new list, so later additions do not change it.
			return _fieldCounters.Keys.ToList();
		}


		/// <summary>
		/// Returns the counter for the given field name.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <returns>Counter value or 0 if fieldName does not exist</returns>
		public int GetFieldCounter(string fieldName)
		{
			// A null or empty name throws. An unknown name returns 0, because TryGetValue leaves c
			// at its default on a miss.
			if (String.IsNullOrEmpty(fieldName)) { throw new ArgumentException("The fieldName must not be empty"); }

			int c = 0;
			_fieldCounters.TryGetValue(fieldName, out c);
			return c;
		}



		/// <summary>
		/// Gets the field counters
		/// </summary>
		/// <value>The get field counters.</value>
		public Dictionary<string, int> GetFieldCounters
		{
		 	get
			{
				// Returns the live dictionary; caller changes alter these statistics.
				return _fieldCounters;
			}
		}
	}
}
