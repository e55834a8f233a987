namespace BravaTia.Server.DAL
{
    /// <summary>
    /// Values of the db_type setting. (Named by a using of BravaTia.Server.DAL.Enum, a namespace that
    /// would hide System.Enum from the whole DAL.)
    /// </summary>
    public enum DBTypes
    {
        Firebird,
        SQLEXPRESS,
        SqlServer_WinAuth,
        SqlServer_SQLServerAuth,
        Oracle,
        MySql
    }
}
