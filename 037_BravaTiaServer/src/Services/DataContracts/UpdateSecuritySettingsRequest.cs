/*
 * Updates security settings using the same names as SecuritySettingsResponse, but without its
 * CheckPasswordAge, SavePasswordHistory and BlockOnLoginFailure flags. Only the numeric
 * MaxPasswordAge, PasswordHistoryLength and LoginFailureAllowed are sent.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class UpdateSecuritySettingsRequest : BaseRequest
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
		public int MaxPasswordAge { get; set; }

		[DataMember]
		public int PasswordHistoryLength { get; set; }

		[DataMember]
		public int LoginFailureAllowed { get; set; }

		[DataMember]
		public bool AllowTrustedAuthentication { get; set; }

        [DataMember]
        public IList<string> TrustedDomains { get; set; }
    }
}
