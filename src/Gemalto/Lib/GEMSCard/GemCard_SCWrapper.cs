/*
 * Warning codes for a smart card minidriver wrapper, each tagged with a display text through a
 * StringValue attribute.
 */
using HSUtils;

namespace GEMSCardDLL
{
  public enum HSGEMMINIDriverWarningFlags
  {
    [StringValue("None")]
    NONE = 0b000,

    [StringValue("Minidriver failed")]
    MINIDRIVER_FAILED = 0b001,

    [StringValue("login failed")]
    LOGIN_FAILED = 0b010,

    /// <summary>
    /// Value 0b011 has the same bits as MINIDRIVER_FAILED and LOGIN_FAILED together.
    /// </summary>
    [StringValue("Smart Card is blocked")]
    CARD_IS_BLOCK = 0b011,

    [StringValue("operation failed")]
    OPERATION_FAILED = 0b100
  }
}
