/*
 * Holds a user's flat profile, with the default group and project kept as plain IDs, and converts
 * to and from the User entity. ToUser builds a User whose default group and project are new Group
 * and Project objects built from those IDs. FromUser reads the IDs back from a User's references.
 * Both directions copy the same set of fields, and VerificationCode is the only property that
 * neither of them copies.
 */
using System;
using BravaTia.Server.Enums;
using BravaTia.Shared.Public;

namespace BravaTia.Server.DAL.Domain
{
    [System.Diagnostics.DebuggerDisplay("{UserName}")]
    public class UserHeader : IUser
	{
		public UserHeader()
		{}

	    /// <summary>
	    /// Sets only the name and source and marks the header valid with '1'; ID and the default
	    /// group and project IDs stay null.
	    /// </summary>
	    public UserHeader(string userName, EntityCreationSource source)
	    {
	        UserName = userName;
	        CreationSource = source;
	        IsValid = '1';
        }

	    /// <summary>
	    /// Nullable, so it stays null until an ID is assigned.
	    /// </summary>
	    public virtual int? ID { get; set; }
	    public virtual string UserName { get; set; }
	    public virtual string FirstName { get; set; }
	    public virtual string LastName { get; set; }
	    public virtual string DisplayName { get; set; }
	    public virtual string Title { get; set; }
	    public virtual string Department { get; set; }
	    public virtual string PhoneNumber { get; set; }
	    public virtual string Description { get; set; }
	    public virtual string Office { get; set; }
	    public virtual string Email { get; set; }
	    /// <summary>
	    /// Nullable; the named constructor sets it to '1', while the parameterless one leaves it
	    /// null.
	    /// </summary>
	    public virtual char? IsValid { get; set; }
		public virtual string Password { get; set; }
	    public virtual EntityCreationSource CreationSource { get; set; }
	    /// <summary>
	    /// Stored as a plain ID, which ToUser turns into a Group object and FromUser reads back
	    /// from User.DefaultGroup.
	    /// </summary>
	    public virtual int? DefaultGroupId { get; set; }
	    public virtual int? DefaultProjectId { get; set; }
	    public virtual DateTime LatestUsageDate { get; set; }
	    public virtual DateTime LastPwdUpdate { get; set; }
	    public virtual char MustChangePWD { get; set; }
	    public virtual char IsBlocked { get; set; }
	    public virtual int LoginFailuresCount { get; set; }
	    public virtual DateTime? TemporaryBlockedTime { get; set; }
	    public virtual string VerificationCode { get; set; }

	    /// <summary>
	    /// A null DefaultGroupId or DefaultProjectId gives a null reference. Otherwise new objects
	    /// are built from the IDs; for example, DefaultGroupId 7 becomes new Group(7).
	    /// VerificationCode is not carried over.
	    /// </summary>
	    public virtual User ToUser()
	    {
	        return new User
	        {
                UserName = UserName,
                CreationSource = CreationSource,
                Department = Department,
                Description = Description,
                DisplayName = DisplayName,
                Email = Email,
                FirstName=FirstName,
                ID=ID,
                IsValid = IsValid,
                LastName = LastName,
                LatestUsageDate =  LatestUsageDate,
                Office = Office,
                Password = Password,
                TemporaryBlockedTime= TemporaryBlockedTime,
                IsBlocked =IsBlocked,
                LoginFailuresCount =LoginFailuresCount,
                MustChangePWD =MustChangePWD,
                LastPwdUpdate =LastPwdUpdate,
                PhoneNumber=PhoneNumber,
                Title=Title,
                DefaultGroup = DefaultGroupId == null ? null : new Group(DefaultGroupId.Value),
                DefaultProject = DefaultProjectId == null ? null : new Project(DefaultProjectId.Value)
	        };
	    }

	    /// <summary>
	    /// Throws ArgumentNullException for a null user. A null DefaultGroup or DefaultProject
	    /// gives a null ID through the null-conditional operator, and VerificationCode is left
	    /// unset.
	    /// </summary>
	    public static UserHeader FromUser(User user)
	    {
	        if (user == null)
	        {
	            throw new ArgumentNullException(("user"));
	        }

	        return new UserHeader
	        {
	            UserName = user.UserName,
	            CreationSource = user.CreationSource,
	            DefaultGroupId = user.DefaultGroup?.ID,
	            DefaultProjectId = user.DefaultProject?.ID,
	            Department = user.Department,
	            Description = user.Description,
	            DisplayName = user.DisplayName,
	            Email = user.Email,
	            FirstName = user.FirstName,
	            ID = user.ID,
	            IsValid = user.IsValid,
	            LastName = user.LastName,
	            LatestUsageDate = user.LatestUsageDate,
	            Office = user.Office,
	            Password = user.Password,
	            TemporaryBlockedTime = user.TemporaryBlockedTime,
	            IsBlocked = user.IsBlocked,
	            LoginFailuresCount = user.LoginFailuresCount,
	            MustChangePWD = user.MustChangePWD,
	            LastPwdUpdate = user.LastPwdUpdate,
	            PhoneNumber = user.PhoneNumber,
	            Title = user.Title
	        };
	    }
	}
}
