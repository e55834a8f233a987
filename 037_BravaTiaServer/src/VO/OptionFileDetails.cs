/*
 * Holds an option file's settings as a plain internal record. These are its ID, an auto-update
 * flag kept as a single char, an update time kept as text, and a flag for overriding on the
 * license server.
 */
namespace BravaTia.Server.VO
{
    internal class OptionFileDetails
    {
        private int _optFileID;
        private char _enableAutoUpdate;
        private string _updateTime;
        public int OptFileID
        {
            get { return _optFileID; }
            set { _optFileID = value; }
        }
        public char EnableAutoUpdate
        {
            get { return _enableAutoUpdate; }
            set { _enableAutoUpdate = value; }
        }
        public string UpdateTime
        {
            get { return _updateTime; }
            set { _updateTime = value; }
        }
        public bool OverrideOnLicenseServer { get; set; }
    }
}
