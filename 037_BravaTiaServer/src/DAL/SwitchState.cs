namespace BravaTia.Server.DAL
{
    /// <summary>
    /// Values of a licence server's ENABLED column.
    /// </summary>
    public enum SwitchState
    {
        OFF = '0',
        ON = '1',
        DELETED = '2'
    }
}
