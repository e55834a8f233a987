/*
 * An `ApplicationException` whose fixed message reports a failure to create the download
 * directory.
 */
using System;

namespace BravaTia.Server.Logic.Export
{
    public class ExportDirectoryNotExistException : ApplicationException
    {
        public ExportDirectoryNotExistException() : base("Error ! Problem creating download directory")
        {
        }
    }
}
