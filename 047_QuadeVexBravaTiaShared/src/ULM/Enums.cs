namespace QuadeVex.ULM.Shared.Enums
{
    /// <summary>Message types of the ULM server (037 src/QuadeVex/ULM) and its agent (048 src/ULM).</summary>
    public enum MessageTypes
    {
        unknown = 0,
        AGENT_INFO = 1,
        CYCLE_INFO = 2,
        process_init = 3,
        PROCESS_DEATH = 4,
        POLICY = 5,
        SELFSHUTDOWN = 6,
        // Other spellings used by the agent (048) and by the extension (050) whose messages it forwards.
        Unknown = unknown,
        update_int_hw_configurations = AGENT_INFO, ImAlive = AGENT_INFO,
        recent_cycle_info = CYCLE_INFO, LICENSE = CYCLE_INFO, CycleInfo = CYCLE_INFO,
        RecentlyClosedProcess = PROCESS_DEATH, CLOSE_VIA_EXTENSION = PROCESS_DEATH
    }

    public enum ShutdownReasons
    {
        NormalClose = 0,
        Unknown = 1,
        // The extension (050) writes its reason with the BravaTia spellings: the application it closed on the agent's
        // request (APPLICATION_CLOSING, printed as one of its aliases).
        ServerShutdown = NormalClose, AutomaticShutdown = NormalClose, APPLICATION_CLOSING = NormalClose
    }
}
