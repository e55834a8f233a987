/*
 * Pairs a policy name with one named value and its integer form in ValueEnum. ID is nullable and
 * stays null until assigned, while ValueEnum defaults to 0.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class Policy
    {
        protected int? _id;
        private string _valueName;
        private int _valueEnum;

        public Policy()
        {
        }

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

        public virtual string PolicyName { get; set; }

        public virtual string ValueName
        {
            get { return _valueName; }
            set { _valueName = value; }
        }

        public virtual int ValueEnum
        {
            get { return _valueEnum; }
            set { _valueEnum = value; }
        }
    }
}
