/*
 * Exception type for plugin errors, created only without a message.
 */
using System;

namespace BravaTia.LicenseManager.Plugin.Common
{
    class PluginException : SystemException
    {
        public PluginException() : base() { }
    }
}
