/*
 * Where an alert is delivered, with fixed values starting at Unknown (0).
 */
namespace BravaTia.Server.Enums
{
    public enum AlertRuleDestinationType
    {
        Unknown = 0,
        Email = 1,
        SMS = 2,
        EasyAdmin = 3,
        EventLog = 4,
        ServerProgram = 5,
        BrokerLMCommand = 6
    }
}
