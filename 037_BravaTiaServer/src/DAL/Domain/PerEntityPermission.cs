/*
 * A flat record of one entity's permission values: a reserved count, a maximum, and four strings
 * for included, excluded, borrow-included and borrow-excluded entries. The constructor copies its
 * seven arguments, in order, through the property setters.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class PerEntityPermission
    {
        private int _iID;
        private int _iReserved;
        private string _strIncluded;
        private string _strExcluded;
        private string _strBorrowIncluded;
        private string _strBorrowExcluded;
        private int _iMax;



        public virtual int ID
        {
            get { return _iID; }
            set { _iID = value; }
        }

        public virtual int Reserved
        {
            get { return _iReserved; }
            set { _iReserved = value; }
        }

        /// <summary>
        /// Included, Excluded, BorrowIncluded and BorrowExcluded are not virtual, unlike ID,
        /// Reserved and Max.
        /// </summary>
        public string Included
        {
            get { return _strIncluded; }
            set { _strIncluded = value; }
        }

        public string Excluded
        {
            get { return _strExcluded; }
            set { _strExcluded = value; }
        }

        public string BorrowIncluded
        {
            get { return _strBorrowIncluded; }
            set { _strBorrowIncluded = value; }
        }

        public string BorrowExcluded
        {
            get { return _strBorrowExcluded; }
            set { _strBorrowExcluded = value; }
        }

        public virtual int Max
        {
            get { return _iMax; }
            set { this._iMax = value; }
        }

        /// <summary>
        /// Leaves the numbers at 0 and the strings null.
        /// </summary>
        public PerEntityPermission() { }
        public PerEntityPermission(int iID,
            int iReserved,
            string strIncluded,
            string strExcluded,
            string strBorrowIncluded,
            string strBorrowExcluded,
            int iMax)
        {
            this.ID = iID;
            this.Reserved = iReserved;
            this.Included = strIncluded;
            this.Excluded = strExcluded;
            this.BorrowIncluded = strBorrowIncluded;
            this.BorrowExcluded = strBorrowExcluded;
            this.Max = iMax;
        }

    }
}
