using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Linq;
using System.Globalization;

namespace Alnonex.Tenda.Common.Model
{
    /// <summary>
    /// A model object has properties which can be tracked for modifications, serialized and deserialized.
    /// </summary>
    public abstract class ModelObject : PropertyBucket, IModificationSubject, IModificationListener, IStoreable, IXmlSerializable
    {
        /// <summary>
        /// _version is set only through Version, and _xmlVersion follows the serializer. While
        /// _version is null, Version reports XmlVersion.
        /// </summary>
        internal int? _version;
        private int? _xmlVersion;
        private IModelObjectSerializer _serializer;

        /// <summary>
        /// Called before deserialization begins.
        /// </summary>
        protected virtual void BeforeDeserialization()
        {
            if (Serializer.XmlVersion != Version)
            {
                // Not yet supported
            }
        }

        /// <summary>
        /// Called after deserialization is completed.
        /// </summary>
        protected virtual void AfterDeserialization()
        {
            if (Serializer.XmlVersion != Version)
            {
                // Not yet supported
            }
        }

        /// <summary>
        /// Called before serialization begins.
        /// </summary>
        protected virtual void BeforeSerialization()
        {
            if (Serializer.XmlVersion != Version)
            {
                // Not yet supported
            }
        }

        /// <summary>
        /// Called after serialization is done.
        /// </summary>
        protected virtual void AfterSerialization()
        {
            if (Serializer.XmlVersion != Version)
            {
                // Not yet supported
            }
        }

        #region Serialization and deserialization
        /// <summary>
        /// Loads a model object from a file.
        /// </summary>
        /// <typeparam name="T">Type of returned object</typeparam>
        /// <param name="fileName">Path to file</param>
        /// <param name="serializer">Serializer to load with</param>
        /// <returns>A model object of type T</returns>
        public static T LoadFromFile<T>(string fileName, ModelObjectSerializer<T> serializer) where T : ModelObject, new()
        {
            // FileShare.Read lets other readers open the file during the load. The file stream is
            // disposed once LoadFromStream returns or throws.
            using (var f = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return LoadFromStream<T>(f, serializer);
            }
        }

        /// <summary>
        /// Loads a model object from a stream
        /// </summary>
        /// <typeparam name="T">Type of returned object</typeparam>
        /// <param name="stream">Stream containing a serialized object</param>
        /// <param name="serializer">Serializer to load with</param>
        /// <returns>A model object of type <typeparamref name="T"/></returns>
        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "The Serializer must be of the same type as T - always")]
        public static T LoadFromStream<T>(Stream stream, ModelObjectSerializer<T> serializer) where T : ModelObject, new()
        {
            // T needs a parameterless constructor because the instance is created first and then
            // filled by ReadXml.
            var m = new T();
            ReadXmlFromStream(stream, serializer, m);
            return m;
        }

        private static void ReadXmlFromStream<T>(Stream stream, ModelObjectSerializer<T> serializer, T obj)
            where T : ModelObject, new()
        {
            using (var r = new XmlTextReader(stream))
            {
                // A null XmlResolver keeps the reader from fetching external DTDs or entities
                // named in the input.
                r.XmlResolver = null;
                // The serializer must be attached before ReadXml, because the deserialization
                // hooks and the helper read Serializer. The setter reads the serializer's
                // XmlVersion, so a null serializer cannot be attached.
                obj.Serializer = serializer;
                ((IXmlSerializable)obj).ReadXml(r);
            }
        }

        /// <summary>
        /// Examples: folder "Parts" with tag "Doc" gives "/Parts/Doc". A null folder with tag "Doc"
        /// gives "/Doc". When either value is null, the type name fills the tag slot. GetStorageTag
        /// defaults to the type name, so a null tag only comes from an override.
        /// </summary>
        private static string GetDefaultStoragePath(ModelObject mo)
        {
            var folder = mo.GetStorageFolder();
            var tag = mo.GetStorageTag();
            if (folder != null && tag != null)
            {
                return string.Format("/{0}/{1}", folder, tag);
            }
            else if (folder != null && tag == null)
            {
                return string.Format("/{0}/{1}", folder, mo.GetType().Name);
            }
            else if (folder == null && tag != null)
            {
                return "/" + tag;
            }
            else
            {
                return "/" + mo.GetType().Name;
            }
        }

        /// <summary>
        /// One entry per concrete type. The constructor adds it as false, and CheckPreloadTypes
        /// sets it to true after registering, so PreloadTypes runs at most once per type per
        /// process.
        /// </summary>
        private static Dictionary<Type, bool> typesPreloaded = new Dictionary<Type, bool>();

        private void CheckPreloadTypes()
        {
            // A type never built through the ModelObject constructor has no entry and is skipped.
            if (typesPreloaded.ContainsKey(this.GetType()) && typesPreloaded[this.GetType()] == false)
            {
                // Preload types
                var pls = PreloadTypes();
                foreach (var pl in pls)
                {
                    // Empty short names are skipped because RegisterType throws on them. A null
                    // Type in a pair still throws.
                    if (string.IsNullOrEmpty(pl.Key))
                    {
                        continue;
                    }
                    RegisterType(pl.Key, pl.Value);
                }
                typesPreloaded[this.GetType()] = true;
            }
        }

        /// <summary>
        /// Registers a short-type string for a type to be used in serization. Use this if you have a
        /// type with a long name (to save space in the xml-file) or want to have a shorter string to
        /// type for referring to a type in the TextBoxValueParser for example.
        ///    It is recommended to preregister all types with a short string that will be deserialized
        /// from a file, but not know at compiletime
        /// </summary>
        /// <remarks>Consider overriding <code>PreloadTypes</code> instead</remarks>
        /// <param name="shortname">Short name to use for the type in serialization</param>
        /// <param name="type">The actual type which it refers to</param>
        public static void RegisterType(string shortname, Type type)
        {
            // An empty short name is reported as ArgumentNullException, the same as null.
            if (string.IsNullOrEmpty(shortname))
            {
                throw new ArgumentNullException("shortname");
            }
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            // Only the type's full name is stored, and SerializationHelper resolves it later.
            SerializationHelper.RegisterShortType(shortname, type.FullName);
        }

        /// <summary>
        /// Hook to override in derived classes for easily registering any new types to the known type lists. Should
        /// be call- and sideeffect free as it may be iterated more than once.
        /// </summary>
        /// <returns>A sequence of shortname/fullname pairs for the types which need to be deserialized for the object</returns>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures", Justification = "by API")]
        protected virtual IEnumerable<KeyValuePair<string, Type>> PreloadTypes()
        {
            // By default no types are preloaded.
            yield break;
        }

        /// <summary>
        /// Loads a model object from the xmlpackge provided by the provider
        /// </summary>
        /// <typeparam name="T">Type of returned object</typeparam>
        /// <param name="serializer">The serializer to deserialize the model object with</param>
        /// <returns>A model object of type T</returns>
        public static T Load<T>(IModelObjectSerializer serializer) where T : ModelObject, new()
        {
            if (serializer == null)
            {
                throw new ArgumentNullException("serializer", "serializer must not be null!");
            }
            if (serializer.StreamProvider == null)
            {
                throw new ArgumentNullException("serializer", "serializer must have a stream provider!");
            }

            // The provider is disposed when Load returns or throws. The serializer stays attached
            // to the returned object.
            using (var streamProviderToDispose = serializer.StreamProvider)
            {
                var m = new T();
                // This instance supplies its own storage path, so overrides of GetStorageTag and
                // GetStorageFolder decide which part is read.
                string tagToLoadFrom = GetDefaultStoragePath(m);
                var s = serializer.StreamProvider.GetReadStream(tagToLoadFrom);
                m.Serializer = serializer;
                // The serializer must actually be a ModelObjectSerializer<T>; otherwise this cast
                // throws InvalidCastException.
                ReadXmlFromStream(s, (ModelObjectSerializer<T>)serializer, m);
                return m;
            }
        }

        /// <summary>
        /// Saves the object using the specifed serializer
        /// </summary>
        /// <param name="serializer">Specified serializer</param>
        protected void SaveWithSerializer(IModelObjectSerializer serializer)
        {
            if (serializer == null)
            {
                throw new ArgumentNullException("serializer", "serializer must not be null!");
            }

            // Assigning first runs the Serializer setter, so the object and serializer agree on
            // XmlVersion before anything is written.
            Serializer = serializer;

            // Save base
            var stream = Serializer.StreamProvider;
            using (var streamProviderToDispose = stream)
            {
                string outtag;
                var s = stream.GetWriteStream(GetDefaultStoragePath(this), false, out outtag, false);
                // The flag stays true only for the duration of Serialize. If Serialize throws, it
                // is left true, and the using block disposes the provider either way.
                serializer.KeepProviderAlive = true;
                serializer.Serialize(s, this);
                serializer.KeepProviderAlive = false;
            }
        }

        /// <summary>
        /// Loads a model object from a filename pointing to a package file.
        /// </summary>
        /// <typeparam name="T">Type of the returned object</typeparam>
        /// <param name="fileName">Path to the file to load object from</param>
        /// <param name="serializer">The serializer that was used to load the object and is bound to it</param>
        /// <returns>A model object of type <typeparamref name="T"/></returns>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#", Justification = "The method must return a model object")]
        public static T Load<T>(string fileName, out IModelObjectSerializer serializer) where T : ModelObject, new()
        {
            // The provider is disposed on return, while the serializer handed out through the out
            // parameter still refers to it.
            using (var packageStreamProvider = new PackageStreamProvider(fileName))
            {
                serializer = new ModelObjectSerializer<T>(packageStreamProvider);
                serializer.KeepProviderAlive = true;
                var m = new T();
                // This first instance is used only to compute the storage path. LoadFromStream
                // builds the object that is returned.
                var stream = packageStreamProvider.GetReadStream(GetDefaultStoragePath(m));
                m = LoadFromStream<T>(stream, (ModelObjectSerializer<T>)serializer);
                m.Serializer = serializer;
                serializer.KeepProviderAlive = false;
                return m;
            }
        }

        /// <summary>
        /// Saves a stream to a stream starting on seek position 0 of a writeable stream, note that streamProvider must not be null
        /// </summary>
        /// <param name="stream">Writeable stream to save the object in.</param>
        /// <param name="streamProvider">The streamprovider defined by the API contact. Where the object can be stored if marked as separate</param>
        protected void SaveToStream(Stream stream, IStreamProvider streamProvider)
        {
            // A new serializer bound to streamProvider replaces whatever serializer was attached
            // before.
            var serializer = ModelObjectSerializer.CreateFor(this, streamProvider);
            this.Serializer = serializer;
            serializer.Serialize(stream, this);
        }
        #endregion

        #region IXmlSerializable Members

        /// <summary>
        /// Method belonging to IXmlSerializable, should not be used.
        /// </summary>
        /// <returns>null</returns>
        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "It would be a mistake to override this interface implementation on a derived type or even to call into this code.")]
        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Imlementation of IXmlSerializable.ReadXml, do not override
        /// </summary>
        /// <remarks>Makes clean-up after BeforeDeserialization and then calls DeserializeModelObject
        /// which will use the reader to find properties and alter the object accordingly if changed.
        /// After that further cleanup will be done through AfterDeserialization</remarks>
        /// <param name="reader">XmlReader which contains the serialized XML to parse</param>
        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "It would be a mistake to override this interface implementation on a derived type or even to call into this code.")]
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            // The order matters. Short type names must be registered before parsing so the helper
            // can resolve them. Modifications raised while properties are set during parsing are
            // then cleared, so a freshly read object reports no changes.
            this.BeforeDeserialization();
            this.CheckPreloadTypes();
            // Internal static method in this class will read serialized XML to deserialize
            SerializationHelper.DeserializeModelObject(reader, this, this.Properties, this.Serializer);

            // Clear modifications to make sure this object is marked as just loaded from file
            HasModifications = false;

            this.AfterDeserialization();
        }

        /// <summary>
        /// Gets the Short-Type-String used to deserialize an object to a certain type.
        /// </summary>
        /// <remarks>See SerializationHelper use; May be overridden to change a ModelObjects type</remarks>
        /// <returns>Returns the short type string used to deserialize an object to the certain type</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Allows override easily")]
        public virtual string GetShortTypeString()
        {
            // The result depends on the short names registered through RegisterType or
            // PreloadTypes.
            return SerializationHelper.TypeToShortType(this.GetType().FullName);
        }

        /// <summary>
        /// Retrieves a type from the cache of known (auto) deserialized types.
        /// </summary>
        /// <param name="type">The name of the type to find the Type-object for</param>
        /// <returns></returns>
        public static Type TypeFromCache(string type)
        {
            return SerializationHelper.TypeFromCache(type);
        }

        /// <summary>
        /// Gets or sets the version of a deserialized version.
        /// </summary>
        /// <remarks>This should only be used initially to let the XML serializer know which version of the object is being serialized to and.
        /// It should not be modified after load.</remarks>
        public int? Version
        {
            // Reading Version falls back to XmlVersion. Setting it writes both fields, and through
            // XmlVersion it also writes the attached serializer.
            get
            {
                // By default, the two versions are the same
                return _version ?? XmlVersion;
            }
            set
            {
                _version = value;
                XmlVersion = value;
            }
        }

        /// <summary>
        /// Sets the version to be serialized
        /// </summary>
        internal int? XmlVersion
        {
            get
            {
                return _xmlVersion;
            }
            set
            {
                _xmlVersion = value;
                // This keeps the attached serializer on the same version. With no serializer, only
                // the field changes.
                if (_serializer != null && _serializer.XmlVersion != _xmlVersion)
                {
                    _serializer.XmlVersion = _xmlVersion;
                }
            }
        }

        /// <summary>
        /// Imlementation of IXmlSerializable.WriteXml, do not override
        /// </summary>
        /// <remarks>Does necessary cleanup through BeforeSerialization, writes all properties using the
        /// SerializationHelpers method WriteObject which can serialize almost any properties of known types
        /// type and then performs cleanup through AftterSerializtion</remarks>
        /// <param name="writer"></param>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", Justification = "This is called by the serializer and will always have a value. Also we dont want unnecessary if statements in the serialization pipeline")]
        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "It would be a mistake to override this interface implementation on a derived type or even to call into this code.")]
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            this.BeforeSerialization();
            this.CheckPreloadTypes();

            // Write the version if we have one
            if (_version != null)
            {
                writer.WriteAttributeString("version", Version.Value.ToString(CultureInfo.InvariantCulture));
                Serializer.XmlVersion = Version;
            }
            else if (Serializer.XmlVersion != Version)
            {
                Serializer.XmlVersion = Version;
            }

            // Write all known properties
            var keys = this.Properties.Keys.ToArray();
            for (int i = 0; i < this.Properties.Count; i++)
            {
                // Output null values if we are not updating or if the property has already been performed delay load
                object o = null;
                // Null is written in place of the value only when updating a delayed property
                // whose delay load has not run. In that case Value is not read at all.
                if (!Serializer.IsUpdating || !this.Properties[keys[i]].IsDelayed || this.Properties[keys[i]].DelayLoadPerformed)
                {
                    o = this.Properties[keys[i]].Value;
                }
                var converter = this.Properties[keys[i]].Converter;

                // If the converter was introduced in a later version, skip it before writing
                if (converter != null && ((Version != null && converter.VersionIntroduced > Version) ||
                    (converter.VersionIntroduced > 0 && Version == null)))
                {
                    converter = null;
                }

                var inlineTag = SerializationHelper.WriteObject(writer, this.Properties[keys[i]].Name, o,
                                                                this, this.Properties[keys[i]].Type, false, Serializer, converter);
                // A non-null result from WriteObject is kept as the property's Tag. A null result
                // leaves the existing Tag as it is.
                if (inlineTag != null)
                {
                    Properties[keys[i]].Tag = inlineTag;
                }
            }
            // The serializer ends up on this object's version, whatever it was set to while the
            // properties were being written.
            if (Version != Serializer.XmlVersion)
            {
                Serializer.XmlVersion = Version;
            }

            this.AfterSerialization();
        }
        #endregion

        internal string DelayLoadXml { get; set; }

        /// <summary>
        /// A reference to the serializer-object kept to be able to write files
        /// </summary>
        public IModelObjectSerializer Serializer
        {
            get
            {
                return _serializer;
            }
            set
            {
                _serializer = value;
                // Null on one side adopts the other side. When both are set and differ from
                // Version, the serializer's value wins for XmlVersion only. Example: _version 2
                // with serializer 3 gives XmlVersion 3, but Version remains 2.
                if (XmlVersion == null && _serializer.XmlVersion != null)
                {
                    XmlVersion = _serializer.XmlVersion;
                }
                else if (XmlVersion != null && _serializer.XmlVersion == null)
                {
                    _serializer.XmlVersion = XmlVersion;
                }
                else if (_serializer.XmlVersion != Version)
                {
                    XmlVersion = _serializer.XmlVersion;
                }
            }
        }
        /// <summary>
        /// Used for determining wheather or not a part is a separate part in storage
        /// </summary>
        internal bool IsExternal { get; set; }
        /// <summary>
        /// Determines wheather the object should be saved externally or returned to the parent element when serializing.
        /// </summary>
        protected bool SaveInSeparateStream { get { return IsExternal; } set { IsExternal = value; } }
        /// <summary>
        /// Whether or not this object has been loaded
        /// </summary>
        /// <remarks>Only relevant when external stream is used</remarks>
        internal bool IsLoaded { get; set; }

        internal bool DelayLoad { get; set; }

        /// <summary>
        /// This starts empty and can never be set to null or empty afterwards.
        /// </summary>
        private string _externalLoadPath = string.Empty;

        /// <summary>
        /// Where the external data is stored to load later
        /// </summary>
        /// <value>Path to the external storage</value>
        /// <exception cref="InvalidOperationException">The external data path cannot be empty</exception>
        internal string ExternalLoadPath
        {
            get
            {
                return _externalLoadPath;
            }
            set
            {
                // Empty and null both throw InvalidOperationException instead of an argument
                // exception.
                if (string.IsNullOrEmpty(value))
                {
                    throw new InvalidOperationException("External path must not be empty!");
                }
                _externalLoadPath = value;
            }
        }

        #region IModificationSubject and IModificationListener members

        /// <summary>
        /// Registers a modification listener on an IModificationSubject
        /// </summary>
        /// <param name="subject">A modification subject to register on</param>
        protected void TrackModifications(IModificationSubject subject)
        {
            if (this == null)
            {
                throw new InvalidOperationException("This object must implement " +
                    "INotificationListener to be able to be notified of changes to " +
                    "IModificationSubjects");
            }

            if (subject != null)
            {
                subject.AddModificationListener(this);
            }
        }

        /// <summary>
        /// Stops listening to notifications on an IModificationSubject
        /// </summary>
        /// <param name="subject">A modification subject to stop listening on</param>
        protected void StopTrackingModifications(IModificationSubject subject)
        {
            if (this == null)
            {
                throw new InvalidOperationException("This object must implement " +
                    "INotificationListener to be able to be notified of changes to " +
                    "IModificationSubjects");
            }

            if (subject != null)
            {
                subject.RemoveModificationListener(this);
            }
        }

        /// <summary>
        /// Registers a modification listener on an set of IModificationSubjects
        /// </summary>
        /// <param name="subjects">A set of modification subjects to register on</param>
        protected void TrackModifications(IEnumerable<IModificationSubject> subjects)
        {
            if (this == null)
            {
                throw new InvalidOperationException("This object must implement " +
                    "INotificationListener to be able to be notified of changes to " +
                    "IModificationSubjects");
            }

            if (subjects != null)
            {
                foreach (var subject in subjects)
                {
                    if (subject != null)
                    {
                        subject.AddModificationListener(this);
                    }
                }
            }
        }

        /// <summary>
        /// Stops listening to notifications on a set of IModificationSubjects
        /// </summary>
        /// <param name="subjects">A set of modification subjects to stop listening on</param>
        protected void StopTrackingModifications(IEnumerable<IModificationSubject> subjects)
        {
            if (this == null)
            {
                throw new InvalidOperationException("This object must implement " +
                    "INotificationListener to be able to be notified of changes to " +
                    "IModificationSubjects");
            }

            if (subjects != null)
            {
                foreach (var subject in subjects)
                {
                    subject.RemoveModificationListener(this);
                }
            }
        }

        /// <summary>
        /// Method belonging to IModificationSubject, should not be used by inheritors.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "It would be a mistake to override this interface implementation on a derived type or even to call into this code without casting to the interface.")]
        void IModificationSubject.ClearModifications()
        {
            HasModifications = false;
        }

        /// <summary>
        /// Method belonging to IModificationSubject, should not be used by inheritors.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "It would be a mistake to override this interface implementation on a derived type or even to call into this code without casting to the interface.")]
        void IModificationSubject.AddModificationListener(IModificationListener listener)
        {
            // Adding the same listener twice has no effect, so it is notified once per change.
            if (!_modificationListeners.Contains(listener))
            {
                this._modificationListeners.Add(listener);
            }
        }

        /// <summary>
        /// Method belonging to IModificationSubject, should not be used by inheritors.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "It would be a mistake to override this interface implementation on a derived type or even to call into this code without casting to the interface.")]
        void IModificationSubject.RemoveModificationListener(IModificationListener listener)
        {
            // Removing a listener that is not registered does nothing.
            this._modificationListeners.Remove(listener);
        }

        /// <summary>
        /// Called when a single property that supports notifications had been changed
        /// </summary>
        /// <param name="propertyName">The name of the changed property</param>
        protected override void OnModification(string propertyName)
        {
            NotifyModification(this, propertyName);
        }

        #endregion

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It is easier to override methods then properties")]
        string IStoreable.GetStorageTag()
        {
            // This forwards to the protected virtual method, so overrides in derived classes
            // decide the tag.
            return this.GetStorageTag();
        }

        /// <summary>
        /// Makes this class storeable info including a storage tag and optionally a folder
        /// </summary>
        /// <returns>A string identifying the objects storage tag. Defaults to the type name</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It is easier to override methods then properties")]
        protected virtual string GetStorageTag()
        {
            return this.GetType().Name;
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It is easier to override methods then properties")]
        string IStoreable.GetStorageFolder()
        {
            return this.GetStorageFolder();
        }

        /// <summary>
        /// Makes this class storeable info including a optional embedded storage folder for tag, default for returning this data is a null (no folder)
        /// </summary>
        /// <returns>A string identifying the objects storage folder. Defaults to null (no folder)</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It is easier to override methods then properties")]
        protected virtual string GetStorageFolder()
        {
            // Directory for storage part
            return null;
        }

        /// <summary>
        /// Loads the data of this object if it has not been loaded yet, either from stored XML
        /// or from its external storage part
        /// </summary>
        protected override void PerformDelayedLoad()
        {
            // Without a serializer and provider, nothing is loaded and IsLoaded stays unchanged.
            if (Serializer == null || Serializer.StreamProvider == null)
            {
                return;
            }
            // Stored XML takes precedence over the external part. The empty-path case is filtered
            // inside loadFromExternal.
            if (!IsLoaded && DelayLoadXml != null)
            {
                loadDelayLoadedFromStoredXml();
                return;
            }
            if (!IsLoaded && _externalLoadPath != null)
            {
                loadFromExternal();
            }
        }

        private void loadDelayLoadedFromStoredXml()
        {
            using (var sr = new StringReader(DelayLoadXml))
            using (var r = new XmlTextReader(sr))
            {
                r.XmlResolver = null;
                // IsStartElement moves the reader past the declaration and whitespace to the first
                // element before ReadXml starts.
                r.IsStartElement();
                ((IXmlSerializable)this).ReadXml(r);
            }
            // IsLoaded is set only after a successful read. An exception leaves it false, so a
            // later access tries again.
            IsLoaded = true;
        }

        private void loadFromExternal()
        {
            if (IsExternal && !string.IsNullOrEmpty(_externalLoadPath))
            {
                using (var r = new XmlTextReader(Serializer.StreamProvider.GetReadStream(_externalLoadPath)))
                {
                    r.XmlResolver = null;
                    ((IXmlSerializable)this).ReadXml(r);
                }
                // The provider is closed after reading this one part.
                IsLoaded = true;
                Serializer.StreamProvider.Close();
            }
        }

        /// <summary>
        /// AddModificationListener keeps this list free of duplicates.
        /// </summary>
        private System.Collections.Generic.List<IModificationListener> _modificationListeners = new List<IModificationListener>();
        /// <summary>
        /// Each change key maps to every subject that reported it, including repeats.
        /// HasModifications is true while any key exists.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, List<IModificationSubject>> _modificationReasons =
            new Dictionary<string, List<IModificationSubject>>();

        /// <summary>
        /// Base ctor
        /// </summary>
        protected ModelObject()
        {
            // A new object counts as loaded and stored inline until deserialization or a derived
            // class changes these flags.
            DelayLoad = false;
            IsLoaded = true;
            IsExternal = false;

            // This registers the type for a single PreloadTypes pass, which runs on its first read
            // or write.
            if (!typesPreloaded.ContainsKey(this.GetType()))
            {
                typesPreloaded[this.GetType()] = false;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures", Justification = "Not exposed to user")]
        protected virtual ReadOnlyDictionary<string, List<IModificationSubject>> ModificationReasons
        {
            get
            {
                // The wrapper is created once and views the live dictionary, so it shows later
                // additions and clears.
                if (_modificationReasonsReadOnly == null)
                {
                    _modificationReasonsReadOnly = new ReadOnlyDictionary<string, List<IModificationSubject>>(_modificationReasons);
                }
                return _modificationReasonsReadOnly;
            }
        }

        private ReadOnlyDictionary<string, List<IModificationSubject>> _modificationReasonsReadOnly;

        /// <summary>
        /// Whether this instance has had modification or not; this property will by default sum up all modifications
        /// reported to it from PropertyBucket and any tracked IModificationSubjects. Ie it will report true if any
        /// property has changed. Setting to false will clear this and all tracked IModificationSubjects.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1044:PropertiesShouldNotBeWriteOnly", Justification = "But some of it is write-only!")]
        protected virtual bool HasModifications
        {
            get
            {
                // True if we recorded any modifications and don't know about false modifications
                return (_modificationReasons.Count > 0);
            }
            set
            {
                // If we got false here, clear the modifications
                if (!value)
                {
                    // Each recorded subject other than this one is cleared too, so tracked
                    // children reset with the parent. Calling ClearModifications on this object
                    // would re-enter this setter while the dictionary is being enumerated. A
                    // subject recorded under several keys is cleared once per key.
                    foreach (var reason in _modificationReasons)
                    {
                        // Stop na√≠ve reporting from other objects notifying us
                        foreach (var subject in reason.Value)
                        {
                            if (!object.ReferenceEquals(subject, this))
                            {
                                subject.ClearModifications();
                            }
                        }
                    }
                    _modificationReasons.Clear();
                }
                else
                {
                    // Setting true records a synthetic "[ManualModification]" reason and notifies
                    // listeners.
                    NotifyModification(this, "[ManualModification]");
                }
            }
        }

        /// <summary>
        /// Causes all IModificationListeners to be notified of a change, also used to internally
        /// cache the changes for the assembly
        /// </summary>
        /// <param name="subject">WHich subject notified of the change</param>
        /// <param name="change">The cause of the change, ie TextLabel/MinumumSize for example</param>
        /// <exception cref="ArgumentNullException">Then subject cannot be null</exception>
        protected void NotifyModification(IModificationSubject subject, string change)
        {
            if (subject == null)
            {
                throw new ArgumentNullException("subject", "subject cannot be null");
            }

            // Store in local cache
            if (!_modificationReasons.ContainsKey(change))
            {
                _modificationReasons.Add(change, new List<IModificationSubject>());
            }
            _modificationReasons[change].Add(subject);

            foreach (var listener in _modificationListeners)
            {
                // Listeners receive the change prefixed with this type's name. Example: "Width"
                // reported inside a Panel reaches Panel's listeners as "Panel/Width". A parent
                // Form then records that string and forwards "Form/Panel/Width".
                var reason = GetType().Name + "/" + change;
                listener.NotifyModification(this, reason);
            }
        }

#pragma warning disable 108

        /// <summary>
        /// Method belonging to IModificationListener, should not be used by inheritors.
        /// </summary>
        void IModificationListener.NotifyModification(IModificationSubject subject, string change)
        {
            // Notifications from tracked subjects go through the protected method, so they are
            // recorded here and passed on to this object's listeners.
            NotifyModification(subject, change);
        }

        #pragma warning restore  108
    }
}
