/*
 * Option-file command carrying a license count, NLicenses. The OptionFile constructor hands the
 * file to OptFeatureCommand.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
    public class OptBorrowLowwater : OptFeatureCommand
    {
        private Int32 _nLicenses;

        #region Constructors

        public OptBorrowLowwater()
        {
        }

        public OptBorrowLowwater(OptionFile optFile)
            : base(optFile)
        {
        }

        #endregion Constructors

        #region Properties

        public virtual Int32 NLicenses
        {
            get { return _nLicenses; }
            set { _nLicenses = value; }
        }

        #endregion Properties
    }
}
