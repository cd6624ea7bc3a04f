/*
 * Hooks a single AppDomain assembly-resolve handler that loads assemblies whose names start with
 * "Taldetro." (but not resource assemblies) from an x64 or x86 subfolder next to the loaded
 * PRISAVIA.BarcodeReader.dll. The subfolder is chosen by the process pointer size. Each loaded
 * assembly is cached by its short name in a dictionary. The same dictionary serves as the lock and
 * as the marker that the handler is already registered.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ALRAREX.BarcodeReader 
{

		/// <summary>
		/// Helper class that correctly resolves references to (Taldetro.*) assemblies depending on the process Bit-Type (x64, x86)
		/// </summary>

    public static class DllFactory
    {
        static DllFactory()
        {
            _assemblyDictionary = null;
            Initialize();
        }

        public static void Initialize()
        {
            // The null check keeps repeated calls from registering the handler a second time.
            if (_assemblyDictionary == null)
            {
                _assemblyDictionary = new Dictionary<string, Assembly>();
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolveEventHandler;
            }
        }

        private static Assembly AssemblyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            var assemblyShortName = args.Name.Split(new char[] { ',' })[0];

            lock (_assemblyDictionary)
            {
                if (_assemblyDictionary.ContainsKey(assemblyShortName))
                {
                    // A cached hit returns the same Assembly instance without loading the file
                    // again.
                    return _assemblyDictionary[assemblyShortName];
                }

                if (assemblyShortName.StartsWith("Taldetro.") && !assemblyShortName.EndsWith("resources"))
                {
                    var thisAssemblyFile = new FileInfo(AppDomain.CurrentDomain.GetAssemblies().Where(x => x.ManifestModule.Name == "PRISAVIA.BarcodeReader.dll").FirstOrDefault().Location);
                    if (!thisAssemblyFile.Exists)
                    {
                        return null;
                    }

                    var assemblyRootDirectory = thisAssemblyFile.DirectoryName;
                    var platformDirectory = Is64BitProcess() ? "x64" : "x86";
                    // For a 64-bit process this gives rootDirectory\x64\Taldetro.Core.dll.
                    var assemblyFullPath = Path.Combine(assemblyRootDirectory, Path.Combine(platformDirectory, assemblyShortName + ".dll"));
                    if (!File.Exists(assemblyFullPath))
                    {
                        // attempt failed
                        return null;
                    }

                    var assembly = Assembly.LoadFile(assemblyFullPath);
                    _assemblyDictionary[assemblyShortName] = assembly;

                    return assembly;
                }

                // Returning null leaves every other name to the runtime's normal resolution
                // failure.
                return null;
            }
        }

        private static bool Is64BitProcess()
        {
            // IntPtr.Size is 8 bytes in a 64-bit process and 4 bytes in a 32-bit one.
            if (IntPtr.Size == 8)
                return true;
            if (IntPtr.Size == 4)
                return false;

            throw new InvalidOperationException("Unexpected result for Is64BitProcess");
        }

        private static Dictionary<string, Assembly> _assemblyDictionary;
    }
}
