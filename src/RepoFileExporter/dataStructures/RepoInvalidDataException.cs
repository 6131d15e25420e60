using System;

namespace RepoFileExporter
{
    /// <summary>
    /// 
    /// Exception defined to indicate when the BIM exporter has been called with incorrect parameters.
    /// 
    /// </summary>
    public class RepoInvalidDataException : Exception
    {
        /// <summary>
        /// Internal constructor, so only this library raises it. Callers can still catch it.
        /// </summary>
        internal RepoInvalidDataException(string message) : base(message)
        {
        }
    }
}
