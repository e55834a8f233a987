/*
 * Maps user accounts from JALDEREN_USERS into UserHeader. It holds profile fields, the password,
 * login-state columns, and default group and project ids as plain values.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    /// <summary>
    /// Mapping class for table JALDEREN_USERS
    /// </summary>
    public class UserHeaderMap : ClassMap<UserHeader>
    {
        /// <summary>
        /// Mapping for JALDEREN_USERS table
        /// </summary>
        public UserHeaderMap()
        {
            Table(Tables.JALDEREN_USERS);
            // Mapped read-only: NHibernate never writes changes made through UserHeader back to
            // JALDEREN_USERS.
            ReadOnly();
            Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_USERS_ID").Column("ID");
            Map(x => x.UserName).Column("USER_NAME");
            // Length values set column sizes in the generated schema. UserName, Password,
            // VerificationCode and the non-text columns have none, so defaults apply.
            Map(x => x.FirstName).Column("FIRST_NAME").Length(50);
            Map(x => x.LastName).Column("LAST_NAME").Length(50);
            Map(x => x.DisplayName).Column("DISPLAY_NAME").Length(100);
            Map(x => x.Title).Column("TITLE").Length(250);
            Map(x => x.Department).Column("DEPARTMENT").Length(250);
            Map(x => x.PhoneNumber).Column("PHONE_NUMBER").Length(50);
            Map(x => x.Description).Column("DESCRIPTION").Length(250);
            Map(x => x.Office).Column("OFFICE").Length(250);
            Map(x => x.Email).Column("EMAIL").Length(250);
            Map(x => x.IsValid).Column("IS_VALID");
            // PWD is read as stored; this mapping applies no conversion or hashing to it.
            Map(x => x.Password).Column("PWD");
            Map(x => x.CreationSource).Column("SOURCE");
            // Default group and project are plain ids, so loading a user does not load those
            // entities.
            Map(x => x.DefaultGroupId).Column("DEFAULT_GROUP_ID");
            Map(x => x.DefaultProjectId).Column("DEFAULT_PROJECT_ID");
            Map(x => x.LastPwdUpdate).Column("LAST_PWD_UPDATE");
            Map(x => x.MustChangePWD).Column("MUST_CHANGE_PWD");
            Map(x => x.IsBlocked).Column("IS_BLOCKED");
            // LOGIN_FAILURES_COUNT, IS_BLOCKED and TEMPORARY_BLOCKED_TIME are read as independent
            // values; this mapping does not relate them to each other.
            Map(x => x.LoginFailuresCount).Column("LOGIN_FAILURES_COUNT");
            Map(x => x.TemporaryBlockedTime).Column("TEMPORARY_BLOCKED_TIME");
            Map(x => x.VerificationCode).Column("VERIFICATION_CODE");
        }
    }
}
