/*
 * Defines the Denial shape sent to clients and builds it from the domain Denial of the same name,
 * which is why the parameter spells out its full namespace. CopyFrom copies the denial's own
 * fields, takes user name, first and last name and email from DenialUser, the group name from
 * DenialUserGroup and the description from LicenseServer. It turns the UTC action time into a
 * SlimDateTime through SoapBuilder, using the RequestHeader passed in.
 */
using System;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.VO;
using BravaTia.Server.Enums;

namespace BravaTia.Server.Services.DataContracts
{
	public class Denial
	{
		public int ID { get; set; }

		public string UserName { get; set; }

		public string FirstName { get; set; }

		public string LastName { get; set; }
		
		public string Email { get; set; }

		public string UserGroupName { get; set; }

		public string WorkstationName { get; set; }

		/// <summary>
		/// Holds the converted time from SoapBuilder, not the raw ActionTimeUtc value.
		/// </summary>
		public SlimDateTime DenialTime { get; set; }

		public string FeatureName { get; set; }

		/// <summary>
		/// Nullable so it can be left unset; CopyFrom copies the domain value directly.
		/// </summary>
		public LicenseTypes? LicenseType { get; set; }

		public string AdditionalKey { get; set; }

		public string ServerDescription { get; set; }

		public string Vendor { get; set; }

		public string LMHostName { get; set; }

		public int LMPortNumber { get; set; }

		public DenialCategory Category { get; set; }

		public int NumOfLicenses { get; set; }

		public string ErrorMsg { get; set; }

		public int MajorErrorCode { get; set; }

		public int MinorErrorCode { get; set; }

		/// <summary>
		/// Nullable; CopyFrom copies the domain Status directly, with no default applied.
		/// </summary>
		public DenialStatus? Status { get; set; }
		
		public bool IsStatusPending { get; set; }

		public bool HasSeries { get; set; }

        public string Version { get; set; }


        /// <summary>
        /// DenialUser and LicenseServer are dereferenced without checks, so both must be loaded and
        /// non-null; DenialUserGroup is null for a user without a default group. IsStatusPending
        /// and HasSeries are never set here and stay false.
        /// </summary>
        public static Denial CopyFrom(BravaTia.Server.DAL.Domain.Denial domainDenial, RequestHeader display)
		{
			// Several names differ between the two types: DenialID becomes ID, DenialErrorMsg
			// becomes ErrorMsg, DenialMajorErr and DenialMinorErr become MajorErrorCode and
			// MinorErrorCode, and DenialCategory becomes Category.
			return new Denial()
			{
				ID = domainDenial.DenialID,
				UserName = domainDenial.DenialUser.UserName,
				UserGroupName = domainDenial.DenialUserGroup?.GroupName,
				WorkstationName = domainDenial.WorkstationName,
				DenialTime = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(domainDenial.ActionTimeUtc, display),
				ServerDescription = domainDenial.LicenseServer.Description,
				FeatureName = domainDenial.FeatureName,
				LicenseType = domainDenial.LicenseType,
				AdditionalKey = domainDenial.AdditionalKey,
				Vendor = domainDenial.Vendor,
				LMHostName = domainDenial.LMHostName,
				LMPortNumber = domainDenial.LMPortNumber,
				ErrorMsg = domainDenial.DenialErrorMsg,
				MajorErrorCode = domainDenial.DenialMajorErr,
				MinorErrorCode = domainDenial.DenialMinorErr,
				Category = domainDenial.DenialCategory,
				NumOfLicenses = domainDenial.NumOfLicenses,
				FirstName = domainDenial.DenialUser.FirstName,
				LastName = domainDenial.DenialUser.LastName,
				Email = domainDenial.DenialUser.Email,
				Status = domainDenial.Status,
                Version = domainDenial.Version
            };
		}
	}
}
