/*
 * Static plugin entry points that manage one shared GEMSCard instance behind _singletonGuard.
 * SetupProcessor creates and initializes the instance on the first call and reports
 * PROCESSOR_ISINITIALIZED only then. GetProcessorInstance hands back the current instance, and
 * TearDownProcessor uninitializes and clears it. A second setup without a teardown in between
 * returns success with no flags and keeps the existing instance.
 */
using HSSmartCardProcessor;
using System;
using System.Collections.Generic;
using HSUtils;
using SCardMWInterface;
using NLog;

namespace GEMSCardDLL
{
    public class PluginHandler
    {
        /// <summary>
        /// Serializes creation, lookup and teardown of the shared instance.
        /// </summary>
        static object _singletonGuard = new object();
        private static GEMSCard _GEMSCardInstance = null;

        /// <summary>
        /// The instance is stored only after InitializeProcessor succeeds, so a failed setup leaves
        /// _GEMSCardInstance null and a later call starts over with a new processor. outFlags is
        /// assigned in finally so that it has a value on every path.
        /// </summary>
        public static CommonReturnCode SetupProcessor(Dictionary<string, string> initializeArguments, out SCardProcessorPluginFlags outFlags)
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;
            SCardProcessorPluginFlags newFlags = SCardProcessorPluginFlags.NONE;

            try
            {
                // ensure we are thread safe
                lock (_singletonGuard)
                {
                    // check to see if we havent instantiated yet, if so, then do it
                    if (_GEMSCardInstance == null)
                    {
                        GEMSCard newProcessor = new GEMSCard();
                        retVal = newProcessor.InitializeProcessor(initializeArguments);
                        if(retVal != CommonReturnCode.RETURN_SUCCESS)
                            throw new CommonException(GEMSCardResources.GEMINITFAILED, retVal);

                        // set the static instance...at this point we should be all set up
                        _GEMSCardInstance = newProcessor;

                        // everything succeeded- set all the flags
                        newFlags = SCardProcessorPluginFlags.PROCESSOR_ISINITIALIZED;
                    }
                }
            }
            catch (Exception excep)
            {
                string logMessage = string.Empty;
                newFlags = SCardProcessorPluginFlags.NONE;
                if (excep.GetType() == typeof(CommonException))
                {
                    logMessage = "Common Exception occurred: " + excep.Message;
                    retVal = (excep as CommonException).returnCode;
                }
                else
                {
                    if (retVal == CommonReturnCode.RETURN_SUCCESS)
                        retVal = CommonReturnCode.RETURN_UNKNOWN_ERROR;
                    logMessage = "Exception occurred: " + excep.Message + ".";
                }

                // log the error, if we have a logger
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(logMessage);
            }
            finally
            {
                outFlags = newFlags;
            }
            return retVal;
        }

        /// <summary>
        /// Returns the shared instance typed as object, which is null before setup or after
        /// teardown.
        /// </summary>
        public static object GetProcessorInstance(Dictionary<string, string> instanceArguments, object initObj)
        {
            lock (_singletonGuard)
            {
                return _GEMSCardInstance;
            }
        }

        public static CommonReturnCode ReleaseProcessorInstance(ref Object instance)
        {
            return CommonReturnCode.RETURN_NOT_IMPLEMENTED;
        }

        /// <summary>
        /// If uninitialization fails, the instance is kept and the failure code is returned, so a
        /// later teardown can try again.
        /// </summary>
        public static CommonReturnCode TearDownProcessor()
        {
            CommonReturnCode retVal = CommonReturnCode.RETURN_SUCCESS;
            try
            {
                // ensure we are thread safe
                lock (_singletonGuard)
                {
                    // check to see if we have instantiated, if so, tear it down
                    if (_GEMSCardInstance != null)
                    {
                        // otherwise lets nuke this burger
                        retVal = _GEMSCardInstance.UninitializeProcessor();
                        if(retVal != CommonReturnCode.RETURN_SUCCESS)
                            throw new CommonException(GEMSCardResources.GEMUNINITFAILED, retVal);

                        // set the instance to null
                        _GEMSCardInstance = null;
                    }
                }
            }
            catch (Exception excep)
            {
                string logMessage = string.Empty;
                if (excep.GetType() == typeof(CommonException))
                {
                    logMessage = "Common Exception occurred: " + excep.Message;
                    retVal = (excep as CommonException).returnCode;
                }
                else
                {
                    if (retVal == CommonReturnCode.RETURN_SUCCESS)
                        retVal = CommonReturnCode.RETURN_UNKNOWN_ERROR;
                    logMessage = "Exception occurred: " + excep.Message + ".";
                }

                // log the error, if we have a logger
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(logMessage);
            }
            return retVal;
        }
    }
}
