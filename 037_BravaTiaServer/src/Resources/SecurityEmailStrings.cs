/*
 * Subject and body templates for the security e-mails, kept in subject/body pairs: the subjects
 * are plain text and the bodies are HTML paragraph fragments. The support entries at the end
 * differ: one is a recipient address and the report pair has no placeholders.
 */
namespace BravaTia.Server.Resources
{
    /// <summary>
    /// Texts of the security e-mails (temporary password, verification code, blocked user...).
    /// Placeholders: {0} user name, {1} password, code or e-mail address.
    /// </summary>
    internal static class SecurityEmailStrings
    {
        internal const string TemporaryPasswordSubject = "BravaTia - your user account";
        /// <summary>
        /// The first-login wording belongs to a newly created account; the reset and
        /// forgotten-password bodies below say next login instead.
        /// </summary>
        internal const string TemporaryPasswordBody = "<p>A BravaTia user account was created for {0}.</p><p>Temporary password: {1}</p><p>You will be asked to change it at your first login.</p>";
        internal const string ResetPasswordSubject = "BravaTia - password reset";
        internal const string ResetPasswordBody = "<p>The administrator reset the password of {0}.</p><p>Temporary password: {1}</p><p>You will be asked to change it at your next login.</p>";
        internal const string ForgetPasswordSubject = "BravaTia - forgotten password";
        internal const string ForgetPasswordBody = "<p>A new password was requested for {0}.</p><p>Temporary password: {1}</p><p>You will be asked to change it at your next login.</p>";
        internal const string VerficationCodeSubject = "BravaTia - verification code";
        internal const string VerficationCodeBody = "<p>Verification code for {0}: {1}</p>";
        /// <summary>
        /// This subject carries a placeholder, so it must be formatted before sending; the
        /// missing-e-mail and blocked-user subjects below need the same.
        /// </summary>
        internal const string UserAddEmailSubject = "BravaTia - e-mail address added for {0}";
        internal const string UserAddEmailBody = "<p>User {0} added the e-mail address {1} to the user profile.</p>";
        internal const string MissingEmailSubject = "BravaTia - {0} failed to login";
        /// <summary>
        /// Here {0} is the person greeted and {1} the user who failed to log in, so the caller must
        /// pass the addressee first.
        /// </summary>
        internal const string MissingEmailBody = "<p>Dear {0},</p><p>{1} failed to login because the user profile has no e-mail address. Please add one to the user profile.</p>";
        internal const string UserBlockedSubject = "BravaTia - user {0} was blocked";
        /// <summary>
        /// Only {0} is used, as in its subject.
        /// </summary>
        internal const string UserBlockedBody = "<p>The profile of {0} was blocked. To release the block, reset the user's password.</p>";
        /// <summary>
        /// A recipient address, not a template, so it is used as is.
        /// </summary>
        internal const string SupportEmail = "support@helpdesk.example";
        internal const string SupportSummaryReportSubject = "BravaTia support summary report";
        /// <summary>
        /// With no placeholders, this pair can be sent without formatting.
        /// </summary>
        internal const string SupportSummaryReportMessage = "<p>The BravaTia support summary report is attached.</p>";
    }
}
