/*
 * Holds one logged-in session, as read from SQL or from one usage-text line; LoginTime keeps the
 * text form that AnalyzeEpdm parses later.
 */
namespace BravaTia.LicenseManager.Plugin.EPDM.EPDM
{
    class EPDMDB
    {
        public string ClientComputer { get; set; }
        public string Username { get; set; }
        public string DatabaseName { get; set; }
        public string LicenseType { get; set; }
        public string LoginTime { get; set; }

        public EPDMDB()
        {
        }

        /// <summary>
        /// DatabaseName is not set by this constructor and stays null.
        /// </summary>
        public EPDMDB(string epdm_userName, string epdm_ClientComputer, string epdm_licenseType, string epdm_loginTime)
        {
            this.Username = epdm_userName;
            this.ClientComputer = epdm_ClientComputer;
            this.LicenseType = epdm_licenseType;
            this.LoginTime = epdm_loginTime;
        }

    }

}
