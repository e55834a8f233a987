/*
 * One license server node: name, port, version, master and up flags, and error text. SameHost
 * checks the node against a list of host synonyms.
 */
using System;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public interface ILicenseManagerNode
    {
        string ErrorMessage { get; set; }
        bool IsMaster { get; set; }
        bool IsUp { get; set; }
        int Port { get; set; }
        string ServerName { get; set; }
        Version Version { get; set; }
        bool SameHost(List<string> hostSynonyms);
    }
}
