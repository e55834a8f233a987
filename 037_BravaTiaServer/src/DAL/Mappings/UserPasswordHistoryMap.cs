/*
 * Maps a user's past password entries, each with its PWD value and update time.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    public class UserPasswordHistoryMap : ClassMap<UserPasswordHistory>
    {
        public UserPasswordHistoryMap()
        {
            Table(Tables.JALDEREN_USER_PASSWORD_HISTORY);

            LazyLoad();
			
			Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_USER_PASS_HISTORY_ID").Column("ID");

            // The user is kept as a raw id rather than a reference, so queries filter on UserId
            // directly.
            Map(x => x.UserId).Column("USER_ID");
            Map(x => x.Password).Column("PWD");
            Map(x => x.PasswordUpdateTime).Column("PWD_UPDATE_TIME");
        }        
    }
}
