/*
 * Maps allowed policy values. Each row pairs a policy name with one value, which is stored both as
 * a name and as an enum value.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    /// <summary>
    /// Доступные значения для свойства LicenseServer.Policy
    /// </summary>
    public class PolicyMap : ClassMap<Policy>
    {
        public PolicyMap()
        {
            Table(Tables.JALDEREN_OPTION_POLICY);
            LazyLoad();
            Id(x => x.ID)
                .GeneratedBy
                .Native("GEN_JALDEREN_OPTION_POLICY_ID");
            Map(x => x.PolicyName, "POLICY_NAME");
            Map(x => x.ValueName, "VALUE_NAME");
            Map(x => x.ValueEnum, "VALUE_ENUM");
        }
    }
}
