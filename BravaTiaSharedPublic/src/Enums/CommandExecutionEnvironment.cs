namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Where a license output was produced; analyzers pick the time zone of its times from it.
    /// </summary>
    public enum CommandExecutionEnvironment
    {
        UNKNOWN = 0,
        // run by the BravaTia server on its own machine (server-side sampling)
        Local = License_Server,
        SeltaNo = License_Server,
        Client = License_Server,
        OutsideLicenseManagerServer = License_Server,
        License_Server = 1,
        // run by the broker on the license server machine
        RemoteCommand = Broker,
        Server = Broker,
        Broker = 2,
        Remote = Broker,
        Command = Broker,
        UNIX = 3,
    }
}
