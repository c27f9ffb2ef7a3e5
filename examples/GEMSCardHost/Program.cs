/*
 * Runs one smart card command from the command line against the GEMSCard instance that
 * PluginHandler hands out, and prints each result. Main first checks the argument count, then
 * calls SetupProcessor, takes the instance and dispatches on the first argument. TearDownProcessor
 * sits in a finally block, so it follows every dispatched command, even one that throws. The exit
 * code is 2 for bad usage, 1 for a failed setup or a failed command, and 0 otherwise.
 */
using System;
using System.Collections.Generic;

using GEMSCardDLL;
using HSSmartCardProcessor;
using HSUtils;
using SCardMWInterface;
using SmartCardInfo;
using SmartCardRepairDetails;

namespace GEMSCardHost
{
    // a host's part: set up the plug-in, take its instance, run one command, tear it down
    class Program
    {
        /// <summary>
        /// Each count includes the command word itself. So "pin r User 1234" is four arguments and
        /// matches 4, while "type" takes nothing more and matches 1.
        /// </summary>
        static readonly Dictionary<string, int> _argCounts = new Dictionary<string, int>
        {
            { "type", 1 }, { "info", 2 }, { "pin", 4 }, { "repair", 3 }, { "heal", 3 }, { "keyspec", 3 }
        };

        static int Main(string[] args)
        {
            // An unknown command and a wrong count both print the usage text. For example, "info"
            // alone gives args.Length 1 against the required 2.
            if (args.Length == 0 || !_argCounts.TryGetValue(args[0], out int argCount) || args.Length != argCount)
            {
                Console.Error.WriteLine("usage: GEMSCardHost type | info READER | pin READER USERTYPE PIN | repair READER PIN | heal READER PIN | keyspec READER CONTAINER");
                return 2;
            }

            CommonReturnCode retVal = PluginHandler.SetupProcessor(new Dictionary<string, string>(), out SCardProcessorPluginFlags flags);
            Console.WriteLine("SetupProcessor: " + retVal + " " + flags);
            if (retVal != CommonReturnCode.RETURN_SUCCESS)
                return 1;

            GEMSCard card = (GEMSCard)PluginHandler.GetProcessorInstance(new Dictionary<string, string>(), null);
            bool succeeded = true;
            try
            {
                switch (args[0])
                {
                    case "type":
                        Console.WriteLine("card type: " + card.GetCardType + " " + card.GetCardTypeString + ", support mask: " + card.SupportMask);
                        break;
                    case "info":
                        retVal = card.GetSmartCardInformation(args[1], out string atr, out string serialNumber);
                        Console.WriteLine("info: " + retVal + ", ATR: " + atr + ", serial number: " + serialNumber);
                        break;
                    case "pin":
                        // a name that is no user type stays USERTYPE_UNDEFINED
                        Enum.TryParse(args[2], out CMSSCardDLLUserType userType);
                        // Enum.TryParse also accepts numeric text, so "2" gives USERTYPE_ADMIN.
                        // Names must match the member names exactly, not the StringValue display
                        // text.
                        retVal = card.MINIDriverValidateSmartCardPin(args[1], userType, args[3], out int remainingPinAttempts, out HSGEMMINIDriverWarningFlags warningFlags);
                        Console.WriteLine("pin: " + retVal + ", remaining attempts: " + remainingPinAttempts + ", warning flags: " + warningFlags);
                        // Any warning flag makes the command fail, even when the call itself
                        // returns RETURN_SUCCESS.
                        succeeded = warningFlags == HSGEMMINIDriverWarningFlags.NONE;
                        break;
                    case "repair":
                        SmartCardRepairStatus status = card.RepairSmartCard(args[1], args[2]);
                        Console.WriteLine("repair: " + status);
                        // retVal still holds the setup result here, so the exit code rests on
                        // status alone. Only INVALIDOPERATION fails; NOFIXAVAILABLE and
                        // UNDETERMINED still exit 0.
                        succeeded = status != SmartCardRepairStatus.INVALIDOPERATION;
                        break;
                    case "heal":
                        bool healed = false;
                        // healed is only printed. The exit code comes from retVal alone.
                        retVal = card.GEMHealV2(args[1], args[2], ref healed);
                        Console.WriteLine("heal: " + retVal + ", healed: " + healed);
                        break;
                    case "keyspec":
                        retVal = card.GetSmartCardKeyContainerKeySpec(args[1], args[2], out CMSCertificateType keySpec);
                        Console.WriteLine("keyspec: " + retVal + ", key spec: " + keySpec);
                        break;
                }
            }
            finally
            {
                Console.WriteLine("TearDownProcessor: " + PluginHandler.TearDownProcessor());
            }
            return succeeded && retVal == CommonReturnCode.RETURN_SUCCESS ? 0 : 1;
        }
    }
}
