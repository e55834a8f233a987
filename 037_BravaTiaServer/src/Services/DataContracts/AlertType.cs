
/*
 * Alert categories for bad records, values, files, unknown references and duplicate usernames.
 */
namespace BravaTia.Server.Services.DataContracts
{
    internal enum AlertType
    {
        UnknownProject,
        InvalidRecord,
        InvalidValue,
        UnknownGroup,
        InvalidFile,
        DuplicateUsername,
        UnknownError
    }
}
