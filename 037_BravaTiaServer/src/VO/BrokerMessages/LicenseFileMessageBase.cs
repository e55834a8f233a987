/*
 * Adds no members; it is the base for the license file message types.
 */
using BravaTia.Server.VO.BrokerMessages;
using BravaTia.Shared.Public;
using BravaTia.Server.Enums;

namespace BravaTia.Server.VO.BrokerMessages
{
    public abstract class LicenseFileMessageBase : BaseBrokerPortMessage
    {
    }
}
