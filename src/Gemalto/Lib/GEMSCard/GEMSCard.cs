/*
 * Wraps a native smart-card library behind the CMSSCardDLL base class and adds card-information,
 * PIN-validation and card-healing operations. The constructor records the 32- and 64-bit library
 * names and one applet. InitializeProcessor runs the base setup and then installs the key-spec
 * callback. OnMapDLLMethods binds two extra native exports to delegates after base.OnMapDLLMethods
 * succeeds, using the base's _hModule. The public card methods check their input and hand off to
 * the protected onCPP methods, which hold the shared _guard lock, confirm the module and delegates
 * are in place, call native code and convert its results. Healing creates a GEMHealer per call in
 * _healer and shuts it down in finally, and most methods turn errors into a logged return code
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NLog;

using HSUtils;
using SCardMWInterface;
using SmartCardInfo;

using SmartCardRepairDetails;

using HSGEMHealV2;

using CMSSmartCardTypes;

namespace GEMSCardDLL
{
    /// <summary>
    /// Card processor for one card type, layered on the base's library loading, mapping and lock;
    /// the extra native exports it calls are reachable only after OnMapDLLMethods has mapped them.
    /// </summary>
    public class GEMSCard : CMSSCardDLL
    {
        #region Member Variables

        /// <summary>
        /// Holds a healer only while RepairSmartCard or GEMHealV2 is running; UninitializeProcessor
        /// also shuts it down if one is still initialized when the processor is torn down.
        /// </summary>
        GEMHealer _healer = null;

        #endregion

        public GEMSCard()
        {
            // set the dll names
            _DLLName32Bit = GEMSCardResources.GEMSCARD32DLL;
            _DLLName64Bit = GEMSCardResources.GEMSCARD64DLL;
            // Registers the single applet this processor exposes in the base's _applets list; the
            // constructor arguments are passed through to SCardApplet as they stand.
            _applets.Add(new SCardApplet(1, "GEMALTO", KeySizes.KEYSIZE_1024, 6, 6));
        }



        /// <summary>
        /// Runs the base initialization first and installs the key-spec delegate only if it
        /// succeeds, so a failed base init leaves _onGetSmartCardKeyContainerKeySpec untouched. A
        /// CommonException returns its own returnCode, and any other exception returns
        /// RETURN_UNKNOWN_ERROR.
        /// </summary>
        public override CommonReturnCode InitializeProcessor(Dictionary<string, string> initializeArguments)
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;
            try
            {
                // call the base class
                retVal = base.InitializeProcessor(initializeArguments);
                // Wrapping the base failure in a CommonException carries the base's code into the
                // catch block, which returns it unchanged.
                if (retVal != CommonReturnCode.RETURN_SUCCESS)
                    throw new CommonException(GEMSCardResources.GEMINITFAILED, retVal);
                
                // set the delegates
                _onGetSmartCardKeyContainerKeySpec = new OnGetSmartCardKeyContainerKeySpecDelegate(onGetSmartCardKeyContainerKeySpec);
            }
            catch (Exception used)
            {
                string logMessage = string.Empty;
                // Exact type comparison: an exception derived from CommonException takes the else
                // branch and its returnCode is not read.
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
            return retVal;
        }

        /// <summary>
        /// Shuts down a still-initialized healer before the base uninitialize. A healer that fails
        /// to uninitialize only logs a warning and does not affect the returned code.
        /// </summary>
        public override CommonReturnCode UninitializeProcessor()
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;
            try
            {
                // if we have a healer, check that we initialized and uninit it
                if (_healer != null && _healer.Initialized)
                {
                    // try to uninit it
                    if (!_healer.Uninitialize())
                    {
                        Logger logger = LogManager.GetCurrentClassLogger();
                        logger?.Warn(new CommonException(GEMSCardResources.GEMHEALINITFAIL).Message);
                    }
                }

                // call the base class
                retVal = base.UninitializeProcessor();
                if (retVal != CommonReturnCode.RETURN_SUCCESS)
                    throw new CommonException(GEMSCardResources.GEMUNINITFAILED, retVal);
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
            return retVal;
        }

        #region GEMSCard Properties
        /// <summary>
        /// Returns the uint value of the enum member set in the _cardType field initializer.
        /// </summary>
        public override uint GetCardType
        {
            get
            {
                return (uint)_cardType;
            }
        }
        public override string GetCardTypeString
        {
            get
            {
                return _cardType.ToStringValue();
            }
        }
        /// <summary>
        /// Returns the mask fixed in the _supportMask initializer, which advertises PIN support.
        /// </summary>
        public override SCardDLLSupportsMask SupportMask
        {
            get
            {
                return _supportMask;
            }
        }
        #endregion

        #region CMSGemalto public methods

        /// <summary>
        /// Validates readerName, lets a non-blank _legacyLogFilePath replace the caller's log path,
        /// and delegates to onCPPGetSmartCardInformation. On any failure ATR and serialNumber come
        /// back empty. On success they hold the native strings, with null pointers turned into
        /// empty strings.
        /// </summary>
        public CommonReturnCode GetSmartCardInformation(string readerName, out string ATR, out string serialNumber, string logFilePath = null)
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;
            ATR = string.Empty;
            serialNumber = string.Empty;
            try
            {
                // validate
                if (string.IsNullOrEmpty(readerName))
                    throw new CommonException(GEMSCardResources.SMARTCARDREADERINVALID, CommonReturnCode.RETURN_INVALID_INPUT);

                // if we have a legacy logFilePath, use it instead
                if (!string.IsNullOrWhiteSpace(_legacyLogFilePath))
                    logFilePath = _legacyLogFilePath;

                // do the call
                retVal = onCPPGetSmartCardInformation(readerName, out ATR, out serialNumber, logFilePath);
                if (retVal != CommonReturnCode.RETURN_SUCCESS)
                {
                    // A failure code from the native layer travels inside this exception and is
                    // unwrapped unchanged in the catch block, so the caller sees the native code.
                    throw new CommonException(GEMSCardResources.ONCPPGETSMARTCARDINFOFAILED, retVal);
                }
            }
            catch (Exception used)
            {
                string logMessage = string.Empty;

                ATR = string.Empty;
                serialNumber = string.Empty;
                // Both outputs were already cleared above, so a caller never gets a partial ATR
                // without a serial number after an error.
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

        /// <summary>
        /// remainingPinAttempts starts at -1 and warningFlags at OPERATION_FAILED, and those values
        /// are what callers get when the request is rejected before reaching native code. pinNumber
        /// is not checked here and goes to the native call as given.
        /// </summary>
        public CommonReturnCode MINIDriverValidateSmartCardPin(string readerName, CMSSCardDLLUserType userType, string pinNumber, out int remainingPinAttempts, out HSGEMMINIDriverWarningFlags warningFlags, string logFilePath = null)
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;
            int remainingPin = 0;
            HSGEMMINIDriverWarningFlags warnFlags = HSGEMMINIDriverWarningFlags.NONE;

            remainingPinAttempts = -1;
            warningFlags = HSGEMMINIDriverWarningFlags.OPERATION_FAILED;

            try
            {
                // validate
                if (string.IsNullOrEmpty(readerName))
                    throw new CommonException(GEMSCardResources.SMARTCARDREADERINVALID, CommonReturnCode.RETURN_INVALID_INPUT);

                // USERTYPE_UNDEFINED is rejected because the user type is sent to native code as
                // its string value and must name a real user.
                if (userType == CMSSCardDLLUserType.USERTYPE_UNDEFINED)
                    throw new CommonException(GEMSCardResources.USERTYPEINVALID, CommonReturnCode.RETURN_INVALID_INPUT);

                // if we have a legacy logFilePath, use it instead
                if (!string.IsNullOrWhiteSpace(_legacyLogFilePath))
                    logFilePath = _legacyLogFilePath;

                // do the call
                retVal = onCPPMINIDriverValidateSmartCardPin(readerName, userType, pinNumber, out remainingPin, out warnFlags, logFilePath);
                // On a native failure the card's attempts and flags are copied out before
                // throwing, so the caller still receives them alongside the error code.
                if (retVal != CommonReturnCode.RETURN_SUCCESS)
                {
                    remainingPinAttempts = remainingPin;
                    warningFlags = warnFlags;
                    throw new CommonException(GEMSCardResources.ONCPPMINIDRIVERVALIDATEPINFAILED, retVal);
                }
                else
                {
                    remainingPinAttempts = remainingPin;
                    warningFlags = warnFlags;
                }
            }
            catch (Exception used)
            {
                string logMessage = string.Empty;

                // keep the attempts and flags the card gave, if the call failed
                if (retVal == CommonReturnCode.RETURN_SUCCESS)
                {
                    // retVal is still SUCCESS here only when the exception came before the native
                    // call returned, so the sentinel values are restored; a native failure keeps
                    // the card's values.
                    remainingPinAttempts = -1;
                    warningFlags = HSGEMMINIDriverWarningFlags.OPERATION_FAILED;
                }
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
        #endregion

        #region GEM Healing
        /// <summary>
        /// True only while a healer exists and reports Initialized; outside a healing call the
        /// field is null or holds an uninitialized healer.
        /// </summary>
        public bool IsGEMHealV2Initialized { get { return _healer != null && _healer.Initialized; } }

        /// <summary>
        /// Maps the healer outcome to a repair status. A healer that will not initialize gives
        /// INVALIDOPERATION, a zero result with bHealed true gives SUCCESS, and a zero result with
        /// bHealed false gives NOFIXAVAILABLE. A nonzero result is thrown and ends as
        /// INVALIDOPERATION.
        /// </summary>
        public override SmartCardRepairStatus RepairSmartCard(string readerName, string pinNumber, string logFilePath = null)
        {
            SmartCardRepairStatus retVal = SmartCardRepairStatus.UNDETERMINED;
            bool bHealed = false;

            try
            {
                // A fresh healer is built on each call and stored in the shared field so that
                // UninitializeProcessor can reach it if the processor is torn down.
                _healer = new GEMHealer();
                if (!_healer.Initialize())
                {
                    Logger logger = LogManager.GetCurrentClassLogger();
                    logger?.Warn("Failed to Initialize Gem Healer");
                    retVal = SmartCardRepairStatus.INVALIDOPERATION;
                }
                else
                {
                    // Any nonzero return is treated as failure, whatever bHealed was set to.
                    uint ret = _healer.GemAnalyzeAndHealCard(readerName, pinNumber, ref bHealed);
                    if(ret != 0)
                        throw new CommonException(GEMSCardResources.GEMHEALFAILED);

                    if (ret == 0 && bHealed)
                        retVal = SmartCardRepairStatus.SUCCESS;
                    else if (ret == 0 && !bHealed)
                        retVal = SmartCardRepairStatus.NOFIXAVAILABLE;
                }
            }
            catch (Exception used)
            {
                string logMessage = string.Empty;
                if (used.GetType() == typeof(CommonException))
                {
                    logMessage = "Common Exception occurred: " + used.Message;
                }
                else
                {
                    logMessage = "Exception occurred: " + used.Message + ".";
                }

                // log the error, if we have a logger
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(logMessage);

                // No status is assigned on any path that can throw, so every caught error,
                // CommonException included, becomes INVALIDOPERATION; the exception's returnCode
                // is not read here.
                if (retVal == SmartCardRepairStatus.UNDETERMINED)
                    retVal = SmartCardRepairStatus.INVALIDOPERATION;
            }
            finally
            {
                // we must destroy the Healer here
                if (_healer != null && _healer.Initialized)
                {
                    // try to uninit it
                    if (!_healer.Uninitialize())
                    {
                        Logger logger = LogManager.GetCurrentClassLogger();
                        logger?.Warn(new CommonException(GEMSCardResources.GEMHEALINITFAIL).Message);
                    }
                    // The field is cleared only inside the Initialized check; after a failed
                    // Initialize the uninitialized instance stays in _healer, and
                    // IsGEMHealV2Initialized still reports false.
                    _healer = null;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Follows the same healing flow as RepairSmartCard but returns a CommonReturnCode and
        /// passes the healed flag straight through the ref parameter. healed is reset to false
        /// first, so it is false whenever the heal call is never reached.
        /// </summary>
        public CommonReturnCode GEMHealV2(string readerName, string pinNumber, ref bool healed)
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;

            healed = false;
            try
            {
                _healer = new GEMHealer();
                if (!_healer.Initialize())
                {
                    Logger logger = LogManager.GetCurrentClassLogger();
                    logger?.Warn("Failed to Initialize Gem Healer");
                    // A healer that fails to initialize is reported as RETURN_DLL_UNINITIALIZED
                    // without throwing, so only the warning above is logged.
                    retVal = CommonReturnCode.RETURN_DLL_UNINITIALIZED;
                }
                else
                {
                    uint ret = _healer.GemAnalyzeAndHealCard(readerName, pinNumber, ref healed);
                    if (ret != 0)
                        throw new CommonException(GEMSCardResources.GEMHEALFAILED);
                }
            }
            catch (Exception used)
            {
                string logMessage = string.Empty;
                if (used.GetType() == typeof(CommonException))
                {
                    retVal = (used as CommonException).returnCode;
                    // RETURN_OPERATION_NOT_PERMITTED is treated as an expected outcome: its
                    // message has no prefix and it is logged below as a warning, not an error.
                    if(retVal != CommonReturnCode.RETURN_OPERATION_NOT_PERMITTED)
                        logMessage = "Common Exception occurred: " + used.Message;
                    else
                        logMessage = used.Message + ".";
                }
                else
                {
                    if (retVal == CommonReturnCode.RETURN_SUCCESS)
                        retVal = CommonReturnCode.RETURN_UNKNOWN_ERROR;
                    logMessage = "Exception occurred: " + used.Message + ".";
                }

                // log the error, if we have a logger
                if (retVal == CommonReturnCode.RETURN_OPERATION_NOT_PERMITTED)
                {
                    Logger logger = LogManager.GetCurrentClassLogger();
                    logger?.Warn(logMessage);

                }
                else
                {
                    Logger logger = LogManager.GetCurrentClassLogger();
                    logger?.Error(logMessage);
                }
            }
            finally
            {
                // we must destroy the Healer here
                if (_healer != null && _healer.Initialized)
                {
                    // try to uninit it
                    if (!_healer.Uninitialize())
                    {
                        Logger logger = LogManager.GetCurrentClassLogger();
                        logger?.Warn(new CommonException(GEMSCardResources.GEMHEALINITFAIL).Message);
                    }
                    _healer = null;
                }
            }
            return retVal;
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Holds _guard so that mapping cannot overlap the onCPP methods, which take the same lock.
        /// After the base mapping succeeds it binds the two exports named in GEMSCardResources,
        /// stopping at the first one that fails and returning the mapper's code.
        /// </summary>
        public override CommonReturnCode OnMapDLLMethods()
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;
            lock (_guard)
            {
                try
                {
                    retVal = base.OnMapDLLMethods();
                    if (retVal != CommonReturnCode.RETURN_SUCCESS)
                        throw new CommonException(GEMSCardResources.BASEONMAPDLLMETHODSFAILED, retVal);

                    //////////////////////////////////////////
                    // new regions
                    retVal = HSUtils.Utilities.mapDLLFuncPtrToDelegate(_hModule, GEMSCardResources.DLLEXPORT_GETSMARTCARDINFORMATION, ref _GetSmartCardInformationDelegate);
                    if (retVal != CommonReturnCode.RETURN_SUCCESS)
                        throw new CommonException(string.Format(GEMSCardResources.FAILEDTOMAPDELEGATE, GEMSCardResources.DLLEXPORT_GETSMARTCARDINFORMATION), retVal);

                    retVal = HSUtils.Utilities.mapDLLFuncPtrToDelegate(_hModule, GEMSCardResources.DLLEXPORT_MINIDRIVERVALIDATESMARTCARDPIN, ref _MINIDriverValidateSmartCardPinDelegate);
                    if (retVal != CommonReturnCode.RETURN_SUCCESS)
                        throw new CommonException(string.Format(GEMSCardResources.FAILEDTOMAPDELEGATE, GEMSCardResources.DLLEXPORT_MINIDRIVERVALIDATESMARTCARDPIN), retVal);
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
        /// The two delegates are nulled only after the base unmapping succeeds; if the base fails
        /// they are left as they were and the base's code is returned.
        /// </summary>
        public override CommonReturnCode OnUnMapDLLMethods()
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;
            lock (_guard)
            {
                try
                {
                    retVal = base.OnUnMapDLLMethods();
                    if (retVal != CommonReturnCode.RETURN_SUCCESS)
                        throw new CommonException(GEMSCardResources.BASEONUNMAPDLLMETHODSFAILED, retVal);

                    // nullify the sent stuffs
                    _GetSmartCardInformationDelegate = null;
                    _MINIDriverValidateSmartCardPinDelegate = null;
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
        /// Called under _guard so that only one native call runs at a time per instance. The export
        /// returns pointers to ANSI strings owned by the native side, which are read here and
        /// handed back to the free-string delegate in finally. Checks run in order (reader name,
        /// loaded module, mapped export, free delegate), so calling before OnMapDLLMethods returns
        /// RETURN_DELEGATE_INVALID.
        /// </summary>
        protected CommonReturnCode onCPPGetSmartCardInformation(string readerName, out string ATRString, out string serialNumber, string logFilePath)
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;
            IntPtr ATRStr = IntPtr.Zero;
            uint ATRStrSz = 0;
            IntPtr serialNoStr = IntPtr.Zero;
            uint serialNoSz = 0;
            string retStr = string.Empty;

            // init ref return std::strings
            ATRString = string.Empty;
            serialNumber = string.Empty;

            // ensure we are thread safe
            lock (_guard)
            {
                try
                {
                    // validate
                    if (string.IsNullOrEmpty(readerName))
                        throw new CommonException(GEMSCardResources.SMARTCARDREADERINVALID, CommonReturnCode.RETURN_INVALID_INPUT);

                    // Refuses to enter native code unless the base has both a module handle and
                    // its loaded flag set.
                    if (_hModule == IntPtr.Zero || !_libraryLoaded)
                        throw new CommonException(GEMSCardResources.CMSDLLNOTINITIALIZED, CommonReturnCode.RETURN_DLL_UNINITIALIZED);

                    if (_GetSmartCardInformationDelegate == null)
                        throw new CommonException(string.Format(GEMSCardResources.DELEGATETOCPPFUNCINVALID, GEMSCardResources.DLLEXPORT_GETSMARTCARDINFORMATION), CommonReturnCode.RETURN_DELEGATE_INVALID);

                    // need this always
                    if (_FreeStringDataDelegate == null)
                        throw new CommonException(string.Format(GEMSCardResources.DELEGATETOCPPFUNCINVALID, GEMSCardResources.DLLEXPORT_FREESTRINGDATA), CommonReturnCode.RETURN_DELEGATE_INVALID);


                    // if we have a legacy logFilePath, use it instead
                    if (!string.IsNullOrWhiteSpace(_legacyLogFilePath))
                        logFilePath = _legacyLogFilePath;

                    // now lets fire the smart card information
                    retVal = (CommonReturnCode)_GetSmartCardInformationDelegate(readerName, ref ATRStr, ref ATRStrSz, ref serialNoStr, ref serialNoSz, logFilePath);
                    if(retVal != CommonReturnCode.RETURN_SUCCESS)
                        throw new CommonException(string.Format(GEMSCardResources.DLLMETHODFAILED, GEMSCardResources.DLLEXPORT_GETSMARTCARDINFORMATION), retVal);

                    // PtrToStringAnsi returns null for a zero pointer, so a missing ATR becomes an
                    // empty string instead of null.
                    retStr = Marshal.PtrToStringAnsi(ATRStr);
                    if (retStr == null)
                        retStr = string.Empty;
                    ATRString = retStr;

                    retStr = Marshal.PtrToStringAnsi(serialNoStr);
                    if (retStr == null)
                        retStr = string.Empty;
                    serialNumber = retStr;
                }
                catch (Exception used)
                {
                    string logMessage = string.Empty;
                    ATRString = string.Empty;
                    serialNumber = string.Empty;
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
                finally
                {
                    // must free both ATR and serial
                    if (_FreeBYTEArrayDelegate != null && ATRStr != IntPtr.Zero)
                        _FreeStringDataDelegate(ref ATRStr);

                    if (_FreeBYTEArrayDelegate != null && serialNoStr != IntPtr.Zero)
                        _FreeStringDataDelegate(ref serialNoStr);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Called under _guard. userType crosses as its string value, and the card's remaining
        /// attempts and warning flags come back through ref locals that start at 0 and NONE. The
        /// outputs are copied from those locals only after the call returns.
        /// </summary>
        protected CommonReturnCode onCPPMINIDriverValidateSmartCardPin(string readerName, CMSSCardDLLUserType userType, string pinNumber, out int remainingPinAttempts, out HSGEMMINIDriverWarningFlags warningFlags, string logFilePath)
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;
            int remainPinAttempts = 0;
            HSGEMMINIDriverWarningFlags warnFlags = HSGEMMINIDriverWarningFlags.NONE;

            // init out params
            remainingPinAttempts = -1;
            warningFlags = HSGEMMINIDriverWarningFlags.OPERATION_FAILED;

            // ensure we are thread safe
            lock (_guard)
            {
                try
                {
                    // validate
                    if (string.IsNullOrEmpty(readerName))
                        throw new CommonException(GEMSCardResources.SMARTCARDREADERINVALID, CommonReturnCode.RETURN_INVALID_INPUT);
                    // Checked again here as well as in the public wrapper, because this method is
                    // protected and can be reached directly by derived classes.
                    if (userType == CMSSCardDLLUserType.USERTYPE_UNDEFINED)
                        throw new CommonException(GEMSCardResources.USERTYPEINVALID, CommonReturnCode.RETURN_INVALID_INPUT);

                    if (_hModule == IntPtr.Zero || !_libraryLoaded)
                        throw new CommonException(GEMSCardResources.CMSDLLNOTINITIALIZED, CommonReturnCode.RETURN_DLL_UNINITIALIZED);

                    if (_MINIDriverValidateSmartCardPinDelegate == null)
                        throw new CommonException(string.Format(GEMSCardResources.DELEGATETOCPPFUNCINVALID, GEMSCardResources.DLLEXPORT_MINIDRIVERVALIDATESMARTCARDPIN), CommonReturnCode.RETURN_DELEGATE_INVALID);

                    // if we have a legacy logFilePath, use it instead
                    if (!string.IsNullOrWhiteSpace(_legacyLogFilePath))
                        logFilePath = _legacyLogFilePath;

                    // now lets fire the pin validation
                    retVal = (CommonReturnCode)_MINIDriverValidateSmartCardPinDelegate(readerName, userType.ToStringValue(), pinNumber, ref remainPinAttempts, ref warnFlags, logFilePath);
                    if (retVal != CommonReturnCode.RETURN_SUCCESS)
                    {
                        remainingPinAttempts = remainPinAttempts;
                        warningFlags = warnFlags;
                        throw new CommonException(string.Format(GEMSCardResources.DLLMETHODFAILED, GEMSCardResources.DLLEXPORT_MINIDRIVERVALIDATESMARTCARDPIN), retVal);
                    }
                    else
                    {
                        remainingPinAttempts = remainPinAttempts;
                        warningFlags = warnFlags;
                    }

                }
                catch (Exception used)
                {
                    string logMessage = string.Empty;
                    // keep the attempts and flags the card gave, if the call failed
                    if (retVal == CommonReturnCode.RETURN_SUCCESS)
                    {
                        remainingPinAttempts = -1;
                        warningFlags = HSGEMMINIDriverWarningFlags.OPERATION_FAILED;
                    }

                    // This early default matters only for non-CommonException errors; a
                    // CommonException replaces retVal with its own code just below.
                    if (retVal == CommonReturnCode.RETURN_SUCCESS)
                        retVal = CommonReturnCode.RETURN_UNKNOWN_ERROR;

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
        /// Installed as the key-spec callback in InitializeProcessor; it forwards to the base
        /// lookup with a fixed CSP name, so key containers are resolved against that provider.
        /// </summary>
        CommonReturnCode onGetSmartCardKeyContainerKeySpec(string readerName, string keyContainerName, out CMSCertificateType outType)
        {
            return base.GetKeyContainerKeySpec(readerName, keyContainerName, "Gemalto Classic Card CSP", out outType);
        }
        #endregion


        #region DLLFUNCPTRSTRUCTS
        /// <summary>
        /// Cdecl signature of the card-information export; the IntPtr/uint pairs are filled by
        /// native code, and the pointers must go back to the free-string delegate.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int GetSmartCardInformationFuncPtr(
            [MarshalAs(UnmanagedType.LPStr)] string readerName,
            ref IntPtr ATRString,
            ref uint ATRStringSz,
            ref IntPtr serialNoStr,
            ref uint serialNoSz,
            [MarshalAs(UnmanagedType.LPStr)] string logFilePath
        );

        /// <summary>
        /// warningFlags is marshalled by reference as the enum itself, so the enum's underlying
        /// size must match what the native export writes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int MINIDriverValidateSmartCardPinFuncPtr(
            [MarshalAs(UnmanagedType.LPStr)] string readerName,
            [MarshalAs(UnmanagedType.LPStr)] string userType,
            [MarshalAs(UnmanagedType.LPStr)] string pinNumber,
            ref int remainingPinAttempts,
            ref HSGEMMINIDriverWarningFlags warningFlags,
            [MarshalAs(UnmanagedType.LPStr)] string logFilePath
        );
        #endregion

        #region Member Variables
        /// <summary>
        /// Set only by OnMapDLLMethods and nulled by OnUnMapDLLMethods; the onCPP methods refuse to
        /// call native code while the matching delegate is null.
        /// </summary>
        private GetSmartCardInformationFuncPtr _GetSmartCardInformationDelegate = null;
        private MINIDriverValidateSmartCardPinFuncPtr _MINIDriverValidateSmartCardPinDelegate = null;
        /// <summary>
        /// Fixed for this processor; GetCardType and GetCardTypeString both read it.
        /// </summary>
        private CMSSCardTypes _cardType = CMSSCardTypes.GEMALTO;
        /// <summary>
        /// Fixed for this processor and returned as-is by SupportMask.
        /// </summary>
        SCardDLLSupportsMask _supportMask = SCardDLLSupportsMask.SUPPORTSPIN;
        #endregion
    }
}
