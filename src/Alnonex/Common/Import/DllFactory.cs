using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Alnonex.Common.Import
{
    /// <summary>
    /// Helper class to make sure Taldetro assemblies are loaded from the correct directory
    /// </summary>
    public static class DllFactory
    {
        /// <summary>
        /// A dictionary containing all the Taldetro assemblies loaded so far
        /// </summary>
        static private Dictionary<string, Assembly> _assemblyDictionary;

        /// <summary>
        /// The static constructor runs Initialize on first use of the class, so the resolver is
        /// registered before any Taldetro type is needed. Later Initialize calls do nothing because
        /// of the null check.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static DllFactory()
        {
            // Initialize _assemblyDictionary only if necessary
            _assemblyDictionary = null;

            Initialize();
        }

        /// <summary>
        /// Intialize the Dll Factory
        /// </summary>
        public static void Initialize()
        {
            //// If there is no assembly dictionary created, create it and register the resolver
            if (_assemblyDictionary == null)
            {
                // The dictionary is created before the handler subscribes, because the handler
                // locks on it and must never see null.
                _assemblyDictionary = new Dictionary<string, Assembly>();

                // Add an event to the AssemblyResolve
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolveEventHandler;
            }
        }

        /// <summary>
        /// Make sure that Taldetro assemblies are loaded from the platform specific subfolder of the import assembly
        /// </summary>
        /// <param name="sender">The object that the function is coming from</param>
        /// <param name="args">Parameter for the function</param>
        /// <returns>The loaded assembly or null</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.LoadFile")]
        static private Assembly AssemblyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            // Get the requested assemblyname from args
            var assemblyName = args.Name.Split(',')[0];

            // AssemblyResolve can fire on several threads at once. The lock and the cache make
            // repeated requests for a name return the same Assembly object.
            lock (_assemblyDictionary)
            {
                // Check if the assembly exist in the Dictionary, if so return it
                if (_assemblyDictionary.ContainsKey(assemblyName))
                    return _assemblyDictionary[assemblyName];

                // Make sure that it is one of the assemblies to look for
                if (assemblyName.StartsWith("Taldetro.") && !assemblyName.EndsWith("resources"))
                {
                    // Get all loaded assemblies
                    var allLoadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();

                    // Select GTA.StandardImport assembly from the loaded ones
                    var commonStandardImportAssembly = allLoadedAssemblies.Where(x => x.ManifestModule.Name == "GTA.StandardImport.dll").FirstOrDefault();
                    // GTA.StandardImport is preferred and GTA.BatchImport is the fallback. The
                    // folder of whichever is loaded becomes the base for the platform subfolder.
                    if (commonStandardImportAssembly == null)
                    {
                        // Select GTA.BatchImport assembly from the loaded ones
                        commonStandardImportAssembly = allLoadedAssemblies.Where(x => x.ManifestModule.Name == "GTA.BatchImport.dll").FirstOrDefault();
                    }

                    // Returning null lets the runtime try other resolvers or fail with its normal
                    // load error. Misses are not cached, so the lookup is repeated on the next
                    // request.
                    if (commonStandardImportAssembly == null)
                    {
                        return null;
                    }

                    // Get the common standard import directory from the assembly, so that the assembly location 
                    // is not thrown off by changed paths in e.g. activity cosmetics.
                    var commonImportFileInfo = new FileInfo(commonStandardImportAssembly.Location);
                    if (!commonImportFileInfo.Exists)
                    {
                        return null;
                    }

                    var commonImportDirectory = commonImportFileInfo.DirectoryName;
                    // Example: in a 64-bit process, a request for "Taldetro.X" loads "<folder of
                    // GTA.StandardImport.dll>\x64\Taldetro.X.dll".
                    var platformFolder = Is64BitProcess() ? "x64" : "x86";

                    // Build the assembly filename to load
                    var assemblyPathToLoad = Path.Combine(commonImportDirectory, Path.Combine(platformFolder, assemblyName + ".dll"));
                    //// Make sure that the file exist
                    if (!File.Exists(assemblyPathToLoad))
                    {
                        //// The file does not exist, return
                        return null;
                    }

                    // Load the assembly into the assembly storage
                    var assembly = Assembly.LoadFile(assemblyPathToLoad);

                    // Insert the assembly into the assemblydictionairy
                    _assemblyDictionary[assemblyName] = assembly;

                    // Return the assembly
                    return assembly;
                }

                // Names not starting with "Taldetro.", and satellite assemblies ending in
                // "resources", are left to other resolvers.
                return null;
            }
        }

        /// <summary>
        /// Determines whether the current process runs with 64 bit pointers
        /// </summary>
        static private bool Is64BitProcess()
        {
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one. Any other size throws
            // instead of guessing a folder.
            if (IntPtr.Size == 8)
            {
                return true;
            }

            if (IntPtr.Size == 4)
            {
                return false;
            }

            throw new InvalidOperationException("Unexpected result for Is64BitProcess");
        }
    }
}
