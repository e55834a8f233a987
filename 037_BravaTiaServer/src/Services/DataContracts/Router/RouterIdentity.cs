/*
 * Identifies a router by its own id and its group id; Init sets both together and ToString formats
 * them for logs.
 */
namespace BravaTia.Server.Services.DataContracts.Router
{
    public class RouterIdentity
    {
        public int RouterId { get; set; }
        public int GroupId { get; set; }

        internal void Init(int routerId, int groupId)
        {
            this.RouterId = routerId;
            this.GroupId = groupId;
        }
        public override string ToString()
        {
            return $"RouterId:{RouterId}, GroupId:{GroupId}";
        }
    }
}
