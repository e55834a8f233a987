/*
 * Extends a feature command with an entity's type, ID and name. Both constructors defer to
 * OptFeatureCommand, and the second passes its OptionFile through.
 */
using BravaTia.Shared.Enums;

namespace BravaTia.Server.DAL.Domain
{
    public class OptCommandWithEntity : OptFeatureCommand
    {
        public OptCommandWithEntity()
        {
        }
        public OptCommandWithEntity(OptionFile optFile) : base(optFile)
        {
        }

        public virtual int EntityType { get; set; }
        public virtual int EntityId { get; set; }
        public virtual string EntityName { get; set; }
        
    }
}
