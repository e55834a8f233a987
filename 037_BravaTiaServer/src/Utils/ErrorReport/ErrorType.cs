/*
 * Error categories; None comes first, so it is the default value.
 */
namespace BravaTia.Server.Utils.ErrorReport
{
    public enum ErrorType
    {
        None,
        ValidateAnalyzedUsage,
        ValidateLevels,
        ValidateQuantities,
        PersistUsage,
        UpdateDatabase,
        SessionDates
    }
}
