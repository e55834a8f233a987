using System.Diagnostics.CodeAnalysis;

namespace BravaTia.Server.Services.DataContracts
{
    /// <summary>
    /// Describes fetched license usage report
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.NamingRules",
        "SA1310:FieldNamesMustNotContainUnderscore",
        Justification = "Protocol elements.")]
    public enum FetchStatus
    {
        /// <summary>
        /// Operation completed
        /// </summary>
        Complete = 1,

        /// <summary>
        /// Operation canceled prior or during its execution
        /// </summary>
        Cancel = 2,

        /// <summary>
        /// Operation is already running
        /// </summary>
        Working = 3,

        /// <summary>
        /// Operation wasn't start yet
        /// </summary>
        Pending = 4,

        /// <summary>
        /// Operation failed
        /// </summary>
        Error = 5
    }
}
