using System.Collections.Generic;
using Alnonex.Gavia.Matching;
using System.Text;
using System.IO;
using System.Linq;
using System.IO.Compression;

namespace Alnonex.Gavia.Matching
{   
    /// <summary>
    /// Implements a flexible phrase dictionary with fuzzy matching and exact matching capabilities.
    /// </summary>
    public class PhraseDictionary
    {
        /// <summary>
        /// Written first in every file; loading rejects any stream whose first four bytes differ.
        /// </summary>
        private const uint DICTIONARY_FILE_HEADER = 0xD1C7A61C;
        /// <summary>
        /// Loading accepts files up to this version; a higher value is rejected.
        /// </summary>
        private const int _DICTIONARY_FILE_VERSION = 1;

        //we might have to add new modules later, so it is set to allow for a list of modules
        //each module presently has similar performance characteristics in regards of data structures
        //however the second module could get incrementally bigger, progressively lowering performance as it grows
        //all but the last module is always read-only, though.
        private List<DictionaryModule> _modules;

        /// <summary>
        /// Creates a new, empty phrase dictionary
        /// </summary>
        public PhraseDictionary()
        {
            _modules = new List<DictionaryModule>();
            // A new dictionary starts with one writable module.
            _modules.Add(new DictionaryModule());
        }

        /// <summary>
        /// Loads the phrase dictionary from the specified stream
        /// </summary>
        /// <param name="input">stream to load dictionary data from</param>
        public PhraseDictionary(Stream input)
        {
            //the dictionary data is stored gzip-compressed
            GZipStream gzipStream = new GZipStream(input, CompressionMode.Decompress, true);
            try
            {
                // The reader owns the gzip stream from here on and closes it when disposed; the
                // caller's input stays open because the gzip stream was created with leaveOpen
                // set.
                using (BinaryReader binReader = new BinaryReader(gzipStream, Encoding.UTF8))
                {
                    // Clearing the variable keeps the finally block from closing a stream the
                    // reader now owns.
                    gzipStream = null;
                    //first we need to validate that the file has the correct format, next step determines the number of modules
                    int moduleCount, version;
                    moduleCount = InternalLoadDictionaryData(binReader, out version);
                    // Modules are read back in the order Save wrote them, each reading its own
                    // stores in sequence from the same reader.
                    _modules = new List<DictionaryModule>(moduleCount);

                    //now we load all the modules in the correct order
                    for (int i = 0; i < moduleCount; i++)
                    {
                        DictionaryModule module = new DictionaryModule(binReader, version);
                        _modules.Add(module);
                    }
                }
            }
            finally
            {
                //in case the reader could not be created, the compression stream would still be open
                //and it is our responsibility to close it
                if (gzipStream != null)
                {
                    gzipStream.Close();
                }
            }
        }


        /// <summary>
        /// Saves the phrase dictionary to the specified stream, making the data persistent to the stream, such as a file
        /// </summary>
        /// <param name="output">stream to save the dictionary data to</param>
        public void Save(Stream output)
        {
            // leaveOpen keeps the output stream open after saving; closing it is up to the caller.
            GZipStream gzipStream = new GZipStream(output, CompressionMode.Compress, true);
            try
            {
                // The compressed data is complete only when this writer is disposed at the end of
                // the using block, which flushes and closes the gzip stream.
                using (BinaryWriter binWriter = new BinaryWriter(gzipStream, Encoding.UTF8))
                {
                    // As in loading, ownership of the gzip stream passes to the writer here.
                    gzipStream = null;
                    //always write the file header to spec
                    InternalSaveDictionaryData(binWriter);

                    //now we dump all the modules to the writer
                    for (int i = 0; i < _modules.Count; i++)
                    {
                        _modules[i].Save(binWriter);
                    }
                }
            }
            finally 
            {
                if (gzipStream != null)
                {
                    gzipStream.Close();
                }
            }
        }

        /// <summary>
        /// Reads header, version and module count in the order InternalSaveDictionaryData writes
        /// them.
        /// </summary>
        private int InternalLoadDictionaryData(BinaryReader binReader, out int version)
        {   
            //check for the file header signature, meaning it is either a phrase (gavia) file, or somebody is trying to cheat
            uint header = binReader.ReadUInt32();
            if (header != DICTIONARY_FILE_HEADER)
            {
                throw new InvalidDataException("The data stream cannot be loaded as a PhraseDictionary because it has an invalid format.");
            }

            version = binReader.ReadInt32();
            if (version > _DICTIONARY_FILE_VERSION)
            {
                throw new InvalidDataException("The dictionary was saved by a newer version of a PhraseDictionary and cannot be loaded.");
            }

            int moduleCount = binReader.ReadInt32();
            // Bounds the count so a corrupt stream cannot request an unbounded module list.
            if (moduleCount <= 0 || moduleCount > 1024)
            {
                throw new InvalidDataException(string.Format("The data stream cannot be loaded because it contains an invalid module count ({0}).", moduleCount));
            }

            return moduleCount;
        }

        private void InternalSaveDictionaryData(BinaryWriter binWriter)
        {
            //write the file header
            binWriter.Write(DICTIONARY_FILE_HEADER);
            //write the version header
            binWriter.Write(_DICTIONARY_FILE_VERSION);
            //write the module count
            int moduleCount = _modules.Count;
            binWriter.Write(moduleCount);

        }

        /// <summary>
        /// Adds a phrase to the dictionary, so that it can be searched for using sentences. Duplicate phrases (both in external ID and phrase contents) cause an exception to occur.
        /// </summary>
        /// <param name="phrase">list of words that represent the phrase to add. Cannot contain null entries.</param>
        /// <param name="externalPhraseID">unique ID of the phrase within the dictionary</param>
        public void AddPhrase(IList<string> phrase, string externalPhraseID)
        {
            // New phrases always go to the last module, the only writable one.
            _modules.Last().AddPhrase(phrase, externalPhraseID);
        }
        
        /// <summary>
        /// Searches for the sentence that to match the phrases in the dictionary
        /// </summary>
        /// <param name="sentence"></param>
        /// <returns></returns>
        public PhraseSearchResult SearchPhrase(IList<string> sentence)
        {
            return SearchPhrase(sentence, null, 0);
        }

        /// <summary>
        /// Searches for the sentence to match the phrases in the dictionary, starting from the specified start index within the sentence.
        /// </summary>
        /// <param name="sentence">the list of words representing the sentence to search for</param>
        /// <param name="searchExactFlags">the matching flags that override stop words to determine whether exact matching should be used for specific words or not. overrides the isStopWord property</param>
        /// <param name="startWordIndex">the start index</param>
        /// <returns>the phrase search result (list of matching phrases and their word and match counts)</returns>
        public PhraseSearchResult SearchPhrase(IList<string> sentence, List<bool> searchExactFlags, int startWordIndex)
        {
            // Only the last module is searched.
            return _modules.Last().SearchPhrase(sentence, searchExactFlags, startWordIndex);
        }

        /// <summary>
        /// Gets the number of phrases in the dictionary
        /// </summary>
        /// <returns></returns>
        public int GetPhraseCount()
        {
            // Counts the last module only.
            return _modules.Last().GetPhraseCount();
        }

        /// <summary>
        /// Gets the number of unique words in the dictionary
        /// </summary>
        /// <returns></returns>
        public int GetUniqueWordCount()
        {
            return _modules.Last().GetUniqueWordCount();
        }

        
        /// <summary>
        /// Sets a value indicating if character casing should be ignored in all dictionary matches. By default, character casing
        /// is taken into account when performing phrase matching against the dictionary. Specifically
        /// words that are written with their first letters capitalized can only match words in the dictionary
        /// that have the first letters capitalized as well.
        /// </summary>
        /// <param name="ignoreCase"></param>
        public void SetIgnoreCase(bool ignoreCase)
        {
            // Applies to every module, although searching uses only the last one.
            foreach (var module in _modules)
            {
                module.IgnoreCase = ignoreCase;
            }
        }

       
        /// <summary>
        /// Sets fuzzy matching On or Off for the database. This allows matches that are not spelled correctly.
        /// </summary>
        /// <param name="fuzzyMatch"></param>
        public void SetFuzzyMatching(bool fuzzyMatch)
        {
            foreach (var module in _modules)
            {
                module.FuzzyMatch = fuzzyMatch;
            }
        }


    }
}
