/*
 * xUnit tests that drive the GEMSCard plugin through PluginHandler's process-wide setup, instance
 * and teardown calls, against a reader file written into a fresh temporary folder. The constructor
 * makes the folder, switches the current directory into it and writes the reader file. Dispose
 * tears the processor down, restores the directory and deletes the folder, so each test starts
 * with no processor set up. The tests cover setup and teardown state, missing native libraries,
 * card information, PIN tries down to a block, repair, healing, key specs and the legacy log path
 * argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

using GEMSCardDLL;
using HSSmartCardProcessor;
using HSUtils;
using SCardMWInterface;
using SmartCardInfo;
using SmartCardRepairDetails;

// PluginHandler holds one instance per process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GEMSCardDLL.Tests
{
    public class GEMSCardTests : IDisposable
    {
        /// <summary>
        /// Reader name, which is also the name of the file under readers.
        /// </summary>
        const string Reader = "Reader 0";
        /// <summary>
        /// A GUID in "N" format (32 hex digits) gives each test instance its own folder.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "gemscard-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so Dispose can restore it, since the current directory is shared by the whole
        /// process.
        /// </summary>
        readonly string _startFolder = Directory.GetCurrentDirectory();

        public GEMSCardTests()
        {
            // the stand-in finds its readers under the current folder
            Directory.CreateDirectory(Path.Combine(_folder, "readers"));
            // Must come before the write below, whose path is relative to the current directory.
            Directory.SetCurrentDirectory(_folder);
            // The tests expect this ATR and serial back as written, three tries left after PIN
            // 1234, and EXCHANGE as the key spec of MyContainer.
            File.WriteAllText(Path.Combine("readers", Reader),
                "ATR=3B7D96000080318065B0831111E583009000\nSERIAL=0011223344556677\nPIN.User=1234 3 3\nKEYSPEC.MyContainer=1\nFAULT=1\n");
        }

        public void Dispose()
        {
            // Runs for every test, including ones that never set up or that already tore down.
            PluginHandler.TearDownProcessor();
            Directory.SetCurrentDirectory(_startFolder);
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Null arguments become an empty dictionary. Setup must succeed with
        /// PROCESSOR_ISINITIALIZED, which holds only when the processor is not already set up.
        /// </summary>
        static GEMSCard SetUp(Dictionary<string, string> arguments = null)
        {
            Assert.Equal(CommonReturnCode.RETURN_SUCCESS, PluginHandler.SetupProcessor(arguments ?? new Dictionary<string, string>(), out SCardProcessorPluginFlags flags));
            Assert.Equal(SCardProcessorPluginFlags.PROCESSOR_ISINITIALIZED, flags);
            return (GEMSCard)PluginHandler.GetProcessorInstance(null, null);
        }

        [Fact]
        public void SetUpTearDownAndCallsAfterIt()
        {
            GEMSCard card = SetUp();
            // A second setup on a processor that is already set up still succeeds, but reports
            // NONE and keeps the same instance.
            Assert.Equal(CommonReturnCode.RETURN_SUCCESS, PluginHandler.SetupProcessor(null, out SCardProcessorPluginFlags flags));
            Assert.Equal(SCardProcessorPluginFlags.NONE, flags);
            Assert.Same(card, PluginHandler.GetProcessorInstance(null, null));
            object instance = card;
            // Release is not implemented, so the instance stays with the handler until teardown.
            Assert.Equal(CommonReturnCode.RETURN_NOT_IMPLEMENTED, PluginHandler.ReleaseProcessorInstance(ref instance));

            Assert.Equal(CommonReturnCode.RETURN_SUCCESS, PluginHandler.TearDownProcessor());
            Assert.Null(PluginHandler.GetProcessorInstance(null, null));
            // A reference kept from before teardown answers every call with
            // RETURN_DLL_UNINITIALIZED instead of working.
            Assert.Equal(CommonReturnCode.RETURN_DLL_UNINITIALIZED, card.GetSmartCardInformation(Reader, out _, out _));
            Assert.Equal(CommonReturnCode.RETURN_DLL_UNINITIALIZED, card.MINIDriverValidateSmartCardPin(Reader, CMSSCardDLLUserType.USERTYPE_USER, "1234", out _, out _));
            Assert.Equal(CommonReturnCode.RETURN_DLL_UNINITIALIZED, card.GetSmartCardKeyContainerKeySpec(Reader, "MyContainer", out _));
        }

        [Fact]
        public void SetUpWithoutNativeLibraryFails()
        {
            string library = Path.Combine(AppContext.BaseDirectory, "SCardDLLForGemalto64.dll");
            // Renaming the library beside the test binaries makes the load fail. The finally block
            // puts it back even if an assertion throws, so later tests can load it.
            File.Move(library, library + ".away");
            try
            {
                Assert.Equal(CommonReturnCode.RETURN_DLL_LOAD_FAILED, PluginHandler.SetupProcessor(null, out SCardProcessorPluginFlags flags));
                Assert.Equal(SCardProcessorPluginFlags.NONE, flags);
                Assert.Null(PluginHandler.GetProcessorInstance(null, null));
            }
            finally
            {
                File.Move(library + ".away", library);
            }
        }

        [Fact]
        public void CardTypeAndSupportMask()
        {
            GEMSCard card = SetUp();
            Assert.Equal((uint)1, card.GetCardType);
            Assert.Equal("GEMALTO", card.GetCardTypeString);
            Assert.Equal(SCardDLLSupportsMask.SUPPORTSPIN, card.SupportMask);
        }

        [Fact]
        public void SmartCardInformation()
        {
            GEMSCard card = SetUp();
            Assert.Equal(CommonReturnCode.RETURN_SUCCESS, card.GetSmartCardInformation(Reader, out string atr, out string serialNumber));
            Assert.Equal("3B7D96000080318065B0831111E583009000", atr);
            Assert.Equal("0011223344556677", serialNumber);

            // An empty name and an unknown reader are both invalid input; for the unknown reader,
            // both out strings come back empty.
            Assert.Equal(CommonReturnCode.RETURN_INVALID_INPUT, card.GetSmartCardInformation("", out _, out _));
            Assert.Equal(CommonReturnCode.RETURN_INVALID_INPUT, card.GetSmartCardInformation("Reader 9", out atr, out serialNumber));
            Assert.Equal("", atr + serialNumber);
        }

        [Fact]
        public void ValidatePinDownToBlocked()
        {
            GEMSCard card = SetUp();
            Assert.Equal(CommonReturnCode.RETURN_SUCCESS, card.MINIDriverValidateSmartCardPin(Reader, CMSSCardDLLUserType.USERTYPE_USER, "1234", out int remaining, out HSGEMMINIDriverWarningFlags flags));
            Assert.Equal((3, HSGEMMINIDriverWarningFlags.NONE), (remaining, flags));

            // Rejected before the card is asked: the wrong-PIN loop below still starts from 2
            // tries, not 1.
            Assert.Equal(CommonReturnCode.RETURN_INVALID_INPUT, card.MINIDriverValidateSmartCardPin(Reader, CMSSCardDLLUserType.USERTYPE_UNDEFINED, "1234", out remaining, out flags));
            Assert.Equal((-1, HSGEMMINIDriverWarningFlags.OPERATION_FAILED), (remaining, flags));

            // a failed check still hands on what the card said
            for (int left = 2; left >= 0; left--)
            {
                // Starting from 3, each wrong PIN lowers the count, to 2, 1 and then 0, and is
                // flagged LOGIN_FAILED.
                Assert.Equal(CommonReturnCode.RETURN_OPERATION_NOT_PERMITTED, card.MINIDriverValidateSmartCardPin(Reader, CMSSCardDLLUserType.USERTYPE_USER, "0000", out remaining, out flags));
                Assert.Equal((left, HSGEMMINIDriverWarningFlags.LOGIN_FAILED), (remaining, flags));
            }
            // At 0 tries even the correct PIN is refused, and the flag becomes CARD_IS_BLOCK.
            Assert.Equal(CommonReturnCode.RETURN_OPERATION_NOT_PERMITTED, card.MINIDriverValidateSmartCardPin(Reader, CMSSCardDLLUserType.USERTYPE_USER, "1234", out remaining, out flags));
            Assert.Equal((0, HSGEMMINIDriverWarningFlags.CARD_IS_BLOCK), (remaining, flags));
        }

        [Fact]
        public void RepairSmartCard()
        {
            GEMSCard card = SetUp();
            // A wrong PIN gives INVALIDOPERATION. The right PIN repairs once, and a second repair
            // on the same card finds no fix.
            Assert.Equal(SmartCardRepairStatus.INVALIDOPERATION, card.RepairSmartCard(Reader, "0000"));
            Assert.Equal(SmartCardRepairStatus.SUCCESS, card.RepairSmartCard(Reader, "1234"));
            Assert.Equal(SmartCardRepairStatus.NOFIXAVAILABLE, card.RepairSmartCard(Reader, "1234"));
        }

        [Fact]
        public void GEMHealV2()
        {
            GEMSCard card = SetUp();
            bool healed = false;
            Assert.Equal(CommonReturnCode.RETURN_SUCCESS, card.GEMHealV2(Reader, "1234", ref healed));
            Assert.True(healed);
            // A wrong PIN returns UNKNOWN_ERROR and sets healed back to false, overwriting the
            // true from the call above.
            Assert.Equal(CommonReturnCode.RETURN_UNKNOWN_ERROR, card.GEMHealV2(Reader, "0000", ref healed));
            Assert.False(healed);

            // without its native library the healer fails, and so must the call
            string library = Path.Combine(AppContext.BaseDirectory, "GEMHeal64.dll");
            File.Move(library, library + ".away");
            try
            {
                // The same card healed above now fails, so the test expects the heal library to be
                // loaded again for this call.
                Assert.Equal(CommonReturnCode.RETURN_DLL_UNINITIALIZED, card.GEMHealV2(Reader, "1234", ref healed));
            }
            finally
            {
                File.Move(library + ".away", library);
            }
        }

        [Fact]
        public void KeyContainerKeySpec()
        {
            GEMSCard card = SetUp();
            Assert.Equal(CommonReturnCode.RETURN_SUCCESS, card.GetSmartCardKeyContainerKeySpec(Reader, "MyContainer", out CMSCertificateType keySpec));
            Assert.Equal(CMSCertificateType.EXCHANGE, keySpec);
            // An unknown container is invalid input, and the key spec comes back UNDEFINED.
            Assert.Equal(CommonReturnCode.RETURN_INVALID_INPUT, card.GetSmartCardKeyContainerKeySpec(Reader, "Nothing", out keySpec));
            Assert.Equal(CMSCertificateType.UNDEFINED, keySpec);
        }

        [Fact]
        public void LegacyLogFilePathReachesTheLog()
        {
            string legacyLog = Path.Combine(_folder, "legacy.log");
            // The legacy path given at setup wins: the entry lands in legacy.log, and the per-call
            // path passed as the fourth argument below is never created.
            GEMSCard card = SetUp(new Dictionary<string, string> { { CMSSCardDLL.LEGACYLOGFILEPATH, legacyLog } });
            Assert.Equal(CommonReturnCode.RETURN_SUCCESS, card.GetSmartCardInformation(Reader, out _, out _, Path.Combine(_folder, "other.log")));
            Assert.Contains("GetSmartCardInformation(Reader 0)", File.ReadAllText(legacyLog));
            Assert.False(File.Exists(Path.Combine(_folder, "other.log")));
        }
    }
}
