/*
 * Describes one permission kind: its ID, name, integer type, units, help text and the table and
 * field names that go with it, plus two nullable char flags. The full constructor sets every
 * property from its nine arguments. The parameterless one leaves strings and flags null and
 * numbers at 0.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class Permission
    {
        private int _id;
        private string _strName;
        private int _iPermType;
        private string _strUnits;
        private string _strHelp;
        /// <summary>
        /// A nullable char, so null is a state of its own besides any char stored.
        /// </summary>
        private char? _isValueExists;
        /// <summary>
        /// TableName and UnitsFieldName start null and stay null unless set.
        /// </summary>
        private string _strTableName = null;
        private string _strUnitsFieldName = null;
        private char? _cForAllFeatures;

        public virtual int ID
        {
            get { return _id; }
            set { _id = value; }

        }

        public virtual string Name
        {
            get { return _strName; }
            set { _strName = value; }
        }

        public virtual int PermType
        {
            get { return _iPermType; }
            set { _iPermType = value; }

        }

        public virtual string Units
        {
            get { return _strUnits; }
            set { _strUnits = value; }

        }

        public virtual string Help
        {
            get { return _strHelp; }
            set { _strHelp = value; }

        }

        public virtual char? IsValueExists
        {
            get
            {
                return _isValueExists;
            }
            set
            {
                _isValueExists = value;
            }
        }

        public virtual string TableName
        {
            get
            {
                return _strTableName;
            }
            set
            {
                _strTableName = value;
            }
        }

        public virtual string UnitsFieldName
        {
            get
            {
                return _strUnitsFieldName;
            }
            set
            {
                _strUnitsFieldName = value;
            }
        }

        public virtual char? ForAllFeatures
        {
            get
            {
                return _cForAllFeatures;
            }
            set
            {
                _cForAllFeatures = value;
            }
        }


        public Permission() { }

        /// <summary>
        /// The argument order differs from the property order: ID is the sixth argument, after the
        /// value-exists flag and the help text.
        /// </summary>
        public Permission(
            string strName,
            int iPermType,
            string strUnits,
            char? cValueExists,
            string strHelp,
            int iID,
            string strTableName,
            string strUnitsFieldName,
            char cForAllFeatures)
        {
            this.ID = iID;
            this.Name = strName;
            this.PermType = iPermType;
            this.Units = strUnits;
            this.Help = strHelp;
            this.IsValueExists = cValueExists;
            this.TableName = strTableName;
            this.UnitsFieldName = strUnitsFieldName;
            // cForAllFeatures is a plain char, so any permission built here has a non-null
            // ForAllFeatures. IsValueExists, by contrast, may be passed as null.
            this.ForAllFeatures = cForAllFeatures;
        }
    }
}
