/*
 * Holds one usage session: a feature key, a user, a workstation, UTC start and end times, and a
 * license count. The constructor marks the session's creation source as a log file. It also stamps
 * EndTimeExecutionDate and OutputExecutionTimeUtc with the UTC time of construction, not with a
 * time taken from the data.
 */
using System;
using BravaTia.Server.Enums;
namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class ActionsUsageSession
    {
        public FeatureVendorKey FeatureKey;
        public string UserName;
        public DateTime StartTime { get; set; }
        public DateTime EndTime;
        public DateTime EndTimeExecutionDate;
        public int NumOfLicenses { get; set; }
        public DateTime OutputExecutionTimeUtc;
        public char FeatureIsAccurate = (char)0x30;
        public string WorkstationName { get; set; }
        public HistoricSessionCreationSource CreationSource;


        public ActionsUsageSession(FeatureVendorKey featureKey, string userName, string workstationName, DateTime startUtc, DateTime endUtc, int numberOfLicenses)
        {
            FeatureKey = featureKey;
            UserName = userName;
            WorkstationName = workstationName;
            StartTime = startUtc;
            EndTime = endUtc;
            NumOfLicenses = numberOfLicenses;
            EndTimeExecutionDate = DateTime.UtcNow;
            OutputExecutionTimeUtc = DateTime.UtcNow;
            CreationSource = HistoricSessionCreationSource.LogFile;
        }



        /// <summary>
        /// The text shows FeatureIsAccurate under the label "Estimated". NumOfLicenses and
        /// OutputExecutionTimeUtc are not included.
        /// </summary>
        public override string ToString()
        {
            return string.Format("[Feature Key: {0}, Username: {1}, Workstation: {2}, Start time (UTC): {3}, End time (UTC): {4}, Estimated: {5}, End execution time (UTC): {6}], Creation Source: {7}",
                FeatureKey, UserName, WorkstationName, StartTime, EndTime, FeatureIsAccurate, EndTimeExecutionDate, CreationSource);
        }
    }
}
