namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Entity of an option-file line (same numbers as the server's OptionEntityType).
    /// </summary>
    public enum OptionFileEntityType
    {
        User = 1,
        Group = 2,
    }
}
