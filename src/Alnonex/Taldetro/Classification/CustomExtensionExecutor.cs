/*
 * Loads, persists and runs a user-supplied extension assembly that can observe and override a
 * project's document classification, page classification, document structuring and page splitting.
 * AddScriptingDll inspects a DLL file and keeps its bytes either in memory or as files copied to
 * the project folder. SaveCustomExtensionDLL/LoadCustomExtensionDLL and
 * FillProjectData/ApplyProjectData carry the bytes and settings through a project package. On the
 * first Fire* call after a change, LoadCustomExtensionInterface creates and initializes one
 * instance per supported interface. Each Fire* method hands the extension an event-argument object
 * with name/ID lookup callbacks, then writes any changed decision back into the Document or
 * ClassificationOutputData.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Diagnostics;
using System.Linq;

namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	/// Script executor for project objects
	/// </summary>
	internal class CustomExtensionExecutor : IDisposable
	{
        #region Private members

        /// <summary>
        /// Used for document-type lookups, for MaxDocumentTypeID when sizing new results, and for
        /// the classification module list; the constructor rejects null, so it is never null
        /// afterwards.
        /// </summary>
        private Project _ownerProject = null;
        /// <summary>
        /// Raw DLL bytes, kept only in embedded mode; SaveCustomExtensionDLL writes them into the
        /// package and GetScriptingAssembly loads from them when no assembly is cached yet.
        /// </summary>
        private byte[] _scriptingDLL = null;
        /// <summary>
        /// Raw PDB bytes paired with _scriptingDLL; null when no debug information was included or
        /// found.
        /// </summary>
        private byte[] _scriptingDebugInfo = null;
        private bool _hasCustomCodeDll = false;
        /// <summary>
        /// Cached loaded assembly; GetScriptingAssembly returns it whenever it is set, so it is
        /// loaded at most once until RemoveScriptingDLL clears it.
        /// </summary>
        private Assembly _scriptingAssembly = null;

        /// <summary>
        /// The three extension instances are created lazily by LoadCustomExtensionInterface;
        /// setting any of them to null makes the next Fire* call create and initialize fresh
        /// instances.
        /// </summary>
        private IDocumentClassificationEvents _documentClassificationEvents = null;
        private IPageClassificationEvents _pageClassificationEvents = null;
        private IDocumentStructuringEvents _documentStructuringEvents = null;
        private bool _isScriptingEnabled = false;

        /// <summary>
        /// When true the DLL lives as a file under the project folder instead of as bytes in memory
        /// and in the package.
        /// </summary>
        private bool _loadCustomDllFromProjectFolder = false;
        private string _scriptingDllFileVersion = null;
        /// <summary>
        /// File name only, without directory; combined with the project path to find or delete the
        /// copied DLL and its PDB.
        /// </summary>
        private string _scriptingDllFilename = null;
        private string _customExtensionInitParameter = null;
        private DateTime _scriptingDllModificationTime = DateTime.MinValue;
        /// <summary>
        /// Set through SetProjectPath; every project-folder path is built from it, so it must be
        /// set before any project-folder operation.
        /// </summary>
        private string _projectPath = null;

        #endregion

        #region Package URLs
        /// <summary>
        /// Relative part URIs inside the project package under which the embedded DLL and PDB bytes
        /// are stored and read back.
        /// </summary>
        private const string CustomCodeDllURL = @"/CustomExtension/CustomCode.dll";
        private const string CustomCodePdbURL = @"/CustomExtension/CustomCode.pdb";
        #endregion

        #region Constructor

        /// <summary>
        /// CLR Script executor constructor
        /// </summary>
        /// <param name="ownerProject">The scripting object will read the data query from this object, and fetch values from this one</param>
        public CustomExtensionExecutor(Project ownerProject)
		{
			// Fails fast so that later lookups through _ownerProject can assume a project.
			if(ownerProject == null)
				throw new ArgumentNullException("ownerProject");			
			this._ownerProject = ownerProject;
			// The handler stays attached to the current AppDomain until Dispose detaches it;
			// Dispose builds an equal delegate, which removes this subscription.
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);	
		}

        /// <summary>
        /// Supplies assemblies the extension refers to by name, loading a small set of known
        /// Taldetro assemblies through the normal load path and returning null for every other name
        /// so other resolvers can try.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // The requested name is a full display name; taking the text before the first comma
            // yields the simple name, e.g. "Taldetro.Image, Culture=neutral" becomes
            // "Taldetro.Image".
            string str = args.Name.Split(',').FirstOrDefault();
            if (string.IsNullOrEmpty(str))
                return null;

            switch (str)
            {
                case "Taldetro.Classification.Interfaces":
                    return Assembly.Load(str);
                case "Taldetro.Classification.Document":
                    return Assembly.Load(str);
                case "Taldetro.Image":
                    return Assembly.Load(str);
                case "Taldetro.PDF":
                    // These two names are resolved only when an assembly whose full name contains
                    // that text is already loaded in the domain; otherwise null is returned and
                    // the load request fails as usual.
                    if (AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(ass => ass.FullName.Contains("Taldetro.PDF")) != null)
                        return Assembly.Load(str);
                    else
                        return null;
                case "Taldetro.ImageProcessing":
                    if (AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(ass => ass.FullName.Contains("Taldetro.ImageProcessing")) != null)
                        return Assembly.Load(str);
                    else
                        return null;
                default:
                    return null;
            }
        }

        #endregion

        /// <summary>
        /// Must be called before any project-folder operation, because GetLocalCustomDllName
        /// combines this value into every local path.
        /// </summary>
        public void SetProjectPath(string projectPath)
        {
            this._projectPath = projectPath;
        }

        #region IDisposable members

        /// <summary>
        /// Only detaches the assembly-resolve handler; the cached assembly, bytes and extension
        /// instances stay as they are.
        /// </summary>
        public void Dispose()
		{
		    AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        #endregion



        #region Custom code extension manipulation

        /// <summary>
        /// Indicates if the project has a loaded CustomCode.dll script
        /// </summary>
        public bool HasCustomCodeDll
        {
            get { return this._hasCustomCodeDll; }
        }

        /// <summary>
        /// Indicates that the custom extension dll is supposed to be loaded from the project folder
        /// </summary>
        public bool LoadCustomDllFromProjectFolder
        {
            get { return this._loadCustomDllFromProjectFolder; }
        }

        /// <summary>
        /// Enables/disables the user defined scripting functionality.
        /// </summary>
        public bool IsScriptingEnabled
        {
            get { return _isScriptingEnabled; }
        }

        /// <summary>
        /// Custom extension initialize parameter
        /// </summary>
        public string CustomExtensionInitParameter
        {
            get { return _customExtensionInitParameter; }
            set 
            {
                // Assigning the same value keeps the existing instances; a different value
                // discards them so the next Fire* call re-creates them and passes the new
                // parameter to Initialize, while the loaded assembly stays cached.
                if (_customExtensionInitParameter != value)
                {
                    //if eny initialization parameter changed, new custom extension class instance will be created
                    _customExtensionInitParameter = value;
                    this._documentClassificationEvents = null;
                    this._pageClassificationEvents = null;
                    this._documentStructuringEvents = null;
                } 
            }
        }

        /// <summary>
        /// Loads and adds a CustomCode.dll object into the project
        /// </summary>
        /// <param name="dllFilename">Name of the CustomCode.dll file to load</param>
        /// <param name="includeDebugInformation">Loads CustomCode.pdb file as well as the main dll object</param>
		/// <param name="storeCustomDllInProjectFolder">Store the dll and pdb files in the project folder instead of embedded in the project file</param>
        /// <returns>Returns ScriptingInfo object</returns>
        public ScriptingInfo AddScriptingDll(string dllFilename, bool includeDebugInformation, bool storeCustomDllInProjectFolder)
        {
            // Reads the DLL, and the sibling PDB when requested, loads it from bytes and reports
            // which extension classes it exports; executor state is switched to the new DLL only
            // if at least one class was found.
            ScriptingInfo returnValue = null;
            // A missing file raises ArgumentException before anything is read or changed.
            if (!File.Exists(dllFilename))
                throw new ArgumentException(string.Format("Invalid file path: {0}", dllFilename));

            byte[] dllBytes = File.ReadAllBytes(dllFilename);
            byte[] debugInfoBytes = null;
            
            // The PDB is looked up next to the DLL with the same base name, e.g. C:\ext\Custom.dll
            // gives C:\ext\Custom.pdb; a missing PDB just leaves debugInfoBytes null.
            string debugInfoFilename = Path.ChangeExtension(dllFilename, ".pdb");             
            if (includeDebugInformation && File.Exists(debugInfoFilename))
            {
                debugInfoBytes = File.ReadAllBytes(debugInfoFilename);
            }

            // Loading from bytes does not tie the assembly to the file on disk, so the source file
            // can later be copied or replaced.
            Assembly scriptingAssembly = Assembly.Load(dllBytes, debugInfoBytes);
            returnValue = GetScriptingInfo(scriptingAssembly);            
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(dllFilename);
            // The file version and modification time fields are written before the class check
            // below, so they change even when the method returns early.
            this._scriptingDllFileVersion = versionInfo.FileVersion;

            FileInfo fileInfo = new FileInfo(dllFilename);
            this._scriptingDllModificationTime = fileInfo.LastWriteTime;

            returnValue.DllFileVersion = this._scriptingDllFileVersion;
            returnValue.ModificationDate = this._scriptingDllModificationTime;
            returnValue.HasDebugInformation = debugInfoBytes != null;
            // With no document, page or structuring class found, the info is returned with
            // IsActive left unset and the DLL is neither stored nor activated.
            if (string.IsNullOrEmpty(returnValue.DocumentScriptingClass) &&
                    string.IsNullOrEmpty(returnValue.PageScriptingClass) &&
                    string.IsNullOrEmpty(returnValue.StructuringScriptingClass))
                return returnValue;

            returnValue.IsActive = true;

            // Embedded mode keeps the bytes for SaveCustomExtensionDLL; project-folder mode copies
            // the files instead and does not set the byte fields here.
            this._loadCustomDllFromProjectFolder = storeCustomDllInProjectFolder;
            if (!this._loadCustomDllFromProjectFolder)
            {
                this._scriptingDLL = dllBytes;
                this._scriptingDebugInfo = debugInfoBytes;
            }
            else
            {
                //user wants to store the dll in project folder
                CopyCustomCodeDll(dllFilename, includeDebugInformation); 
            }

            this._scriptingDllFilename = Path.GetFileName(dllFilename);

            // Keeping the freshly loaded assembly makes GetScriptingAssembly skip reloading;
            // clearing the instances makes the next Fire* call create them from this assembly.
            this._scriptingAssembly = scriptingAssembly;
            this._documentClassificationEvents = null;
            this._pageClassificationEvents = null;
            this._documentStructuringEvents = null;
            this._isScriptingEnabled = true;
            this._hasCustomCodeDll = true;
            return returnValue;
        }

        /// <summary>
        /// Removes the scripting dll
        /// </summary>
        public void RemoveScriptingDLL()
        {
            // Files are deleted only in project-folder mode; the file name stored in
            // _scriptingDllFilename locates them, so it must still describe the current DLL.
            if (this._loadCustomDllFromProjectFolder)
            {
                DeleteCustomCodeDll();  
            }
            
            // After this reset, GetScriptingInfo returns null and EnableScripting has no effect
            // until a new DLL is added.
            this._scriptingDLL = null;
            this._scriptingDebugInfo = null;
            this._scriptingAssembly = null;
            if (this._documentClassificationEvents != null)
                this._documentClassificationEvents = null;          
            if (this._pageClassificationEvents != null)
                this._pageClassificationEvents = null;
            if (this._documentStructuringEvents != null)
                this._documentStructuringEvents = null;
            this._isScriptingEnabled = false;
            this._scriptingDllFileVersion = null;
            this._scriptingDllModificationTime = DateTime.MinValue;
            this._hasCustomCodeDll = false;
        }

        /// <summary>
        /// Enables custom code extension
        /// </summary>
        public void EnableScripting()
        {
            //cannot enable scripting unless a scipting object is provided in advance
            if (this._hasCustomCodeDll)
                this._isScriptingEnabled = true;
        }

        /// <summary>
        /// Disables custom code extension
        /// </summary>
        public void DisableScripting()
        {
            // Only the flag changes; the loaded assembly and instances stay, so EnableScripting
            // restores scripting without reloading.
            this._isScriptingEnabled = false;
        }

        /// <summary>
        /// Gets the Scripting information (in ScriptingInfo object)
        /// </summary>
        /// <returns>Returns ScriptingInfo object</returns>
        public ScriptingInfo GetScriptingInfo()
        {
            // Returns null when no assembly can be obtained, either cached, from embedded bytes or
            // from the project folder.
            Assembly scriptingAssembly = GetScriptingAssembly();
            if (scriptingAssembly == null)
                return null;

            // Class names come from the assembly; version, date, debug flag and active state come
            // from the executor's stored fields, not from the file.
            ScriptingInfo returnValue = GetScriptingInfo(scriptingAssembly);
            returnValue.DllFileVersion = _scriptingDllFileVersion;
            returnValue.ModificationDate = this._scriptingDllModificationTime;
            returnValue.HasDebugInformation = HasDebugInfoForCustomExtension();
            returnValue.IsActive = _isScriptingEnabled;
            return returnValue;
        }

        #endregion

        #region Local code extension file management
        /// <summary>
        /// Creates &lt;project&gt;\CustomExtension if needed, then copies the DLL and, when
        /// requested and present, its PDB there, overwriting files with the same name.
        /// </summary>
        private void CopyCustomCodeDll(string dllFilename, bool includeDebugInformation)
        {
            string customCodeDirectory = GetLocalCustomDllName(string.Empty);
            if(!Directory.Exists(customCodeDirectory))
            {
                    Directory.CreateDirectory(customCodeDirectory);
            }

            string destinationCustomDllFilename = GetLocalCustomDllName(Path.GetFileName(dllFilename));
            File.Copy(dllFilename, destinationCustomDllFilename, true);

            string debugInfoFilename = Path.ChangeExtension(dllFilename, ".pdb");
            if (includeDebugInformation && File.Exists(debugInfoFilename))
            {
                string destinationCustomPdbFilename = GetLocalCustomDllName(Path.GetFileName(debugInfoFilename));
                File.Copy(debugInfoFilename, destinationCustomPdbFilename, true);
            }
        }

        /// <summary>
        /// An empty or null name yields the folder path itself; any other name is reduced to its
        /// file name first, e.g. project path C:\P with "x\Custom.dll" gives
        /// C:\P\CustomExtension\Custom.dll.
        /// </summary>
        private string GetLocalCustomDllName(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return Path.Combine(this._projectPath, "CustomExtension");
            }
            else
            {
                return Path.Combine(this._projectPath, "CustomExtension", Path.GetFileName(filename)); 
            }
        }

        /// <summary>
        /// Deletes the copied DLL and the PDB of the same base name, skipping any that are absent,
        /// so calling it when nothing was copied does not fail.
        /// </summary>
        private void DeleteCustomCodeDll()
        {
            string localDllFilename = GetLocalCustomDllName(this._scriptingDllFilename);
            if (File.Exists(localDllFilename))
            {
                File.Delete(localDllFilename);
            }

            string debugInfoFilename = Path.ChangeExtension(localDllFilename, ".pdb");
            if (File.Exists(debugInfoFilename))
            {
                File.Delete(debugInfoFilename);
            }
        }

        #endregion

        #region Custom Code Extension helper methods
        /// <summary>
        /// Embedded mode checks for non-empty PDB bytes; project-folder mode checks whether a PDB
        /// exists next to the copied DLL right now.
        /// </summary>
        private bool HasDebugInfoForCustomExtension()
        {
            if (!this._loadCustomDllFromProjectFolder)
            {
                return this._scriptingDebugInfo != null && this._scriptingDebugInfo.Length > 0;
            }
            else
            {
                string localDllFilename = GetLocalCustomDllName(this._scriptingDllFilename);
                string debugInfoFilename = Path.ChangeExtension(localDllFilename, ".pdb");
                return File.Exists(debugInfoFilename);
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.LoadFrom")]
        private Assembly GetScriptingAssembly()
        {
            // Once any load succeeds the result is reused, so changing the bytes or files later
            // does not reload until the cache is cleared.
            if (this._scriptingAssembly != null)
                return this._scriptingAssembly;

            // Embedded mode needs non-empty bytes; with none, the method returns null.
            if (!this._loadCustomDllFromProjectFolder)
            {
                //user wants to have it in the project file
                if (this._scriptingDLL != null && this._scriptingDLL.Length > 0)
                    this._scriptingAssembly = Assembly.Load(this._scriptingDLL, this._scriptingDebugInfo);
            }
            else 
            {
                //Custom code dll should be loaded from the project folder
                string localDllFilename = GetLocalCustomDllName(this._scriptingDllFilename);
                // Loaded by path from the copied file; a missing file leaves the result null.
                if (File.Exists(localDllFilename))
                {
                    //Debug information will be read from the .pdb file if it exists
                    this._scriptingAssembly = Assembly.LoadFrom(localDllFilename);
                }
            }

            return this._scriptingAssembly;
        }

        /// <summary>
        /// Fills only the DLL name and the three class names; a class name stays unset when the
        /// assembly exports no matching class.
        /// </summary>
        private static ScriptingInfo GetScriptingInfo(Assembly scriptingAssembly)
        {
            ScriptingInfo returnValue = new ScriptingInfo();
            returnValue.DllName = scriptingAssembly.FullName;
            Type documentScriptingType = GetDocumentScriptingType(scriptingAssembly);
            if (documentScriptingType != null)
            {
                returnValue.DocumentScriptingClass = documentScriptingType.FullName;
            }
            Type pageScriptingType = GetPageScriptingType(scriptingAssembly);
            if (pageScriptingType != null)
            {
                returnValue.PageScriptingClass = pageScriptingType.FullName;
            }

            Type structScriptingType = GetStructuringScriptingType(scriptingAssembly);
            if (structScriptingType != null)
            {
                returnValue.StructuringScriptingClass = structScriptingType.FullName;
            }
            return returnValue;
        }

        /// <summary>
        /// Returns the first exported non-abstract class implementing IDocumentStructuringEvents
        /// that has a public parameterless constructor; classes without one are skipped, and the
        /// order is whatever GetExportedTypes returns.
        /// </summary>
        private static Type GetStructuringScriptingType(Assembly scriptingAssembly)
        {
            foreach (Type structScriptingType in scriptingAssembly.GetExportedTypes())
            {
                // The interface is matched by its full type name string, as typeof(...).ToString()
                // gives it.
                if (structScriptingType.IsClass && !structScriptingType.IsAbstract
                    && structScriptingType.GetInterface(typeof(IDocumentStructuringEvents).ToString())
                    != null)
                {
                    //found first suitable class
                    ConstructorInfo structScriptingTypeConstructor = structScriptingType.GetConstructor(Type.EmptyTypes);
                    if (structScriptingTypeConstructor != null)
                    {
                        //return just first suitable class
                        return structScriptingType;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same search as for structuring, for IPageClassificationEvents: first exported concrete
        /// class with a public parameterless constructor, or null.
        /// </summary>
        private static Type GetPageScriptingType(Assembly scriptingAssembly)
        {
            foreach (Type pageScriptingType in scriptingAssembly.GetExportedTypes())
            {
                if (pageScriptingType.IsClass && !pageScriptingType.IsAbstract
                    && pageScriptingType.GetInterface(typeof(IPageClassificationEvents).ToString())
                    != null)
                {
                    //found first suitable class
                    ConstructorInfo scriptingTypeConstructor = pageScriptingType.GetConstructor(Type.EmptyTypes);
                    if (scriptingTypeConstructor != null)
                    {
                        //return just first suitable class
                        return pageScriptingType;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same search for IDocumentClassificationEvents; LoadCustomExtensionInterface and
        /// GetScriptingInfo both rely on these three to pick the class.
        /// </summary>
        private static Type GetDocumentScriptingType(Assembly scriptingAssembly)
        {
            foreach (Type documentScriptingType in scriptingAssembly.GetExportedTypes())
            {
                if (documentScriptingType.IsClass && !documentScriptingType.IsAbstract
                    && documentScriptingType.GetInterface(typeof(IDocumentClassificationEvents).ToString())
                    != null)
                {
                    //found first suitable class
                    ConstructorInfo scriptingTypeConstructor = documentScriptingType.GetConstructor(Type.EmptyTypes);
                    if (scriptingTypeConstructor != null)
                    {
                        //return just first suitable class
                        return documentScriptingType;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Called at the start of every Fire* method; creates one instance per interface found and
        /// calls Initialize on each with the current init parameter.
        /// </summary>
        private void LoadCustomExtensionInterface()
        {
            //other threads might have executed this asynchronously while me waiting
            if (this._documentClassificationEvents != null
                || this._pageClassificationEvents != null
                || this._documentStructuringEvents != null)
                return;

            // Serializes creation for threads that reach this point together; the early-exit check
            // above runs outside the lock.
            lock (this)
            {
                // With no assembly available, all instances stay null and every Fire* method falls
                // back to its default path.
                Assembly scriptingAssembly = GetScriptingAssembly();
                if (scriptingAssembly == null)
                    return;

                Type documentScriptingType = GetDocumentScriptingType(scriptingAssembly);
                if (documentScriptingType != null)
                {
                    //found first suitable class
                    ConstructorInfo scriptingTypeConstructor = documentScriptingType.GetConstructor(Type.EmptyTypes);
                    if (scriptingTypeConstructor != null)
                    {
                        //create an instance of the document class scripting
                        this._documentClassificationEvents =
                            (IDocumentClassificationEvents)scriptingTypeConstructor.Invoke(null);
                        try
                        {
                            this._documentClassificationEvents.Initialize(_customExtensionInitParameter);
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the extension's Initialize is wrapped with the step
                            // name so callers can tell extension faults from host faults.
                            throw new CustomExtensionException("Initialize", ex);
                        }
                    }
                }

                Type pageScriptingType = GetPageScriptingType(scriptingAssembly);
                if (pageScriptingType != null)
                {
                    //found first suitable class
                    ConstructorInfo scriptingTypeConstructor = pageScriptingType.GetConstructor(Type.EmptyTypes);
                    if (scriptingTypeConstructor != null)
                    {
                        //create an instance of the page class scripting
                        this._pageClassificationEvents =
                            (IPageClassificationEvents)scriptingTypeConstructor.Invoke(null);
                        try
                        {
                            this._pageClassificationEvents.Initialize(_customExtensionInitParameter);
                        }
                        catch (Exception ex)
                        {
                            throw new CustomExtensionException("Initialize", ex);
                        }
                    }
                }

                Type structScriptingType = GetStructuringScriptingType(scriptingAssembly);
                if (structScriptingType != null)
                {
                    //found first suitable class
                    ConstructorInfo structScriptingTypeConstructor = structScriptingType.GetConstructor(Type.EmptyTypes);
                    if (structScriptingTypeConstructor != null)
                    {
                        //create an instance of the document class scripting
                        this._documentStructuringEvents =
                            (IDocumentStructuringEvents)structScriptingTypeConstructor.Invoke(null);
                        try
                        {
                            this._documentStructuringEvents.Initialize(_customExtensionInitParameter);
                        }
                        catch (Exception ex)
                        {
                            throw new CustomExtensionException("Initialize", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies only settings and metadata into the project data; the DLL and PDB bytes travel
        /// separately through SaveCustomExtensionDLL.
        /// </summary>
        internal void FillProjectData(ref _GeneralProjectData projData)
        {
            projData.HasCustomCodeDll = this._hasCustomCodeDll;
            projData.IsScriptingEnabled = this._isScriptingEnabled;

            projData.LoadCustomDllFromProjectFolder = this._loadCustomDllFromProjectFolder;
            projData.CustomDllFileVersion = this._scriptingDllFileVersion;
            projData.CustomDllFilename = this._scriptingDllFilename;
            projData.CustomDllModificatioTime = this._scriptingDllModificationTime;
            projData.CustomExtensionInitParameter = this._customExtensionInitParameter;
        }

        /// <summary>
        /// Restores settings only; the cached assembly and extension instances are left as they
        /// are, and embedded bytes must come from LoadCustomExtensionDLL.
        /// </summary>
        internal void ApplyProjectData(ref _GeneralProjectData projData)
        {
            this._hasCustomCodeDll = projData.HasCustomCodeDll;
            this._isScriptingEnabled = projData.IsScriptingEnabled;

            this._loadCustomDllFromProjectFolder = projData.LoadCustomDllFromProjectFolder;
			this._scriptingDllFileVersion = projData.CustomDllFileVersion;
			this._scriptingDllFilename = projData.CustomDllFilename;
            this._scriptingDllModificationTime = projData.CustomDllModificatioTime;

            this._customExtensionInitParameter = projData.CustomExtensionInitParameter;
        }

        /// <summary>
        /// Writes each part only when bytes are present, so in project-folder mode, where
        /// AddScriptingDll stores no bytes, nothing may be written here.
        /// </summary>
        internal void SaveCustomExtensionDLL(Package package)
        {
            if (this._scriptingDLL != null && this._scriptingDLL.Length > 0)
            {
                Uri urlCustomDLL = new Uri(CustomCodeDllURL, UriKind.Relative);
                // Each byte array is written as one package part with normal compression, under
                // the fixed URIs defined above.
                using (Stream customCodeDllStream = package.CreatePart(urlCustomDLL, "application/zip",
                  CompressionOption.Normal).GetStream(FileMode.Create, FileAccess.Write))
                {
                    customCodeDllStream.Write(this._scriptingDLL, 0, _scriptingDLL.Length);
                }
            }

            if (this._scriptingDebugInfo != null && this._scriptingDebugInfo.Length > 0)
            {
                Uri urlCustomPDB = new Uri(CustomCodePdbURL, UriKind.Relative);
                using (Stream customCodePdbStream = package.CreatePart(urlCustomPDB, "application/zip",
                    CompressionOption.Normal).GetStream(FileMode.Create, FileAccess.Write))
                {
                    customCodePdbStream.Write(this._scriptingDebugInfo, 0, _scriptingDebugInfo.Length);
                }
            }

        }

        /// <summary>
        /// Reads each part only if it exists; an absent part leaves the matching field unchanged.
        /// </summary>
        internal void LoadCustomExtensionDLL(Package package)
        {
            Uri urlCustomDLL = new Uri(CustomCodeDllURL, UriKind.Relative);
            if (package.PartExists(urlCustomDLL))
            {
                using (Stream customCodeDllStream = package.GetPart(urlCustomDLL).GetStream(FileMode.Open, FileAccess.Read))
                {
                    // The part length is cast to int and that many bytes are read in one call.
                    int length = (int)customCodeDllStream.Length;
                    this._scriptingDLL = new BinaryReader(customCodeDllStream).ReadBytes(length);
                }
            }
            Uri urlCustomPDB = new Uri(CustomCodePdbURL, UriKind.Relative);
            if (package.PartExists(urlCustomPDB))
            {
                using (Stream customCodePdbStream = package.GetPart(urlCustomPDB).GetStream(FileMode.Open, FileAccess.Read))
                {
                    int length = (int)customCodePdbStream.Length;
                    this._scriptingDebugInfo = new BinaryReader(customCodePdbStream).ReadBytes(length);
                }
            }
        }
        #endregion

        #region Fire classification events

        /// <summary>
        /// Builds or reuses a result, switches it to sorting by type ID and marks the given
        /// page-type index as confident and final; with null input it is constructed with
        /// finalPageTypeID + 1, e.g. 8 for page type ID 7.
        /// </summary>
        private static ClassificationResult SetNewStructuringResult(ClassificationResult classificationResult, int finalPageTypeID, double confidence)
        {
            if (classificationResult == null)
                classificationResult = new ClassificationResult(finalPageTypeID + 1);
            classificationResult.SortMode = ClsResultSortMode.SortByDocumentTypeId;

            ClassificationStatus status = ClassificationStatus.HasConfidence | ClassificationStatus.IsFinalResult;
            classificationResult.SetIndexedResult(finalPageTypeID, confidence, status);
            return classificationResult;
        }

        /// <summary>
        /// Zeroes the confidence and clears the status of every indexed item, so no item stays
        /// final or confident; null input is ignored.
        /// </summary>
        private static void DisableStructuringResult(ClassificationResult classificationResult)
        {
            if (classificationResult == null)
                return;
            classificationResult.SortMode = ClsResultSortMode.SortByDocumentTypeId;
            ClassificationStatus status = ClassificationStatus.None;
            foreach (ClassificationResultItem item in classificationResult.GetIndexedResults())
            {
                item.Confidence = 0;
                item.ClassificationStatus = status;
            }
        }

        /// <summary>
        /// Marks the given document type as final with the given confidence, creating a result
        /// sized from the project's MaxDocumentTypeID when none exists.
        /// </summary>
        private ClassificationResult SetNewFinalResult(ClassificationResult classificationResult, int finalDocumentTypeID, double confidence)
        {
            if (classificationResult == null)
                classificationResult = new ClassificationResult(this._ownerProject.MaxDocumentTypeID);
            classificationResult.SortMode = ClsResultSortMode.SortByDocumentTypeId;

            ClassificationResultItem currentResult = null;
            System.Collections.Generic.List<ClassificationResultItem> results = classificationResult.GetIndexedResults();
            // The item's existing status is kept only when the ID is within the indexed list; e.g.
            // ID 3 with 2 items finds none, so the status becomes HasConfidence plus
            // IsFinalResult.
            if (finalDocumentTypeID < results.Count)
                currentResult = results[finalDocumentTypeID];

            ClassificationStatus status = ClassificationStatus.HasConfidence | ClassificationStatus.IsFinalResult;
            if (currentResult != null)
            {
                status = currentResult.ClassificationStatus
                    | ClassificationStatus.IsFinalResult;
            }
            classificationResult.SetIndexedResult(finalDocumentTypeID, confidence, status);
            return classificationResult;
        }

        /// <summary>
        /// Clears only the IsFinalResult bit of the current final item and keeps its other status
        /// bits, so a new final result can be set afterwards.
        /// </summary>
        private static void DisableCurrentFinalResult(ClassificationResult classificationResult)
        {
            if (classificationResult == null)
                return;
            ClassificationResultItem currentResult = classificationResult.GetFinalResult();
            if (currentResult != null)
            {
                currentResult.ClassificationStatus = currentResult.ClassificationStatus & ~ClassificationStatus.IsFinalResult;
            }
        }

        /// <summary>
        /// Lets the document extension decide a document before the classifiers run; returns true
        /// when it stopped classification, after writing its decision onto the document, and false
        /// otherwise, including when no document extension exists.
        /// </summary>
        public bool FireBeforeClassificationEvent(Document document)
        {
            //load custom extension interface object
            LoadCustomExtensionInterface();

            if (_documentClassificationEvents != null)
            {
                ClassificationEventArg eventArgs = new ClassificationEventArg(
                    WorkflowStatus.ContinueClassification, GeneralClassifierType.DocumentClassifier);
                // The lookup callbacks are attached only for the call and removed in finally, so
                // the event arguments hold no reference to this executor afterwards.
                eventArgs.GetDocumentTypeNameFromIDEvent += new DocumentTypeNameFromIDHandler(CustomEvent_GetDocumentTypeNameFromIDEvent);
                eventArgs.GetDocumentTypeIDFromNameEvent += new DocumentTypeIDFromNameHandler(CustomEvent_GetDocumentTypeIDFromNameEvent);
                eventArgs.CurrentConfidence = 0;
                try
                {
                    this._documentClassificationEvents.BeforeClassification(document, eventArgs);
                }
                catch (Exception ex)
                {
                    throw new CustomExtensionException("BeforeClassificationEvent", ex);
                }
                finally
                {
                    eventArgs.GetDocumentTypeNameFromIDEvent -= CustomEvent_GetDocumentTypeNameFromIDEvent;
                    eventArgs.GetDocumentTypeIDFromNameEvent -= CustomEvent_GetDocumentTypeIDFromNameEvent; 
                }

                // ContinueClassification, the starting status, leaves the document untouched; only
                // StopClassification applies the extension's answer.
                if(eventArgs.Status == WorkflowStatus.StopClassification)
                {
                    //set new classification result from event arguments
                    DisableCurrentFinalResult(document.ClassificationResult);
                    // An empty answer clears the document's type, sets its ID to 0 and marks it
                    // not confident, while the old final flag has already been cleared.
                    if (string.IsNullOrEmpty(eventArgs.CurrentClassificationResult))
                    {
                        document.ClassifiedDocumentType = string.Empty;
                        document.ClassifiedDocumentTypeId = 0;
                        document.IsConfidentClassification = false;
                    }
                    else
                    {
                        // The name is turned into an ID through the project; an empty name never
                        // reaches here because that case is handled above.
                        int docTypeID = CustomEvent_GetDocumentTypeIDFromNameEvent(eventArgs.CurrentClassificationResult);
                        document.ClassificationResult =
                            SetNewFinalResult(document.ClassificationResult, docTypeID, eventArgs.CurrentConfidence);
                        document.ClassifiedDocumentType = eventArgs.CurrentClassificationResult;
                        document.ClassifiedDocumentTypeId = docTypeID;
                        document.IsConfidentClassification = eventArgs.IsConfidentClassification;
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Shows the extension the finished document result, with the current name, confidence flag
        /// and final-item confidence, and applies any change it made to the document type name.
        /// </summary>
        public void FireAfterClassificationEvent(Document document)
        {
            //load custome extension interface object
            LoadCustomExtensionInterface();

            if (_documentClassificationEvents != null)
            {
                ClassificationEventArg eventArgs = new ClassificationEventArg(
                    WorkflowStatus.StopClassification, GeneralClassifierType.DocumentClassifier, document.ClassificationResult);
                eventArgs.GetDocumentTypeNameFromIDEvent += new DocumentTypeNameFromIDHandler(CustomEvent_GetDocumentTypeNameFromIDEvent);
                eventArgs.GetDocumentTypeIDFromNameEvent += new DocumentTypeIDFromNameHandler(CustomEvent_GetDocumentTypeIDFromNameEvent);
                eventArgs.CurrentClassificationResult = document.ClassifiedDocumentType;
                eventArgs.IsConfidentClassification = document.IsConfidentClassification;
                // CurrentConfidence is copied only when a final item exists; otherwise the value
                // the constructor gave it is kept.
                if (document.ClassificationResult != null)
                {
                    ClassificationResultItem item = document.ClassificationResult.GetFinalResult();
                    if (item != null)
                    {
                        eventArgs.CurrentConfidence = item.Confidence;
                    }
                }
                try
                {
                    this._documentClassificationEvents.AfterClassification(document, eventArgs);
                }
                catch (Exception ex)
                {
                    throw new CustomExtensionException("AfterClassificationEvent", ex);
                }
                finally
                {
                    eventArgs.GetDocumentTypeNameFromIDEvent -= CustomEvent_GetDocumentTypeNameFromIDEvent;
                    eventArgs.GetDocumentTypeIDFromNameEvent -= CustomEvent_GetDocumentTypeIDFromNameEvent;
                }


                // Only a changed document type name counts as an override; a changed confidence
                // alone with the same name is not applied.
                if (document.ClassifiedDocumentType != eventArgs.CurrentClassificationResult)
                {
                    //set new classification result from event arguments
                    DisableCurrentFinalResult(document.ClassificationResult);
                    if (string.IsNullOrEmpty(eventArgs.CurrentClassificationResult))
                    {
                        document.ClassifiedDocumentType = string.Empty;
                        document.ClassifiedDocumentTypeId = 0;
                        document.IsConfidentClassification = false;
                        // Unlike the before-event, clearing the name here also discards the whole
                        // classification result.
                        document.ClassificationResult = null;
                    }
                    else
                    {
                        int docTypeID = CustomEvent_GetDocumentTypeIDFromNameEvent(eventArgs.CurrentClassificationResult);
                        document.ClassificationResult =
                            SetNewFinalResult(document.ClassificationResult, docTypeID, eventArgs.CurrentConfidence);
                        document.ClassifiedDocumentType = eventArgs.CurrentClassificationResult;
                        document.ClassifiedDocumentTypeId = docTypeID;
                        document.IsConfidentClassification = eventArgs.IsConfidentClassification;
                    }

                }
            }
        }

		/// <summary>
		/// Runs before one classifier module on one page; isPageMode selects the page extension,
		/// otherwise the document extension, and the returned status tells the caller whether to
		/// continue.
		/// </summary>
		internal WorkflowStatus FireBeforePageClassificationEvent(Document document, int pageIndex, GeneralClassifierType classifierModuleType, bool isPageMode)
		{
            //load custome extension interface object
            LoadCustomExtensionInterface();

            // Without an instance for the selected mode, classification continues and the document
            // is left untouched.
            if ((isPageMode && _pageClassificationEvents == null)
                || (!isPageMode && _documentClassificationEvents == null))
                return WorkflowStatus.ContinueClassification;

            ClassificationEventArg eventArgs = new ClassificationEventArg(
					WorkflowStatus.ContinueClassification, classifierModuleType);
            eventArgs.GetDocumentTypeNameFromIDEvent += new DocumentTypeNameFromIDHandler(CustomEvent_GetDocumentTypeNameFromIDEvent);
            eventArgs.GetDocumentTypeIDFromNameEvent += new DocumentTypeIDFromNameHandler(CustomEvent_GetDocumentTypeIDFromNameEvent);
            eventArgs.CurrentConfidence = 0;
		    try
		    {
                if (isPageMode)
                {
                    this._pageClassificationEvents.BeforePageClassification(document, pageIndex, eventArgs);
                }
                else
                {
                    this._documentClassificationEvents.BeforePageClassification(document, pageIndex, eventArgs);
                }
		    }
		    catch (Exception ex)
            {
                throw new CustomExtensionException("BeforePageClassificationEvent", ex);
            }
            finally
            {
                eventArgs.GetDocumentTypeNameFromIDEvent -= CustomEvent_GetDocumentTypeNameFromIDEvent;
                eventArgs.GetDocumentTypeIDFromNameEvent -= CustomEvent_GetDocumentTypeIDFromNameEvent;
            }

            // StopClassification writes the extension's decision onto the document exactly as
            // FireBeforeClassificationEvent does.
            if (eventArgs.Status == WorkflowStatus.StopClassification)
            {
                //set new classification result from event arguments
                DisableCurrentFinalResult(document.ClassificationResult);
                if (string.IsNullOrEmpty(eventArgs.CurrentClassificationResult))
                {
                    document.ClassifiedDocumentType = string.Empty;
                    document.ClassifiedDocumentTypeId = 0;
                    document.IsConfidentClassification = false;
                }
                else
                {
                    int docTypeID = CustomEvent_GetDocumentTypeIDFromNameEvent(eventArgs.CurrentClassificationResult);
                    document.ClassificationResult =
                        SetNewFinalResult(document.ClassificationResult, docTypeID, eventArgs.CurrentConfidence);
                    document.ClassifiedDocumentType = eventArgs.CurrentClassificationResult;
                    document.ClassifiedDocumentTypeId = docTypeID;
                    document.IsConfidentClassification = eventArgs.IsConfidentClassification;
                }
            }
			return eventArgs.Status;
		}



		/// <summary>
		/// Runs after one classifier module on one page and lets the extension confirm, replace or
		/// reject clsOutput; the returned status tells the caller whether to stop.
		/// </summary>
		internal WorkflowStatus FireAfterPageClassificationEvent(Document document, int pageIndex, GeneralClassifierType classifierModuleType, bool isPageMode, ClassificationOutputData clsOutput)
		{
            //load custome extension interface object
            LoadCustomExtensionInterface();

		    // Without an instance the status follows the classifier alone: a classified output
		    // stops, an unclassified one continues.
		    if ((isPageMode && _pageClassificationEvents == null)
		        || (!isPageMode && _documentClassificationEvents == null))
                return clsOutput.IsClassified ? WorkflowStatus.StopClassification : WorkflowStatus.ContinueClassification;

            // The starting status mirrors the classifier output, so comparing it afterwards shows
            // whether the extension changed its mind.
            WorkflowStatus wfStatus = WorkflowStatus.ContinueClassification;
            if (clsOutput.IsClassified)
                wfStatus = WorkflowStatus.StopClassification;
			ClassificationEventArg eventArgs = new ClassificationEventArg(
                wfStatus, classifierModuleType, clsOutput.OutputResult);
            eventArgs.GetDocumentTypeNameFromIDEvent += new DocumentTypeNameFromIDHandler(CustomEvent_GetDocumentTypeNameFromIDEvent);
            eventArgs.GetDocumentTypeIDFromNameEvent += new DocumentTypeIDFromNameHandler(CustomEvent_GetDocumentTypeIDFromNameEvent);
			eventArgs.CurrentClassificationResult = clsOutput.ClassifiedDocumentTypeName;
			eventArgs.IsConfidentClassification = document.IsConfidentClassification;
			if (clsOutput.IsClassified && clsOutput.OutputResult != null)
			{
				ClassificationResultItem item = clsOutput.OutputResult.GetFinalResult();
				if (item != null)
				{
					eventArgs.CurrentConfidence = item.Confidence;
				}
			}
            try
            {
                if (isPageMode)
                {
                    this._pageClassificationEvents.AfterPageClassification(document, pageIndex, eventArgs);
                }
                else
                {
                    this._documentClassificationEvents.AfterPageClassification(document, pageIndex, eventArgs);
                }
            }
            catch (Exception ex)
            {
                throw new CustomExtensionException("AfterPageClassificationEvent", ex);
            }
            finally
            {
                eventArgs.GetDocumentTypeNameFromIDEvent -= CustomEvent_GetDocumentTypeNameFromIDEvent;
                eventArgs.GetDocumentTypeIDFromNameEvent -= CustomEvent_GetDocumentTypeIDFromNameEvent;
            }

			// Output is rewritten only when the status or the chosen type name differs from what
			// the classifier produced.
			if (eventArgs.Status != wfStatus
				|| eventArgs.CurrentClassificationResult != clsOutput.ClassifiedDocumentTypeName)
			{
                //set new classification result from event arguments
                if (eventArgs.Status == WorkflowStatus.ContinueClassification)
                {
                    DisableCurrentFinalResult(clsOutput.OutputResult);
                    clsOutput.ClassifiedDocumentTypeName = string.Empty;
                    clsOutput.ClassifiedDocumentTypeId = 0;
                    clsOutput.IsConfident = false;
                }
                else if (eventArgs.Status == WorkflowStatus.StopClassification)
                {
                    DisableCurrentFinalResult(clsOutput.OutputResult);
                    // Stopping with an empty name ends classification for the page with no type
                    // assigned.
                    if (string.IsNullOrEmpty(eventArgs.CurrentClassificationResult))
                    {
                        clsOutput.ClassifiedDocumentTypeName = string.Empty;
                        clsOutput.ClassifiedDocumentTypeId = 0;
                        clsOutput.IsConfident = false;
                    }
                    else
                    {
                        // Stopping with a name makes it final in the output result, replacing the
                        // output object if SetNewFinalResult had to create one.
                        int docTypeID = CustomEvent_GetDocumentTypeIDFromNameEvent(eventArgs.CurrentClassificationResult);
                        clsOutput.OutputResult =
                            SetNewFinalResult(clsOutput.OutputResult, docTypeID, eventArgs.CurrentConfidence);
                        clsOutput.ClassifiedDocumentTypeName = eventArgs.CurrentClassificationResult;
                        clsOutput.ClassifiedDocumentTypeId = docTypeID;
                        clsOutput.IsConfident = eventArgs.IsConfidentClassification;
                    } 
                }
			}
			return eventArgs.Status;
		}



		/// <summary>
		/// Lets the structuring extension decide a page before a classifier module runs; without a
		/// structuring instance classification continues and clsOutput is untouched.
		/// </summary>
		internal WorkflowStatus FireBeforePageClassificationForStructuringEvent(Document document, int pageIndex, GeneralClassifierType classifierModuleType, ClassificationOutputData clsOutput)
		{
            //load custom extension interface object
            LoadCustomExtensionInterface();

            if (_documentStructuringEvents != null)
            {
                // Starts with no result, an empty name, zero confidence and an undefined page
                // type, so the extension sees no prior answer.
                ClassificationStructuringEventArg eventArgs = new ClassificationStructuringEventArg(
                    WorkflowStatus.ContinueClassification, classifierModuleType, null, string.Empty, 0, PageType.UndefinedPageType);
                eventArgs.GetPageTypeIDFromNameEvent += new DocumentTypeNameToPageTypeIDHandler(CustomEvent_GetPageTypeIDFromNameEvent);
                eventArgs.GetDocumentTypeNameFromPageTypeIDEvent += new PageTypeIDToNameHandler(CustomEvent_GetDocumentTypeNameFromPageTypeIDEvent);
                eventArgs.GetPageTypeFromPageTypeIDEvent += new PageTypeIDToPageTypeHandler(CustomEvent_GetPageTypeFromPageTypeIDEvent);
                try
                {
                    this._documentStructuringEvents.BeforePageClassification(document, pageIndex, eventArgs);
                }
                catch (Exception ex)
                {
                    throw new CustomExtensionException("BeforePageClassificationForStructuring", ex);
                }
                finally
                {
                    eventArgs.GetPageTypeIDFromNameEvent -= CustomEvent_GetPageTypeIDFromNameEvent;
                    eventArgs.GetDocumentTypeNameFromPageTypeIDEvent -= CustomEvent_GetDocumentTypeNameFromPageTypeIDEvent;
                    eventArgs.GetPageTypeFromPageTypeIDEvent -= CustomEvent_GetPageTypeFromPageTypeIDEvent;
                }

                if (eventArgs.Status == WorkflowStatus.StopClassification)
                {
                    //set new structuring classification result form evnet arguments
                    ClassificationResult newResult = null;
                    DisableStructuringResult(newResult);
                    // Stopping with a name builds a new result holding only that page-type ID;
                    // stopping with an empty name leaves newResult null, so the output result is
                    // cleared.
                    if (!string.IsNullOrEmpty(eventArgs.CurrentClassificationResult))
                    {
                        // The name plus the page type from the event arguments are mapped through
                        // the project to a page-type ID.
                        int docTypeID = CustomEvent_GetPageTypeIDFromNameEvent(eventArgs.CurrentClassificationResult, eventArgs.CurrentPageType);
                        newResult = SetNewStructuringResult(null, docTypeID, eventArgs.CurrentConfidence);

                    }
                    clsOutput.OutputResult = newResult;
                }

                return eventArgs.Status;
            }
            return WorkflowStatus.ContinueClassification;
		}

        /// <summary>
        /// Lookup callback for extensions; delegates page-type-ID to page-type conversion to the
        /// project.
        /// </summary>
        private PageType CustomEvent_GetPageTypeFromPageTypeIDEvent(int pageTypeID)
        {
            return this._ownerProject.GetPageTypeFromPageTypeID(pageTypeID);
        }

        /// <summary>
        /// Maps a page-type ID to its document type ID, then to the name through the range-checked
        /// lookup, so an ID mapping outside 1..MaxDocumentTypeID throws ArgumentException.
        /// </summary>
        private string CustomEvent_GetDocumentTypeNameFromPageTypeIDEvent(int pageTypeID)
        {
            int docTypeID = Project.InternalMapPageTypeIDToDocTypeID(pageTypeID);
            return CustomEvent_GetDocumentTypeNameFromIDEvent(docTypeID);
        }

        /// <summary>
        /// Resolves the document type by name, then asks the project for the page-type ID of that
        /// type combined with the given page type.
        /// </summary>
        private int CustomEvent_GetPageTypeIDFromNameEvent(string documentTypeName, PageType pageType)
        {
            int docTypeID = this._ownerProject.GetDocumentTypeByName(documentTypeName).DocTypeID;
            return this._ownerProject.MapDocTypeIDToPageTypeID(docTypeID, pageType);
        }

        /// <summary>
        /// Runs after a classifier module in structuring; passes the module's output, best type
        /// name, best confidence and best page type to the extension and applies its changes.
        /// </summary>
        internal WorkflowStatus FireAfterPageClassificationForStructuringEvent(Document document, int pageIndex, GeneralClassifierType classifierModuleType, ClassificationOutputData clsOutput)
		{
            //load custome extension interface object
            LoadCustomExtensionInterface();

            if (_documentStructuringEvents != null)
            {
                WorkflowStatus wfStatus = WorkflowStatus.ContinueClassification;
                if (clsOutput.IsClassified)
                    wfStatus = WorkflowStatus.StopClassification;
                ClassificationStructuringEventArg eventArgs = new ClassificationStructuringEventArg(
                    wfStatus, classifierModuleType, clsOutput.OutputResult, clsOutput.ClassifiedDocumentTypeName,
                    clsOutput.BestConfidence, clsOutput.BestPageType);
                eventArgs.GetPageTypeIDFromNameEvent += new DocumentTypeNameToPageTypeIDHandler(CustomEvent_GetPageTypeIDFromNameEvent);
                eventArgs.GetDocumentTypeNameFromPageTypeIDEvent += new PageTypeIDToNameHandler(CustomEvent_GetDocumentTypeNameFromPageTypeIDEvent);
                eventArgs.GetPageTypeFromPageTypeIDEvent += new PageTypeIDToPageTypeHandler(CustomEvent_GetPageTypeFromPageTypeIDEvent);
                // For a classified output with a final item, CurrentConfidence is overwritten with
                // that item's confidence after the constructor received BestConfidence.
                if (clsOutput.IsClassified && clsOutput.OutputResult != null)
                {
                    ClassificationResultItem item = clsOutput.OutputResult.GetFinalResult();
                    if (item != null)
                    {
                        eventArgs.CurrentConfidence = item.Confidence;
                    }
                }
                try
                {
                    this._documentStructuringEvents.AfterPageClassification(document, pageIndex, eventArgs);
                }
                catch (Exception ex)
                {
                    throw new CustomExtensionException("AfterPageClassificationForStructuring", ex);
                }
                finally
                {
                    eventArgs.GetDocumentTypeNameFromPageTypeIDEvent -= CustomEvent_GetDocumentTypeNameFromPageTypeIDEvent;
                    eventArgs.GetPageTypeIDFromNameEvent -= CustomEvent_GetPageTypeIDFromNameEvent;
                    eventArgs.GetPageTypeFromPageTypeIDEvent -= CustomEvent_GetPageTypeFromPageTypeIDEvent;
                }

                // A change of status, type name or page type counts as an override; confidence
                // alone does not.
                if (eventArgs.Status != wfStatus
                    || eventArgs.CurrentClassificationResult != clsOutput.ClassifiedDocumentTypeName
                    || eventArgs.CurrentPageType != clsOutput.BestPageType)
                {
                    //set new classification result from evet arguments
                    if (eventArgs.Status == WorkflowStatus.ContinueClassification)
                    {
                        // Continuing rejects the result: every item loses its confidence and
                        // status, and name, ID and confidence flag are reset.
                        DisableStructuringResult(clsOutput.OutputResult);
                        clsOutput.ClassifiedDocumentTypeName = string.Empty;
                        clsOutput.ClassifiedDocumentTypeId = 0;
                        clsOutput.IsConfident = false;
                    }
                    else if (eventArgs.Status == WorkflowStatus.StopClassification)
                    {
                        DisableStructuringResult(clsOutput.OutputResult);
                        if (string.IsNullOrEmpty(eventArgs.CurrentClassificationResult))
                        {
                            clsOutput.ClassifiedDocumentTypeName = string.Empty;
                            clsOutput.ClassifiedDocumentTypeId = 0;
                            clsOutput.IsConfident = false;
                        }
                        else
                        {
                            // Stopping with a name marks that page-type ID final in the existing
                            // output result; the output's name, ID and confidence flag are left as
                            // they were.
                            int docTypeID = CustomEvent_GetPageTypeIDFromNameEvent(eventArgs.CurrentClassificationResult, eventArgs.CurrentPageType);
                            clsOutput.OutputResult =
                                SetNewStructuringResult(clsOutput.OutputResult, docTypeID, eventArgs.CurrentConfidence);
                        }
                    }
                }

                return eventArgs.Status;
            }

            return WorkflowStatus.ContinueClassification;
		}

		/// <summary>
		/// Shows the structuring extension the split decision for one page, together with that
		/// page's best type, and copies back any changed split flag or split confidence.
		/// </summary>
		internal void FireAfterPageSplitEvent(Document document, int pageIndex)
        {
            //load custom extension interface object
            LoadCustomExtensionInterface();

            if (_documentStructuringEvents != null)
            {
                Page page = document.Pages[pageIndex];
                string bestDocType = string.Empty;
                PageType bestPageType = default(PageType);
                ClassificationResult pageClassificationResult = null;
                // Finds the page's best document type and page type from the last module that
                // produced results.
                FillClassificationResultFromPage(page, ref bestDocType, ref bestPageType, ref pageClassificationResult);
                PageSplitEventArg eventArgs = new PageSplitEventArg(page.SplitBeforePage, page.SplitConfidence,
                    bestDocType, bestPageType, page.DocumentClassificationResult);
                eventArgs.GetPageTypeIDFromNameEvent += new DocumentTypeNameToPageTypeIDHandler(CustomEvent_GetPageTypeIDFromNameEvent);
                eventArgs.GetDocumentTypeNameFromPageTypeIDEvent += new PageTypeIDToNameHandler(CustomEvent_GetDocumentTypeNameFromPageTypeIDEvent);
                eventArgs.GetPageTypeFromPageTypeIDEvent += new PageTypeIDToPageTypeHandler(CustomEvent_GetPageTypeFromPageTypeIDEvent);
                try
                {
                    this._documentStructuringEvents.AfterPageSplit(document, pageIndex, eventArgs);
                }
                catch (Exception ex)
                {
                    throw new CustomExtensionException("AfterPageSplitEvent", ex);
                }
                finally
                {
                    eventArgs.GetDocumentTypeNameFromPageTypeIDEvent -= CustomEvent_GetDocumentTypeNameFromPageTypeIDEvent;
                    eventArgs.GetPageTypeIDFromNameEvent -= CustomEvent_GetPageTypeIDFromNameEvent;
                    eventArgs.GetPageTypeFromPageTypeIDEvent -= CustomEvent_GetPageTypeFromPageTypeIDEvent;
                }

                // The page is written only when the extension changed either split value.
                if (eventArgs.SplitBeforePage != page.SplitBeforePage
                    || eventArgs.SplitConfidence != page.SplitConfidence)
                {
                    page.SplitBeforePage = eventArgs.SplitBeforePage;
                    page.SplitConfidence = eventArgs.SplitConfidence;
                }
            }
        }

		/// <summary>
		/// Walks the project's modules from last to first and takes the top sorted item of the
		/// first module with any results; if none has results, the ref values are left unchanged.
		/// </summary>
		private void FillClassificationResultFromPage(Page page, ref string bestDocType, ref PageType bestPageType, ref ClassificationResult pageClassificationResult)
		{
			for (int i = _ownerProject.ClassificationModules.Count - 1; i >= 0; i--)
			{
                string moduleName = this._ownerProject.ClassificationModules[i].Name;
				ClassificationResult clsResult = page.GetClassificationResult(moduleName);
				if (clsResult != null)
				{
					System.Collections.Generic.List<ClassificationResultItem> activeResults = clsResult.GetSortedResults();
					if (activeResults.Count > 0) // module used
					{
						ClassificationResultItem item = activeResults[0];
						// The item's ID is a page-type ID, so it is mapped to a document type ID
						// before the name lookup, while the page type uses the ID directly.
						bestDocType = this._ownerProject.GetDocumentTypeByID(Project.InternalMapPageTypeIDToDocTypeID(item.DocumentTypeId)).Name;
						bestPageType = this._ownerProject.GetPageTypeFromPageTypeID(item.DocumentTypeId);
						pageClassificationResult = clsResult;
						return;
					}
				}
			}
		}

        /// <summary>
        /// Null or empty names throw ArgumentNullException; other names are resolved through the
        /// project's name lookup.
        /// </summary>
        private int CustomEvent_GetDocumentTypeIDFromNameEvent(string documentTypeName)
        {
            if (string.IsNullOrEmpty(documentTypeName))
                throw new ArgumentNullException("documentTypeName");
            return this._ownerProject.GetDocumentTypeByName(documentTypeName).DocTypeID;
        }

        private string CustomEvent_GetDocumentTypeNameFromIDEvent(int documentTypeID)
        {
            // Valid IDs run from 1 to MaxDocumentTypeID inclusive; with a maximum of 5, IDs 0 and
            // 6 throw ArgumentException.
            if ((documentTypeID <= 0) || (documentTypeID > this._ownerProject.MaxDocumentTypeID))
                throw new ArgumentException("Invalid document type ID specified");
            return this._ownerProject.GetDocumentTypeByID(documentTypeID).Name;
        }

		#endregion
	}
}
