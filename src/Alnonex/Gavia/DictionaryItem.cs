using System;

namespace Alnonex.Gavia
{
	/// <summary>
	/// Represents an item in a dictionary definition
	/// </summary>
	/// <remarks>
	/// An item may be a SQL Server database table or a separate file containing entries
	/// </remarks>
	public class DictionaryItem
	{
		#region Public Methods

		public DictionaryItem()
		{
		}

		/// <summary>
		/// Leaves Dictionary null, so a newly built item reports IsLoaded as false until a
		/// dictionary is assigned.
		/// </summary>
		internal DictionaryItem(string name, int version, DictionaryLocation location, DictionaryDataFormat dataFormat, string dbTable, string dbColumnPhrase, string dbColumnId)
		{
			this._name = name;
			this._version = version;
			this._location = location;
			this._dataFormat = dataFormat;
			this._dbTable = dbTable;
			this._dbColumnPhrase = dbColumnPhrase;
			this._dbColumnId = dbColumnId;
		}
		#endregion

		#region Properties

		public string Name
		{
			get
			{
				return _name;
			}

			set
			{
				// Assigning the current value keeps the loaded dictionary; only a real change
				// discards it, and for strings that comparison is by value.
				if (_name != value)
				{
					_name = value;

					//next access will load the dictionary in case it's synchronous
					_dictionary = null;
				}
			}
		}

		public int Version
		{
			get
			{
				return _version;
			}

			set
			{
				if (_version != value)
				{
					_version = value;

					//next access will load the dictionary in case it's synchronous
					_dictionary = null;
				}
			}
		}

		public DictionaryLocation Location
		{
			get
			{
				return _location;
			}

			set
			{
				if (_location != value)
				{
					_location = value;

					//next access will load the dictionary in case it's synchronous
					_dictionary = null;
				}
			}
		}

		public DictionaryDataFormat DataFormat
		{
			get
			{
				return _dataFormat;
			}

			set
			{
				if (_dataFormat != value)
				{
					_dataFormat = value;

					//next access will load the dictionary in case it's synchronous
					_dictionary = null;
				}
			}
		}

		public string DBTable
		{
			get
			{
				return _dbTable;
			}

			set
			{
				if (_dbTable != value)
				{
					_dbTable = value;
					//next access will load the dictionary in case it's synchronous
					_dictionary = null;
				}
			}
		}

		public string DBColumnPhrase
		{
			get
			{
				return _dbColumnPhrase;
			}

			set
			{
				if (_dbColumnPhrase != value)
				{
					_dbColumnPhrase = value;

					//next access will load the dictionary in case it's synchronous
					_dictionary = null;
				}
			}
		}

		public string DBColumnId
		{
			get
			{
				return _dbColumnId;
			}

			set
			{
				if (_dbColumnId != value)
				{
					_dbColumnId = value;

					//next access will load the dictionary in case it's synchronous
					_dictionary = null;
				}
			}
		}

		public Alnonex.Gavia.Matching.PhraseDictionary Dictionary
		{
			get
			{
				return _dictionary;
			}

			// Only code in this assembly can attach a dictionary; public callers can only drop it
			// by changing one of the other properties.
			internal set
			{
				_dictionary = value;
			}
		}

		public bool IsLoaded
		{
			get
			{
				// Turns false again whenever Name, Version, Location, DataFormat or a DB setting
				// changes, since each of those setters clears the dictionary.
				return Dictionary != null;
			}
		}

		/// <summary>
		/// If this property is true, we tried to load the dictionary and it failed.
		/// </summary>
		public bool DictionaryLoadingFailed
		{
			// The setters above never reset this flag or ErrorMessage, so a failure stays recorded
			// after the settings change.
			get;
			set;
		}

		/// <summary>
		/// This property is set if loading the dictionary fails.
		/// </summary>
		public string ErrorMessage
		{
			get;
			set;
		}

		#endregion

		private DictionaryLocation _location;

		//mandatory attributes
		private string _name;
		private int _version;

		//database dictionaries
		private string _dbTable;
		private string _dbColumnPhrase;
		private string _dbColumnId;
		private DictionaryDataFormat _dataFormat;

		private Alnonex.Gavia.Matching.PhraseDictionary _dictionary;
	}
}
