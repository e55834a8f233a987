using System.IO;

namespace BravaTia.LicenseManager.Plugin
{
    /// <summary>
    /// Helpers the SDK and the plug-ins call on readers and arrays (visible from every
    /// BravaTia.LicenseManager.Plugin.* namespace without a using).
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Byte position, in the reader's base stream, of the next character the reader returns
        /// (just after the last line read), whatever the reader has buffered. The base stream must
        /// be seekable; the reader is left at that same position.
        /// </summary>
        public static long GetPosition(this StreamReader reader)
        {
            // The unread text is the rest of the stream; its byte count, taken from the end, gives
            // the logical position (no reliance on the reader's private buffer fields).
            var rest = reader.ReadToEnd();
            var position = reader.BaseStream.Position - reader.CurrentEncoding.GetByteCount(rest);
            reader.SetPosition(position);
            return position;
        }

        /// <summary>
        /// Makes the reader continue from the given byte position of its base stream.
        /// </summary>
        public static void SetPosition(this StreamReader reader, long position)
        {
            reader.BaseStream.Position = position;
            reader.DiscardBufferedData();
        }

        public static bool IsNullOrEmpty<T>(this T[] array)
        {
            return array == null || array.Length == 0;
        }
    }
}
