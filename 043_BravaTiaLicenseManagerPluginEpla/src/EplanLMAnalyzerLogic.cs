using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;


namespace BravaTia.LicenseManager.Plugin.EplanLM
{
    /// <summary>
    /// Parses the monitor's report into features, bundles and live usage sessions. One instance
    /// keeps the timezone and expiry date between the header pass and the main pass, so the header
    /// must be read first.
    /// </summary>
    class EplanLMAnalyzerLogic
    {
        /// <summary>
        /// Header prefix that marks the expiry date line; the analyzer also searches for it, so
        /// both must keep the same text.
        /// </summary>
        internal static readonly string _validStr = "Valid until:";

        private TimeZoneInfo _timezone;
        private DateTime _expDate;
        private static readonly string _SummaryUsageStr = "SummaryUsage";

        /// <summary>
        /// Takes everything after the first space and parses it as a date. If no format matches,
        /// GetDateFromStr logs and returns the current UTC time instead.
        /// </summary>
        public DateTime GetServerDateTimeFromLine(string line)
        {
            //String example  : "State of used License Tue. 07.08.18 11:56:04"
            var nowPartOfLine = line.Substring(line.IndexOf(' ')).Trim();
            return GetDateFromStr(nowPartOfLine);
        }

        /// <summary>
        /// The first line is read and dropped before the loop, so a section marker on the very
        /// first line is never seen. Each section reader consumes lines until its blank terminator,
        /// and the loop then continues from there.
        /// </summary>
        public ILicenseManagerAnalysis Analyze(StreamReader sr, TimeZoneInfo timezone)
        {
            string line = sr.ReadLine();

            _timezone = timezone;
            ILicenseManagerAnalysis retval = new LicenseManagerAnalysis();
            retval.Header.RequestTimeUtc = null;
            retval.Header.Status = LicenseManagerStatus.OK;
            retval.Header.StatusDescription = new OutputState() { Message = "ok" };
            retval.Features = new List<ILicenseManagerFeature>();
            while (line != null)
            {
                line = sr.ReadLine();
                if (line == null)
                    break;

                // Usage is matched against features that are already in the list. If the usage
                // section comes before the license summaries, every usage line is logged as an
                // unknown module and skipped.
                if (line.Contains("State of used License"))//Usage
                {
                    retval = GetLicensesUsage(retval, sr);
                }
                else if (line.Contains("Summary of license"))//Licenses
                {
                    // Both summary kinds are added to the same feature list, so a name that
                    // appears in both sections gives two features. Usage is applied only to the
                    // first of them.
                    retval = GetLicenses(retval, sr, false);
                }
                else if(line.Contains("Summary of pool source bundle"))//bundles
                {
                    retval = GetLicenses(retval, sr, true);
                }
            }
            return retval;
        }

        /// <summary>
        /// Reads a title line and a header line, then one tab-separated row per feature until a
        /// blank line or end of stream. Every feature gets the expiry date taken from the header
        /// and is recorded as concurrent.
        /// </summary>
        private ILicenseManagerAnalysis GetLicenses(ILicenseManagerAnalysis retval, StreamReader sr, bool isDefault)
        {
            var idxDiff = 0;
            //read header line
            var line = sr.ReadLine();
            //read headers'
            line = sr.ReadLine();
            while (!String.IsNullOrEmpty(line))
            {
                var fields = line.Split("\t".ToCharArray());
                // Bundle rows are shifted one column left, so for example Name is read from
                // fields[1] instead of fields[2].
                if (isDefault)
                {
                    //there is two "group" and "vendor key" fields missing in the log *bundles) vs the usage section
                    idxDiff = -1;
                }
                LicenseManagerFeature feature = new LicenseManagerFeature();
                feature.Name = fields[2+idxDiff];//"Name"
                feature.Vendor = "EPLAN";

                //:"Quantity"
                feature.Quantity = GetIntFromStr(fields[3+idxDiff]);
                //:"Inc. borrowed"
                feature.NumberOfLicensesInUse = GetIntFromStr(fields[4+idxDiff]);
                feature.ExpirationDates = new List<IExpirationDate>();
                feature.ExpirationDates.Add(new FeatureExpirationDate()
                {
                    ExpirationDate = _expDate,
                    Quantity = feature.Quantity
                });

                feature.LicenseType = LicenseTypes.Concurrent;
                retval.Features.Add(feature);
                line = sr.ReadLine();
            }
            return retval;
        }

        /// <summary>
        /// Replays the usage entries in date order. Each entry's quantity column is treated as a
        /// delta against the running total, and sessions are opened, extended or closed to match.
        /// </summary>
        private ILicenseManagerAnalysis GetLicensesUsage(ILicenseManagerAnalysis retval, StreamReader sr)
        {
            int newUsage;

            foreach (ModuleEntryLine entryLine in ReadOutputFileOrderTime(sr))
            {
                var fields = entryLine.line.Split("\t".ToCharArray());
                /*EXAMPLE for usage line
                 * 
               Kind of usage	Status	Client name	Client number	Date	Time	State	Op	Quantity	IP	Endpoint	Product name	Roctype	Roc type text	Remarks	Current end user name	Inc. borrowed	Borrow days left	System time	
               License	OK	<user>@<host>/102		20.01.20	11:44:46	TAKE	HTAKE	99	<ip>	<workstation>	INGENEUR 3D PROFESSIONAL	5200056	ec7316606bbece9af277ccb15f0da36230aeb01d		1		10	20.01.20 17:44:35
                 */
                newUsage = GetIntFromStr(fields[8]);
                // The usage line's "Roc type text" column, at index 13, is matched against the
                // feature Name column of the summaries.
                var featureName = fields[13];

                var currentFeature = retval.Features.Where(x => x.Name == featureName).FirstOrDefault();
                if (currentFeature == null || String.IsNullOrEmpty(currentFeature.Name))
                {
                    PluginLogger.Instance().Error("Found usage for doesn't exist module, Skip the line =" + entryLine.line);
                    continue;
                }
                //this currentUsage int is the total usage of from the license file +-  diff
                var currentUsage = currentFeature.NumberOfLicensesInUse - newUsage;

                //the server sends diff between queries, but BravaTia is expecting a full result
                currentFeature.NumberOfLicensesInUse = newUsage;

                //quantity sometimes updates - so usage may be 100% but usage is less than quantity
                currentFeature.Quantity = GetIntFromStr(fields[7]);

                // The fields passed on are the raw usage columns, so UpdateUsage and AddNewUsage
                // index this same layout.
                UpdateUsage(currentFeature, fields, currentUsage, entryLine);
            }
            return retval;
        }

        //from testing and prior knowledge the EPLANLM has unordered time entries reading can break the flow and produce a wrong result
        private IOrderedEnumerable<ModuleEntryLine> ReadOutputFileOrderTime(StreamReader sr)
        {
            List<ModuleEntryLine> entryLinesList = new List<ModuleEntryLine>();

            string line = sr.ReadLine();
            //header
            line = sr.ReadLine();
            // Stops at the first blank line or at end of stream, which leaves the reader
            // positioned on the next section.
            while (!String.IsNullOrEmpty(line))
            {
                var fields = line.Split("\t".ToCharArray());
                //we just care about OK entries so skip this line
                if (!fields[6].ToLower().Contains("ok"))
                {
                    line = sr.ReadLine();
                    continue;
                }

                ModuleEntryLine moduleLine = new ModuleEntryLine();
                // The Date column has only a day, with no time, so entries from the same day keep
                // their file order because OrderBy is stable.
                moduleLine.date = GetDateFromStr(fields[4]);
                moduleLine.line = line;
                entryLinesList.Add(moduleLine);
                line = sr.ReadLine();
            }
            return entryLinesList.OrderBy(x => x.date);
        }

        private class ModuleEntryLine
        {
            public DateTime date;
            public String line;
        }

        /// <summary>
        /// Finds a session with the same handle that matches on user, IP or workstation, and adds
        /// the delta to it. A session whose count falls to 0 or below is removed, and when no
        /// session matches a new one is created.
        /// </summary>
        private void UpdateUsage(ILicenseManagerFeature feature, string[] featureFields, int usageQuantity, ModuleEntryLine featurePair)
        {
            if (feature.ActiveLicenses == null)
            {
                AddNewUsage(feature, featureFields, usageQuantity, featurePair);
                return;
            }
            // This cast requires ActiveLicenses to be a List, which AddNewUsage guarantees when it
            // creates the collection.
            List<ILicenseInUse> usages = (List<ILicenseInUse>)feature.ActiveLicenses;
            var handle = GetIntFromStr(featureFields[1]);
            // The summary bookkeeping records have no IP or workstation set, so the username test
            // has to come first. Otherwise the Equals calls below would run against them.
            var findUsage = usages.FindAll(x => !x.LicenseUser.UserName.Equals(_SummaryUsageStr) && 
                (x.LicenseUser.UserName.Equals(featureFields[0]) || x.IP.Equals(featureFields[2]) || x.WorkstationName.Equals(featureFields[3])) && x.Handle == handle);
            if(findUsage.Count() > 1)
            {
                //this should't be possible, only one feature and bundle and id
                PluginLogger.Instance().Error("Bug, there are more than 1 usage saved for the current user, module, bundle and ID -(" + featurePair.line + "), consider only first ");
            }
            else if(findUsage.Count() == 0)
            {
                AddNewUsage(feature, featureFields, usageQuantity, featurePair);
                return;
            }
            var currentUsage = findUsage.First();

            currentUsage.NumOfLicenses += usageQuantity;
            //remove usage since it closed
            if (currentUsage.NumOfLicenses <= 0)
            {
                feature.ActiveLicenses.Remove(currentUsage);
                return;
            }

            //update logic: update the borrowed value for remaining usages
            currentUsage.Borrowed = GetIntFromStr(featureFields[10]);
        }

        /// <summary>
        /// A zero delta never creates a session. Each new session is paired with a "SummaryUsage"
        /// record that carries the same count.
        /// </summary>
        private void AddNewUsage(ILicenseManagerFeature currentFeature, string[] featureFields, int usageQuantity, ModuleEntryLine featurePair)
        {
            if (usageQuantity == 0)
            {
                PluginLogger.Instance().Error("License usage is 0, Skip the line =" + featurePair.line);
                return;
            }

            if (currentFeature.ActiveLicenses == null)
            {
                currentFeature.ActiveLicenses = new List<ILicenseInUse>();
            }
            ILicenseInUse usage = new LicenseUsage();

            usage.LicenseType = currentFeature.LicenseType;
            //U42@HOST42/102

            var user = featureFields[0].Split(new char[] { '@'});

            // Keeps the part before '@', so "U42@HOST42/102" becomes user "U42".
            usage.LicenseUser = new Common.User(user[0].Trim()) as IUser;
            usage.Password = "";
            usage.Handle = GetIntFromStr(featureFields[1]);
            usage.IP = featureFields[2];
            usage.WorkstationName = featureFields[3];

            usage.LmStartTime = featurePair.date;

            //since EPLANLM server demands just one usage and sends positive and negative integer reducing it we add it
            usage.NumOfLicenses = usageQuantity;
            usage.Borrowed = GetIntFromStr(featureFields[10]);

            //To be on the safe side, make a subtraction record for BravaTia event history
            LicenseUsage subtractRecord = new LicenseUsage();

            //Extract usage subtraction
            subtractRecord.LicenseUser = new Common.User(_SummaryUsageStr) as IUser;
            subtractRecord.Borrowed = usage.Borrowed;
            subtractRecord.NumOfLicenses = usage.NumOfLicenses;
            subtractRecord.Password = "";

            //Must be applied before the add since the add function ASC order. 
            currentFeature.ActiveLicenses.Add(subtractRecord);
            currentFeature.ActiveLicenses.Add(usage);
        }

        /// <summary>
        /// Returns -1 on unparsable input, and TryParse then resets the value to 0. Callers get 0
        /// for any bad number and never an exception.
        /// </summary>
        private int GetIntFromStr(string strInt)
        {
            var retval = -1;
            try
            {
                var success = int.TryParse(strInt, out retval);
            }
            catch(Exception e)
            {
                PluginLogger.Instance().Error("can't convert the string " + strInt + " to integer", e);
            }
            return retval;
        }

        /// <summary>
        /// Falls back to DateTime.UtcNow when no format matches, so a malformed date appears as the
        /// current time rather than as an error.
        /// </summary>
        private DateTime GetDateFromStr(string dateString)
        {
            DateTime retval = DateTime.UtcNow;
            try
            {
                CultureInfo enUs = CultureInfo.InvariantCulture;
                //14.08.18 10:58:24
                var supportedFormats = new[]
                {
                    "dd.MM.yy HH:mm:ss",//License usage and license manager date
                    "dd.MMMM yyyy HH:mm:ss",//license file valid date
                    "dd.MMMM yyyy"//license file valid date 
                };
                // InvariantCulture means the month names in the "MMMM" formats must be English.
                retval = DateTime.ParseExact(dateString, supportedFormats, enUs, DateTimeStyles.None);
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("Failed to parse EplanLM date :[" + dateString + "]", e);
            }
            return retval;
        }

        /// <summary>
        /// idx is the position of _validStr in the line. The text after the label, for example "
        /// 16.09.2018", is parsed later, and its leading space must be accepted by the date
        /// formats.
        /// </summary>
        public void FetchExpirationDate(string line, int idx)
        {
            //"Valid until: 16.09.2018
            var dateStr = line.Substring(idx + _validStr.Length).Trim();
            _expDate = GetDateFromStr(dateStr);
        }
    }
}
