/*
 * Records one password value for a user ID, together with the time it was updated.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
	public class UserPasswordHistory
	{
		public UserPasswordHistory()
		{
		}
		
		 public virtual int ID { get; set; }
		 public virtual int UserId { get; set; }
		 public virtual string Password { get; set; }
		 public virtual DateTime PasswordUpdateTime { get; set; }
	}
}
