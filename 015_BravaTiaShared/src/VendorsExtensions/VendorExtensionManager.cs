/*
 * Creates vendor extensions by vendor name on first request and caches them in a dictionary keyed
 * by each extension's Vendor string, so later requests for the same name return the same instance.
 * The static Instance property supplies one shared manager created on first access. The public
 * constructor still allows separate managers, each with its own cache.
 */
using BravaTia.Shared.VendorsExtensions.ARCGIS;
using System.Collections.Generic;
using log4net;

namespace BravaTia.Shared.VendorsExtensions
{
    public class VendorExtensionManager
    {
        #region private members
        private Dictionary<string, IVendorExtension> _extensions = new Dictionary<string, IVendorExtension>();
        private static VendorExtensionManager _instance = null;
        private static readonly ILog _logger = LogManager.GetLogger(typeof(VendorExtensionManager));

        #endregion

        #region public properties
        /// <summary>
        /// Get the singleton instance
        /// </summary>
        public static VendorExtensionManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new VendorExtensionManager();
                }
                return _instance;
            }
        }
        #endregion

        #region constructor

        /// <summary>
        /// constructor.
        /// </summary>
        public VendorExtensionManager()
        {
        }
        #endregion

        /// <summary>
        /// Names without a case return null and are not cached; the match is case-sensitive, so
        /// "arcgis" returns null while "ARCGIS" creates and caches a VendorExtensionARCGIS.
        /// </summary>
        public IVendorExtension GetVendorExtension(string vendor)
        {
            IVendorExtension ven = null;
            if (_extensions.ContainsKey(vendor))
            {
                ven = _extensions[vendor];
            }
            else
            {
                IVendorExtension extension = null;
                switch (vendor)
                {
                    //Extensions implementations objects should be created here
                    case "ARCGIS":
                        extension = new VendorExtensionARCGIS();
                        break;
                }
                if (extension != null)
                {
                    // The cache key is the extension's own Vendor string, not the requested name;
                    // later ContainsKey hits depend on the two being equal, as they are for
                    // "ARCGIS".
                    _extensions.Add(extension.Vendor, extension);
                    ven = extension;
                }
            }
            return ven;
        }




    }
}
