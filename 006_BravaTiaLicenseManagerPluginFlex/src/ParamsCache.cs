/*
 * Per-run settings exposed only through IParamsCache. MainTokenName falls back to "TLSTOK" when
 * unset or empty. FeatureVendor starts as an empty map that the expiration analyzer fills.
 * BravaTiaLicensedVendorsToMultiplePools starts as null.
 */
using System;
using System.Collections.Generic;
using BravaTia.Shared.Public;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Common;

namespace BravaTia.LicenseManager.Plugin.Flexlm
{
    public class ParamsCache : IParamsCache
    {
        private String _mainTokenName;

        public ParamsCache()
        {
            ((IParamsCache) this).FeatureVendor = new Dictionary<String, String>();
            
        }

        String IParamsCache.MainTokenName
        {
        	get {
				return (String.IsNullOrEmpty(_mainTokenName)? "TLSTOK" : _mainTokenName);
			}
			
			set {
				_mainTokenName = value;
			}
        }
        
        Dictionary<String, String> IParamsCache.FeatureVendor { get; set; }

        List<String> IParamsCache.BravaTiaLicensedVendorsToMultiplePools { get; set; }
    }
}
