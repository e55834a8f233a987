/*
 * Contracts for reading license-file lines. The parser returns the licenses and a header, and the
 * header fills Server, MAC and Port through Read.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public interface ILicenseFileHeader
    {
        string Server { get; set; }
        string MAC { get; set; }
        string Port { get; set; }

        void Read(List<string> fileContent);
    }
    public interface ILicenseFileParser
    {
        IList<ILicense> ReadMultiple(List<string> fileContents);
        ILicenseFileHeader ReadHeader(List<string> fileContent);
    }
}
