/*
 * Card types the processors report, each with a uint value and a StringValue text.
 */
using HSUtils;

namespace CMSSmartCardTypes
{
    public enum CMSSCardTypes : uint
    {
        [StringValue("UNKNOWN")]
        UNKNOWN = 0,
        [StringValue("GEMALTO")]
        GEMALTO = 1,
        [StringValue("OBERTHUR")]
        OBERTHUR = 2,
        [StringValue("CALAISCSP")]
        CALAISCSP = 3
    }
}
