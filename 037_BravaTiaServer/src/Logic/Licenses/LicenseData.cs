/*
 * Holds one server's stored licenses, open procurements and open quantities, and turns the
 * licenses into persisted features. The constructor builds those features in two passes. Licenses
 * with no package ID (null or zero) come first. Licenses with a positive package ID follow, and
 * each of these is constructed with the first-pass list. CurrentFeatures exposes the combined list
 * as IFeature.
 */
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Logic.Licenses
{
    public class LicenseData
    {
        private IList<License> _licensesInDB = new List<License>();
        public IList<License> LicensesInDB { get { return _licensesInDB; } }

        private IList<LicenseQuantity> _quantitiesInDB = new List<LicenseQuantity>();
        public IList<LicenseQuantity> QuantitiesInDB { get { return _quantitiesInDB; } }

        private IList<LicenseProcurement> _procurementsInDB = new List<LicenseProcurement>();
        public IList<LicenseProcurement> ProcurementsInDB { get { return _procurementsInDB; } }

        private IList<PersistedFeature> _persistedFeaturesInDB = new List<PersistedFeature>();
        public IList<PersistedFeature> PersistedFeaturesInDB { get { return _persistedFeaturesInDB; } }

        /// <summary>
        /// A new list is built on every read, so adding or removing items on the returned list
        /// leaves _persistedFeaturesInDB unchanged.
        /// </summary>
        public IList<IFeature> CurrentFeatures { get { return _persistedFeaturesInDB.Select(pf => (IFeature)pf).ToList(); } }

        public LicenseData(IList<License> licenses, IList<LicenseProcurement> procurements, IList<LicenseQuantity> quantities)
        {
            _licensesInDB = licenses;
            _procurementsInDB = procurements;
            _quantitiesInDB = quantities;
            InitPersistedFeatures();
        }
        private void InitPersistedFeatures()
        {
            _persistedFeaturesInDB = _licensesInDB.Where(lic => !lic.PackageID.HasValue || lic.PackageID == 0)
                .Select(lic => new PersistedFeature(lic)).ToList();

            var licensesWithPackage = _licensesInDB.Where(lic => lic.PackageID > 0).ToList();
           // Order matters here: package-linked features are created only after the unpackaged
           // ones exist, and each receives that list. A negative PackageID matches neither filter,
           // so such a license yields no feature.
           _persistedFeaturesInDB = PersistedFeaturesInDB.Concat(licensesWithPackage.Select(lic => new PersistedFeature(lic, PersistedFeaturesInDB))).ToList();
        }
    }
}
