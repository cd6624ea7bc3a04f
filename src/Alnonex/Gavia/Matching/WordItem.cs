using System.IO;

namespace Alnonex.Gavia.Matching
{
    internal struct WordItem
    {   //encodes the phrase index in the lower 24 bits and the word index in the upper 8 bits
        private int _data;

        public WordItem(int phraseIndex, int wordIndex)
        {
            // Example: phrase 5, word 2 gives 0x02000005. Since >> 24 keeps the sign, word indices
            // must stay below 128.
            _data = ((0xFFFFFF & phraseIndex) | (wordIndex << 24));
        }

        public WordItem(BinaryReader binReader)
        {
            _data = binReader.ReadInt32();
        }

        internal void Save(BinaryWriter binWriter)
        {
            binWriter.Write(_data);
        }
        
        public int PhraseIndex { get { return 0xFFFFFF & _data; } }

        public int WordIndex { get { return _data >> 24; } }
        
    }
}
