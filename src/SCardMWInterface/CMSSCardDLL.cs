/*
 * Loads a native library chosen by process bitness from the folder of the processor's assembly,
 * binds its exports to delegates, and frees it again on teardown. InitializeProcessor loads the
 * library and then calls OnMapDLLMethods. UninitializeProcessor calls OnUnMapDLLMethods and then
 * frees the library. GetKeyContainerKeySpec only works between those two calls. A derived
 * processor supplies the DLL names, the card properties and repair, and may set the handler that
 * GetSmartCardKeyContainerKeySpec forwards to. Every method reports failure as a CommonReturnCode
 * and logs it through NLog rather than throwing. Every method except
 * GetSmartCardKeyContainerKeySpec takes the shared _guard lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using NLog;

using HSUtils;
using SmartCardInfo;
using SmartCardRepairDetails;

namespace SCardMWInterface
{
    /// <summary>
    /// This is the signature a derived processor assigns to _onGetSmartCardKeyContainerKeySpec.
    /// GetSmartCardKeyContainerKeySpec passes its arguments to it unchanged.
    /// </summary>
    public delegate CommonReturnCode OnGetSmartCardKeyContainerKeySpecDelegate(string readerName, string keyContainerName, out CMSCertificateType outType);

    public abstract class CMSSCardDLL
    {
        #region Member Variables
        // the initialize argument that holds the legacy log file path
        public const string LEGACYLOGFILEPATH = "LegacyLogFilePath";
        const string DLLEXPORT_FREESTRINGDATA = "FreeStringData";
        const string DLLEXPORT_FREEBYTEARRAY = "FreeBYTEArray";
        const string DLLEXPORT_GETKEYCONTAINERKEYSPEC = "GetKeyContainerKeySpec";

        /// <summary>
        /// One lock covers loading, mapping, unmapping and the native call. Monitor locks are
        /// reentrant, so OnMapDLLMethods can take the lock again while InitializeProcessor already
        /// holds it.
        /// </summary>
        protected object _guard = new object();
        /// <summary>
        /// This class never assigns these names. InitializeProcessor reads only the one that
        /// matches the process bitness.
        /// </summary>
        protected string _DLLName32Bit = string.Empty;
        protected string _DLLName64Bit = string.Empty;
        /// <summary>
        /// These two fields change together, only in InitializeProcessor and freeLibrary, and
        /// GetKeyContainerKeySpec checks both before calling native code.
        /// </summary>
        protected IntPtr _hModule = IntPtr.Zero;
        protected bool _libraryLoaded = false;
        /// <summary>
        /// This stays null unless InitializeProcessor received LEGACYLOGFILEPATH. It is passed
        /// unchanged to every native call, and a null value goes out as a null pointer.
        /// </summary>
        protected string _legacyLogFilePath = null;
        protected List<SCardApplet> _applets = new List<SCardApplet>();
        /// <summary>
        /// A null handler makes GetSmartCardKeyContainerKeySpec return RETURN_NOT_IMPLEMENTED.
        /// </summary>
        protected OnGetSmartCardKeyContainerKeySpecDelegate _onGetSmartCardKeyContainerKeySpec = null;
        protected FreeStringDataFuncPtr _FreeStringDataDelegate = null;
        protected FreeBYTEArrayFuncPtr _FreeBYTEArrayDelegate = null;
        private GetKeyContainerKeySpecFuncPtr _GetKeyContainerKeySpecDelegate = null;
        #endregion

        #region Processor Properties
        /// <summary>
        /// Each concrete processor supplies these values. The host prints all three for its type
        /// command.
        /// </summary>
        public abstract uint GetCardType { get; }
        public abstract string GetCardTypeString { get; }
        public abstract SCardDLLSupportsMask SupportMask { get; }
        #endregion

        public abstract SmartCardRepairStatus RepairSmartCard(string readerName, string pinNumber, string logFilePath = null);

        /// <summary>
        /// Loads and maps under _guard. On any failure it frees whatever was loaded, logs the error
        /// and returns the failure code instead of throwing.
        /// </summary>
        public virtual CommonReturnCode InitializeProcessor(Dictionary<string, string> initializeArguments)
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;
            lock (_guard)
            {
                try
                {
                    // take the legacy log file path, if we were given one
                    if (initializeArguments != null)
                        initializeArguments.TryGetValue(LEGACYLOGFILEPATH, out _legacyLogFilePath);

                    // load the dll of our bitness from the folder of the processor's assembly
                    string dllName = Environment.Is64BitProcess ? _DLLName64Bit : _DLLName32Bit;
                    // The folder comes from the assembly of the runtime type. For a derived
                    // processor, that is the derived class's assembly, not this one.
                    string dllPath = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), dllName);
                    if (!NativeLibrary.TryLoad(dllPath, out _hModule))
                        throw new CommonException("Failed to load " + dllPath, CommonReturnCode.RETURN_DLL_LOAD_FAILED);
                    _libraryLoaded = true;

                    // map the methods
                    retVal = OnMapDLLMethods();
                    // OnMapDLLMethods is virtual and catches its own failures, returning a code
                    // instead. A failure is therefore rethrown here so that it reaches the unload
                    // in the catch below.
                    if (retVal != CommonReturnCode.RETURN_SUCCESS)
                        throw new CommonException("OnMapDLLMethods failed", retVal);
                }
                catch (Exception used)
                {
                    string logMessage = string.Empty;
                    // This is an exact type test. An exception derived from CommonException is
                    // logged as a plain exception and yields RETURN_UNKNOWN_ERROR.
                    if (used.GetType() == typeof(CommonException))
                    {
                        // log the reason it failed
                        logMessage = "Common Exception occurred: " + used.Message;
                        retVal = (used as CommonException).returnCode;
                    }
                    else
                    {
                        logMessage = "Exception occurred: " + used.Message + ".";
                    }

                    // if we havent set retVal, set it to unknown
                    if (retVal == CommonReturnCode.RETURN_SUCCESS)
                        retVal = CommonReturnCode.RETURN_UNKNOWN_ERROR;

                    // drop the library, if we loaded it
                    freeLibrary();

                    // log the error, if we have a logger
                    Logger logger = LogManager.GetCurrentClassLogger();
                    logger?.Error(logMessage);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Clears the delegates, then frees the library. If the library was never loaded it still
        /// returns success, because freeLibrary skips a zero handle. If unmapping fails, the
        /// library stays loaded.
        /// </summary>
        public virtual CommonReturnCode UninitializeProcessor()
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;
            lock (_guard)
            {
                try
                {
                    retVal = OnUnMapDLLMethods();
                    if (retVal != CommonReturnCode.RETURN_SUCCESS)
                        throw new CommonException("OnUnMapDLLMethods failed", retVal);

                    freeLibrary();
                }
                catch (Exception used)
                {
                    string logMessage = string.Empty;
                    if (used.GetType() == typeof(CommonException))
                    {
                        // log the reason it failed
                        logMessage = "Common Exception occurred: " + used.Message;
                        retVal = (used as CommonException).returnCode;
                    }
                    else
                    {
                        logMessage = "Exception occurred: " + used.Message + ".";
                    }

                    // if we havent set retVal, set it to unknown
                    if (retVal == CommonReturnCode.RETURN_SUCCESS)
                        retVal = CommonReturnCode.RETURN_UNKNOWN_ERROR;

                    // log the error, if we have a logger
                    Logger logger = LogManager.GetCurrentClassLogger();
                    logger?.Error(logMessage);
                }
            }
            return retVal;
        }

        /// <summary>
        /// The public entry point. It takes no lock itself and hands the call to the processor's
        /// handler.
        /// </summary>
        public CommonReturnCode GetSmartCardKeyContainerKeySpec(string readerName, string keyContainerName, out CMSCertificateType outType)
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;
            // outType starts as UNDEFINED so that every path leaves it assigned. The catch resets
            // it, because a handler that writes outType and then throws would otherwise leave its
            // value behind.
            outType = CMSCertificateType.UNDEFINED;
            try
            {
                // the processor hands us the call
                if (_onGetSmartCardKeyContainerKeySpec == null)
                    throw new CommonException("Key container key spec is not supported by this processor", CommonReturnCode.RETURN_NOT_IMPLEMENTED);

                // A handler that returns a failure code without throwing passes that code and its
                // own outType straight to the caller, and nothing is logged.
                retVal = _onGetSmartCardKeyContainerKeySpec(readerName, keyContainerName, out outType);
            }
            catch (Exception used)
            {
                outType = CMSCertificateType.UNDEFINED;
                string logMessage = string.Empty;
                if (used.GetType() == typeof(CommonException))
                {
                    // log the reason it failed
                    retVal = (used as CommonException).returnCode;
                    logMessage = "Common Exception occurred: " + used.Message;
                }
                else
                {
                    // if we havent set retVal, set it to unknown
                    if (retVal == CommonReturnCode.RETURN_SUCCESS)
                        retVal = CommonReturnCode.RETURN_UNKNOWN_ERROR;

                    logMessage = "Exception occurred: " + used.Message + ".";
                }

                // log the error, if we have a logger
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(logMessage);
            }
            return retVal;
        }

        #region Protected Methods
        /// <summary>
        /// Maps the three exports in order and stops at the first one that is missing; delegates
        /// mapped before it stay assigned. Failure comes back as a code and is never thrown.
        /// </summary>
        public virtual CommonReturnCode OnMapDLLMethods()
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;
            lock (_guard)
            {
                try
                {
                    retVal = Utilities.mapDLLFuncPtrToDelegate(_hModule, DLLEXPORT_FREESTRINGDATA, ref _FreeStringDataDelegate);
                    if (retVal != CommonReturnCode.RETURN_SUCCESS)
                        throw new CommonException("Failed to map delegate of " + DLLEXPORT_FREESTRINGDATA, retVal);

                    retVal = Utilities.mapDLLFuncPtrToDelegate(_hModule, DLLEXPORT_FREEBYTEARRAY, ref _FreeBYTEArrayDelegate);
                    if (retVal != CommonReturnCode.RETURN_SUCCESS)
                        throw new CommonException("Failed to map delegate of " + DLLEXPORT_FREEBYTEARRAY, retVal);

                    retVal = Utilities.mapDLLFuncPtrToDelegate(_hModule, DLLEXPORT_GETKEYCONTAINERKEYSPEC, ref _GetKeyContainerKeySpecDelegate);
                    if (retVal != CommonReturnCode.RETURN_SUCCESS)
                        throw new CommonException("Failed to map delegate of " + DLLEXPORT_GETKEYCONTAINERKEYSPEC, retVal);
                }
                catch (Exception used)
                {
                    string logMessage = string.Empty;
                    if (used.GetType() == typeof(CommonException))
                    {
                        // log the reason it failed
                        retVal = (used as CommonException).returnCode;
                        logMessage = "Common Exception occurred: " + used.Message;
                    }
                    else
                    {
                        // if we havent set retVal, set it to unknown
                        if (retVal == CommonReturnCode.RETURN_SUCCESS)
                            retVal = CommonReturnCode.RETURN_UNKNOWN_ERROR;

                        logMessage = "Exception occurred: " + used.Message + ".";
                    }

                    // log the error, if we have a logger
                    Logger logger = LogManager.GetCurrentClassLogger();
                    logger?.Error(logMessage);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Only drops the delegates. UninitializeProcessor calls this first and then frees the
        /// module itself.
        /// </summary>
        public virtual CommonReturnCode OnUnMapDLLMethods()
        {
            lock (_guard)
            {
                // nullify the mapped stuffs
                _FreeStringDataDelegate = null;
                _FreeBYTEArrayDelegate = null;
                _GetKeyContainerKeySpecDelegate = null;
            }
            return CommonReturnCode.RETURN_SUCCESS;
        }

        /// <summary>
        /// Asks the native export for the key spec of a container on a reader. Example: if the
        /// export returns 0 and sets keySpec to 2, the result is RETURN_SUCCESS with SIGNATURE. If
        /// it returns 2, that becomes RETURN_INVALID_INPUT and outType stays UNDEFINED. cspName is
        /// not validated and may go out as null.
        /// </summary>
        protected CommonReturnCode GetKeyContainerKeySpec(string readerName, string keyContainerName, string cspName, out CMSCertificateType outType)
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;
            int keySpec = 0;
            outType = CMSCertificateType.UNDEFINED;

            // ensure we are thread safe
            lock (_guard)
            {
                try
                {
                    // validate
                    if (string.IsNullOrEmpty(readerName) || string.IsNullOrEmpty(keyContainerName))
                        throw new CommonException("Reader or key container name is null or empty", CommonReturnCode.RETURN_INVALID_INPUT);

                    // The library checks run before the delegate check. A delegate left assigned
                    // after freeLibrary is therefore never called on a freed module.
                    if (_hModule == IntPtr.Zero || !_libraryLoaded)
                        throw new CommonException("DLL has not been initialized", CommonReturnCode.RETURN_DLL_UNINITIALIZED);

                    if (_GetKeyContainerKeySpecDelegate == null)
                        throw new CommonException("Delegate to C++ func " + DLLEXPORT_GETKEYCONTAINERKEYSPEC + " is invalid", CommonReturnCode.RETURN_DELEGATE_INVALID);

                    // ask the card
                    retVal = (CommonReturnCode)_GetKeyContainerKeySpecDelegate(readerName, keyContainerName, cspName, ref keySpec, _legacyLogFilePath);
                    // The native int is read directly as a CommonReturnCode, so native codes share
                    // that enum's numbering.
                    if (retVal != CommonReturnCode.RETURN_SUCCESS)
                        throw new CommonException("DLL call " + DLLEXPORT_GETKEYCONTAINERKEYSPEC + " failed", retVal);

                    // The cast does no range check. A keySpec of 5 becomes an undefined
                    // CMSCertificateType value, not UNDEFINED.
                    outType = (CMSCertificateType)keySpec;
                }
                catch (Exception used)
                {
                    string logMessage = string.Empty;
                    outType = CMSCertificateType.UNDEFINED;
                    if (used.GetType() == typeof(CommonException))
                    {
                        // log the reason it failed
                        retVal = (used as CommonException).returnCode;
                        logMessage = "Common Exception occurred: " + used.Message;
                    }
                    else
                    {
                        // if we havent set retVal, set it to unknown
                        if (retVal == CommonReturnCode.RETURN_SUCCESS)
                            retVal = CommonReturnCode.RETURN_UNKNOWN_ERROR;

                        logMessage = "Exception occurred: " + used.Message + ".";
                    }

                    // log the error, if we have a logger
                    Logger logger = LogManager.GetCurrentClassLogger();
                    logger?.Error(logMessage);
                }
            }
            return retVal;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Can run more than once: the zero-handle test skips the native free, and both fields
        /// always end reset.
        /// </summary>
        void freeLibrary()
        {
            if (_hModule != IntPtr.Zero)
                NativeLibrary.Free(_hModule);
            _hModule = IntPtr.Zero;
            _libraryLoaded = false;
        }
        #endregion

        #region DLLFUNCPTRSTRUCTS
        /// <summary>
        /// Cdecl signatures for the exports named by the DLLEXPORT constants. The free functions
        /// receive the pointer by reference.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected internal delegate void FreeStringDataFuncPtr(ref IntPtr stringData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected internal delegate void FreeBYTEArrayFuncPtr(ref IntPtr byteArray);

        /// <summary>
        /// All four strings cross as ANSI char pointers, and the key spec comes back through the
        /// ref int.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int GetKeyContainerKeySpecFuncPtr(
            [MarshalAs(UnmanagedType.LPStr)] string readerName,
            [MarshalAs(UnmanagedType.LPStr)] string keyContainerName,
            [MarshalAs(UnmanagedType.LPStr)] string cspName,
            ref int keySpec,
            [MarshalAs(UnmanagedType.LPStr)] string logFilePath
        );
        #endregion
    }
}
