namespace Alnonex.Gavia
{
	using System.IO;


	/// <summary>
	/// Represents the definition for a single, named document zone.
	/// Stores the name of the zone.
	/// </summary>
	public class ZoneDefinition
	{
		/// <summary>
		/// Gets or sets the name of the ZoneDefinition.
		/// </summary>
		public string Name
		{
			get { return _name; }
			// The name can be changed only from inside this assembly.
			internal set { _name = value; }
		}


		#region Internal implementation.

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="name">Name of the zone.</param>
		internal ZoneDefinition(string name)
		{
			_name = name;
		}


		/// <summary>
		/// Loading constructor.
		/// </summary>
		/// <param name="binReader">The input stream.</param>
		/// <param name="version">The version of we're currently loading.</param>
		internal ZoneDefinition(BinaryReader binReader, int version)
		{
			// version is not used here; the stored form is just the name string.
			_name = binReader.ReadString();
		}


		/// <summary>
		/// Saves the current instance to a binary stream.
		/// </summary>
		/// <param name="binWriter">THe writer for the output stream.</param>
		internal void Save(BinaryWriter binWriter)
		{
			// Must stay in step with the loading constructor: one length-prefixed string. A null
			// name makes BinaryWriter throw.
			binWriter.Write(_name);
		}

		#endregion


		#region Members

		private string _name;

		#endregion
	}
}
