/*
 * An ACL role with a name, description and single-character Enabled flag; the permission lookup
 * leaves out a user's roles whose flag is '2'.
 */
namespace BravaTia.Server.DAL.ACL.Domain
{
    public class Role
    {
        public Role()
        { }

        public Role(string name, string description, char enabled)
        {
            Name = name;
            Description = description;
            Enabled = enabled;
        }

        public virtual int ID { get; set; }
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        public virtual char Enabled { get; set; }
    }
}
