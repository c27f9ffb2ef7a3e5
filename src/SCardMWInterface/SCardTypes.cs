/*
 * Declares the value types shared by the processors and the host: card support flags, user types
 * with display text, applet descriptions, key specs, repair statuses and plugin flags.
 */
using System;
using HSUtils;

namespace SCardMWInterface
{
    public enum KeySizes
    {
        KEYSIZE_1024 = 1024
    }

    [Flags]
    public enum SCardDLLSupportsMask : uint
    {
        SUPPORTSPIN = 0x1
    }

    /// <summary>
    /// ToStringValue turns these members into their display text, for example USERTYPE_USER into
    /// "User". The host parses member names, not this text.
    /// </summary>
    public enum CMSSCardDLLUserType
    {
        [StringValue("")]
        USERTYPE_UNDEFINED = 0,
        // the minidriver's user ids
        [StringValue("User")]
        USERTYPE_USER = 1,
        [StringValue("Administrator")]
        USERTYPE_ADMIN = 2
    }

    /// <summary>
    /// Immutable: every property is set once, in the constructor.
    /// </summary>
    public class SCardApplet
    {
        public uint AppletID { get; }
        public string AppletName { get; }
        public KeySizes KeySize { get; }
        public int MinPinLength { get; }
        public int MaxPinLength { get; }

        public SCardApplet(uint appletID, string appletName, KeySizes keySize, int minPinLength, int maxPinLength)
        {
            AppletID = appletID;
            AppletName = appletName;
            KeySize = keySize;
            MinPinLength = minPinLength;
            MaxPinLength = maxPinLength;
        }
    }
}

namespace SmartCardInfo
{
    // the key spec of a key container
    public enum CMSCertificateType
    {
        /// <summary>
        /// GetKeyContainerKeySpec casts the native key spec int straight to this enum, so these
        /// numbers are the native values.
        /// </summary>
        UNDEFINED = 0,
        EXCHANGE = 1,
        SIGNATURE = 2
    }
}

namespace SmartCardRepairDetails
{
    public enum SmartCardRepairStatus
    {
        UNDETERMINED = 0,
        SUCCESS = 1,
        NOFIXAVAILABLE = 2,
        /// <summary>
        /// The host treats only INVALIDOPERATION as a failed repair.
        /// </summary>
        INVALIDOPERATION = 3
    }
}

namespace HSSmartCardProcessor
{
    // the loading host's flags
    [Flags]
    public enum SCardProcessorPluginFlags : uint
    {
        NONE = 0,
        PROCESSOR_ISINITIALIZED = 0x1
    }
}
