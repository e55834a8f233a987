/*
 * Subsystems that can raise an alert, numbered implicitly from Internal at 0 to SystemLogin at 13.
 */
namespace BravaTia.Server.Enums
{
    public enum AlertSource
    {
        Internal,
        AlertsSystem,
        Broker,
        LDAP,
        OptionsFile,
        Agent,
        DataProcessing,
        Router,
        Cleanup,
        Licensing,
        Configuration,
        API,
        TokenFlex,
        SystemLogin
    }
}
