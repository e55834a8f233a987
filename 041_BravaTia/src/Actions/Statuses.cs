namespace BravaTia.Actions
{
    /// <summary>
    /// STATUS of a JALDEREN_LMUTIL_OUTPUT row.
    /// </summary>
    public enum LmOutputStatus
    {
        New = 1,
        Updated = 2
    }

    /// <summary>
    /// MSG_STATUS of a JALDEREN_PERSISTED_MESSAGE row; the server persists new messages with 1.
    /// </summary>
    public enum PersistedMsgStatus
    {
        New = 1
    }
}
