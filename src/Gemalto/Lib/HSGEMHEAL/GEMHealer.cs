/*
 * Loads a native heal library from the folder of this assembly, binds its one exported function to
 * a managed delegate and lets callers run an analyze-and-heal pass on a named reader with a PIN.
 * Initialize must succeed before GemAnalyzeAndHealCard is called, and the Initialized flag is the
 * state that gates that call. On any failure, Initialize logs the error and calls Uninitialize,
 * which frees the module and clears the delegate and flag, so Initialize can be tried again.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NLog;

using HSUtils;

namespace HSGEMHealV2
{
    public class GEMHealer
    {
        #region Member Variables
        // the native heal library, beside this assembly
        public const string GEMHEALDLL = "GEMHeal64.dll";
        const string DLLEXPORT_GEMANALYZEANDHEALCARD = "GemAnalyzeAndHealCard";

        /// <summary>
        /// Module handle from NativeLibrary.TryLoad; IntPtr.Zero means nothing is loaded, which
        /// Uninitialize checks before freeing.
        /// </summary>
        IntPtr _hModule = IntPtr.Zero;
        /// <summary>
        /// Delegate bound to the export; it is null whenever Initialized is false.
        /// </summary>
        GemAnalyzeAndHealCardFuncPtr _GemAnalyzeAndHealCardDelegate = null;
        #endregion

        public bool Initialized { get; private set; }

        public bool Initialize()
        {
            try
            {
                // load the heal library and map its call
                string dllPath = Path.Combine(Path.GetDirectoryName(typeof(GEMHealer).Assembly.Location), GEMHEALDLL);
                // TryLoad returns false rather than throwing, so the failure is turned into an
                // exception and cleaned up in the one catch below.
                if (!NativeLibrary.TryLoad(dllPath, out _hModule))
                    throw new CommonException("Failed to load " + dllPath, CommonReturnCode.RETURN_DLL_LOAD_FAILED);

                CommonReturnCode retVal = Utilities.mapDLLFuncPtrToDelegate(_hModule, DLLEXPORT_GEMANALYZEANDHEALCARD, ref _GemAnalyzeAndHealCardDelegate);
                if (retVal != CommonReturnCode.RETURN_SUCCESS)
                    throw new CommonException("Failed to map delegate of " + DLLEXPORT_GEMANALYZEANDHEALCARD, retVal);

                // Set only after both the load and the mapping succeed, so a true flag means the
                // delegate is not null.
                Initialized = true;
            }
            catch (Exception used)
            {
                // log the error, if we have a logger
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error("Exception occurred: " + used.Message + ".");
                // Frees a library that loaded but whose export could not be mapped, and resets
                // Initialized to false, which becomes the return value.
                Uninitialize();
            }
            return Initialized;
        }

        public bool Uninitialize()
        {
            try
            {
                // free the library, if we have one
                if (_hModule != IntPtr.Zero)
                    NativeLibrary.Free(_hModule);
                _hModule = IntPtr.Zero;
                _GemAnalyzeAndHealCardDelegate = null;
                Initialized = false;
            }
            catch (Exception used)
            {
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error("Exception occurred: " + used.Message + ".");
            }
            // True once the state is cleared; if Free throws, the resets are skipped and a
            // previously initialized object returns false.
            return !Initialized;
        }

        public uint GemAnalyzeAndHealCard(string readerName, string pinNumber, ref bool healed)
        {
            if (!Initialized)
                throw new CommonException("GemHeal object not init'd yet", CommonReturnCode.RETURN_DLL_UNINITIALIZED);

            // The native result is passed through unchanged, and healed is whatever the native
            // code writes back.
            return _GemAnalyzeAndHealCardDelegate(readerName, pinNumber, ref healed);
        }

        #region DLLFUNCPTRSTRUCTS
        /// <summary>
        /// Cdecl with ANSI strings; UnmanagedType.Bool marshals healed as a 4-byte BOOL, passed by
        /// reference so the native side can set it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        delegate uint GemAnalyzeAndHealCardFuncPtr(
            [MarshalAs(UnmanagedType.LPStr)] string readerName,
            [MarshalAs(UnmanagedType.LPStr)] string pinNumber,
            [MarshalAs(UnmanagedType.Bool)] ref bool healed
        );
        #endregion
    }
}
