/*
 * Turns the text report of the OLicense tool into a server header plus a flat list of license
 * records, one for each module row. The nested Reader keeps one current non-blank line. Label and
 * Parse check that line and advance, throwing ArgumentException when it is missing or does not
 * match. TryLabel and TryParse return false and leave the line in place, and this is what ends the
 * optional and repeating sections. The expected layout is two preamble lines and a "Server" line,
 * then an optional list label followed by application blocks. Each block has its Application,
 * VersionRange and Licenser lines, five fixed lines, and then module rows, each optionally
 * followed by usage lines.
 */
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BravaTia.LicenseManager.Plugin.Olicense
{
	internal sealed class OlicenseLicenseOutputParser
	{
		/// <summary>
		/// Host and port taken from the report's "Server :" line.
		/// </summary>
		internal struct OlicenseHeader
		{
			public string ServerName { get; private set; }
			public int Port { get; private set; }

			public OlicenseHeader(string serverName, int port)
				: this()
			{
				if (serverName == null) throw new ArgumentNullException("serverName");
				ServerName = serverName;
				Port = port;
			}
		}
		internal sealed class OlicenseLicense
		{
			public string FeatureName { get; set; }
			public LicenseTypes LicenseType { get; set; }
			public string PackageName { get; set; }
			public string Vendor { get; set; }
			public string Version { get; set; }
			public DateTime ExpirationDate { get; set; }
			public int Quantity { get; set; }
			public IList<LicenseUsage> LicensesInUse { get; set; }
			public string ErrorMessage { get; set; }

			/// <summary>
			/// Compares everything except LicensesInUse and LicenseType. Only ErrorMessage is
			/// null-tolerant. The other strings have Equals called on this instance, so they must
			/// be set.
			/// </summary>
			public bool EqualWoUsage(OlicenseLicense lic)
			{
				if (lic == null) return false;
				return FeatureName.Equals(lic.FeatureName) &&
					   PackageName.Equals(lic.PackageName) &&
					   Vendor.Equals(lic.Vendor) &&
					   Version.Equals(lic.Version) &&
					   string.Equals(ErrorMessage, lic.ErrorMessage) &&
					   ExpirationDate == lic.ExpirationDate && Quantity == lic.Quantity;
			}

			/// <summary>
			/// The match is exact and case-sensitive. "ID_Floating" maps to Floating, and every
			/// other type string maps to None.
			/// </summary>
			public static LicenseTypes ConvertLicenseType(string TypeValue)
			{
				if (TypeValue.Equals("ID_Floating"))
				{
					return LicenseTypes.Floating;
				}
				else
				{
					return LicenseTypes.None;
				}
			}
		}
		/// <summary>
		/// One user@workstation entry that holds a number of floating licenses.
		/// </summary>
		internal sealed class LicenseUsage
		{
			public string User { get; private set; }
			public string Workstation { get; private set; }
			public int LicensesInUse { get; private set; }

			public LicenseUsage(string user, string workstation, int licensesInUse)
			{
				if (user == null) throw new ArgumentNullException("user");
				if (workstation == null) throw new ArgumentNullException("workstation");

				User = user;
				Workstation = workstation;
				LicensesInUse = licensesInUse;
			}
		}

		/// <summary>
		/// The server group stops at the first colon and the port must be digits. "Server : &lt;
		/// host.example.com: 27000 : lm1&gt;" gives server "host.example.com" and port 27000.
		/// </summary>
		private static readonly Regex HeaderParse = CreateRegex(@"Server\s*:\s*<\s*(?<server>[^:]*?)\s*:\s*(?<port>[0-9]+)\s*:[^>]*>");
		/// <summary>
		/// IsMatch searches anywhere in the line, so this accepts any line that contains the words,
		/// whatever surrounds them.
		/// </summary>
		private static readonly Regex ListOfLicensesLabel = CreateRegex(@".*\s*List\s*of\s*requested\s*licenses\s*.*");
		/// <summary>
		/// Any line that contains at least one '=' counts as the separator between application
		/// blocks.
		/// </summary>
		private static readonly Regex LicenseHrLabel = CreateRegex(@"[=]+\s*");
		private static readonly Regex PackageNameParse = CreateRegex(@"Application:\s*(.*)");
		private static readonly Regex VersionParse = CreateRegex(@"VersionRange:\s*(.*)");
		private static readonly Regex VendorParse = CreateRegex(@"Licenser:\s*(.*)");
		private static readonly Regex LicenseeLabel = CreateRegex(@"Licensee:.*");
		private static readonly Regex LicenseIdLabel = CreateRegex(@"License-ID:.*");
		private static readonly Regex ModulesLabel = CreateRegex(@"Modules:\s*");
		private static readonly Regex ModulesColumnsLabel = CreateRegex(@"\s*Name;\s*LicenseType;\s*FloatCount;\s*Expiration\s*");
		private static readonly Regex ModulesHeaderDividerLabel = CreateRegex(@"\s*[-]+\s*");
		/// <summary>
		/// One module row, "Name; Type; Count; yyyy-M-d H:m:s;". The date groups allow one or two
		/// digits, and ParseExact below accepts either, so "2025-1-5 0:0:0" also converts.
		/// </summary>
		private static readonly Regex LicenseParse = CreateRegex(@"\s*([\w-]+);\s*([\w]+)\s*;\s*([\d]+)\s*;\s*([\d]{4}-[\d]{1,2}-[\d]{1,2}\s+[\d]{1,2}:[\d]{1,2}:[\d]{1,2});\s*");
		/// <summary>
		/// "3 FloatsLockedBy:" gives usage_count 3 and allow_info ":". "2 FloatsLockedBy 'unknown
		/// clients'" gives allow_info " 'unknown clients'", which becomes the hidden-usage marker
		/// once trimmed.
		/// </summary>
		private static readonly Regex UsagesHeaderParse = CreateRegex(@"\s*(?<usage_count>\d+)\s+FloatsLockedBy(?<allow_info>:|\s*'unknown clients')\s*");
		/// <summary>
		/// "user1@ws01 #2" gives user "user1", workstation "ws01" and 2 licenses. When "#n" is
		/// absent the noOfLics group fails and the count defaults to 1.
		/// </summary>
		private static readonly Regex UsageParse = CreateRegex(@"\s*(?<userName>[^@]+)@(?<workstation>[\w|.]+)(\s+#(?<noOfLics>\d+))?\s*");

		private const string HiddenUsageIndicationString = "'unknown clients'";
		private readonly Logger Logger;

		public OlicenseLicenseOutputParser(log4net.ILog log = null)
		{
			Logger = new Logger(log);
		}

		/// <summary>
		/// Returns null when the stream holds only blank lines. If the line after the header is not
		/// the list label, the license list is empty. Each pass of the loop consumes one
		/// application block or one separator line, so the loop always moves forward. AddRange
		/// enumerates the lazy iterator fully, and that enumeration is what drives the reader
		/// through the block.
		/// </summary>
		public Tuple<OlicenseHeader, List<OlicenseLicense>> Parse(StreamReader streamReader)
		{
			if (streamReader == null) throw new ArgumentNullException("streamReader");

			using (Logger.CreateTimeLogger("Parse Olicense license output"))
			{
				var reader = new Reader(streamReader);
				if (reader.EndOfStream)
				{
					Logger.Debug("Stream is empty");
					return null;
				}

				OlicenseHeader header = ParseHeader(reader);

				var licenses = new List<OlicenseLicense>();
				if (reader.TryLabel(ListOfLicensesLabel))
				{
					while (!reader.EndOfStream)
					{
						IEnumerable<OlicenseLicense> applicationLicenses = ParseLicenses(reader);
						licenses.AddRange(applicationLicenses);
					}

					Logger.Debug("Parsed {0} licenses from {1}", licenses.Count, header.ServerName);
				}

				return Tuple.Create(header, licenses);
			}
		}
		#region Header
		/// <summary>
		/// The first two non-blank lines are skipped without any check. The third line must match
		/// HeaderParse, or an ArgumentException is thrown.
		/// </summary>
		private static OlicenseHeader ParseHeader(Reader reader)
		{
			if (reader == null) throw new ArgumentNullException("reader");

			reader.Label("Olixtool version");
			reader.Label("Olixtool copyright");

			// Server : < host.example.com: 27000 : lm1> - running Microsoft Windows NT [10.0.14393]
			Match match = reader.Parse(HeaderParse, "Olixtool copyright");

			string serverName = Extract(match, 1, "ServerName", Convert.ToString);
			// A port too large for int makes int.Parse fail, and Extract wraps that failure in an
			// ArgumentException.
			int port = Extract(match, 2, "Port", int.Parse);

			return new OlicenseHeader(serverName, port);
		}
		#endregion
		#region Licenses
		/// <summary>
		/// A separator line is consumed and yields nothing. Otherwise the three value lines are
		/// required, and each value is group 1: the rest of the line after the label. The five
		/// lines after them must all be present, and three of them must match their patterns.
		/// </summary>
		private IEnumerable<OlicenseLicense> ParseLicenses(Reader reader)
		{
			if (reader == null) throw new ArgumentNullException("reader");

			if (reader.TryLabel(LicenseHrLabel)) yield break;
			string packageName = reader.Parse(PackageNameParse, "PackageName", item => item);
			string version = reader.Parse(VersionParse, "Version", item => item);
			string vendor = reader.Parse(VendorParse, "Vendor", item => item);

			reader.Label("LicenseeLabel", LicenseeLabel);
			reader.Label("License-ID", LicenseIdLabel);

			reader.Label("Modules", ModulesLabel);
			reader.Label("Modules columns", ModulesColumnsLabel);
			reader.Label("Modules divider", ModulesHeaderDividerLabel);

			OlicenseLicense license;
			while ((license = ParseLicense(reader, packageName, version, vendor)) != null) yield return license;
		}
		/// <summary>
		/// Returns null without consuming the line when the line is not a module row, which ends
		/// the caller's loop. "Mod-A; ID_Floating; 5; 2025-1-5 0:0:0;" gives feature "Mod-A",
		/// Floating, quantity 5, expiring 2025-01-05 00:00:00.
		/// </summary>
		private OlicenseLicense ParseLicense(Reader reader, string packageName, string version, string vendor)
		{
			if (reader == null) throw new ArgumentNullException("reader");

			Match match;
			if (!reader.TryParse(LicenseParse, out match)) return null;

			string featureName = Extract(match, 1, "FeatureName", item => item);
			string licType = Extract(match, 2, "LicenseType", item => item);
			int quantity = Extract(match, 3, "Quantity", int.Parse);
			DateTime expirationDate = Extract(match, 4, "ExpirationDate", item => DateTime.ParseExact(item, "yyyy-M-d H:m:s", System.Globalization.CultureInfo.InvariantCulture));

			IList<LicenseUsage> licenses = null;
			string errorMessage = null;
			Match usageMatch;
			// The usage header is optional. Without it an error is logged, LicensesInUse stays
			// null, and the next line is left for the next module-row attempt.
			if (reader.TryParse(UsagesHeaderParse, out usageMatch))
			{
				int usageCount = Extract(usageMatch, "usage_count", 0, item => int.Parse(item));

				// Check if we have usage data.
				if (Extract<string>(usageMatch, "allow_info", null, item => item).Trim() == HiddenUsageIndicationString)
				{
					Logger.Warn("\"allow info\" checkbox is not checked at Olicense dashboard for feature: [{0}]. Usage can not be collected", featureName);
					errorMessage = "In order to view usage, please check \"allow info\" in Olicense dashboard for feature: [" + featureName + "] version: [" + version + "] vendor: [" + vendor + "]";
				}
				else
				{
					// A count of 0 reads no usage lines. Otherwise rows are read until a line does
					// not match, without any cap at usageCount, so a header of 3 with two rows
					// gives a list of 2 and a warning. ToList consumes the rows now, before the
					// next module row is tried.
					licenses = usageCount > 0 ? ParseLicenseUsages(reader).ToList() : null;
					if (licenses != null && licenses.Count != usageCount)
					{
						Logger.Warn("Number of licenses defined at FloatsLockedBy is {0} for feature {1}, but parsed only {2}", usageCount, featureName, licenses.Count);
					}
				}
			}
			else
			{
				Logger.Error("Unable to parse usage header for feature: {0}", featureName);
			}

				// LicensesInUse is null when the usage header is missing, when usage is hidden, or
				// when the count is zero. It is never an empty list.
				OlicenseLicense license = new OlicenseLicense
			{
				FeatureName = featureName,
				LicenseType = OlicenseLicense.ConvertLicenseType(licType),
				Quantity = quantity,
				ExpirationDate = expirationDate,
				ErrorMessage = errorMessage,
				LicensesInUse = licenses,
				PackageName = packageName,
				Version = version,
				Vendor = vendor
			};

			return license;
		}
		#endregion

		#region Usage
		/// <summary>
		/// A lazy sequence. Each step consumes one matching line, and it stops at the first line
		/// that does not match or at end of stream.
		/// </summary>
		private static IEnumerable<LicenseUsage> ParseLicenseUsages(Reader reader)
		{
			if (reader == null) throw new ArgumentNullException("reader");

			Match match;
			while (reader.TryParse(UsageParse, out match))
			{
				string userName = Extract<string>(match, "userName", null, item => item);
				string workstation = Extract<string>(match, "workstation", null, item => item);
				int noOfLics = Extract(match, "noOfLics", 1, item => int.Parse(item));

				var licenseUser = new LicenseUsage(userName, workstation, noOfLics);
				yield return licenseUser;
			}
		}
		#endregion

		/// <summary>
		/// A group that did not take part in the match returns defaultValue without calling the
		/// converter. Converter failures are rethrown as ArgumentException, carrying the group name
		/// and the source text.
		/// </summary>
		private static T Extract<T>(Match match, string groupName, T defaultValue, Func<string, T> converter)
		{
			if (match == null) throw new ArgumentNullException("match");

			T result;
			Group group = match.Groups[groupName];
			if (!group.Success)
			{
				result = defaultValue;
			}
			else
			{
				try
				{
					result = converter(group.Value);
				}
				catch (Exception ex)
				{
					throw new ArgumentException(string.Format("Can't extract {0}.Cause: {1}\n Source value: {2}", groupName, ex.Message, group.Value));
				}
			}

			return result;
		}
		/// <summary>
		/// The index must be inside Groups. A group that did not match still passes its empty Value
		/// to the converter.
		/// </summary>
		private static T Extract<T>(Match match, int groupIndex, string objectName, Func<string, T> converter)
		{
			if (match == null) throw new ArgumentNullException("match");
			if (groupIndex < 0 || groupIndex >= match.Groups.Count) throw new ArgumentOutOfRangeException("groupIndex");

			string value = match.Groups[groupIndex].Value;
			try
			{
				return converter(value);
			}
			catch (Exception ex)
			{
				throw new ArgumentException(string.Format("Can't extract {0}.Cause: {1}\n Source value: {2}", objectName, ex.Message, value));
			}
		}

		/// <summary>
		/// All patterns are case-insensitive and compiled. A null or empty pattern throws.
		/// </summary>
		private static Regex CreateRegex(string regex)
		{
			if (string.IsNullOrEmpty(regex)) throw new ArgumentNullException("regex");
			return new Regex(regex, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
		}

		/// <summary>
		/// Current is the next non-blank line, or null once the stream is exhausted. The
		/// constructor reads ahead, so Current is ready before the first call.
		/// </summary>
		private sealed class Reader
		{
			private readonly StreamReader Stream;
			private string Current { get; set; }

			public Reader(StreamReader stream)
			{
				if (stream == null) throw new ArgumentNullException("stream");

				Stream = stream;
				Next();
			}

			public bool EndOfStream { get { return Current == null; } }

			/// <summary>
			/// Without a regex, any current line is accepted and skipped. With one, a line that
			/// does not match throws.
			/// </summary>
			public void Label(string labelName, Regex regex = null)
			{
				if (labelName == null) throw new ArgumentNullException("labelName");
				if (EndOfStream) throw new ArgumentException(string.Format("Can't parse label {0}.\n Cause: end of stream", labelName));
				if (regex != null && !regex.IsMatch(Current)) throw new ArgumentException(string.Format("Can't parse label {0}.\n Cause: Source string doesn't match template {1}\n Source string: {2}", labelName, regex, Current));

				Next();
			}
			/// <summary>
			/// With a null regex, any line is consumed. False is returned only at end of stream or
			/// when the line does not match.
			/// </summary>
			public bool TryLabel(Regex regex = null)
			{
				if (!EndOfStream && (regex == null || regex.IsMatch(Current)))
				{
					Next();
					return true;
				}

				return false;
			}
			public Match Parse(Regex regex, string objectName)
			{
				if (regex == null) throw new ArgumentNullException("regex");
				if (objectName == null) throw new ArgumentNullException("objectName");
				if (EndOfStream) throw new ArgumentException(string.Format("Can't parse object {0}.\n Cause: end of stream", objectName));

				Match match = regex.Match(Current);
				if (!match.Success) throw new ArgumentException(string.Format("Can't parse {0}. Cause: Source string doesn't match template {1}\n Source string: {2}", objectName, regex, Current));

				Next();

				return match;
			}
			public bool TryParse(Regex regex, out Match match)
			{
				if (regex == null) throw new ArgumentNullException("regex");
				if (EndOfStream)
				{
					match = null;
					return false;
				}

				match = regex.Match(Current);
				if (!match.Success) return false;

				Next();

				return true;
			}
			/// <summary>
			/// The value always comes from group 1, so every regex used here must capture its value
			/// first.
			/// </summary>
			public T Parse<T>(Regex regex, string objectName, Func<string, T> converter)
			{
				if (regex == null) throw new ArgumentNullException("regex");
				if (objectName == null) throw new ArgumentNullException("objectName");
				if (converter == null) throw new ArgumentNullException("converter");

				Match match = Parse(regex, objectName);
				string value = match.Groups[1].Value;

				return converter(value);
			}

			/// <summary>
			/// Skips whitespace-only lines, so no caller ever sees a blank line. Current becomes
			/// null when ReadLine reaches the end.
			/// </summary>
			private void Next()
			{
				do
				{
					Current = Stream.ReadLine();
				} while (Current == string.Empty || (Current != null && string.IsNullOrWhiteSpace(Current)));
			}
		}
	}
}
