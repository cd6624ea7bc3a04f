namespace Alnonex.Gavia
{
	/// <summary>
    /// Subfield definition object for T152 and T156 zone type. If OMR subfield
	/// is checked its TRaw value will become the entity value bound to the locator 
    /// including the zone if the rule is reversed.
	/// </summary>
	public class OMRSubfieldDefinition
	{
		private string _name;

        /// <summary>
        /// Creates a new OMR subfield definition object.
        /// </summary>
        /// <param name="name">The subfield's name.</param>
		internal OMRSubfieldDefinition(string name)
		{
			_name = name;
		}

        /// <summary>
        /// Loads a subfield OMR definition from the binary reader.
        /// </summary>
        /// <param name="binReader">A reader for loading the subfield OMR definition.</param>
        /// <param name="version">The binary version of data.</param>
        internal OMRSubfieldDefinition(System.IO.BinaryReader binReader, int version)
        {
            // The read must mirror Save, where the name is the only field and is stored in
            // BinaryWriter's length-prefixed string format. The version argument does not change
            // what is read.
            this._name = binReader.ReadString();
        }

        /// <summary>
        /// Saves the subfield definition into the binary writer.
        /// </summary>
        /// <param name="binWriter">Writer to save the subfield OMR definition params.</param>
        internal void Save(System.IO.BinaryWriter binWriter)
        {
            // Any field added here needs a matching read, in the same order, in the reader
            // constructor, or the data that follows will be read from the wrong position.
            binWriter.Write(this._name);
        }

        /// <summary>
        /// Gets the subfield name.
        /// </summary>
		public string Name
		{
			get { return _name; }
			internal set { _name = value; }
		}
    }
}
