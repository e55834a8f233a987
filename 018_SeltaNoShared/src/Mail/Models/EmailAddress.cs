/*
 * Mail address with an optional display title; Title reads as an empty string when unset, so
 * printed and serialized forms show "" rather than null.
 */
namespace SeltaNo.Shared.Mail.Models
{
    public class EmailAddress
    {
        private string _title;

        public string Title
        {
            get => _title ?? "";
            set => _title = value;
        }
        public string Email { get; set; }

        public override string ToString()
        {
            return $"Title: {Title}, Email: {Email}";
        }
    }
}
