namespace BravaTia.Server.VO
{
    /// <summary>
    /// Combines some id with the count
    /// </summary>
    public class IdCount
    {
        /// <summary>
        /// The meaning of the id depends on the caller.
        /// </summary>
        public int ID { get; set; }
        public int Count { get; set; }
    }
}
