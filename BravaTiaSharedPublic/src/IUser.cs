/*
 * Declares settable name, contact and organisation fields for one user, with LatestUsageDate as
 * the only non-string member; being a DateTime, it cannot be null when a user has no recorded
 * usage.
 */
using System;

namespace BravaTia.Shared.Public
{
    /// <summary>
    /// Directory details of a license user.
    /// </summary>
    public interface IUser
    {
        string UserName { get; set; }
        string FirstName { get; set; }
        string LastName { get; set; }
        string DisplayName { get; set; }
        string Title { get; set; }
        string Department { get; set; }
        string PhoneNumber { get; set; }
        string Description { get; set; }
        string Office { get; set; }
        string Email { get; set; }
        DateTime LatestUsageDate { get; set; }
    }
}
