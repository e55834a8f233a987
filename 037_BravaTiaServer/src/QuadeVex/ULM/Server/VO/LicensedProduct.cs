/*
 * Holds one product from the license manager output: its name, the license total parsed from its
 * header, and a checkout count starting at 0. LMReader raises the count by one for each checkout
 * line under that header.
 */
using System;

namespace QuadeVex.ULM.Server.VO
{
    public class LicensedProduct
    {
        private String _name;
        private Int32 _totalNoOfLicenses;

        private Int32 _noOfLicensesInUse;

        public LicensedProduct(String name, int totalNoOfLicenses)
        {
            _name = name;
            _totalNoOfLicenses = totalNoOfLicenses;
            _noOfLicensesInUse = 0;
        }

        public String Name
        {
            get { return _name; }
        }

        public int TotalNoOfLicense
        {
            get { return _totalNoOfLicenses; }
        }

        public int NoOfLicensesInUse
        {
            get { return _noOfLicensesInUse; }
            set { _noOfLicensesInUse = value; }
        }
    }
}
