/*
 * Holds a vendor's Id and name, with no other behaviour.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class Vendor
    {
        public Vendor()
        {
            
        }

        public virtual int Id { get; set; }

        public virtual string Name { get; set; }
    }
}
