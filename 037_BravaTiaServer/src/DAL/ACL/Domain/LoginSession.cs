/*
 * Holds one login session: its session ID, client IP address, signed-in user, last modification
 * time and creation source. The parameterless constructor leaves every property unset, and the
 * full constructor requires a user header.
 */
using System;
using System.Diagnostics;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Enums;

namespace BravaTia.Server.DAL.ACL.Domain
{
	[DebuggerDisplay("Id : {SessionID}, User : {SessionUser.UserName}, IP: {IPAddress}")]
	public class LoginSession
	{
		public LoginSession()
		{
		}

		public LoginSession(string sessionID,
							string ipAddress,
							UserHeader userHeader,
							DateTime dateModify,
							SessionCreationSource creationSource)
		{
			// Only the user header is checked; a null session ID or IP address is stored as given.
			if (userHeader == null) throw new ArgumentNullException(nameof(userHeader));
			SessionID = sessionID;
			IPAddress = ipAddress;
			SessionUser = userHeader;
			LastModifyDate = dateModify;
			CreationSource = creationSource;
		}

		public virtual string SessionID { get; set; }

		public virtual UserHeader SessionUser { get; set; }

		public virtual string IPAddress { get; set; }

		public virtual DateTime LastModifyDate { get; set; }

		public virtual SessionCreationSource CreationSource { get; set; }
	}
}
