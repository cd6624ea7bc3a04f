using System.IO;

namespace Alnonex.Gavia.Matching
{
    internal struct PhraseItem
    {   //encodes the record index in the lower 24 bits and the column index in the upper 8 bits
        private int _data;

        public PhraseItem(int recordIndex, int columnIndex)
        {
            // Example: record 5, column 2 gives 0x02000005. Record indices above 0xFFFFFF lose
            // their high bits.
            _data = ((0xFFFFFF & recordIndex) | (columnIndex << 24));
        }

        public PhraseItem(BinaryReader binReader)
        {
            _data = binReader.ReadInt32();
        }

        internal void Save(BinaryWriter binWriter)
        {
            binWriter.Write(_data);
        }

        public int RecordIndex { get { return 0xFFFFFF & _data; } }
        public int ColumnIndex { get { return _data >> 24; } }

    }
}
