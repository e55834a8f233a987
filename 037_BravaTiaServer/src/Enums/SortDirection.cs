namespace BravaTia.Server.Enums
{
    /// <summary>
    /// Sort direction of a paged list, as the repositories compare it ("asc" from the UI is Asc,
    /// any other direction Dsc).
    /// </summary>
    public enum SortDirection
    {
        Asc = 1,
        Dsc = 2
    }
}
