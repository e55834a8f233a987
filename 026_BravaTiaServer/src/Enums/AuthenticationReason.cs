/*
 * Reasons for authentication, one per operation: export, apply, product update, set admin.
 */
namespace BravaTia.Server.Enums
{
    public enum AuthenticationReason
    {
        Export,
        Apply,
        UpdateProduct,
        SetAdmin
    }
}
