/*
 * A name/value pair of strings for a per-feature permission. The two-argument constructor sets
 * both through the setters, while the empty one leaves both null.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class PerFeaturePermission
    {
        private string _strName;
        private string _strValue;

        public virtual string Name
        {
            get { return _strName; }
            set { _strName = value; }

        }

        public virtual string Value
        {
            get { return _strValue; }
            set { _strValue = value; }
        }

        public PerFeaturePermission() { }
        public PerFeaturePermission(string strName, string strValue)
        {
            this.Name = strName;
            this.Value = strValue;
        }
    }
}
