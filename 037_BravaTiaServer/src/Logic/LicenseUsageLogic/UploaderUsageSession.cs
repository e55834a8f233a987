/*
 * Holds a flat copy of one uploaded LicenseInUse contract plus the upload time;
 * UploaderSessionBuilder creates one per uploaded session and passes it to LicenseInUseHS.Init.
 * Values are copied as they arrive, without conversion or checks.
 */
using System;
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class UploaderUsageSession
    {
        #region Properties

        public string UserName { get; set; }

        public int LingerTime { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public int NumOfLicenses { get; set; }

        public string WorkstationName { get; set; }

        /// <summary>
        /// A public field rather than a property, set from the single upload time the builder
        /// receives for the whole batch.
        /// </summary>
        public DateTime UploadingDateUtc;

        #endregion

        public UploaderUsageSession(LicenseInUse contractLicInUse, DateTime uploadingTimeUtc)
        {
            UserName = contractLicInUse.UserName;
            LingerTime = contractLicInUse.LingerTime;
            StartTime = contractLicInUse.StartTime;
            EndTime = contractLicInUse.EndTime;
            NumOfLicenses = contractLicInUse.NumOfLicenses;
            WorkstationName = contractLicInUse.WorkstationName;
            UploadingDateUtc = uploadingTimeUtc;
        }
    }
}
