using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;

namespace Alnonex.Taldetro.Classification
{
	/// <summary>
	/// Handler function of a classifier factory
	/// </summary>
	/// <returns>The created IClassifier instance</returns>
	public delegate IClassifier CreateClassifierHandler();

	/// <summary>
	/// Handler function of a separator factory
	/// </summary>
	/// <returns>The created ISeparator instance.</returns>
	public delegate ISeparator CreateSeparatorHandler();

	/// <summary>
	/// This class is used to create new instances of implementations of different classifier components.
	/// It provides factories for instantiating actual classifier components in C#, Managed C++ or VB .NET.
	/// These components need to be registered at the beginning of the application that needs to use a classifier component
	/// by calling RegisterClassifierFactory() in a static constructor.
	/// Other components should be created using the factory functions.
	/// </summary>
	public static class ClassifierFactory
	{
		#region fields
		/// <summary>
		/// A dictionary for creating the necessary classifier instances.
		/// </summary>
		private static Dictionary<string, CreateClassifierHandler> _classifierFactories =
		                   new Dictionary<string, CreateClassifierHandler>();

		/// <summary>
		/// A dictionary for creating the necessary separator instances.
		/// </summary>
		private static Dictionary<string, CreateSeparatorHandler> _separatorFactories =
		                   new Dictionary<string, CreateSeparatorHandler>();
		#endregion fields

		#region ctor
		/// <summary>
		/// The static constructor runs once per AppDomain before first use, so the assembly
		/// resolver is hooked before any factory is registered or called.
		/// </summary>
		[SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
		static ClassifierFactory()
		{
            // Initialize only subscribes while the cache is null, so the cache starts null here to
            // get exactly one subscription.
            _assemblyDictionary = null;
			Initialize();
		}
		#endregion ctor

		#region public methods

        public static void Initialize()
        {
            // Repeated calls do not add the resolver twice, because the cache doubles as the
            // "already subscribed" flag.
            if(_assemblyDictionary == null)
            {
                _assemblyDictionary = new Dictionary<string, Assembly>();
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolveEventHandler;
            }
        }

        public static void Uninitialize()
        {
            // Unhooks the resolver and drops the cached assemblies; a later Initialize subscribes
            // again with an empty cache.
            if(_assemblyDictionary != null)
            {
                AppDomain.CurrentDomain.AssemblyResolve -= AssemblyResolveEventHandler;
                _assemblyDictionary.Clear();
                _assemblyDictionary = null;
            }
        }
		
		/// <summary>
		/// Registers a new classifier factory and with it a handler to create a new instance of a C++ classifier implementation.
		/// </summary>
		/// <param name="classifierTypeName">New classifier type. This is the name used for the ClassifierType when instantiating e.g. with CreateClassifier()</param>
		/// <param name="newHandler">A reference to a function to create a new classifier of the specified type.</param>
		public static void RegisterClassifierFactory(string classifierTypeName, CreateClassifierHandler newHandler)
		{
			// Registering the same name with the same delegate again is a no-op, so repeated
			// static constructors are harmless. The same name with a different delegate reaches
			// Add and throws ArgumentException, and a null name throws ArgumentNullException.
			if (_classifierFactories.ContainsKey(classifierTypeName) &&
				_classifierFactories[classifierTypeName] == newHandler)
			{
				return;
			}

			_classifierFactories.Add(classifierTypeName, newHandler);
		}

		/// <summary>
		/// Registers a new separator factory and with it a handler to create a new instance of any specialized separator implementation.
		/// </summary>
		/// <param name="separatorTypeName">New separator type. This is the name used for the SeparatorType when instantiating e.g. with CreateSeparator()</param>
		/// <param name="newHandler">A reference to a function to create a new separator of the specified type.</param>
		public static void RegisterSeparatorFactory(string separatorTypeName, CreateSeparatorHandler newHandler)
		{
			// Same rule as for classifiers: an identical re-registration is ignored, and a
			// conflicting one throws from Add.
			if (_separatorFactories.ContainsKey(separatorTypeName) &&
				_separatorFactories[separatorTypeName] == newHandler)
			{
				return;
			}

			_separatorFactories.Add(separatorTypeName, newHandler);
		}

		/// <summary>
		/// Creates a new IClassifier instance of the specified classifier type using the registered factory function.
		/// </summary>
		/// <param name="classifierType">Type of the classifier (for example the name of the implementation)</param>
		/// <returns>A new IClassifier instance</returns>
		public static IClassifier CreateClassifier(string classifierType)
		{
			if (_classifierFactories.ContainsKey(classifierType))
			{
				// The handler runs on every call, so whether each call gets a fresh instance
				// depends on the registered handler.
				return _classifierFactories[classifierType]();
			}

			// Names are matched exactly by the dictionary's default string comparer, so a
			// difference in case counts as unregistered.
			throw new ArgumentException(string.Format("The specified classifier type \"{0}\" is not registered.", classifierType));
		}

		/// <summary>
		/// Creates a new ISeparator instance of the specified separator type using the registered factory function.
		/// </summary>
		/// <param name="separatorType">Type of the separator (for example the name of the implementation)</param>
		/// <returns>A new ISeparator instance</returns>
		public static ISeparator CreateSeparator(string separatorType)
		{
			if (_separatorFactories.ContainsKey(separatorType))
			{
				// The handler runs on every call; this class does no caching of separators.
				return _separatorFactories[separatorType]();
			}

			throw new ArgumentException(string.Format("The specified separator type \"{0}\" is not registered.", separatorType));
		}

		#endregion public methods

        #region private methods
        private static Dictionary<string, Assembly> _assemblyDictionary;

        // Patch for environments where an uninitialized individual dll gets loaded
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.LoadFile")]
        private static Assembly AssemblyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            string assemblyName = args.Name.Split(new char[] { ',' })[0];

            // Resolve events can arrive on several threads, so cache lookups and inserts are
            // serialized.
            lock(_assemblyDictionary)
            {
                if(_assemblyDictionary.ContainsKey(assemblyName))
                {
                    return _assemblyDictionary[assemblyName];
                }

                // Only Taldetro assemblies are probed, and names ending in "resources" (satellite
                // resource lookups) are left to the runtime.
                if(assemblyName.StartsWith("Taldetro.") && !assemblyName.EndsWith("resources"))
                {
                    FileInfo fi = new FileInfo(Assembly.GetEntryAssembly().Location);
                    if(!fi.Exists)
                        return null;

                    string applicationLocation = fi.DirectoryName;
                    string architectureFolderName;
                    // The probe folder must match the process bitness, or the loaded dll could not
                    // be used.
                    if(Is64BitProcess()) 
                        architectureFolderName = "x64"; 
                    else 
                        architectureFolderName = "x86";

                    // The probed path is "<entry assembly folder>/x64/<name>.dll" or
                    // ".../x86/<name>.dll".
                    string potentialAssemblyLocation =
                        Path.Combine(applicationLocation, Path.Combine(architectureFolderName, assemblyName + ".dll"));

                    // Misses are not cached, so a later request for the same name checks the disk
                    // again.
                    if(!File.Exists(potentialAssemblyLocation))
                        return null;

                    Assembly assembly = Assembly.LoadFile(potentialAssemblyLocation);
                    // The cache makes every later request for this name return the same Assembly
                    // instance instead of loading the file again.
                    _assemblyDictionary[assemblyName] = assembly;
                    return assembly;
                }

                return null;
            }
        }

        // Determines from the pointer size whether the current process runs as 64 or 32 bit
        private static bool Is64BitProcess()
        {
            // The pointer size is 8 bytes in a 64-bit process and 4 bytes in a 32-bit one; any
            // other size throws below.
            if(IntPtr.Size == 8)
                return true;

            if(IntPtr.Size == 4)
                return false;

            throw new InvalidOperationException("Unexpected result for Is64BitProcess");
        }
        #endregion private methods
	}
}
