using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Alnonex.Gavia.DB.DBEntities;

namespace Alnonex.Gavia
{
    /// <summary>
    /// The language algorithms (sentence splitter and POS tagger) of one language of a project.
    /// Its settings (_LanguageAlgorithmData) are stored in the project package below /Methods/&lt;language key&gt;;
    /// the algorithms are created by name through the MethodFactory.
    /// </summary>
    public class LanguageAlgorithms
    {
        /// <summary>
        /// This is appended to the language path, so a path P gives the part
        /// P/LanguageAlgorithm.xml.
        /// </summary>
        const string settingsPartName = "/LanguageAlgorithm.xml";

        private _LanguageAlgorithmData _data;
        private string _modelPath;

        public LanguageAlgorithms(string languageKey, string displayName)
        {
            _data.LanguageKey = languageKey;
            _data.LanguageDisplayName = displayName;
        }

        public string LanguageKey { get { return _data.LanguageKey; } }

        public ISentenceSplitter SentenceSplitter { get; set; }

        public IPOSTagger POSTagger { get; set; }

        /// <summary>
        /// Sets the folder of the models stored with MethodStorageMode.LoadFromComponentFolder.
        /// </summary>
        public void SetModelPath(string modelPath)
        {
            _modelPath = modelPath;
        }

        public void Save(Package package, string path, bool storeModelsInPlace)
        {
            // The models are saved before the settings, so the serialized data holds their updated
            // method names, versions, storage modes and file names.
            _data.SentenceSplitterData = SaveModel(package, path, SentenceSplitter, _data.SentenceSplitterData, storeModelsInPlace);
            _data.PosTaggerData = SaveModel(package, path, POSTagger, _data.PosTaggerData, storeModelsInPlace);

            // Package.CreatePart throws if the part already exists, so each path can be saved only
            // once per package.
            PackagePart part = package.CreatePart(new Uri(path + settingsPartName, UriKind.Relative), "text/xml", CompressionOption.Normal);
            using (StreamWriter writer = new StreamWriter(part.GetStream(FileMode.Create, FileAccess.Write), Encoding.Unicode))
            {
                new XmlSerializer(typeof(_LanguageAlgorithmData)).Serialize(writer, _data);
            }
        }

        _ModelData SaveModel(Package package, string path, IModelStorage model, _ModelData modelData, bool storeModelsInPlace)
        {
            // A missing algorithm stores the default model data.
            if (model == null)
                return default(_ModelData);

            modelData.MethodName = model.MethodName;
            modelData.DBVersion = model.DBVersion;
            // a model loaded from the component folder or the DB stays there, unless it is to be stored in place
            if (storeModelsInPlace || modelData.StorageMode == MethodStorageMode.None || modelData.StorageMode == MethodStorageMode.SaveWithProjectFile)
            {
                // This switches the mode so that Load reads the model from the package. The file
                // sits beside the settings part and is named after the method, so method X gives
                // X.mod.
                modelData.StorageMode = MethodStorageMode.SaveWithProjectFile;
                modelData.ModelFilename = model.MethodName + ".mod";
                PackagePart part = package.CreatePart(new Uri(path + "/" + modelData.ModelFilename, UriKind.Relative), "application/octet-stream", CompressionOption.Normal);
                using (Stream stream = part.GetStream(FileMode.Create, FileAccess.Write))
                {
                    model.Save(stream);
                }
            }
            return modelData;
        }

        public void Load(Package package, string path, DB.Connection connection)
        {
            Uri settingsUri = new Uri(path + settingsPartName, UriKind.Relative);
            // Without a settings part nothing is loaded, and the data from the constructor stays.
            if (!package.PartExists(settingsUri))
                return;

            using (StreamReader reader = new StreamReader(package.GetPart(settingsUri).GetStream(FileMode.Open, FileAccess.Read), Encoding.Unicode))
            {
                _data = (_LanguageAlgorithmData)new XmlSerializer(typeof(_LanguageAlgorithmData)).Deserialize(reader);
            }

            // An algorithm with storage mode None is not created, and its property keeps its
            // current value.
            if (_data.SentenceSplitterData.StorageMode != MethodStorageMode.None)
            {
                SentenceSplitter = MethodFactory.CreateSentenceSplitter(_data.SentenceSplitterData.MethodName);
                LoadModel(package, path, connection, SentenceSplitter, _data.SentenceSplitterData);
            }
            if (_data.PosTaggerData.StorageMode != MethodStorageMode.None)
            {
                POSTagger = MethodFactory.CreatePOSTagger(_data.PosTaggerData.MethodName);
                LoadModel(package, path, connection, POSTagger, _data.PosTaggerData);
            }
        }

        void LoadModel(Package package, string path, DB.Connection connection, IModelStorage model, _ModelData modelData)
        {
            // DBVersion is copied to the model before its Load runs.
            model.DBVersion = modelData.DBVersion;
            switch (modelData.StorageMode)
            {
                case MethodStorageMode.SaveWithProjectFile:
                    using (Stream stream = package.GetPart(new Uri(path + "/" + modelData.ModelFilename, UriKind.Relative)).GetStream(FileMode.Open, FileAccess.Read))
                        model.Load(stream);
                    break;
                case MethodStorageMode.LoadFromComponentFolder:
                    // SetModelPath must be called first, since Path.Combine throws on a null path.
                    using (Stream stream = File.OpenRead(Path.Combine(_modelPath, modelData.ModelFilename)))
                        model.Load(stream);
                    break;
                case MethodStorageMode.DB:
                    using (var dbRepo = connection.Connect())
                    {
                        // Both name and version must match, and First throws if no row does.
                        DBModel dbModel = dbRepo.SelectAsNoTracking<DBModel>().Where(m => m.Name == modelData.ModelFilename && m.Version == modelData.DBVersion).First();
                        using (Stream stream = new MemoryStream(dbModel.Data))
                            model.Load(stream);
                    }
                    break;
            }
        }

        /// <summary>
        /// Deletes the models of this language that are stored in the database.
        /// </summary>
        public void DeleteFromDB(DB.Connection connection)
        {
            using (var dbRepo = connection.Connect())
            {
                foreach (_ModelData modelData in new[] { _data.SentenceSplitterData, _data.PosTaggerData })
                {
                    // This deletes every row with the model's name, regardless of its version.
                    if (modelData.StorageMode == MethodStorageMode.DB)
                        dbRepo.DeleteItems(dbRepo.Select<DBModel>().Where(m => m.Name == modelData.ModelFilename).ToList());
                }
            }
        }
    }
}
