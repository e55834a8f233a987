/*
 * Result kinds in which ValidationError aliases ClientError (0) and AuthorizationError aliases
 * Unauthorized (1).
 */
namespace SeltaNo.Shared.Mail.Enums
{
    public enum  OperationResultType
    {
        ClientError,
        Unauthorized,
        ServerError,
        ValidationError = ClientError,
        AuthorizationError = Unauthorized
    }
}
