/*
 * Builds a new License row, plus its procurements and quantity ranges, from one uploaded feature.
 * Build sets the identity fields and then calls ComputeStartEndDates, which must run before
 * BuildProcurements because each procurement copies the license's dates. Components get no
 * procurements of their own. BuildQuantities is a separate public step that works on a License
 * already built, and it also overwrites that license's Quantity.
 */
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.VO;
using LicenseProcurement = BravaTia.Server.DAL.Domain.LicenseProcurement;

namespace BravaTia.Server.Logic.Licenses
{
    public class UploaderFeatureBuilder
    {
        private ILog _logger;
        private UploaderFeature _feature;
        private string _customerName;

        public UploaderFeatureBuilder(UploaderFeature feature, ILog lmlogger, string customerName)
        {
            _feature = feature;
            _logger = lmlogger;
            _customerName = customerName;
        }

        public License Build()
        {
            // PackageID is written as 0 for a Package, as the given PackageID for a Component, and
            // as null otherwise. This matches how PersistedFeature decodes the value.
            License lic = new License()
            {
                ParentServer = new LicenseServer() { ID = _feature.LicenseServerID },
                PackageID = _feature.FeatureKind == FeatureKind.Package ? (int?) 0 : (
                _feature.FeatureKind == FeatureKind.Component ? _feature.PackageID : (int?) null), //Package component
                Name = _feature.Name,
                Vendor = _feature.Vendor,
                Version = _feature.Version,
                ShowInStatistics = 'T',
                LicenseType = _feature.LicenseType,
                CreationSource = LicenseCreationSource.Upload,
            };

            //figure the dates out
            ComputeStartEndDates(lic);

            // Components get no procurements here. PersistedFeature gives each component clones of
            // its parent package's procurements instead.
            if (_feature.FeatureKind != FeatureKind.Component)
            {
                lic.Procurements = BuildProcurements(lic);
            }
            else
                _logger.InfoFormat("Feature: {0} is package component. No need to create procurement", _feature.Name);


            return lic;
        }

        /// <summary>
        /// For example, suppose one entry is issued on day 3 and expires on day 10, and another is
        /// issued on day 5 and expires on day 20. The result is DateFromUTC on day 3 and DateToUTC
        /// on day 20.
        /// </summary>
        private void ComputeStartEndDates(Server.DAL.Domain.License license)
        {
            if (_feature.ExpirationDates != null && _feature.ExpirationDates.Count > 0)
            {
                IEnumerable<System.DateTime> expirationDates = _feature.ExpirationDates.Select(ex => ex.ExpireDate);

                // If any entry carries the permanent expiration constant, the whole license is
                // treated as perpetual, whatever the other entries say.
                bool isFeaturePerpetual = expirationDates.Any(e => e == BravaTia.Shared.Public.Tools.PERMANENT_LICENSE_EXPIRATION_DATE);
                if (isFeaturePerpetual)
                    license.DateToUTC = null; //perpetual group is left with DateTo = NULL                
                else
                {
                    license.DateToUTC = _feature.ExpirationDates.Select(ex => ex.ExpireDate).Max();
                }
                license.DateFromUTC = (System.DateTime?)_feature.ExpirationDates.Select(ex => ex.IssuingDate).Min() ?? System.DateTime.UtcNow;
                _logger.InfoFormat("New API feature Name: {0} Vendor: {1} Version:{2}. Date from is set to: {3}, Date to is set to: {4}",
                    _feature.Name, _feature.Vendor, _feature.Version, license.DateFromUTC, license.DateToUTC);

            }
            else
            {
                _logger.InfoFormat("New API feature Name: {0} Vendor: {1} Version:{2} does not include any validation dates (Expirations object is empty). DateFromUTC will be UtcNow",
                    _feature.Name, _feature.Vendor, _feature.Version);
                license.DateFromUTC = System.DateTime.UtcNow;
                license.DateToUTC = null;
            }
        }

        /// <summary>
        /// Creates one uncounted procurement per expiration entry. Each one copies the license-wide
        /// date range, so ComputeStartEndDates must already have run. It returns null, not an empty
        /// list, when there are no entries.
        /// </summary>
        private IList<LicenseProcurement> BuildProcurements(License license)
        {
            IList<Server.DAL.Domain.LicenseProcurement> procurements = null;
            if (_feature.ExpirationDates != null && _feature.ExpirationDates.Count > 0)
            {
                procurements = new System.Collections.Generic.List<Server.DAL.Domain.LicenseProcurement>();
                foreach (var exp in _feature.ExpirationDates)
                {
                    var procurement = new Server.DAL.Domain.LicenseProcurement();
                    procurement.DateFromUTC = license.DateFromUTC;
                    procurement.DateToUTC = license.DateToUTC;
                    procurement.ExpirationDate = exp.ExpireDate;
                    procurement.Issued = exp.IssuingDate;
                    procurement.ParentLicense = license;
                    procurement.Policy = FLEXlmLicensePolicy.UNCOUNTED;
                    procurement.Quantity = exp.Quantity;
                    procurement.ComponentsInfo = _feature.ComponentsInfo;

                    procurements.Add(procurement);
                }
            }

            return procurements;
        }

        /// <summary>
        /// Returns null when there are no expiration entries, and in that case license.Quantity is
        /// left unchanged.
        /// </summary>
        public IList<LicenseQuantity> BuildQuantities(License license)
        {
            IList<Server.DAL.Domain.LicenseQuantity> quantities = null;
            if (_feature.ExpirationDates != null && _feature.ExpirationDates.Count > 0)
            {
                quantities = new System.Collections.Generic.List<Server.DAL.Domain.LicenseQuantity>();

                // Each expiration entry becomes a session running from its issuing date to its
                // expiry date with its quantity. The sessions are sorted by start time before
                // UsageLevels turns them into date and quantity points.
                UsageLevels usageLevels = new UsageLevels(_feature.ExpirationDates.Select(
                    p => new BravaTia.Server.VO.LicenseSession()
                    {
                        StartTimeUTC = p.IssuingDate,
                        EndTimeUTC = p.ExpireDate,
                        NumOfLicenses = p.Quantity
                    }).OrderBy(ls => ls.StartTimeUTC));

                SessionsDateTimeQuantList sessionsDTQuantList = usageLevels.GetDateQuants();

                if (sessionsDTQuantList != null && sessionsDTQuantList.Count > 0)
                {
                    for (int i = 0; i < sessionsDTQuantList.Count; i++)
                    {
                        // Points with a zero or negative quantity produce no range, except for the
                        // value -99, which is kept.
                        if (sessionsDTQuantList[i].Quant <= 0 && sessionsDTQuantList[i].Quant != -99)
                        {
                            continue;
                        }
                        // A range runs from this point's date to the next point's date and takes
                        // this point's quantity.
                        var quantity = new Server.DAL.Domain.LicenseQuantity()
                        {
                            DateFromUTC = sessionsDTQuantList[i].Date,
                            DateToUTC = sessionsDTQuantList[i + 1].Date,
                            Quantity = sessionsDTQuantList[i].Quant
                        };
                        quantities.Add(quantity);
                    }
                }
            }

            // The license's own Quantity is set to the quantity of the latest range kept.
            if (quantities != null) license.Quantity = quantities.Last().Quantity;

            return quantities;
        }

    }
}
