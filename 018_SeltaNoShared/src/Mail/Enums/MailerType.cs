/*
 * Mail delivery kinds, numbered from 1: SmtpMail 1, PhpMail 2, CoreMail 3.
 */
namespace SeltaNo.Shared.Mail.Enums
{
    public enum MailerType
    {
        SmtpMail = 1,

        PhpMail,

        CoreMail,
    }
}
