/*
 * Parses the text Licman prints for licences and their usage into one analysis. Analyze scans line
 * by line. A licence header hands the reader to GetLicenses, which turns each block of "name :
 * value" lines into a feature and keeps the one with the latest start date per product key and
 * serial through HandleDuplicates. The usage table header hands the reader to GetLicensesUsage,
 * which attaches sessions to the features already found. Both helpers consume lines from the same
 * StreamReader, so Analyze resumes after whatever they read. Dates are parsed with invariant
 * culture and shifted to UTC with the zone Analyze stores in _timezone, so Analyze must run before
 * any helper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Licman
{
    class LicmanAnalyzerLogic
    {
        /// <summary>
        /// Matched with Contains, so the marker can sit anywhere on a line, but only where
        /// "License" is followed by exactly these three spaces.
        /// </summary>
        static readonly string _licenseStr = "License   ";
        /// <summary>
        /// The usage table header must appear with exactly this text and spacing, since Contains
        /// compares the whole string.
        /// </summary>
        static readonly string _usageStr = "Date     Time     User          Key   Userid   Procid Seq Serial          Client/Server";
        /// <summary>
        /// Set by Analyze and read by ConvertTimeToUtc; it stays null until the first Analyze call.
        /// </summary>
        TimeZoneInfo _timezone;

	    public ILicenseManagerAnalysis Analyze(LicenseOutput licenseOutput, TimeZoneInfo timezone)
	    {
	        _timezone = timezone;

			StreamReader sr = licenseOutput.OutputStream;
            // This first line only gets the loop started: the body reads again before testing, so
            // the output's first line is never matched against either header.
            string line = sr.ReadLine();
            ILicenseManagerAnalysis retval = new LicenseManagerAnalysis();
            retval.Header.RequestTimeUtc = null;
            // Starts as UP with message "ok"; only an empty feature list changes the status
            // afterwards.
            retval.Header.Status = LicenseManagerStatus.UP;
            retval.Header.StatusDescription = new OutputState { Message = "ok" };
            retval.Features = new List<ILicenseManagerFeature>();

			bool foundLicense = false;
            while (line != null)
            {
                line = sr.ReadLine();
                if (line == null) break;
                if (line.Contains(_licenseStr))
                {
                    // GetLicenses returns once the line after a block's closing blank is itself
                    // blank or missing, so scanning continues after those lines.
                    retval = GetLicenses(retval, sr, line);
                    foundLicense = true;
                }
                else if (line.Contains(_usageStr))
                {
                    // Usage rows can only attach to licences parsed earlier in the stream; rows
                    // whose key matches no feature are logged and skipped.
                    retval = GetLicensesUsage(retval, sr, licenseOutput.HostSynonyms);                    
                }
            }

            if(!foundLicense)
            {
                // Only a warning: parsing still completes and the feature count below decides the
                // status.
                PluginLogger.Instance().WarnFormat("The Licman output file doesn't contain lines begins with '{0}', may be wrong format file", _licenseStr);
            }

			if (retval.Features.Count==0)
			{
				// With no features the server is reported DOWN, whatever the usage section held.
				retval.Header.Status = LicenseManagerStatus.DOWN;

				PluginLogger.Instance().WarnFormat("Failed to find any license in the current output file, put Server Status to UNKNOWN");
			}

            return retval;
        }

        /// <summary>
        /// Reads one or more licence blocks, starting at the header line already in curLine. For
        /// each block the line after the header is skipped, then "name : value" lines are read up
        /// to a blank line. After that blank one more line is read: a non-blank line is taken as
        /// the next block's header, while a blank or missing one ends the method. Each block yields
        /// one feature, which is passed to HandleDuplicates.
        /// </summary>
        ILicenseManagerAnalysis GetLicenses(ILicenseManagerAnalysis retval, StreamReader sr, string curLine)
        {
            // example
            //License   	-------------------------------------------------------------------------
            //	Product key	: SOLIDWORKS
            //	Product version	: 2018.0
            //	Serial information	: 
            //	Number of Licenses	: 1
            //	Type of license	: Node locked
            //	Start date of license	: 01-Oct-2017 
            //	End date of license	: 04-Sep-2018
            //	Comment field 1	: 
            //	Comment field 2	: 
            //	In use		: 0
            //-------------------------------------------------------------------------
            string line = curLine;
            
            for (; !string.IsNullOrEmpty(line); line = sr.ReadLine())
            {   
                line = sr.ReadLine(); // empty line
                line = sr.ReadLine();
                var splitted = line.Split("\t".ToCharArray());

                LicenseManagerFeature feature = new LicenseManagerFeature();
                FeatureExpirationDate featExpDate = new FeatureExpirationDate();
                
                while (!string.IsNullOrEmpty(line))
                {
                    // Trimming drops the leading tab so field names match from their first
                    // character, e.g. "\tIn use\t\t: 0" becomes "In use\t\t: 0", which splits into
                    // "In use\t\t" and " 0".
                    line = line.Trim();
                    var spl = line.Split(":".ToCharArray());
                    // Lines without a colon, such as the dashed separator, are logged and skipped
                    // without ending the block; only a blank or missing line ends it.
                    if (spl.Length < 2)
                    {                        
                        PluginLogger.Instance().ErrorFormat("The line ({0}) doesn't contain ':', skip this line", line);
                        line = sr.ReadLine();
                        continue;
                    }

                    // Only the text between the first and second colon is kept, so a value that
                    // itself holds a colon is cut there.
                    spl[1] = spl[1].Trim();

                    if (spl[0].StartsWith("Product key", StringComparison.OrdinalIgnoreCase))
                    {
                        feature.Name = spl[1];
                    }
                    else if (spl[0].StartsWith("Number of Licenses", StringComparison.OrdinalIgnoreCase))
                    {
                        // Contains is case-sensitive, so only a lowercase "unlimited" or any "*"
                        // gives -99; every other value goes through GetIntFromStr.
                        if(spl[1].Contains("*") || spl[1].Contains("unlimited"))
                        {
                            feature.Quantity = -99;
                        }
                        else
                        {
                            feature.Quantity = GetIntFromStr(spl[1]);
                        }

                        // The expiration entry carries the same count as the feature, including
                        // -99.
                        featExpDate.Quantity = feature.Quantity;
                    }
                    else if (spl[0].StartsWith("In use", StringComparison.OrdinalIgnoreCase))
                    {
                        feature.NumberOfLicensesInUse = GetIntFromStr(spl[1]);
                    }
                    else if (spl[0].StartsWith("Type ", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only values starting with FLOATING, in any letter case, count as network
                        // licences; "Node locked" and any other text become node-locked.
                        if (spl[1].StartsWith("FLOATING", StringComparison.OrdinalIgnoreCase))
                        {
                            feature.LicenseType = LicenseTypes.Network;
                        }
                        else // other types where client with server
                        {
                            feature.LicenseType = LicenseTypes.NodeLocked;
                        }
                    }
                    else if (spl[0].StartsWith("Start date ", StringComparison.OrdinalIgnoreCase))
                    {
                        // A start date such as "01-Oct-2017" is read with invariant month names
                        // and shifted from the configured zone to UTC.
                        featExpDate.IssuingDate = ConvertTimeToUtc(GetDateFromStr(spl[1], "dd-MMM-yyyy"));
                    }
                    else if (spl[0].StartsWith("End date ", StringComparison.OrdinalIgnoreCase))
                    {
                        // The end date is not shifted to UTC; it only goes through
                        // PluginTools.FixExpirationDate.
                        featExpDate.ExpirationDate = GetDateFromStr(spl[1], "dd-MMM-yyyy");
                        if(featExpDate.ExpirationDate.HasValue)
                        {
                            featExpDate.ExpirationDate = BravaTia.LicenseManager.Plugin.Common.PluginTools.FixExpirationDate(featExpDate.ExpirationDate.Value);
                        }
                    }
                    else if (spl[0].StartsWith("Serial information", StringComparison.OrdinalIgnoreCase))
                    {
                        // The serial becomes AdditionalKey, which together with the product key
                        // identifies a licence in HandleDuplicates.
                        feature.AdditionalKey = spl[1];
                    }
                    else if (spl[0].StartsWith("Version information", StringComparison.OrdinalIgnoreCase))
                    {
                        feature.Version = spl[1];
                    }
                    else if (spl[0].StartsWith("Comment ", StringComparison.OrdinalIgnoreCase))
                    {
                    }
                    else if (spl[0].StartsWith("Server name", StringComparison.OrdinalIgnoreCase))
                    {
                    }
                    else if (spl[0].StartsWith("Server address", StringComparison.OrdinalIgnoreCase))
                    {
                    }

                    // Every branch, including the comment and server lines that are recognised but
                    // not stored and any unknown name, moves on to the next line here.
                    line = sr.ReadLine();
                }

                // Called once per block, even when the block held no recognised field.
                HandleDuplicates(retval, feature, featExpDate);
            }

            return retval;
        }


        /// <summary>
        /// Keeps one feature per product key and serial, preferring the later start date. Example:
        /// a stored entry starting 01-Oct-2017 and a new one starting 01-Jan-2018, so the stored
        /// entry is removed and the new one added; in reverse order the new one is dropped. With
        /// equal start dates neither counts as newer, so the block read later replaces the earlier
        /// one.
        /// </summary>
        void HandleDuplicates(ILicenseManagerAnalysis retval, LicenseManagerFeature feature, FeatureExpirationDate featExpDate)
        {
            // Compares Name and AdditionalKey with string.Equals, so a null name or serial
            // matches only another null.
            var foundFeatures = retval.Features.ToList().FindAll(x => string.Equals(x.Name, feature.Name) && string.Equals(x.AdditionalKey, feature.AdditionalKey));
            if(foundFeatures.Count > 0)
            {
                // Every stored feature got exactly one expiration entry below, so First() reads
                // its start date.
                var newerExists = foundFeatures.Count(x => x.ExpirationDates.First().IssuingDate > featExpDate.IssuingDate);
                if(newerExists > 1)
                {
                    PluginLogger.Instance().ErrorFormat("The are more than 1 License saved for key={0} and serial={1}, this is BUG, CHECK IT! Get 1 and ignore others", feature.Name, feature.AdditionalKey);
                }

                if(newerExists > 0)
                {
                    PluginLogger.Instance().DebugFormat("The are newer License for key={0} and serial={1}, so ignore the current (with Start Date({2}) ", feature.Name, feature.AdditionalKey, featExpDate.IssuingDate.ToString());
                    return;
                }

                // remove the old features
                PluginLogger.Instance().DebugFormat("The are older License for key={0} and serial={1}, so remove them ", feature.Name, feature.AdditionalKey);
                // ToList collects the matches first, so Features can be changed while they are
                // removed.
                foreach (var found in retval.Features.Where(x => string.Equals(x.Name, feature.Name) && string.Equals(x.AdditionalKey, feature.AdditionalKey)).ToList())
                {
                    retval.Features.Remove(found);
                }
            }

            // Vendor and the single expiration entry are set only on features that are kept.
            feature.Vendor = "LICMAN";
            feature.ExpirationDates = new List<IExpirationDate>();
            feature.ExpirationDates.Add(featExpDate);
            retval.Features.Add(feature);
        }

        /// <summary>
        /// Reads usage rows until a blank or missing line, working on a list copy that holds the
        /// same feature objects, so sessions added to them show in retval. Each row is split on
        /// runs of spaces into columns 0 to 8 as in the header (date, time, user, key, userid,
        /// procid, seq, serial, client/server), so a user name holding a space would shift every
        /// later column. A Seq 0 row creates a session; a later row for the same key and Procid
        /// only updates that session's server.
        /// </summary>
        ILicenseManagerAnalysis GetLicensesUsage(ILicenseManagerAnalysis retval, StreamReader sr, List<string> hostSynonyms)
        {
            // example
            //Date       Time       User        Key  Userid   Procid Seq  Serial          Client/Server
            var features = retval.Features.ToList().Cast<LicenseManagerFeature>().ToList();
            string line;
            while (!string.IsNullOrEmpty(line = sr.ReadLine()))
            {
                var splitted = line.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // Follow-up rows (Seq other than 0) need hostSynonyms for the server lookup below,
                // so without synonyms they are skipped.
                if (!splitted[6].Equals("0") && hostSynonyms == null) // when there is only 1 lic, "Broker" can be empty
                {
                    PluginLogger.Instance().DebugFormat("No Hosts Info (probably works without Broker), skip record (line {0}) where Seq > 0", line);
                    continue;
                }
                // Splits on the slash character and drops empty parts, so "ws01//srv01" gives
                // "ws01" then "srv01": workstation, then server.
                var clientServ = splitted[8].Split("//".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // A Procid that is not a number becomes 0 (see GetIntFromStr) and is matched as 0.
                var procID = GetIntFromStr(splitted[5]);

                // The key column is compared exactly, case included, with feature names; the first
                // match is used.
                var feature =  features.Find(x => splitted[3].Equals(x.Name));
                if (!splitted[6].Equals("0"))  // usage is always with seq. 0, next ones stand for same license and prints to next line only the client and server field that might differ from the Seq. 0 entry.
                {
                    if (feature == null)
                    {
                        PluginLogger.Instance().Error("Found usage for non existing license, skip the line =" + line);
                        continue;
                    }

                    // Sessions are matched by Procid, stored as Handle when the Seq 0 row was
                    // read.
                    var usages = feature.ActiveLicenses.ToList().FindAll(x => x.Handle == procID);
                    if(usages.Count > 1)
                    {
                        PluginLogger.Instance().ErrorFormat("The are more than 1 usage saved for key={0} and Procid={1}, this is bug, get 1 and ignore others", splitted[3], splitted[5]);
                    }
                    else if(usages.Count < 1)
                    {
                        PluginLogger.Instance().ErrorFormat("The are NO usage saved for key={0} and Procid={1}, this is bug!! should be already saved with Seq = 0", splitted[3], splitted[5]);
                        continue;
                    }

                    PluginLogger.Instance().DebugFormat("The usage for key={0} and Procid={1} already exists, so it's triad, update server name for master if it's required", splitted[3], splitted[5]);

                    // The server from this row is kept only when it equals one of the host
                    // synonyms; otherwise the session keeps the server from its Seq 0 row.
                    var server = hostSynonyms.Find(x => x == clientServ[1]);

                    if(!string.IsNullOrEmpty(server))
                    {
                        // With several matching sessions only the first is updated.
                        usages.First().ServerName = server;
                    }
                }
                else
                {
                    var usage = new LicenseUsage();
                    usage.LicenseUser = new Common.User(splitted[2].Trim());
                    usage.Handle = procID;
                    usage.WorkstationName = clientServ[0];
                    usage.ServerName = clientServ[1];
                    // The first 17 characters hold the date and time, e.g. "01/10/17 09:30:00",
                    // read day first with a two-digit year, then shifted to UTC.
                    DateTime date = GetDateFromStr(line.Substring(0, 17), "dd/MM/yy HH:mm:ss");
                    usage.LmStartTime = ConvertTimeToUtc(date);
                    usage.NumOfLicenses = 1;
                    usage.Borrowed = 0;
                    usage.Password = splitted[7];
                    // The session is built before this check and discarded when no named feature
                    // matches the key.
                    if(feature == null || string.IsNullOrEmpty(feature.Name))
                    {
                        PluginLogger.Instance().Error("Found usage for non existing license, skip the line =" + line);
                        continue;
                    }

                    // Licence type and version come from the matched licence, not from the row.
                    usage.LicenseType = feature.LicenseType;
                    usage.LicenseVersion = feature.Version;
                    feature.ActiveLicenses.Add(usage);
                }
            }

			return retval;
        }

        /// <summary>
        /// Returns the parsed number, or 0 for text that is not an integer, because TryParse writes
        /// 0 to its out value on failure.
        /// </summary>
        int GetIntFromStr(string strInt)
        {
            int retval = -1;
            try
            {
                int.TryParse(strInt, out retval);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("can't convert the string " + strInt + " to integer", ex);
            }

            return retval;
        }

        /// <summary>
        /// On a parse failure the error is logged and the current UTC time is returned instead, so
        /// callers always get a date.
        /// </summary>
        DateTime GetDateFromStr(string dateString, string format)
        {
            DateTime retVal = DateTime.UtcNow;

            try
            {
                CultureInfo provider = CultureInfo.InvariantCulture;
                retVal = DateTime.ParseExact(dateString, format, provider, DateTimeStyles.None);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().ErrorFormat("Failed to parse Licman date :[{0}] with format [{1}]", dateString, format, ex);
            }

            return retVal;
        }

        /// <summary>
        /// Treats the date as wall time in _timezone. If the conversion throws, as it does for a
        /// null zone or a time that falls in a daylight-saving gap, the current UTC time is
        /// returned.
        /// </summary>
        DateTime ConvertTimeToUtc(DateTime date)
        {
            DateTime retVal = DateTime.UtcNow;

            try
            {
                retVal = TimeZoneInfo.ConvertTimeToUtc(date, _timezone);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().ErrorFormat("Failed to Convert Time To Utc {0}", date.ToString(), ex);
            }

            return retVal;
        }

        /// <summary>
        /// Reports UP for any input; the status output is not read.
        /// </summary>
        internal LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            return LicenseManagerStatus.UP;
        }
    }
}
