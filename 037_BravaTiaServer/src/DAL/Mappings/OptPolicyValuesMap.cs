using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    /// <summary>
    /// Option - the POLICY keyword allows a license server administrator to modify the behavior of the license server.
    /// </summary>
    public class OptPolicyValuesMap : ClassMap<OptPolicyValues>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OptPolicyValuesMap"/> class.
        /// </summary>
        public OptPolicyValuesMap()
        {
            // Each row holds one policy setting for one option file, both as text and as an enum
            // value.
            Table(Tables.JALDEREN_OPTION_POLICY_VALUES);
            LazyLoad();
            Id(x => x.ID)
                .GeneratedBy
                .Native("GEN_OPTION_POLICY_VALUES_ID");

            Map(x => x.PolicyName, "POLICY_NAME");
            Map(x => x.PolicyString, "POLICY_STRING");
            Map(x => x.PolicyEnum, "POLICY_ENUM");
            // Unlike the other option rules, the file is a real reference and is loaded with the
            // row, not proxied.
            References(x => x.OptFile, "OPT_FILE_ID")
                .LazyLoad(Laziness.False);
        }
    }
}
