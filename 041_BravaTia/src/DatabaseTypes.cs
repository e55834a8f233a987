namespace BravaTia
{
    /// <summary>
    /// The database kinds the upgrade tool builds credentials and servers for (DBServerCreator).
    /// </summary>
    public enum DatabaseTypes
    {
        firebird,
        sqlserver_user,
        sqlserver_win,
        sqlserver_multi,
        mysql,
        oracle
    }
}
