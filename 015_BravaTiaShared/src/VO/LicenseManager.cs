using System;
using System.Xml.Schema;
using System.Xml.Xsl;
using System.Xml.Serialization;
namespace BravaTia.Shared.VO
{
    /// <summary>
	/// Simple BravaTia License Manager class
	/// Used to define License Manager in request
	/// </summary>
	///
    public class LicenseManager
	{
		public String Host;
		public String Port;
		/// <summary>
		/// When licmgr is under parent definition in GUI this string is not empty
		/// </summary>
		public string ParentLicMgrDescription;

		/// <summary>
		/// Identify is licese manager match by name and port
		/// </summary>
		/// <param name="reqHost"></param>
		/// <returns></returns>
        public virtual bool Match(LicenseManager reqHost)
		{
            bool ret = false;
            // The host match ignores case. It also succeeds when Host is the requested name plus a
            // domain suffix: "lic01.corp.local" matches a request for "lic01", but not the other
            // way round.
            if(Host.ToLower().Equals(reqHost.Host.ToLower()) || Host.ToLower().StartsWith(reqHost.Host.ToLower()+"."))
			{
				// Compare port number only if request port is specified
				if (!String.IsNullOrEmpty(reqHost.Port)) 
				{
					if (Port == reqHost.Port)					
						ret = true;					
				} 
				else 
				{
					ret = true;
				}
			}
			return ret;
		}        
	}

    public class LicenseManagerInfo
    {
        public string Info { get; set; }

    }
}
