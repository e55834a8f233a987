/*
 * Pairs the device details form node with its usage table rows, both taken from one client usage
 * page.
 */
using HtmlAgilityPack;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Nvidia.HTMLResponse
{
    public class ClientUsageHtmls
    {
        internal HtmlNode GeneralData;
        internal List<HtmlNode> UsagesList { get { return _UsagesList; } set { _UsagesList = value; } }
        List<HtmlNode> _UsagesList = new List<HtmlNode>();
    }
}
