/*
 * Wraps an ILicenseManagerAnalyzer so that Analyze does not throw AnalyzeException. Such a failure
 * instead yields an analysis with an ERROR header and an ANALYZE_ERROR description carrying the
 * exception message, and it is logged when a logger was given. Other exception types still
 * propagate to the caller.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Analyze
{
    public class LicenseManagerAnalyzerTemplate
    {
        ILicenseManagerAnalyzer _analyzer;
        readonly ILog _logger;

        public LicenseManagerAnalyzerTemplate(ILicenseManagerAnalyzer analyzer, ILog logger)
        {
            _analyzer = analyzer;
            _logger = logger;
        }

        public ILicenseManagerAnalysis Analyze(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            ILicenseManagerAnalysis licenseManagerAnalysis = new LicenseManagerAnalysis();

            try
            {
                licenseManagerAnalysis = _analyzer.Analyze(licenseOutput, readingLicenseFile);
            }
            catch (AnalyzeException e)
            {
                // When the wrapped Analyze throws, the assignment never happens, so this is the
                // fresh empty analysis from above; the null and Header checks guard it anyway.
                if (licenseManagerAnalysis == null)
                {
                    licenseManagerAnalysis = new LicenseManagerAnalysis();
                }

                if (licenseManagerAnalysis.Header == null)
                {
                    licenseManagerAnalysis.Header = new LicenseManagerHeader();
                }

                licenseManagerAnalysis.Header.Status = LicenseManagerStatus.ERROR;
                licenseManagerAnalysis.Header.StatusDescription = new OutputState()
                {
                    Key = OutputStateKey.ANALYZE_ERROR,
                    Message = "Data analysis failed. " + e.Message,
                };

                if (_logger != null)
                {
                    _logger.Error(e);
                }
            }
            return licenseManagerAnalysis;
        }       

    }
}
