namespace SeltaNo.DbCore.HqlLayer
{
    /// <summary>
    /// Gives the names format(1), format(2), ... in turn; format holds {0} for the number.
    /// </summary>
    internal sealed class NameGenerator
    {
        private readonly string _format;
        private int _next;

        internal NameGenerator(string format, int? first)
        {
            _format = format;
            _next = first ?? 1;
        }

        internal string Next()
        {
            return string.Format(_format, _next++);
        }
    }
}
