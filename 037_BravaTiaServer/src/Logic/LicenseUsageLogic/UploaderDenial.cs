/*
 * Copies the six fields of an uploaded DenialForUpload contract into a mutable object, which
 * UploaderSessionBuilder passes to the Denial constructor. A null argument throws
 * NullReferenceException on the first property read.
 */
using BravaTia.Shared.Public.Enums;
using System;
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class UploaderDenial
    {
        public string UserName { get; set; }

        public DateTime DenialTime { get; set; }

        public string WorkstationName { get; set; }

        public string ErrorMsg { get; set; }

        public DenialType DenialType { get; set; }

        public int NumOfLicenses { get; set; }

        public UploaderDenial(DenialForUpload uploaderDenial)
        {
            UserName = uploaderDenial.UserName;
            DenialTime = uploaderDenial.DenialTime;
            WorkstationName = uploaderDenial.WorkstationName;
            NumOfLicenses = uploaderDenial.NumOfLicenses;
            ErrorMsg = uploaderDenial.ErrorMsg;
            DenialType = uploaderDenial.DenialType;
        }
    }
}
