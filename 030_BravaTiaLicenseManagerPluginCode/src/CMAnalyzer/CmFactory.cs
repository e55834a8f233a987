/*
 * Chooses a report parser that fits the license server's version.
 */
using System;

namespace BravaTia.LicenseManager.Plugin.CodeMeter.CMAnalyzer
{
    public class CmFactory
    {
        public CMAnalyzerBase FactoryMethod(Version version)
        {
            // Compares major, then minor, so 6.9 (minor 9) gets the older parser.
            return version < new Version(6, 80) ? (CMAnalyzerBase) new CMAnalyzer() : new CmAnalyzer68();
        }
    }
}
