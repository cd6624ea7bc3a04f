/*
 * Defines a named project dictionary made of dictionary items and turns each item's stored data
 * into an in-memory PhraseDictionary. Items come either from serialized data through the second
 * constructor or from AddDictionaryItem, and GetDictionaryDefData writes them back.
 * LoadDictionaries loads each unloaded item over the owner project's connection, reading from a
 * custom table query, gzip-compressed text or a binary stream. It then applies the case and fuzzy
 * settings, and changing either setting clears the loaded dictionaries. ConvertTxtDictionary
 * produces compressed text in the row format the text loader parses, and ExportDictionaryItem
 * writes an item out as text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Alnonex.Gavia.DB.DBEntities;
using Alnonex.Gavia.Matching;
using Alnonex.Gavia.DB;

namespace Alnonex.Gavia
{
    #region Data classes

    /// <summary>
    /// Serialized form of a DictionaryDefinition. A null flag leaves the constructor's default of
    /// false in place.
    /// </summary>
    public struct _DictionaryDefinitionData
    {
        private String _name;

        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }
        
        public List<_DictionaryItemData> DictionaryItems;
        public Boolean? IgnoreCase;
        public Boolean? FuzzyMatching;
        public Boolean? IsLanguageDict;
    }

    #endregion

    public class DictionaryDefinition : INamedItem
    {
        #region Private member variables

        private String _name;
        private Project _ownerProject;
        private Boolean _ignoreCase;
        private Boolean _fuzzyMatching;
        private Boolean _isLanguageDictionary;
        private ObservableCollection<DictionaryItem> _dictionaryItems;
        private ReadOnlyObservableCollection<DictionaryItem> _readOnlyDictionaryItems;
        /// <summary>
        /// Chunk size in bytes, used both for copying decompressed data and for buffering
        /// compressed writes.
        /// </summary>
        private const int BUFFER_SIZE = 32768;

        #endregion

        public DictionaryDefinition(String name, Project ownerProject)
        {
           _name = name;
           _ownerProject = ownerProject;
           _dictionaryItems = new ObservableCollection<DictionaryItem>();
           _readOnlyDictionaryItems = new ReadOnlyObservableCollection<DictionaryItem>(_dictionaryItems);
           _ignoreCase = false;
           _fuzzyMatching = false;
           _isLanguageDictionary = false;
        }

        /// <summary>
        /// Chains to the first constructor, so the flags start false and the item list starts empty
        /// before the data is applied.
        /// </summary>
        public DictionaryDefinition(String name, Project ownerProject, _DictionaryDefinitionData dictionaryDefData)
            : this(name, ownerProject)
        {
           _name = name;
           _ownerProject = ownerProject;
           
           if (dictionaryDefData.DictionaryItems != null)
           {
               foreach (_DictionaryItemData diData in dictionaryDefData.DictionaryItems)
               {
                   String dictName = (diData.Name == null) ? diData.Filename : diData.Name;
                   // Only entries with a non-empty Name become items; every other entry is
                   // dropped.
                   if (!String.IsNullOrEmpty(diData.Name)) // for backwards compatibility. Future saved projects will not contain this info 
                   {
                       var item = new DictionaryItem(dictName, diData.Version, diData.Location, diData.DataFormat, diData.DBTable, diData.DBColumnPhrase, diData.DBColumnId);
                       _dictionaryItems.Add(item);
                   }
               }
           }
           if (dictionaryDefData.IgnoreCase != null)
               this._ignoreCase = dictionaryDefData.IgnoreCase.Value;
           
           if (dictionaryDefData.FuzzyMatching != null)
               this._fuzzyMatching = dictionaryDefData.FuzzyMatching.Value;

           if (dictionaryDefData.IsLanguageDict != null)
               this._isLanguageDictionary = dictionaryDefData.IsLanguageDict.Value;
        }

        /// <summary>
        /// Builds the serialized form. Items with an empty Name are left out, and every saved item
        /// gets Location DB whatever its own location is. All three flags are written as non-null
        /// values.
        /// </summary>
        internal _DictionaryDefinitionData GetDictionaryDefData()
        {
            _DictionaryDefinitionData dictionaryDefData = new _DictionaryDefinitionData();
            dictionaryDefData.Name = this.Name;
            dictionaryDefData.DictionaryItems = new List<_DictionaryItemData>();
            foreach (DictionaryItem item in _dictionaryItems)
            {
                if (!String.IsNullOrEmpty(item.Name))
                {
                    dictionaryDefData.DictionaryItems.Add(new _DictionaryItemData
                    {
                        Name = item.Name,
                        Location = DictionaryLocation.DB,
                        Version = item.Version,
                        DataFormat = item.DataFormat,
                        DBTable = item.DBTable,
                        DBColumnPhrase = item.DBColumnPhrase,
                        DBColumnId = item.DBColumnId
                    });
                }
            }
            dictionaryDefData.IgnoreCase = _ignoreCase;
            dictionaryDefData.FuzzyMatching = _fuzzyMatching;
            dictionaryDefData.IsLanguageDict = _isLanguageDictionary;
            return dictionaryDefData;
        }

        #region INamedItem Members

        public String Name
        {
            get { return this._name; }
            private set { this._name = value; }
        }

        void INamedItem.SetName(string newName)
        {
            this.Name = newName;
        }

        #endregion

        #region Public properties and methods

        public ReadOnlyObservableCollection<DictionaryItem> DictionaryItems
        {
            get { return _readOnlyDictionaryItems; }
        }

        /// <summary>
        /// Changing the flag clears every item's dictionary, because SetIgnoreCase is applied only
        /// while an item is being loaded. Setting the same value again keeps the loaded
        /// dictionaries.
        /// </summary>
        public Boolean IgnoreCase
        {
            get { return _ignoreCase; }
            set
            {
                if (_ignoreCase != value)
                {
                    _ignoreCase = value;
                    UnloadDictionaries();
                }
            }
        }

        public Boolean FuzzyMatching
        {
            get { return _fuzzyMatching; }
            set
            {
                if (_fuzzyMatching != value)
                {
                    _fuzzyMatching = value;
                    UnloadDictionaries();
                }
            }
        }

        /// <summary>
        /// Unlike IgnoreCase and FuzzyMatching, changing this flag does not clear loaded
        /// dictionaries.
        /// </summary>
        public Boolean IsLanguageDictionary
        {
            get { return _isLanguageDictionary; }
            set
            {
                _isLanguageDictionary = value;
            }
        }
        public Project OwnerProject
        {
            get { return _ownerProject; }
        }

        /// <summary>
        /// Loads items in list order. The first failure throws InvalidDataException with the item's
        /// name and error message; items before it stay loaded and items after it are not tried. An
        /// unsupported data format also throws NotSupportedException out of this method.
        /// </summary>
        public void LoadDictionaries()
        {
            // UnloadDictionaries takes the same lock, so loading and clearing never replace item
            // dictionaries at the same time on one instance.
            lock (this)
            {
                foreach (var item in _dictionaryItems)
                {
                    // Check if dictionary item is already loaded!
                    if (!item.IsLoaded)
                    {
                        InternalLoadDictionaryItem(item);

                        if (item.DictionaryLoadingFailed)
                        {
                            throw new InvalidDataException("Could not load dictionary " + item.Name + " \nError: " + item.ErrorMessage);
                        }
                        else
                        {
                            // The settings are pushed only into dictionaries loaded in this pass,
                            // which is why the setters clear the old ones.
                            item.Dictionary.SetIgnoreCase(_ignoreCase);
                            item.Dictionary.SetFuzzyMatching(_fuzzyMatching);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads one item without throwing for data errors. Success or failure is recorded on the
        /// item through Dictionary, DictionaryLoadingFailed and ErrorMessage, and LoadDictionaries
        /// checks those afterwards. Each call opens and disposes its own repository connection.
        /// </summary>
        private void InternalLoadDictionaryItem(DictionaryItem dictItem)
        {
            if (String.IsNullOrEmpty(dictItem.Name)) // this case should not happend!
                return;

            using (var repos = this._ownerProject.Connection.Connect())
            {
                 if (dictItem.DataFormat == DictionaryDataFormat.DBTable) // load from DB table
                     {
                        List<String> phrases = null;
                        List<String> ids = null;
                        // An empty DBColumnId means the ids are generated from row positions.
                        Boolean hasExternalIDs = !String.IsNullOrEmpty(dictItem.DBColumnId);
                        try
                        {
                            // Phrases and ids come from two separate queries and are paired by
                            // position, so the nth id belongs to the nth phrase. Fewer ids than
                            // phrases makes the index fail inside the try, and the item is marked
                            // failed.
                            phrases = repos.GetCustomQuery(dictItem.DBTable, dictItem.DBColumnPhrase);
                            if (hasExternalIDs)
                                ids = repos.GetCustomQuery(dictItem.DBTable, dictItem.DBColumnId);
                            dictItem.Dictionary = createPhraseDictionary(phrases, ids, hasExternalIDs);
                            dictItem.DictionaryLoadingFailed = false;
                            dictItem.ErrorMessage = null;
                        }
                        catch (Exception ex)
                        {
                            dictItem.DictionaryLoadingFailed = true;
                            dictItem.ErrorMessage = ex.Message;
                        }
                     }
                 else   // dictionary + version data
                 {
                    // A stored dictionary must match on both name and version. When none matches,
                    // a failure message is recorded instead of throwing.
                    var dbDic = repos.Select<DBDictionary>().Where(d => d.Name == dictItem.Name && d.Version == dictItem.Version).FirstOrDefault();
                    if (dbDic != null)
            {
                switch (dictItem.DataFormat)
                {
                    case DictionaryDataFormat.Txt:
                    case DictionaryDataFormat.TxtWithID:
                        try
                        {
                            // Text data is stored gzip-compressed. It is decompressed into memory
                            // and decoded as UTF-8 before parsing.
                            Byte[] compressedData = dbDic.Data;
                            Byte[] txtData;
                            using (MemoryStream ms = new MemoryStream())
                            {
                                decompress(compressedData, ms);
                                txtData = ms.ToArray();
                            }
                            String txt = System.Text.Encoding.UTF8.GetString(txtData);
                            // TxtWithID rows carry a tab and an id after the phrase, while Txt
                            // rows get sequential ids.
                            Boolean hasExternalIDs = dictItem.DataFormat == DictionaryDataFormat.TxtWithID;

                            dictItem.Dictionary = createPhraseDictionary(txt, hasExternalIDs);
                            dictItem.DictionaryLoadingFailed = false;
                            dictItem.ErrorMessage = null;

                        }
                        catch (Exception ex)
                        {
                            dictItem.DictionaryLoadingFailed = true;
                            dictItem.ErrorMessage = ex.Message;
                        }
                        break;
                    case DictionaryDataFormat.Binary:
                        try
                        {
                            // Binary data goes to PhraseDictionary's stream constructor as it is,
                            // without decompression.
                            using (MemoryStream ms = new MemoryStream(dbDic.Data))
                            {
                                dictItem.Dictionary = new Alnonex.Gavia.Matching.PhraseDictionary(ms);
                            }
                            dictItem.DictionaryLoadingFailed = false;
                            dictItem.ErrorMessage = null;
                        }
                        catch (Exception ex)
                        {
                            dictItem.DictionaryLoadingFailed = true;
                            dictItem.ErrorMessage = ex.Message;
                        }
                        break;
                    default:
                        // This throw sits outside any try, so it leaves the item's failure state
                        // unchanged and propagates to the caller.
                        throw new NotSupportedException(dictItem.DataFormat.ToString());
                    
                }
                    }
                    else
                    {
                        dictItem.DictionaryLoadingFailed = true;
                        dictItem.ErrorMessage = String.Format("missing dictionary {0}, ver {1} in DB", dictItem.Name, dictItem.Version);
                    }
                 }
            }
        }

        /// <summary>
        /// Clears the Dictionary of every item, but keeps the item list itself.
        /// </summary>
        public void UnloadDictionaries()
        {
            lock (this)
            {
                foreach (var item in _dictionaryItems)
                {
                    item.Dictionary = null;
                }
            }
        }


        /// <summary>
        /// Builds a dictionary from parallel column lists, passing each phrase through SplitPhrase.
        /// Without ids, the row index becomes the id, so phrases "a" and "b" get the ids "0" and
        /// "1".
        /// </summary>
        private static PhraseDictionary createPhraseDictionary(List<String> phrases, List<string> externalIDs, Boolean hasExternalIDs)
        {
            PhraseDictionary dict = new Alnonex.Gavia.Matching.PhraseDictionary();
            for (int i = 0; i < phrases.Count; i++)
            {
                var phrase = phrases[i];
                String id;
                if (hasExternalIDs)
                    id = externalIDs[i];
                else
                    id = i.ToString();

                var phraseWords = SplitPhrase(phrase);

                dict.AddPhrase(phraseWords, id);
            }
            return dict;
        }

        /// <summary>
        /// Splits on CR or LF with empty rows removed, so "a b\r\n\r\nc" yields two rows. Words are
        /// split on single spaces here rather than through SplitPhrase.
        /// </summary>
        private static PhraseDictionary createPhraseDictionary(String txt, Boolean hasExternalIDs)
        {
            PhraseDictionary dict = new Alnonex.Gavia.Matching.PhraseDictionary();

            var delimiter = new char[] { '\r', '\n' };
            var dataColumnSep = new char[] { '\t' };
            var wordsSep = new char[] { ' ' };
            var rows = txt.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
            int defaultId = 0;
            foreach (string rowData in rows)
            {
                String id;
                var phraseWords = new List<string>();

                if (hasExternalIDs)
                {
                    // With ids, each row needs at least two tab-separated columns, or the whole
                    // parse fails. For "new york\tNY" the words are new and york and the id is NY.
                    // Any columns after the second are ignored.
                    var dataColumns = rowData.Split(dataColumnSep);
                    if (dataColumns.Length < 2)
                        throw new InvalidDataException("invalid dictionary row: " + rowData);

                    phraseWords = new List<string>(dataColumns[0].Split(wordsSep));
                    id = dataColumns[1];
                }
                else
                {
                    phraseWords = new List<string>(rowData.Split(wordsSep));
                    // Generated ids count parsed rows from 0, so empty rows removed by the split
                    // take no id.
                    id = (defaultId++).ToString();
                }

                dict.AddPhrase(phraseWords, id);
            }

            return dict;
        }

        /// <summary>
        /// Copies the gzip-decompressed bytes to output in BUFFER_SIZE chunks. Output is left open,
        /// positioned after the written data.
        /// </summary>
        private static void decompress(Byte[] compressedData, Stream output)
        {

            using (MemoryStream ms = new MemoryStream(compressedData))
            {
                using (GZipStream gzin = new GZipStream(ms, CompressionMode.Decompress))
                {
                    Byte[] buffer = new byte[BUFFER_SIZE];
                    int read;
                    while ((read = gzin.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                    }
                }
            }
        }

        /// <summary>
        /// Converts a tab-separated text stream into gzip-compressed UTF-8 rows joined by CRLF.
        /// Each row holds the phrase words, optionally followed by a tab and an id. A negative
        /// optionalIdColumnIndex means there is no id column.
        /// </summary>
        internal static Byte[] ConvertTxtDictionary(Stream inputTxtStream, int dictionaryValueColumnIndex, int optionalIdColumnIndex, Boolean ignoreFirstLine)
        {
            var txtBuilder = new StringBuilder();
            var dataColumnSep = new char[] { '\t' };
            var hasExternalIDs = optionalIdColumnIndex >= 0;

            Boolean firstLine = true;
            // The reader detects the input encoding from a byte order mark when one is present.
            StreamReader reader = new StreamReader(inputTxtStream, true);
            while (!reader.EndOfStream)
            {
                String row = reader.ReadLine();
                // firstLine is cleared only here, which is enough because it matters only when
                // ignoreFirstLine is set.
                if (ignoreFirstLine & firstLine)
                {
                    firstLine = false;
                    continue;
                }
                if (String.IsNullOrWhiteSpace(row))
                    continue;
                var rowData = row.Split(dataColumnSep);
                // Rows too short for the value column, or for the id column when one is used, are
                // skipped instead of failing. Blank rows and empty values are skipped the same
                // way.
                if (rowData.Length <= dictionaryValueColumnIndex)
                    continue;
                if (hasExternalIDs && rowData.Length <= optionalIdColumnIndex)
                    continue;
                var dictionaryValue = rowData[dictionaryValueColumnIndex];
                if (String.IsNullOrEmpty(dictionaryValue))
                    continue;
                // The value is normalized through SplitPhrase and rejoined with single spaces. For
                // example, with value column 1 and id column 2, the row "x\tNew York\t42" becomes
                // "New York\t42" when SplitPhrase yields New and York.
                var phraseWords = SplitPhrase(dictionaryValue);

                // CRLF goes between rows and never after the last one.
                if (txtBuilder.Length > 0)
                    txtBuilder.Append("\r\n");
                for (int i = 0; i < phraseWords.Count; i++)
                {
                    if (i > 0)
                        txtBuilder.Append(" ");
                    txtBuilder.Append(phraseWords[i]);
                }
                if (hasExternalIDs)
                {
                    txtBuilder.Append("\t");
                    txtBuilder.Append(rowData[optionalIdColumnIndex]);
                }

            } //while 
            var inputBytes = System.Text.Encoding.UTF8.GetBytes(txtBuilder.ToString()); // BOM removed

            Byte[] compressedData;
            using (MemoryStream compressedDataOutput = new MemoryStream())
            {
                // Disposing the BufferedStream flushes it into the GZipStream and disposes that
                // stream, which completes the gzip data. ToArray runs only after this block, so
                // the returned bytes are complete.
                using (var bufferedOutput = new BufferedStream(new GZipStream(compressedDataOutput, CompressionMode.Compress), BUFFER_SIZE))
                {
                    bufferedOutput.Write(inputBytes, 0, inputBytes.Length);
                }
                compressedData = compressedDataOutput.ToArray();
            }
            return compressedData;
        }

        /// <summary>
        /// Writes an item as UTF-8 text to outputStream and leaves the stream open. Unlike loading,
        /// errors here propagate: a missing stored dictionary throws ArgumentException, and Binary
        /// items cannot be exported.
        /// </summary>
        public void ExportDictionaryItem(DictionaryItem dictItem, Stream outputStream)
        {
            if (String.IsNullOrEmpty(dictItem.Name)) // this case should not happend!
                throw new ArgumentNullException("dictItem.Name");

            using (var repos = this._ownerProject.Connection.Connect())
            {
                switch (dictItem.DataFormat)
                {
                    case DictionaryDataFormat.DBTable: // load from DB table
                        {
                            List<String> phrases = null;
                            List<String> ids = null;
                            Boolean hasExternalIDs = !String.IsNullOrEmpty(dictItem.DBColumnId);

                            phrases = repos.GetCustomQuery(dictItem.DBTable, dictItem.DBColumnPhrase);
                            if (hasExternalIDs)
                                ids = repos.GetCustomQuery(dictItem.DBTable, dictItem.DBColumnId);

                            // The same three leading bytes as in the Txt branch are written before
                            // the rows.
                            outputStream.WriteByte((byte)0xEF);
                            outputStream.WriteByte((byte)0xBB);
                            outputStream.WriteByte((byte)0xBF);
                          
                            // Each row is encoded and written separately, with CRLF before every
                            // row except the first. Phrases are written as the query returns them,
                            // not passed through SplitPhrase.
                            for (int i = 0; i < phrases.Count; i++)
                            {
                                var sb = new StringBuilder();
                                if (i > 0)
                                    sb.Append("\r\n");
                                var phrase = phrases[i];
                                sb.Append(phrase);
                                if (hasExternalIDs)
                                {
                                    var id = ids[i];
                                    sb.Append("\t");
                                    sb.Append(id);
                                }
                                var outputBuffer = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                                outputStream.Write(outputBuffer, 0, outputBuffer.Length);
                            }                       
                            break;
                        }
                    case DictionaryDataFormat.Txt:
                    case DictionaryDataFormat.TxtWithID:
                        {
                                DBDictionary dbDic = repos.Select<DBDictionary>().Where(d => d.Name == dictItem.Name && d.Version == dictItem.Version).FirstOrDefault();
                                if (dbDic != null)
                                {
                                    outputStream.WriteByte((byte)0xEF);
                                    outputStream.WriteByte((byte)0xBB);
                                    outputStream.WriteByte((byte)0xBF);
                                    // The stored data is decompressed straight into the output
                                    // after the leading bytes, so the exported rows are the stored
                                    // text unchanged.
                                    decompress(dbDic.Data, outputStream);
                                }
                                else
                                {
                                    throw new ArgumentException(String.Format("missing dictionary {0}, ver {1} in DB", dictItem.Name, dictItem.Version));
                                }
                        }
                        break;
                    case DictionaryDataFormat.Binary:
                        throw new NotSupportedException("cannot export binary dictionary");
                    default:
                        throw new NotSupportedException(dictItem.DataFormat.ToString());
                }
            }
        }

        /// <summary>
        /// Splits a phrase into words with SentenceParser, keeping only Letters and SpecialWord
        /// items. An apostrophe between a Letters item and an "s" or "S" item is dropped, and the s
        /// is appended to the previous word, so the items John, ', s give Johns. The list is never
        /// empty at that point, because the preceding Letters item was just added. i++ then skips
        /// the s. All other items are dropped.
        /// </summary>
        public static List<String> SplitPhrase(String phrase)
        {
            var list = new List<String>();
            var s = SentenceParser.ParsePlainTextIntoSentence(phrase);
            for (int i = 0; i < s.TextItems.Count; i++)
            {
                var item = s.TextItems[i];
                if (item.TextType == TextType.SpecialWord || item.TextType == TextType.Letters)
                {
                    list.Add(item.Text);
                }
                else if (item.Text == "'" && i > 0 && i < s.TextItems.Count - 1) // "'" should be added to previous word!
                {
                    var prevItem = s.TextItems[i - 1];
                    var nextItem = s.TextItems[i + 1];
                    if (prevItem.TextType == TextType.Letters && nextItem.Text.ToLower() == "s")
                    {
                        list[list.Count - 1] += nextItem.Text;
                        i++; // skip next item!
                    }
                }

            }
            return list;
        }


        #region DictionaryItems
        /// <summary>
        /// True when no item is unloaded, which includes a definition with no items.
        /// </summary>
        public Boolean IsLoaded // Checks if all dictionaries are loaded!
        {
            get
            {
                foreach (DictionaryItem item in _dictionaryItems)
                {
                    if (!item.IsLoaded)
                        return false;
                }
                return true;
            }
        }

        public Boolean IsDefined   // Checks if any dictionaries are defined in this project!
        {
            get
            {
                // Counts items whether or not they are loaded.
                if (_dictionaryItems.Count > 0)
                    return true;
                else
                    return false;
            }
        }
 
        #endregion

        #endregion

        /// <summary>
        /// The new item has only Name and Location set. It is added without setting the owner
        /// project's DictionaryModified flag, which both delete methods set.
        /// </summary>
        public DictionaryItem AddDictionaryItem(String name, DictionaryLocation location)
        {
            DictionaryItem item = new DictionaryItem { Name = name, Location = location };
            _dictionaryItems.Add(item);

            return item;
        }

        public void DeleteDictionaryItemAt(Int32 index)
        {
            // The range check runs before DictionaryModified is set, so an invalid index leaves
            // the flag untouched.
            if (index < 0 || index >= _dictionaryItems.Count)
                throw new ArgumentOutOfRangeException("index");

            _dictionaryItems.RemoveAt(index);
            _ownerProject.DictionaryModified = true;
        }

        public void DeleteDictionaryItem(DictionaryItem item)
        {
            if (item == null)
                throw new ArgumentNullException("item");

            // An item that is not in the list removes nothing, but DictionaryModified is still
            // set.
            _dictionaryItems.Remove(item);
            _ownerProject.DictionaryModified = true;
        }

    }
}
