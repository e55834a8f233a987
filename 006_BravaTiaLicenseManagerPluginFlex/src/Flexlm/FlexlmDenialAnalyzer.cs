/*
 * Builds a denial's time from the calendar date of the server timestamp and an "hh:mm:ss" string,
 * read in the license time zone and converted to UTC. For example, "14:05:30" becomes 14:05:30
 * local time on the timestamp's date. A bad string is logged and DenialTime is left as it was.
 */
using System;
using BravaTia.LicenseManager.Plugin.Common;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
	///<summary>
	/// flexlm denial analyzer
	///</summary>
	internal class FlexlmDenialAnalyzer
	{
       
		private void ComputeDenialTime(ILicenseDenial denial, String time, DateTime LicsrvTimestamp, TimeZoneInfo licTimeZoneInfo)
		{
			try
			{
				DateTime lastLicsrvStartTime = LicsrvTimestamp;
				String[] timeTokens = time.Split(":".ToCharArray());
				DateTime denialTime = new DateTime(lastLicsrvStartTime.Year, lastLicsrvStartTime.Month, lastLicsrvStartTime.Day, Convert.ToInt32(timeTokens[0]), Convert.ToInt32(timeTokens[1]), Convert.ToInt32(timeTokens[2]));
                denial.DenialTime = TimeZoneInfo.ConvertTimeToUtc(denialTime, licTimeZoneInfo);
			}
			catch (Exception ex)
			{
                PluginLogger.Instance().Error($"Error ComputeDenialTime for action time :{time} ", ex);
			}
		}

	}
}
