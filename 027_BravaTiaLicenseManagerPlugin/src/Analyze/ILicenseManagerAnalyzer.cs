/*
 * Contract for the parser of one licence-server type. Callers Init it with the server config, then
 * pass in command output for status, node status and usage analysis. They also pass in denial,
 * log, audit-log and licence-file text, which it turns into actions, denials and features.
 * PreAnalyze and ResetPreAnalyze let callers detect that usage output has not changed between
 * polls.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Analyze
{
    public interface ILicenseManagerAnalyzer
    {
        LicenseManagerStatus ParseStatus(StatusCommandOutput statusOutput);
        LicenseManagerStatus ParseNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmHost, List<string> hostSynonyms);
        PreAnalysis PreAnalyze(LicenseOutput licenseOutput);
        void ResetPreAnalyze();

        ILicenseManagerAnalysis Analyze(LicenseOutput licenseOutput, bool readingLicenseFile);

        void Init(ILicenseManagerConfig iLicenseManagerConfig, AdditionalParams additionalParams);

        IList<ILogAction> ParseDenials(DateTime dateTime, TimeZoneInfo licSrvTimezone, string denialsData);
        IList<ILicenseDenial> AnalyzeDebugLog(DateTime dateTime, IList<string> logLines);
        /// <summary>
        /// prevSuccessfulTimeUTC lets the implementation drop actions that happened before the last
        /// successful import, so they are not counted twice.
        /// </summary>
        IList<ILogAction> ParseLogActions(DateTime lmServerTimestamp, string[] logLines, string vendor, DateTime prevSuccessfulTimeUTC);
        IList<IAuditLogAction> ParseAuditLogData(string[] auditLogLines);
        IList<IFeature> ParseLicenseFiles2Pools(List<string> fileContents, bool isLogsOnlyMode, DateTime utcTime);
        IList<IFeature> ValidateLicenseProcurements(IList<IFeature> features, DateTime utcTime);
    }

}
