using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;

namespace Alnonex.Gavia
{
  /// <summary>
  /// This interface allows plugins to create various new methods
  /// </summary>
  public static class MethodFactory
  {
    static Dictionary<string, CreateSentenceSplitterHandler> _sentenceSplitterFactories;
    static Dictionary<string, CreatePOSTaggerHandler> _posTaggerFactories;
    static Dictionary<string, CreateNamedEntityTaggerHandler> _namedEntityTaggerFactories;
    static Dictionary<string, CreateEntityRoleDetectionHandler> _entityRoleDetectionFactories;
    static Dictionary<string, CreateContentLocatorHandler> _contentLocatorFactories;
    static List<ContentLocatorMethodNames> _contentLocatorNames;
    static Dictionary<string, Assembly> _assemblyDictionary;

    /// <summary>
    /// Initializes the <see cref="MethodFactory"/> class.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
    static MethodFactory()
    {
      _sentenceSplitterFactories = new Dictionary<string, CreateSentenceSplitterHandler>();
      _posTaggerFactories = new Dictionary<string, CreatePOSTaggerHandler>();
      _namedEntityTaggerFactories = new Dictionary<string, CreateNamedEntityTaggerHandler>();
      _entityRoleDetectionFactories = new Dictionary<string, CreateEntityRoleDetectionHandler>();
      _contentLocatorFactories = new Dictionary<string, CreateContentLocatorHandler>();
      _contentLocatorNames = new List<ContentLocatorMethodNames>();
      // Set to null on purpose so that Initialize takes its setup branch. The resolver handler is
      // therefore hooked exactly once, here, and later public calls to Initialize do nothing.
      _assemblyDictionary = null;
      Initialize();
    }
  
    /// <summary>
    /// Initializes this instance.
    /// </summary>
    public static void Initialize()
    {
      if (null == _assemblyDictionary)
      {
        // setup the resolver listener
        _assemblyDictionary = new Dictionary<string, Assembly>();
        // From this point on, every failed assembly load in the process is routed through
        // AssemblyResolveEventHandler.
        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveEventHandler);
      }
    }

    /// <summary>
    /// Registers the content locator factory.
    /// </summary>
    /// <param name="methodTypeName">Name of the method type.</param>
    /// <param name="displayName">Display name of the method type.</param>
    /// <param name="newHandler">The event handler.</param>
    public static void RegisterContentLocatorFactory(string methodTypeName, string displayName, CreateContentLocatorHandler newHandler)
    {
      // Registering the same name with the same handler again is ignored. The same name with a
      // different handler reaches Add, and Dictionary.Add throws ArgumentException.
      if (_contentLocatorFactories.ContainsKey(methodTypeName) && _contentLocatorFactories[methodTypeName] == newHandler)
      {
        return;
      }

      // Add runs before the name is recorded. If Add throws, the name list is left unchanged and
      // stays in step with the dictionary.
      _contentLocatorFactories.Add(methodTypeName, newHandler);
      _contentLocatorNames.Add(new ContentLocatorMethodNames(methodTypeName, displayName));
    }

    /// <summary>
    /// Registers the sentence splitter factory.
    /// </summary>
    /// <param name="methodTypeName">Name of the method type.</param>
    /// <param name="newHandler">The event handler.</param>
    public static void RegisterSentenceSplitterFactory(string methodTypeName, CreateSentenceSplitterHandler newHandler)
    {
      // The same handler under the same name is a no-op, while a different handler under a taken
      // name makes Add throw ArgumentException. The other Register methods follow the same rule.
      if (_sentenceSplitterFactories.ContainsKey(methodTypeName) && _sentenceSplitterFactories[methodTypeName] == newHandler)
      {
        return;
      }

      _sentenceSplitterFactories.Add(methodTypeName, newHandler);
    }

    /// <summary>
    /// Registers the POS tagger factory.
    /// </summary>
    /// <param name="methodTypeName">Name of the method type.</param>
    /// <param name="newHandler">The event handler.</param>
    public static void RegisterPOSTaggerFactory(string methodTypeName, CreatePOSTaggerHandler newHandler)
    {
      if (_posTaggerFactories.ContainsKey(methodTypeName) && _posTaggerFactories[methodTypeName] == newHandler)
      {
        return;
      }

      _posTaggerFactories.Add(methodTypeName, newHandler);
    }

    /// <summary>
    /// Registers the named entity tagger factory.
    /// </summary>
    /// <param name="methodTypeName">Name of the method type.</param>
    /// <param name="newHandler">The event handler.</param>
    public static void RegisterNamedEntityTaggerFactory(string methodTypeName, CreateNamedEntityTaggerHandler newHandler)
    {
      if (_namedEntityTaggerFactories.ContainsKey(methodTypeName) && _namedEntityTaggerFactories[methodTypeName] == newHandler)
      {
        return;
      }

      _namedEntityTaggerFactories.Add(methodTypeName, newHandler);
    }

    /// <summary>
    /// Registers the entity role detection factory.
    /// </summary>
    /// <param name="methodTypeName">Name of the method type.</param>
    /// <param name="newHandler">The event handler.</param>
    public static void RegisterEntityRoleDetectionFactory(string methodTypeName, CreateEntityRoleDetectionHandler newHandler)
    {
      if (_entityRoleDetectionFactories.ContainsKey(methodTypeName) && _entityRoleDetectionFactories[methodTypeName] == newHandler)
      {
        return;
      }

      _entityRoleDetectionFactories.Add(methodTypeName, newHandler);
    }

    /// <summary>
    /// Creates the content locator method.
    /// </summary>
    /// <param name="methodName">Name of the method.</param>
    /// <returns>New content locator method</returns>
    public static IContentLocatorMethod CreateContentLocatorMethod(string methodName)
    {
      // An unregistered name throws ArgumentException. A null name makes the Dictionary lookup
      // throw ArgumentNullException.
      if (_contentLocatorFactories.ContainsKey(methodName))
      {
        // Each call invokes the registered handler again, so the result is whatever that handler
        // returns on this call.
        return _contentLocatorFactories[methodName].Invoke();
      }

      throw new ArgumentException(string.Format("The specified content locator method \"{0}\" is not registered.", methodName));
    }

    /// <summary>
    /// Creates the sentence splitter.
    /// </summary>
    /// <param name="methodName">Name of the method.</param>
    /// <returns>New sentence splitter</returns>
    public static ISentenceSplitter CreateSentenceSplitter(string methodName)
    {
      if (_sentenceSplitterFactories.ContainsKey(methodName))
      {
        return _sentenceSplitterFactories[methodName].Invoke();
      }

      throw new ArgumentException(string.Format("The specified method type \"{0}\" is not registered.", methodName));
    }

    /// <summary>
    /// Creates the POS tagger.
    /// </summary>
    /// <param name="methodName">Name of the method.</param>
    /// <returns>New POS tagger</returns>
    public static IPOSTagger CreatePOSTagger(string methodName)
    {
      if (_posTaggerFactories.ContainsKey(methodName))
      {
        return _posTaggerFactories[methodName].Invoke();
      }

      throw new ArgumentException(string.Format("The specified method type \"{0}\" is not registered.", methodName));
    }

    /// <summary>
    /// Creates the named entity tagger.
    /// </summary>
    /// <param name="methodName">Name of the method.</param>
    /// <returns>New named entity tagger</returns>
    public static INamedEntityTagger CreateNamedEntityTagger(string methodName)
    {
      if (_namedEntityTaggerFactories.ContainsKey(methodName))
      {
        return _namedEntityTaggerFactories[methodName].Invoke();
      }

      throw new ArgumentException(string.Format("The specified method type \"{0}\" is not registered.", methodName));
    }

    /// <summary>
    /// Creates the entity role detection.
    /// </summary>
    /// <param name="methodName">Name of the method.</param>
    /// <returns>New entity role detection method</returns>
    public static IEntityRoleDetection CreateEntityRoleDetection(string methodName)
    {
      if (_entityRoleDetectionFactories.ContainsKey(methodName))
      {
        return _entityRoleDetectionFactories[methodName].Invoke();
      }

      throw new ArgumentException(string.Format("The specified method type \"{0}\" is not registered.", methodName));
    }

    /// <summary>
    /// Gets the registered content locator names.
    /// </summary>
    /// <returns>The registered content locator names.</returns>
    public static List<ContentLocatorMethodNames> GetRegisteredContentLocatorNames()
    {
      // This returns the internal list itself, not a copy, so anything a caller adds or removes
      // changes what later callers see.
      return _contentLocatorNames;
    }

    #region Helper Methods

    //
    // assembly resolver
    //
    // http://msdn.microsoft.com/en-us/library/system.appdomain.assemblyresolve.aspx
    /// <summary>
    /// Listens to request for invalid assemblies and attempts to resolve the problem.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="args">The args.</param>
    /// <returns>The resolved assembly or null.</returns>
    [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.LoadFile")]
    static Assembly AssemblyResolveEventHandler(object sender, ResolveEventArgs args)
    {
      // The requested name is a full display name. For example "Alnonex.Foo, Culture=neutral"
      // splits into "Alnonex.Foo" and " Culture=neutral", and only the simple name is kept.
      string[] fields = args.Name.Split(new char[] { ',' });

      string assemblyName = fields[0];

      // synch with other threads
      lock (_assemblyDictionary)
      {
        // Lookup dictionary
        if (_assemblyDictionary.ContainsKey(assemblyName))
        {
          // A cache hit skips all file probing.
          return _assemblyDictionary[assemblyName];
        }

        // only Alnonex and Taldetro assemblies for now
        if ( (assemblyName.StartsWith("Taldetro.") && !assemblyName.EndsWith("resources")) ||
             (assemblyName.StartsWith("Alnonex.") && !assemblyName.EndsWith("resources")) )
        {
          string processArch = "x86";
          string assemblyPath = string.Empty;

          // first we need the EntryAssemblyLocation
          FileInfo entryAssemblyFileInfo = new FileInfo(Assembly.GetEntryAssembly().Location);
          if (!entryAssemblyFileInfo.Exists)
          {
            // Returning null makes the runtime report the original load failure.
            return null;
          }

          // start the load
          string directoryPath = entryAssemblyFileInfo.DirectoryName;

          if (Is64BitProcess())
          {
            processArch = "x64";
          }

          // The probe path is "<entry directory>/x86/<name>.dll" or "<entry
          // directory>/x64/<name>.dll", so the subfolder must match the process bitness.
          assemblyPath = System.IO.Path.Combine(directoryPath, System.IO.Path.Combine(processArch, assemblyName + ".dll"));

          if (!File.Exists(assemblyPath))
          {
            // Misses are not cached, so a later request for the same name probes the disk again.
            return null;
          }

          // Try to load by filename from the architecture specific subfolder
          // of the entry assembly directory
          Assembly assembly = Assembly.LoadFile(assemblyPath);

          // Cache assembly in loadedAssemblies cache
          _assemblyDictionary[assemblyName] = assembly;

          return assembly;
        }

        return null;
      }
    }

    /// <summary>
    /// Determines whether [is x64 process].
    /// </summary>
    /// <returns>
    /// 	<c>true</c> if [is x64 process]; otherwise, <c>false</c>.
    /// </returns>
    static Boolean Is64BitProcess()
    {
      // IntPtr.Size is the pointer width of the running process: 8 bytes means 64-bit and 4 bytes
      // means 32-bit. Any other size throws instead of choosing a folder.
      if (IntPtr.Size == 8)
      {
        return true;
      }
      else if(IntPtr.Size == 4)
      {
        return false;
      }
      throw new InvalidOperationException("Unexpected result for Is64BitProcess");
    }

    #endregion
  }
}
