/*
 * Adds no members; it is the shared base for the message types that read a sending port.
 */
namespace BravaTia.Server.VO.BrokerMessages
{
    public abstract class BaseBrokerPortMessage : BaseBrokerMessage
    {
		
    }
}
