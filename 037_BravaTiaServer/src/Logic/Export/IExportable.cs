using System.Collections.Generic;

namespace BravaTia.Server.Logic.Export
{
    /// <summary>
    /// marks the type as exportable
    /// </summary>
    /// <typeparam name="T">type of data to export</typeparam>
    public interface IExportable<T>
    {
        /// <summary>
        /// Returns the data to export as a list of T.
        /// </summary>
        List<T> Export();
    }
}
