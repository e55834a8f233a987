/*
 * Builds one denial record from an XML user node by reading its NAME, HOST, DENIED_LICENSES and
 * DENIAL_TIME attributes, then copies feature name, version and vendor from the given license
 * feature and logs the result.
 */
using System;
using System.Xml;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.LMX
{
	internal class LMXEvent : LogAction
	{
		internal LMXEvent(XmlNode user, ILicenseManagerFeature lic, LMXAnalyzerLogic logic)
		{
			foreach (XmlAttribute att in user.Attributes)
			{
				switch (att.Name)
				{
					case "NAME":
						this.UserName = att.Value;
						break;
					case "HOST":
						this.WorkstationName = att.Value;
						break;
					case "DENIED_LICENSES":
						// int.Parse throws on a non-numeric value, which stops the whole record
						// from being built.
						this.NumOfLicenses = int.Parse(att.Value);
						break;
					// Only this attribute sets ActionType to DENIED, so a node without DENIAL_TIME
					// leaves ActionType as this constructor found it.
					case "DENIAL_TIME":
						this.ActionTimeStr = att.Value;
						this.ActionTimeUtc = logic.ConvertTimeTo_UTC(att.Value, LMXAnalyzerLogic._defaultTimeFormat);
						this.ActionType = DENIED;
						break;
				}
			}

			this.FeatureName = lic.Name;
			this.FeatureVersion = lic.Version;
			this.Vendor = lic.Vendor;
			this.DenialCategory = DenialCategory.DENIED_INSUFFICIENT;

			PluginLogger.Instance().Info(string.Format("Feature Name: {0}, User name: {1}, User host: {2} Num of DENIED licenses : {3} Denial time: {4} ", FeatureName, this.UserName, this.WorkstationName, this.NumOfLicenses.ToString(), this.ActionTimeStr));
		}
	}
}
