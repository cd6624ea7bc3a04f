/*
 * Loads the native barcode engine library for the current process bitness and records where its
 * licence file is expected. The constructor picks the x64 or x86 folder. It looks first beside the
 * executing assembly, then under a ThirdParty path four levels above the working directory, and
 * throws DirectoryNotFoundException when neither exists. It then derives the licence path from the
 * DLL folder and loads the DLL with LoadLibraryEx. MySafeDLLHandle wraps a module handle whose
 * release calls FreeLibrary.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Diagnostics.CodeAnalysis;
namespace Alnonex.Taldetro.Barcode
{
    [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    internal class MySafeDLLHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The private parameterless constructor lets the interop marshaler create this handle when
        /// a native call returns one. Passing true means the handle is released on disposal or
        /// finalization.
        /// </summary>
        private MySafeDLLHandle() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            // Returns FreeLibrary's result; a false return tells the runtime the release failed.
            return NativeMethods.FreeLibrary(handle);
        }
    }

    internal class BCEngineLoader
    {
        /// <summary>
        /// Joined to the folder chosen by bitness, so the x86 and x64 copies must both use this
        /// file name.
        /// </summary>
        private const string DLL_NAME = "QSBarDll_H.dll";
        private const string QS_LIC   = "qsbc.lic";

        /// <summary>
        /// Internal - DeinitializeEngine - unmanaged  
        /// DeinitializeEngine -> Int function() Lib QSBARDLL_H.DLL
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int DeinitializeEngine();

        /// <summary>
        /// DllCanUnloadNow -> Int Lib QSBARDLL_H.DLL
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int DllCanUnloadNow();

        private string _QslicFile = String.Empty;
        public string QslicFile
        {
            get
            {
                return _QslicFile;
            }
            private set
            {
                _QslicFile = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BCEngineLoader"/> class.
        /// </summary>
        public BCEngineLoader()
        {
            InternalLoadEngine();
        }

        private void InternalLoadEngine()
        {
            string _dllLocation=string.Empty;
            
            if (Is64BitProcess())
            {
                _dllLocation = getBCLocationX64();
            }
            else
            {
                _dllLocation = getBCLocationX86();
            }
            _dllLocation = Path.Combine(_dllLocation, DLL_NAME);
            
            // The licence file name is joined to the folder of the DLL, so it is looked up beside
            // whichever x86 or x64 copy was chosen.
            _QslicFile = Path.Combine(Path.GetDirectoryName(_dllLocation), QS_LIC);

            // LOAD_WITH_ALTERED_SEARCH_PATH makes Windows search for the DLL's own dependencies
            // starting in the DLL's folder rather than the application folder.
            NativeMethods.LoadLibraryEx(_dllLocation, IntPtr.Zero, NativeMethods.LoadLibraryFlags.LOAD_WITH_ALTERED_SEARCH_PATH);
        }
        
        private string getBCLocationX86()
        {
            // work native.
            string BCLocation = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "x86");
            // The folder beside the executing assembly wins whenever it exists; the working
            // directory is then never consulted.
            if (Directory.Exists(BCLocation))
            {
                return BCLocation;
            }

            //just for Unit test.            
            BCLocation = string.Empty;
            // Fallback path relative to the working directory. For example, from a\b\c\d\e the
            // four parent steps reach a, giving a\ThirdParty\QS\5.0\x86.
            BCLocation = Path.GetFullPath( System.Environment.CurrentDirectory + @"\..\..\..\..\ThirdParty\QS\5.0\x86");
            if (Directory.Exists(BCLocation))
            {
                return BCLocation;
            }

            // Reaching this point means neither folder exists. Clearing the string makes the
            // following check always throw, so the method never returns an empty path.
            BCLocation = string.Empty;

            if (string.IsNullOrWhiteSpace(BCLocation))
            {
                throw new DirectoryNotFoundException("QSBarDll_H.dll location cannot be found.");
            }
            return BCLocation;
        }

        private string getBCLocationX64()
        {
            // work native.
            string BCLocation = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "x64");
            if (Directory.Exists(BCLocation))
            {
                return BCLocation;
            }

            //just for Unit test.            
            BCLocation = string.Empty;
            BCLocation = Path.GetFullPath( System.Environment.CurrentDirectory + @"\..\..\..\..\ThirdParty\QS\5.0\x64");
            if (Directory.Exists(BCLocation))
            {
                return BCLocation;
            }

            BCLocation = string.Empty;

            if (string.IsNullOrWhiteSpace(BCLocation))
            {
                throw new DirectoryNotFoundException("QSBarDll_H.dll location cannot be found.");
            }
            return BCLocation;
        }

        private static bool Is64BitProcess()
        {
            // Pointer size decides bitness: 8 bytes selects the x64 folder, 4 bytes the x86 one,
            // and any other size throws.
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
//##################################################################################################
//###########################         EOF BCEngineLoader.cs         ################################
//##################################################################################################
