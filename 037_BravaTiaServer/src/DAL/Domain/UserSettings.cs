namespace BravaTia.Server.DAL.Domain
{
    /// <summary>
    /// <c>UserSettings</c> entity
    /// </summary>
    internal class UserSettings
    {
        #region Public Properties

        #region ID

        /// <summary>
        /// Gets or sets the <b>ID</b> column.
        /// </summary>
        public virtual int ID { get; set; }

        #endregion
        
        #region DateFormat

        /// <summary>
        /// Gets or sets the <b>DateFormat</b> column.
        /// </summary>
        public virtual string DateFormat { get; set; }

        #endregion

        #region Locale

        /// <summary>
        /// Gets or sets the <b>Locale</b> column.
        /// </summary>
        public virtual string Locale { get; set; }

        #endregion
        
        #region TimeZone

        /// <summary>
        /// Gets or sets the <b>TimeZone</b> column.
        /// </summary>
        public virtual string TimeZone { get; set; }

        #endregion

        #region DecimalSymbol

        /// <summary>
        /// Gets or sets the <b>DecimalSymbol</b> column.
        /// </summary>
        public virtual char DecimalSymbol { get; set; }

        #endregion

        #region ThousandsSeparator

        /// <summary>
        /// Gets or sets the <b>ThousandsSeparator</b> column.
        /// </summary>
        public virtual char ThousandsSeparator { get; set; }

        #endregion

        #region RecordsPerPage

        /// <summary>
        /// Gets or sets the <b>RecordsPerPage</b> column.
        /// </summary>
        public virtual int RecordsPerPage { get; set; }

        #endregion

        #region AutoFit

        /// <summary>
        /// Gets or sets the <b>AutoFit</b> column.
        /// </summary>
        public virtual char AutoFit { get; set; }

        #endregion

        #region Owner

        /// <summary>
        /// Gets or sets the <b>Owner</b> column.
        /// </summary>
        public virtual User Owner { get; set; }
        
        #endregion

        #endregion
    }
}
