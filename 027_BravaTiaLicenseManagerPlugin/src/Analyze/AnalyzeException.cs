/*
 * Defines a SystemException subtype whose only constructor takes another exception as its
 * argument.
 */
using System;

namespace BravaTia.LicenseManager.Plugin.Analyze
{
    public class AnalyzeException : SystemException
    {
        public AnalyzeException(Exception ex)
        {
        }
    }
}
