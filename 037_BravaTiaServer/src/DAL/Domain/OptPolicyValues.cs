/*
 * An option-file command that carries a policy name, a policy string and an optional enum value.
 * It has both the inherited OptFileId and an OptFile reference, and its constructors set only
 * OptFileId.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class OptPolicyValues : OptCommand
    {
        public OptPolicyValues()
        {
           
        }

        public OptPolicyValues(OptionFile optFile)
            : base(optFile)
        {
           
        }

        public virtual string PolicyName { get; set; }
        public virtual string PolicyString { get; set; }
        public virtual int? PolicyEnum { get; set; }

        public virtual OptionFile OptFile { get; set; }
    }
}
