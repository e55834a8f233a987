/*
 * Turns selicutil output into license server status and feature usage. InitInternal stores the
 * first configured host and port, and every reported usage carries them. AnalyzeNodeStatus and
 * PreAnalyzeGetUsagePosition decide UP or DOWN from whether an uptime attribute appears; the
 * latter also reads the server time from the first line holding servertime. AnalyzeOutput parses
 * the full XML with SlickEditParser and builds one floating, permanently valid feature per
 * License. It attaches each Checkout to the first License whose product ID it contains, removing
 * that checkout from the parser's list as it goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.SlickEdit
{    
    public class SlickEditAnalyzer : LicenseManagerAnalyzer
    {       
        /// <summary>
        /// These stay at 0 and empty when no LM hosts are configured, and usages are reported with
        /// those values.
        /// </summary>
        protected int _serverPort = 0;
        protected string _serverName = "";

        protected override void InitInternal(ILicenseManagerConfig licenseManagerConfig, AdditionalParams additionalParams)
        {
            base.InitInternal(licenseManagerConfig, additionalParams);

            if (_config.BaseServer.LMHosts != null && _config.BaseServer.LMHosts.Count > 0)
            {
                _serverName = _config.BaseServer.LMHosts[0].Hostname;
                _serverPort = _config.BaseServer.LMHosts[0].Port;
            }
        }

        /// <summary>
        /// Reads the whole status output. Any occurrence of uptime= counts as UP; the attribute's
        /// value is never inspected.
        /// </summary>
        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            var outputStr = statusOutput.OutputStream.ReadToEnd();
            if (!outputStr.Contains("uptime="))
            {
                return LicenseManagerStatus.DOWN;
            }
            else
            {
                return LicenseManagerStatus.UP;
            }
        }

	    /// <summary>
	    /// Scans line by line to the first line holding servertime=" and stops there, leaving the
	    /// stream just after that line. If no line matches it returns false, with the time still
	    /// null and the status untouched.
	    /// </summary>
	    protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
	    {
		    header.RequestTimeUtc = null;

		    string line;
			while ((line = licenseOutput.OutputStream.ReadLine()) != null)
		    {
			    int pos = line.IndexOf("servertime=\"");
			    if (pos > -1)
			    {
					pos += "servertime=\"".Length;

					int endPos = line.IndexOf("\"", pos);
					// Requires at least one character between the quotes. An empty or unterminated
					// value leaves RequestTimeUtc null, but the status and position are still set
					// below.
					if (endPos > pos)
					{
						DateTime requestTimeUtc;
						if (_dateTimeParser.TryParse(line.Substring(pos, endPos - pos), out requestTimeUtc))
						{
							// Converting from the UTC zone keeps the parsed clock time as UTC, in
							// line with the Z suffix in the accepted formats.
							header.RequestTimeUtc = TimeZoneInfo.ConvertTimeToUtc(requestTimeUtc, TimeZoneInfo.Utc);
						}
					}

					header.Status = line.Contains("uptime=\"") ? LicenseManagerStatus.UP : LicenseManagerStatus.DOWN;
					usageBytePosition = licenseOutput.OutputStream.GetPosition();
					return true;
				}
			}

			return false;
	    }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            ILicenseManagerAnalysis analysis = new LicenseManagerAnalysis();
	        analysis.Header.RequestTimeUtc = null;

			SlickEditParser parser = new SlickEditParser();
            parser.Parse(licenseOutput.OutputStream);

            DateTime requestDateTime;
            if (_dateTimeParser.TryParse(parser.Status.ServerTime, out requestDateTime))
            {
                analysis.Header.RequestTimeUtc = TimeZoneInfo.ConvertTimeToUtc(requestDateTime, TimeZoneInfo.Utc);
            }

            // A parse that found no XML markers leaves Licenses empty and lands here. It is
            // reported DOWN, with the message as the status description.
            if(parser.Licenses == null || parser.Licenses.Count == 0)
            {
                string errorDesc = "No features found in LicenseOutput";
                PluginLogger.Instance().Error(errorDesc);

                analysis.Header.Status = LicenseManagerStatus.DOWN;
                analysis.Header.StatusDescription = new OutputState { Message = errorDesc };

                return analysis;
            }

            // Status depends only on a non-empty uptime attribute, not on the license data.
            analysis.Header.Status = !string.IsNullOrEmpty(parser.Status.Uptime) ? LicenseManagerStatus.UP : LicenseManagerStatus.DOWN;

            foreach (var license in parser.Licenses)
            {
                ILicenseManagerFeature lmFeature = new LicenseManagerFeature();

                lmFeature.ActiveLicenses = new List<ILicenseInUse>();
                lmFeature.Vendor = license.Vendor;
                lmFeature.Name = license.ProductID;
                lmFeature.Quantity = license.licenseCount;
                lmFeature.Version = license.Version;
                lmFeature.LicenseType = LicenseTypes.FLOATING;
                lmFeature.ExpirationDates = new List<IExpirationDate>();

                DateTime issueDate;
                var canParseIssueDate = _dateTimeParser.TryParse(license.IssueDate, out issueDate);
                
                // Each feature gets one expiration entry covering its whole quantity at the
                // permanent date. IssuingDate stays null when IssueDate matches no accepted
                // format.
                lmFeature.ExpirationDates.Add(new FeatureExpirationDate 
                    { 
                        ExpirationDate = Tools.PERMANENT_LICENSE_EXPIRATION_DATE, 
                        Quantity = lmFeature.Quantity,
                        IssuingDate = canParseIssueDate == true ? issueDate : new DateTime?()
                    });

                // A checkout matches when its ProductID contains the license ProductID in lower
                // case, compared case-sensitively. Example: license "SE" matches checkout "se_pro"
                // but not checkout "SE". ToList copies the matches so the source list can be
                // changed inside the loop.
                var checkoutsToRemove = parser.Checkouts.Where(c => c.ProductID.Contains(license.ProductID.ToLower())).ToList();
                foreach (var checkout in checkoutsToRemove)
                {
                    // Because matches are removed, each checkout is attached to at most one
                    // license, the first matching one in document order. This holds even when its
                    // start time fails to parse below.
                    parser.Checkouts.Remove(checkout);

                    ILicenseInUse feature = new LicenseUsage();
                    feature.LicenseType = lmFeature.LicenseType;
                    feature.LicenseVersion = lmFeature.Version;
                    feature.ServerName = _serverName;
                    feature.ServerPort = _serverPort;
                    feature.WorkstationName = checkout.Host;
                    // Each checkout counts as one license for the host and user it names.
                    feature.NumOfLicenses = 1;
                    feature.LicenseUser = new User(checkout.User);

                    DateTime startTime;
                    if (!_dateTimeParser.TryParse(checkout.Start, out startTime))
                    {
                        PluginLogger.Instance().WarnFormat("Failed parsing date [{0}], usage for feature[{1}], user[{2}] will not be reported",
                            checkout.Start, lmFeature.Name, checkout.User);

                        continue;
                    }

                    feature.LmStartTime = TimeZoneInfo.ConvertTimeToUtc(startTime, TimeZoneInfo.Utc);
                    lmFeature.ActiveLicenses.Add(feature);

                    if (!string.IsNullOrWhiteSpace(checkout.BorrowExpires))
                    {
                        feature.Borrowed = 1;

                        DateTime featureEnd;
                        if (_dateTimeParser.TryParse(checkout.BorrowExpires, out featureEnd))
                        {
                            featureEnd = TimeZoneInfo.ConvertTimeToUtc(featureEnd, TimeZoneInfo.Utc);
                            // LingerTime is the number of seconds from start to borrow expiry; a
                            // borrow ending two hours after start gives 7200. An unparsable expiry
                            // leaves Borrowed at 1 with LingerTime unset.
                            feature.LingerTime = Convert.ToInt32(featureEnd.Subtract(feature.LmStartTime).TotalSeconds);
                        }
                    }
                    else
                    {
                        feature.Borrowed = 0;
                    }
                }

                analysis.Features.Add(lmFeature);
            }

            return analysis;
        }

        /// <summary>
        /// Accepts seconds with an upper or lower case Z suffix, or minutes only with an upper case
        /// Z. Every date field in this file goes through it.
        /// </summary>
        private readonly CachedDateTimeParser _dateTimeParser = new CachedDateTimeParser(new[] { "yyyy-MM-dd HH:mm:ss'Z'", "yyyy-MM-dd HH:mm:ss'z'", "yyyy-MM-dd HH:mm'Z'" });
    }
}
