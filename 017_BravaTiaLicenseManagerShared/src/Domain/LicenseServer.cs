using System.Xml.Serialization;

namespace BravaTia.LicenseManager.Shared.Domain
{
    /// <summary>
    /// Represents a single server. Contains of server name and mac address
    /// </summary>    
    [XmlRoot("LM_DETAILS")]
    public class LicenseServer
    {

        #region properties

        [XmlAttribute("server_name")]
        public string ServerName { get; set; }

        [XmlAttribute("mac")]
        public string MacAddress { get; set; }

        #endregion


        /// <summary>
        /// Gives the LM_SERVER line of a license file; a null name or MAC leaves an empty slot
        /// between the spaces.
        /// </summary>
        public override string ToString()
        {
            return string.Format("LM_SERVER {0} {1}", this.ServerName, this.MacAddress);
        }
    }
}
