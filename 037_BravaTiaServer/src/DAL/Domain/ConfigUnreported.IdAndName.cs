/*
 * Supplies the ID and Name members of the partial ConfigUnreported class. The backing fields are
 * protected, so other members and subclasses can use them directly.
 */
namespace BravaTia.Server.DAL.Domain
{
    public partial class ConfigUnreported
    {
        protected int? _id;
        protected string _name;

        public virtual int? ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        public virtual string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
    }
}
