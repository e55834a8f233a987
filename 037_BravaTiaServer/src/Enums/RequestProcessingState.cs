namespace BravaTia.Server.Enums
{
    /// <summary>
    /// State of an agent request handed to the async handler, as reported back with its token.
    /// </summary>
    public enum RequestProcessingState
    {
        NotFound,
        InProgress,
        Success,
        Failed
    }
}
