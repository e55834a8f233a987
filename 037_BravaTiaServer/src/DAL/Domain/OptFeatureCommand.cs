/*
 * Adds a feature name and a keyword name-value pair to OptCommand. One constructor takes no
 * arguments, and the other hands an OptionFile to the base.
 */
using BravaTia.Shared.Enums;

namespace BravaTia.Server.DAL.Domain
{
    public class OptFeatureCommand : OptCommand
    {
        public OptFeatureCommand()
        {
        }
        public OptFeatureCommand(OptionFile optFile): base(optFile)
        {
        }

        public virtual string FeatureName { get; set; }
        public virtual string KeywordName { get; set; }
        public virtual string KeywordValue { get; set; }
    }
}
