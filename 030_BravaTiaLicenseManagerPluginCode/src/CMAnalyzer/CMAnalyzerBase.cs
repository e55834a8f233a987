/*
 * Parses a license tool's text output into license manager analysis objects; concrete analyzers
 * override Analyze and call these helpers in sequence. One path reads a borrow listing:
 * AnalyzeTransferList cuts it into per-serial blocks, ReadSerialVendorProducts cuts each block
 * into FirmCode and ProductCode blocks, and ReadFeature and ReadHistory read fixed line positions
 * into borrow records, which AddBorrowed later attaches as in-use entries. Other helpers build
 * features and their in-use records line by line. AnalyzeXFile then adds expiration dates, product
 * names and a FirmCode-to-vendor-name map, which ReplaceVendorAccordingToMapping applies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using SeltaNo.Shared;

namespace BravaTia.LicenseManager.Plugin.CodeMeter.CMAnalyzer
{
	public abstract class CMAnalyzerBase
    { 
	    protected readonly string XFileSection = "List all locally connected CmContainers";
        /// <summary>
        /// Ends the container section read by AnalyzeXFile, e.g. "Result: 2 CmContainer".
        /// </summary>
        protected static readonly Regex XFileSectionEnd = new Regex(@"Result: (\d+) CmContainer");
        
        protected readonly string ProductParameter1 = "Contains: Product Item Text";
        protected readonly string ProductParameter2 = "Product Item Text";

        protected readonly string FeatureQuantity = "User=";
        protected readonly string VendorFcParameter = "* FC=";
        protected readonly string FeatureNamePcParameter = "* PC=";
        protected readonly string ProductValue = "Value:    '";

        protected readonly string Create = string.Format("Create");
        /// <summary>
        /// Group 1 is the whole date and groups 2 to 7 are year, month, day, hour, minute and
        /// second, which is the numbering SetStartTime relies on when this regex is passed to it.
        /// </summary>
        protected Regex RegCreate = new Regex(@"((\w{4})-(\w{2})-(\w{2}))\s*(\w{2}):(\w{2}):(\w{2})");
      
        protected readonly string SerialParameter = "- CmContainer with Serial Number";
        /// <summary>
        /// Groups 1 and 2 are the two halves of the serial, and groups 3 and 4 are the FC and PC
        /// numbers that GetManagerFeature reads as vendor and feature name.
        /// </summary>
        protected Regex RegFeature = new Regex(@"Serial: (\d+)-(\d+)\s*FC:PC\s*(\d+):(\d+)");
      
        /// <summary>
        /// Groups are 1 User, 2 Station, 3 Used, 4 Free and 5 Total; GetFeatureQuantity reads group
        /// 5 as quantity and group 3 as licenses in use.
        /// </summary>
        protected Regex RegLicenseCount = new Regex(@"\s*User=\s*(\w*)\s* NoUser=\s*\w*\s*Excl=\s*\w*\s*Station=\s*(\w*)\s*Used=\s*(\w*)\s*Free=\s*(\w*)\s*Total=\s*(\w*)");
        
        protected Regex RegWorkstation = new Regex(@"Client address: (?<IP>.*)");
		
		/// <summary>
		/// Product read from the borrow listing; Version holds the container serial, Total the
		/// count available for borrowing and TotalBorrowed the count already borrowed.
		/// </summary>
		protected class TransferFeature
		{
			public string Name { get; set; }
      
			public string Vendor { get; set; }
      
			public string Version { get; set; }
      
			public int Total { get; set; }
      
			public int TotalBorrowed { get; set; }
      
			public List<BorrowInfo> Borrows { get; set; }
      
			public override string ToString()
			{
				return string.Format("Name: {0} Vendor: {1} NoOTotalfBorrowed: {2} TotalBorrowed: {3}"
					, Name
					, Vendor
					, Total
					, TotalBorrowed);
			}
		}
    
		/// <summary>
		/// A single active borrow: start and end times taken from the history text, license count
		/// and the borrowing host's serial.
		/// </summary>
		protected class BorrowInfo
		{
			public DateTime Start { get; set; }
      
			public DateTime End { get; set; }
      
			public int NoOfBorrowed { get; set; }
      
			public string Workstation { get; set; }
      
			public override string ToString()
			{
				return string.Format("Start: {0} End: {1} NoOfBorrowed: {2} Workstation: {3}"
					, Start
					, End
					, NoOfBorrowed
					, Workstation);
			}
		}

		protected static readonly Regex VendorName = new Regex(@"( *)Name: ([A-Za-z ]+)");
		protected static readonly Regex REG_QUANTITY = new Regex(@"License Quantity:\s*(?<quantity>\d+),\s*Network Mode:");
		/// <summary>
		/// Marks a new container block in the borrow listing, e.g. "3-1234567 :" yields serial
		/// "3-1234567".
		/// </summary>
		protected static readonly Regex RegSerial = new Regex(@"(?<serial>\d+-\d+)\s*:");
		protected static readonly Regex RegFirmcodeVendor = new Regex(@"FirmCode (?<vendor>\d+)\s*");
		/// <summary>
		/// Captures the product code, ref, id and status, e.g. "ProductCode 700 (ref 1) (id abc) -
		/// ok"; only feature_name is used afterwards.
		/// </summary>
		protected static readonly Regex RegProductcodeFeature = new Regex(@"ProductCode\s*(?<feature_name>\d+)\s*\(ref\s*(?<ref>[\d|x]+)\)\s*\(id\s*(?<id>\S+)\)\s*-\s*(?<status>\S+)");
		/// <summary>
		/// Reads counts such as "- 2 licenses already borrowed, out of 5 available for borrowing"
		/// into borrowed=2 and total=5.
		/// </summary>
		protected static readonly Regex RegBorrowTotalInfo = new Regex(@"-\s*(?<borrowed>\d+)\s*licenses\s*already\s*borrowed,\s*out\s*of\s*(?<total>\d+)\s*available\s*for\s*borrowing");
		protected static readonly Regex RegBorrowDate = new Regex(@"\[(?<ordinal>\d+)\]\s*(?<date>(?<year>\w{4})-(?<month>\w{2})-(?<day>\w{2}))\s*(?<hour>\w{2}):(?<minute>\w{2}):(?<second>\w{2})\s*\(UTC\)");
		/// <summary>
		/// Reads e.g. "Lend 2 licenses to 3-1234567 until ... (UTC)": the count, the host serial
		/// and the end time.
		/// </summary>
		protected static readonly Regex LendLicense = new Regex(@"Lend\s*(?<no_of_borrowed>\d+)\slicenses?([a-z]*)\s*to\s*(?<borrow_host>\d+-\d+)\s*until\s*(?<date>(?<year>\w{4})-(?<month>\w{2})-(?<day>\w{2}))\s*(?<hour>\w{2}):(?<minute>\w{2}):(?<second>\w{2})\s*\(UTC\)");
		protected static readonly Regex BorrowStatus = new Regex(@"Status: (?<status>[a-z]+)");

		protected const string Active = "active";

		/// <summary>
		/// A new Regex is built on every access, and a derived class can override it to match a
		/// different expiration line format.
		/// </summary>
		protected virtual Regex REG_EXPIRATION_DATE => new Regex(@"Expiration Date:\s*(?<date>(?<year>\w{4})-(?<month>\w{2})-(?<day>\w{2}))\s*(?<hour>\w{2}):(?<minute>\w{2}):(?<second>\w{2})\s*\(UTC\)");

		public abstract ILicenseManagerAnalysis Analyze(StreamReader sr, TimeZoneInfo timezone);
		
		/// <summary>
		/// Returns null when the stream ends before the scan finds a blank line, and an empty list
		/// when nothing usable follows it.
		/// </summary>
		protected List<TransferFeature> AnalyzeTransferList(StreamReader sr)
		{
			var line = sr.ReadLine();
			// Skips header lines until the first blank or whitespace-only line.
			while (!line.IsNullOrWhiteSpace())
				line = sr.ReadLine();

			if (line == null)
				return null;
			
			var transferFeatures = new List<TransferFeature>();
			List<string> serialLines = null;
			string serial = null;
			// Each line is trimmed, so later index and StartsWith checks in ReadFeature see text
			// without indentation.
			while ((line = sr.ReadLine()?.Trim()) != null)
			{
				var match = RegSerial.Match(line);
				if (match.Success)
				{
					// handle
					if (serialLines.IsNullOrEmpty() == false)
					{
						var transferFeat = ReadSerialVendorProducts(serialLines, serial);
						if (transferFeat.IsNullOrEmpty() == false)
							transferFeatures.AddRange(transferFeat);
					}
					serial = match.Groups["serial"].Value;
					serialLines = new List<string>();
				}
				else
				{
					serialLines?.Add(line);
				}
			}
			
			// Flushes the last block, which no following serial line closed.
			if (serialLines.IsNullOrEmpty() == false)
			{
				var transferFeat = ReadSerialVendorProducts(serialLines, serial);
				if (transferFeat.IsNullOrEmpty() == false)
					transferFeatures.AddRange(transferFeat);
			}
			
			return transferFeatures;
		}
		
		/// <summary>
		/// The version argument is the container serial, so every TransferFeature from this block
		/// carries the serial as its Version, which is how AddBorrowed matches them to analysis
		/// features.
		/// </summary>
		protected List<TransferFeature> ReadSerialVendorProducts(List<string> serialLines, string version)
		{
			var transferFeatures = new List<TransferFeature>();
			string vendor = null, productName = null;
			List<string> featureLines = null;
			foreach (var line in serialLines)
			{
				var match = RegFirmcodeVendor.Match(line);
				if (match.Success)
				{
					// A FirmCode line closes any open product block and resets featureLines, so
					// lines up to the next ProductCode line are ignored.
					if (featureLines.IsNullOrEmpty() == false)
					{
						var tFeat = ReadFeature(featureLines, productName, vendor, version);
						if (tFeat != null)
							transferFeatures.Add(tFeat);
					}
					featureLines = null;
					vendor = match.Groups["vendor"].Value;
				}
				else
				{
					match = RegProductcodeFeature.Match(line);
					if (match.Success)
					{
						// A ProductCode line closes the previous product and starts collecting
						// lines for the new one; the ProductCode line itself is not part of
						// featureLines.
						if (featureLines.IsNullOrEmpty() == false)
						{
							var tFeat = ReadFeature(featureLines, productName, vendor, version);
							if (tFeat != null)
								transferFeatures.Add(tFeat);
						}
						productName = match.Groups["feature_name"].Value;
						var refr = match.Groups["ref"].Value;
						var id = match.Groups["id"].Value;
						var status = match.Groups["status"].Value;
						featureLines = new List<string>();
					}
					else
					{
						featureLines?.Add(line);
					}
				}
			}

			// Flushes the last product of the block.
			if (featureLines.IsNullOrEmpty() == false)
			{
				var tFeat = ReadFeature(featureLines, productName, vendor, version);
				if (tFeat != null)
					transferFeatures.Add(tFeat);
			}
            
			return transferFeatures;
		}
		
		/// <summary>
		/// Reads by position: index 3 must hold the borrowed/total counts, index 8 may be
		/// "History:", and from index 9 on, each group of five lines is one history entry. Fewer
		/// than 8 lines or an unmatched count line gives null.
		/// </summary>
		private TransferFeature ReadFeature(List<string> featureLines, string featureName, string vendor, string version)
		{
			var transferFeat = new TransferFeature
			{
				Name = featureName,
				Vendor = vendor,
				Version = version
			};
			if (featureLines.Count() < 8)
			{
				PluginLogger.Instance().ErrorFormat("Was not able to read feature lines correctly. Lines:\r\n{0}", string.Join(Environment.NewLine, featureLines));
				return null;
			}
			var line = featureLines[3];
			var match = RegBorrowTotalInfo.Match(line);
			if (match.Success)
			{
				transferFeat.TotalBorrowed = Convert.ToInt32(match.Groups["borrowed"].Value);
				transferFeat.Total = Convert.ToInt32(match.Groups["total"].Value);
			}
			else
			{
				PluginLogger.Instance().ErrorFormat("Cant locate feature quntity info in line:{0}", line);
				return null;
			}
			// History is read only when something is reported as borrowed, so a product with
			// TotalBorrowed 0 keeps Borrows null.
			if (featureLines.Count() > 8 && transferFeat.TotalBorrowed > 0 && featureLines[8].StartsWith("History:"))
			{
				transferFeat.Borrows = new List<BorrowInfo>();
				// With 19 lines the groups are 9 to 13 and 14 to 18; with 17 lines the second
				// group has only 3 lines, which ReadHistory rejects.
				for (int i = 9; i < featureLines.Count; i += 5)
				{
					var borr = ReadHistory(featureLines.GetRange(i, Math.Min(5, featureLines.Count - i)));
					if (borr != null)
						transferFeat.Borrows.Add(borr);
				}
				// Only active entries are summed, so if the active counts don't equal the reported
				// total, the list is emptied but the feature is still returned, and AddBorrowed
				// later skips it.
				var numOfBorrowedCompute = transferFeat.Borrows.Sum(b => b.NoOfBorrowed);
				if (numOfBorrowedCompute != transferFeat.TotalBorrowed)
				{
					PluginLogger.Instance().ErrorFormat("Computed no of borrowed: {0} and reported no of borrowed: {1}. Don't match. Borrowings will be cleared", numOfBorrowedCompute, transferFeat.TotalBorrowed);
					transferFeat.Borrows.Clear();
				}
			}
			
			return transferFeat;
		}

		/// <summary>
		/// Expects exactly five lines: index 0 holds the start time, index 1 the lend line with
		/// count, host and end time, and index 4 the status. Any non-active status returns null
		/// without logging.
		/// </summary>
		private BorrowInfo ReadHistory(List<string> historyLines)
		{
			var singleBorrow = new BorrowInfo();
			if (historyLines.Count() != 5)
			{
				PluginLogger.Instance().ErrorFormat("Was not able to read history lines correctly. Lines:\r\n{0}", string.Join(Environment.NewLine, historyLines));
				return null;
			}
			var match = BorrowStatus.Match(historyLines[4]);
			if (match.Success && match.Groups["status"].Value != Active)
				return null;
			// Only reached for a missing status line, since a matched non-active status has
			// already returned.
			if (match.Success == false)
			{
				PluginLogger.Instance().ErrorFormat("Can't get borrow status. Line: {0}", historyLines[3]);
				return null;
			}

			match = RegBorrowDate.Match(historyLines[0]);
			if (match.Success)
			{
				// The DateTime has unspecified Kind although the text marks the time as UTC.
				singleBorrow.Start = new DateTime(Convert.ToInt32(match.Groups["year"].Value), Convert.ToInt32(match.Groups["month"].Value), Convert.ToInt32(match.Groups["day"].Value),
					Convert.ToInt32(match.Groups["hour"].Value), Convert.ToInt32(match.Groups["minute"].Value), Convert.ToInt32(match.Groups["second"].Value));
			}
			else
			{
				PluginLogger.Instance().ErrorFormat("Can't get borrow start time. Line: {0}", historyLines[0]);
				return null;
			}
			match = LendLicense.Match(historyLines[1]);
			if (match.Success)
			{
				singleBorrow.End = new DateTime(Convert.ToInt32(match.Groups["year"].Value), Convert.ToInt32(match.Groups["month"].Value), Convert.ToInt32(match.Groups["day"].Value),
					Convert.ToInt32(match.Groups["hour"].Value), Convert.ToInt32(match.Groups["minute"].Value), Convert.ToInt32(match.Groups["second"].Value));
				singleBorrow.NoOfBorrowed = Convert.ToInt32(match.Groups["no_of_borrowed"].Value);
				singleBorrow.Workstation = match.Groups["borrow_host"].Value;
			}
			else
			{
				PluginLogger.Instance().ErrorFormat("Can't get borrow end time. Line: {0}", historyLines[1]);
				return null;
			}
			
			PluginLogger.Instance().InfoFormat("Borrowed license: {0}",singleBorrow);
			return singleBorrow;
		}

		/// <summary>
		/// With RegFeature as the match, group 3 is the FC number used as vendor and group 4 the PC
		/// number used as feature name. The feature is not added to any list here;
		/// GetFeatureQuantity does that.
		/// </summary>
		protected ILicenseManagerFeature GetManagerFeature(ILicenseManagerAnalysis lmAnalysis, Match match, string version)
		{
			var feature = new LicenseManagerFeature
			{
				Name = match.Groups[4].Value,
				Vendor = match.Groups[3].Value,
				Version = version,
				Quantity = 0,
				NumberOfLicensesInUse = 0
			};

			PluginLogger.Instance().DebugFormat("Found feature name " + feature.Name + " and vendor " + feature.Vendor);

			// Adds a vendor entry keyed by the FC number only once per analysis.
			if (lmAnalysis.Vendors.Where(x => x.Name == match.Groups[3].Value).FirstOrDefault() == null)
			{
				PluginLogger.Instance().DebugFormat("Vendor named " + feature.Vendor + " doesn't exist. Adding new vendor");
				var cmVendorDetails = new VendorDetails { Name = feature.Vendor };
				lmAnalysis.Vendors.Add(cmVendorDetails);
			}

			return feature;
		}

		/// <summary>
		/// Gets the feature quantity
		/// </summary>
		protected void GetFeatureQuantity(string line, bool existingFeature, ILicenseManagerFeature feature, IList<ILicenseManagerFeature> licenseManagerFeatures)
		{
			var match = RegLicenseCount.Match(line);

			if (match.Success)
			{
				if (existingFeature == false)
				{
					feature.ExpirationDates = new List<IExpirationDate>();
					licenseManagerFeatures.Add(feature);
				}

				var expDate = new FeatureExpirationDate();
				expDate.ExpirationDate = null;
				// Total is parsed outside the try block, so a non-numeric Total reaches the
				// caller, while a bad Used value is only logged.
				expDate.Quantity = Convert.ToInt32(match.Groups[5].Value);
				expDate.IssuingDate = null;
				feature.ExpirationDates.Add(expDate);

				try
				{
					// -99 is sticky: once the running total or any line's quantity is -99, the
					// feature stays at -99. Otherwise lines add up, e.g. Total=5 then Total=3
					// gives 8.
					if (feature.Quantity == -99 || expDate.Quantity == -99)
						feature.Quantity = -99;
					else
						feature.Quantity = feature.Quantity + expDate.Quantity;

					var numOfLicInUse = Convert.ToInt32(match.Groups[3].Value);
					feature.NumberOfLicensesInUse = feature.NumberOfLicensesInUse + numOfLicInUse;

					PluginLogger.Instance().DebugFormat($"Feature: {feature.Name} quantity is {expDate.Quantity} and number of licenses in use {numOfLicInUse} line:[{line}]");
					// True only when earlier lines already added to the totals, so the summary is
					// logged from the second line of a feature on.
					if (feature.Quantity > expDate.Quantity || feature.NumberOfLicensesInUse > numOfLicInUse)
					{
						PluginLogger.Instance().DebugFormat($"Total Feature quantity of all lines of this feature is {feature.Quantity} and number of licenses in use {feature.NumberOfLicensesInUse}");
					}
				}
				catch (Exception ex)
				{
					PluginLogger.Instance().Error($"Failed parsing feature quantity and number of licenses, for feature " + feature.Name + " and quantity " + match.Groups[5].Value, ex);
				}
			}
		}

		/// <summary>
		/// Group 1 of the given regex is read as hex, e.g. "100" becomes 256 and "300" becomes 768
		/// (0x300), which is the form HandleNumOfLicenses switches on. int.Parse throws on non-hex
		/// text. Group 2 becomes the license user.
		/// </summary>
		protected void SetUser(string line, ref int accessModeValue, string featureName, string featureVendor, ILicenseInUse licInUse, Regex REG_ACCESSMODE)
		{
			var m = REG_ACCESSMODE.Match(line);
			if (m.Success)
			{
				var accessModeStr = m.Groups[1].Value;

				accessModeValue = int.Parse(accessModeStr, NumberStyles.HexNumber);

				PluginLogger.Instance().DebugFormat("The AccessMode in use entry for feature {0} and vendor {1} is {2}", featureName, featureVendor, accessModeStr);

				licInUse.LicenseUser = new User(m.Groups[2].Value);
			}
		}

		/// <summary>
		/// Does not check Success, so callers must only pass lines the regex matches; otherwise the
		/// empty groups make Convert.ToInt32 throw.
		/// </summary>
		protected void SetStartTime(string line, ILicenseInUse licInUse, Regex REG_CREATE)
		{
			var match = REG_CREATE.Match(line);

			var startTime = new DateTime(Convert.ToInt32(match.Groups[2].Value), Convert.ToInt32(match.Groups[3].Value), Convert.ToInt32(match.Groups[4].Value),
					Convert.ToInt32(match.Groups[5].Value), Convert.ToInt32(match.Groups[6].Value), Convert.ToInt32(match.Groups[7].Value));

			licInUse.LmStartTime = startTime;

			PluginLogger.Instance().DebugFormat("In use start time is {0}", startTime);
		}

		/// <summary>
		/// Sets both IP and WorkstationName to the captured address and counts the usage as one
		/// license, which HandleNumOfLicenses relies on to decide whether the record is added.
		/// </summary>
		protected virtual void SetIP(string line, ILicenseInUse licInUse)
		{
			var match = RegWorkstation.Match(line);
			if (match.Success)
			{
				var ip = match.Groups["IP"].Value;
				licInUse.IP = ip;
				licInUse.WorkstationName = ip;

				PluginLogger.Instance().DebugFormat("In use workstation information: workstation name {0} , IP {1}", licInUse.WorkstationName, licInUse.IP);

				licInUse.NumOfLicenses = 1;
			}
		}

		/// <summary>
		/// accessModeValue -1 means no access mode was read; it is logged, and handleInUseRecord is
		/// left unchanged. The ref flag lets the caller see when an unknown mode rejected the
		/// record.
		/// </summary>
		protected void HandleNumOfLicenses(IEnumerable<ILicenseManagerFeature> features, int accessModeValue, string featureName, string featureVendor, ILicenseInUse licInUse, ref bool handleInUseRecord, string featureVersion)
		{
			if (accessModeValue != -1)
			{
				switch (accessModeValue)
				{
					case 0:
						PluginLogger.Instance().DebugFormat("Feature: [{0}] (Vendor: {1}) is in use by: {2} on workstation: {3} since: {4}  with AccessMode: User.", featureName, featureVendor, licInUse.LicenseUser.UserName, licInUse.WorkstationName, licInUse.LmStartTime);
						break;
					// Setting the count to 0 keeps this usage out of ActiveLicenses below.
					case 256:
						licInUse.NumOfLicenses = 0;
						PluginLogger.Instance().DebugFormat("Feature: [{0}] (Vendor: {1}) is in use by: {2} on workstation: {3} since: {4}  with AccessMode: NoUser (No User Limit).", featureName, featureVendor, licInUse.LicenseUser.UserName, licInUse.WorkstationName, licInUse.LmStartTime);
						break;
					case 512:
					case 0x300:
						// Station modes group usages by workstation name.
						licInUse.GroupByValue = licInUse.WorkstationName;
						PluginLogger.Instance().DebugFormat("Feature: [{0}] (Vendor: {1}) is in use by: {2} on workstation: {3} since: {4}  with AccessMode: Station (Shared).", featureName, featureVendor, licInUse.LicenseUser.UserName, licInUse.WorkstationName, licInUse.LmStartTime);
						break;
					default:
						handleInUseRecord = false;
						PluginLogger.Instance().ErrorFormat("Feature: [{0}] (Vendor: {1}) is in use by: {2} on workstation: {3} since: {4}  with unknown AccessMode: {5}.", featureName, featureVendor, licInUse.LicenseUser.UserName, licInUse.WorkstationName, licInUse.LmStartTime, accessModeValue);
						break;
				}
			}
			else
			{
				PluginLogger.Instance().Error("AccessMode could not be found in license output");
			}

			if (handleInUseRecord)
			{
				if (licInUse.NumOfLicenses > 0)
					AddInUseToFeatureList(featureName, featureVendor, featureVersion, licInUse, features);
				else
					PluginLogger.Instance().DebugFormat($"Usage of NumOfLicenses <= 0 are not accumulated to ActiveLicenses ");
			}
		}

		/// <summary>
		/// First throws when no feature matches name, vendor and version, so the feature must
		/// already be in the list, e.g. added by GetFeatureQuantity.
		/// </summary>
		protected void AddInUseToFeatureList(string featureName, string featureVendor, string version, ILicenseInUse licInUse, IEnumerable<ILicenseManagerFeature> features)
		{
			var theFeature = features.First(x => x.Name == featureName && x.Vendor == featureVendor && x.Version == version);
			if (theFeature.ActiveLicenses == null)
			{
				theFeature.ActiveLicenses = new List<ILicenseInUse>();
			}
			licInUse.LicenseType = theFeature.LicenseType;
			licInUse.LicenseVersion = theFeature.Version;
			theFeature.ActiveLicenses.Add(licInUse);
		}

		/// <summary>
		/// Replaces each feature's FC number with the vendor name read by AnalyzeXFile; vendors
		/// with no entry keep their value.
		/// </summary>
		protected void ReplaceVendorAccordingToMapping(ILicenseManagerAnalysis retVal, Dictionary<string, string> vendorsMapping)
		{
			foreach (var feat in retVal.Features)
            {
            	if (vendorsMapping.ContainsKey(feat.Vendor))
            	{
					feat.Vendor = vendorsMapping[feat.Vendor];
            	}
            }
		}

		/// <summary>
		/// Reads line by line until the end of stream, an empty line or a "Result: N CmContainer"
		/// line. Vendor, FeatureName, Serial, quantity and expDate carry over between lines and are
		/// not reset per product, so each product uses the most recently seen values.
		/// </summary>
		protected void AnalyzeXFile(StreamReader sr, ILicenseManagerAnalysis retVal, out Dictionary<string, string> vendorsMapping)
		{
            string line = sr.ReadLine();
            string Vendor = null, FeatureName = null;
            int quantity = -1;
            DateTime? expDate = null;
            string Serial = null;
            vendorsMapping = new Dictionary<string, string>();
            while (!string.IsNullOrEmpty(line) && !XFileSectionEnd.Match(line).Success)
            {
            	line = line.Trim();
            	ILicenseManagerFeature feat = null;
            	if (line.StartsWith(VendorFcParameter))//"* FC=10"
                {
                	// e.g. "* FC=10" gives vendor "10", which starts out mapped to itself until a
                	// Name line overrides it.
                	Vendor = line.Substring(VendorFcParameter.Length);
                	if (vendorsMapping.ContainsKey(Vendor) == false)
                	{
                		vendorsMapping.Add(Vendor, Vendor);
                	}
                }
                else if (line.StartsWith(FeatureNamePcParameter))//"* PC=700 2050-02-22 00:00:00 speedcontroller 0 0: 0"
                {
                	var indexOfFirstParen = line.IndexOf('(');
                	// Takes the text after "* PC=" up to the first '(' as the feature name.
                	FeatureName = line.Substring(FeatureNamePcParameter.Length, indexOfFirstParen - FeatureNamePcParameter.Length).TrimEnd();
                }
                else if (line.StartsWith(SerialParameter))//"- CmContainer with Serial Number 479084"
                {
                	Serial = line.Substring(SerialParameter.Length);
                	Serial = Serial.TrimStart();
                	var indexOfFirstSpace = Serial.IndexOf(' ');
                	// Keeps only the text up to the first space, so a trailing description is
                	// dropped.
                	Serial = Serial.Substring(0, indexOfFirstSpace);
                }
                else if (VendorName.Match(line).Success)//"Name: Ptc"
                {
                	var vendorName = VendorName.Match(line).Groups[2].Value;
                	// Overwrites the mapping for the most recently seen FC with the readable
                	// vendor name.
                	vendorsMapping[Vendor] = vendorName;
                }
                else if (REG_EXPIRATION_DATE.Match(line).Success)//"Expiration Date: 2029-01-07 00:00:00 (UTC)"
                {
                	var m = REG_EXPIRATION_DATE.Match(line);
                	expDate = new DateTime(Convert.ToInt32(m.Groups["year"].Value), Convert.ToInt32(m.Groups["month"].Value), Convert.ToInt32(m.Groups["day"].Value),
                	                                  Convert.ToInt32(m.Groups["hour"].Value), Convert.ToInt32(m.Groups["minute"].Value), Convert.ToInt32(m.Groups["second"].Value));
                }
                else if (REG_QUANTITY.Match(line).Success)//"License Quantity:    5, Network Mode: Available"
                {
                	quantity = Convert.ToInt32(REG_QUANTITY.Match(line).Groups["quantity"].Value);
                }
                // A separate if, not part of the chain above, so it is also checked on lines
                // already handled.
                if (line.StartsWith(ProductParameter1) == true || line.StartsWith(ProductParameter2) == true)//"Contains: Product Item Text 'Ptc Creo Designpoint Insight Professional_Ptc_2014 01'"
                {
                	feat = retVal.Features.FirstOrDefault(x => x.Name == FeatureName && x.Vendor == Vendor && x.Version == Serial);
                	if (feat != null)
                	{
                		var split = line.Split('\'');
                		// With fewer than two apostrophes the name is on the next non-empty line,
                		// e.g. "Value:    'Abc'" gives "Abc" after the prefix and trailing quote
                		// are removed.
                		if (split.Length < 3)
                		{
                			line = sr.ReadLine();
                			while (string.IsNullOrEmpty(line))
                            {
                                line = sr.ReadLine();
                            }
            				line = line.Trim();
            				feat.ProductName = line.Substring(ProductValue.Length, line.Length - ProductValue.Length - 1);
                		}
                		else
                		{
                			feat.ProductName = split[1];
                		}
                	}
                }

                // Once name, vendor, serial and a date are all known, the feature is looked up by
                // them; Version holds the serial here, as in the in-use parsing.
                if (!string.IsNullOrEmpty(FeatureName) && !string.IsNullOrEmpty(Vendor) && !string.IsNullOrEmpty(Serial) && expDate.HasValue)
                {
                	feat = retVal.Features.FirstOrDefault(x => x.Name == FeatureName && x.Vendor == Vendor && x.Version == Serial);
                }
                if (feat != null && !feat.ExpirationDates.IsNullOrEmpty())
                {
                	// The date goes to the first undated entry whose quantity equals the last read
                	// quantity, e.g. entries 5 and 3 with quantity 5 dates the first entry.
                	// Clearing expDate stops one date from being given to a second entry.
                	var quantityRelatedExpDate = feat.ExpirationDates.Where(e => e.Quantity == quantity && e.ExpirationDate.HasValue == false).FirstOrDefault();
                	if (quantityRelatedExpDate != null)
                	{
                		quantityRelatedExpDate.ExpirationDate = expDate;
                		expDate = null;
                	}
                }
                line = sr.ReadLine();
            }
		}
		
		/// <summary>
		/// Must run before ReplaceVendorAccordingToMapping, because transfer features carry the
		/// numeric FirmCode as Vendor and would no longer match once vendors are renamed.
		/// </summary>
		protected void AddBorrowed(List<TransferFeature> transferFeatures, ILicenseManagerAnalysis retval)
		{
			if (transferFeatures == null) return;
			//borrowed
			transferFeatures = transferFeatures.Where(tf => tf.Borrows.IsNullOrEmpty() == false).ToList();
			foreach (var feat in transferFeatures)
			{
				// Also requires an expiration entry equal to the borrowable total; SingleOrDefault
				// throws if more than one feature matches.
				var lmFeature = retval.Features.Where(f => f.Name == feat.Name && f.Vendor == feat.Vendor && f.Version == feat.Version && f.ExpirationDates.Any(e => e.Quantity == feat.Total))
					.SingleOrDefault();
				if (lmFeature != null)
				{
					foreach (var borrow in feat.Borrows)
					{
						ILicenseInUse cmLicense = new LicenseUsage();
			
						cmLicense.LmStartTime = borrow .Start;
						// Linger time is the borrow length in seconds, e.g. a two-day borrow gives
						// 172800.
						cmLicense.LingerTime = Convert.ToInt32(borrow.End.Subtract(borrow.Start).TotalSeconds);
						cmLicense.Borrowed = 1;
						cmLicense.WorkstationName = borrow.Workstation;
		
						cmLicense.NumOfLicenses = borrow.NoOfBorrowed;
						AddInUseToFeatureList(lmFeature.Name, lmFeature.Vendor, lmFeature.Version, cmLicense, retval.Features);
					}
				}
			}
		}
    }
}
