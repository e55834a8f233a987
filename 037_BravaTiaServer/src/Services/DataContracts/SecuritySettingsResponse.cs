/*
 * Returns all security settings: ACL use, password strength, age and history, login timeout and
 * failure blocking, admin email alerts, and trusted authentication with its TrustedDomains list.
 * Unlike UpdateSecuritySettingsRequest, it also carries CheckPasswordAge, SavePasswordHistory and
 * BlockOnLoginFailure flags beside their numeric limits.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class SecuritySettingsResponse : BaseResponse
	{
		[DataMember]
		public bool UseACL { get; set; }

		[DataMember]
		public bool StrongPasswordNeeded { get; set; }

		[DataMember]
		public int LoginTimeout { get; set; }

		[DataMember]
		public bool NotifyAdminByEmail { get; set; }

		[DataMember]
		public bool CheckPasswordAge { get; set; }

		[DataMember]
		public int MaxPasswordAge { get; set; }

		[DataMember]
		public bool SavePasswordHistory { get; set; }

		[DataMember]
		public int PasswordHistoryLength { get; set; }

		[DataMember]
		public bool BlockOnLoginFailure { get; set; }

		[DataMember]
		public int LoginFailureAllowed { get; set; }

		[DataMember]
		public bool AllowTrustedAuthentication { get; set; }

        [DataMember]
        public IList<string> TrustedDomains { get; set; }
    }
}
