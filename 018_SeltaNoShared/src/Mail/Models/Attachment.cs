/*
 * Holds one mail attachment, given either as inline bytes in Content or as a URL in ContentUrl;
 * ToString prints the byte count instead of the bytes.
 */
namespace SeltaNo.Shared.Mail.Models
{
    public class Attachment
    {
        public string Name { get; set; }

        public byte[] Content { get; set; }

        public string ContentUrl { get; set; }
        public override string ToString()
        {
            return $"({nameof(Name)}: {Name}, {nameof(ContentUrl)}: {ContentUrl}, {nameof(Content)}: content length {Content?.Length})";
        }
    }
}
