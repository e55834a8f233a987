/*
 * Reads License rows joined to their parent LicenseServer with NHibernate QueryOver. Each method
 * builds a base query on a license alias and a server alias, then adds optional restrictions that
 * are joined with AND. Three methods open their own session from SessionProducer for CustomerName
 * and dispose it before returning. GetByFeatureServerVendor runs on a session passed in by the
 * caller, so the caller owns that session's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using System.ComponentModel;
using BravaTia.Server.DAL.Domain;
using License = BravaTia.Server.DAL.Domain.License;
using System.Data;
using System.Xml.Serialization;
using System.Windows.Forms;
using log4net;
using NHibernate;
using BravaTia.Shared.Public.Enums;
 
namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// Repository class for <see cref="License"/> related operations
    /// </summary>
    public sealed partial class LicenseRepository : RepositoryBase<License, int?>
    {
        /// <summary>
        /// Return all licenses by provided params
        /// </summary>
        /// <param name="feature">Name of the feature</param>
        /// <param name="version">Version of the feature</param>
        /// <param name="server">Server to be taken in mind when quering</param>
        /// <param name="vendor">Vendor to be taken in mind when quering</param>
        /// <returns>List of licenses</returns>
        public IList<License> GetByAttributes(string feature, string version, string server, string vendor, List<int> deniedServersIds, LicenseTypes ? licenseType = null, string additionalKey = null)
        {
            // Stays null only if the query throws; otherwise List returns a possibly empty list
            // that outlives the session disposed below.
            IList<License> result = null;

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                License licenseAlias = null;
                LicenseServer licenseServerAlias = null;

                // The base filters keep licenses with no DateToUTC, ShowInStatistics 'T' and an
                // enabled server. Where adds to this query object in place, so the later calls
                // below need no reassignment.
                var licenses = session.QueryOver<License>(() => licenseAlias)
                    .JoinAlias(() => licenseAlias.ParentServer, () => licenseServerAlias)
                    .Where(() => licenseAlias.DateToUTC == null)
                    .Where(() => licenseAlias.ShowInStatistics == 'T')
                    .Where(() => licenseServerAlias.Enabled == '1');

                // The server is matched by its Description text, not by ID. A null value skips the
                // filter, but an empty string still filters for an empty Description.
                if (server != null)
                {
                    licenses.Where(() => licenseServerAlias.Description == server);
                }

                if (vendor != null)
                {
                    licenses.Where(() => licenseAlias.Vendor == vendor);
                }

                // Version is only looked at when a feature is given. For feature "X": version
                // "AllVersions" adds no version filter, "1.0" requires Version "1.0", and null or
                // blank requires a null or empty Version.
                if (!string.IsNullOrWhiteSpace(feature))
                {
                    licenses.Where(() => licenseAlias.Name == feature);

                    if (version != "AllVersions")
                    {
                        if (!string.IsNullOrWhiteSpace(version))
                        {
                            licenses.Where(() => licenseAlias.Version == version);
                        }
                        else
                        {
                            licenses.Where(() => licenseAlias.Version == null || licenseAlias.Version == string.Empty);
                        }
                    }
                }

                if (licenseType.HasValue)
                {
                    licenses.Where(() => licenseAlias.LicenseType == licenseType.Value);
                }

                if (!string.IsNullOrWhiteSpace(additionalKey))
                {
                    licenses.Where(() => licenseAlias.AdditionalKey == additionalKey);
                }

                // The exclusion applies only when the list has entries, so null or empty means no
                // server is excluded.
                if (deniedServersIds != null && deniedServersIds.Count > 0)
                {
                    licenses.WhereRestrictionOn(() => licenseServerAlias.ID).Not.IsIn(deniedServersIds);
                }

                // Eagerly joining UsedLicenses returns one row per used license, so a license with
                // three used licenses would come back three times; DistinctRootEntity collapses
                // them to one License. The fetch also fills the collection before the session is
                // disposed.
                licenses.Fetch(l => l.UsedLicenses).Eager.TransformUsing(NHibernate.Transform.Transformers.DistinctRootEntity);

                result = licenses.List();
            }

            return result; 
        }

        /// <summary>
        /// Return all licenses by provided params
        /// </summary>
        /// <param name="feature">Name of the feature</param>
        /// <param name="server">Server to be taken in mind when quering</param>
        /// <param name="vendor">Vendor to be taken in mind when quering</param>
        /// <returns>List of licenses</returns>
        public IList<License> GetByFeatureServerVendor(ISession session, string feature, LicenseServer server, string vendor)
        {
            // Unlike GetByAttributes, the server here is compared as an entity through
            // ParentServer rather than by Description. Feature is only checked for null, so an
            // empty string filters for an empty Name.
            License licenseAlias = null;
            LicenseServer licenseServerAlias = null;

            IQueryOver<License, License> licenses = session.QueryOver<License>(() => licenseAlias)
                .JoinAlias(() => licenseAlias.ParentServer, () => licenseServerAlias)
                .Where(() => licenseAlias.DateToUTC == null)
                .Where(() => licenseAlias.ShowInStatistics == 'T')
                .Where(() => licenseServerAlias.Enabled == '1');

            if (server != null)
            {
                licenses.Where(() => licenseAlias.ParentServer == server);
            }

            if (vendor != null)
            {
                licenses.Where(() => licenseAlias.Vendor == vendor);
            }

            if (feature != null)
            {
                licenses.Where(() => licenseAlias.Name == feature);
            }

            return licenses.List();
        }

        /// <summary>
        /// Return ids of the licenses by provided params
        /// </summary>
        /// <param name="feature">Name of the feature</param>
        /// <param name="vendor">Vendor to be taken in mind when quering</param>
        /// <returns>List of license ids</returns>
        public IList<int> GetByParentServerFeatureVendor(string feature, string vendor, string lmType, DateTime dateRangeStart, DateTime dateRangeEnd)
        {
            // The exception is caught and logged below, so callers get null on failure instead of
            // an exception.
            IList<int> licenseServers = null;

            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    // The transaction is never committed; it only wraps this read.
                    using (var transaction = session.BeginTransaction())
                    {
                        License licenseAlias = null;
                        LicenseServer licenseServerAlias = null;

                        // The date part keeps licenses whose active period overlaps the range in
                        // one of three ways: the range start falls inside it, the range end falls
                        // inside it, or a closed period lies wholly within the range. For example,
                        // a license from 10 to 20 with range 5–25 matches only the third case. An
                        // open-ended license starting at 10 with range 5–8 matches none, because 5
                        // and 8 are both before 10.
                        IQueryOver<License, License> licenses = session.QueryOver<License>(() => licenseAlias)
                       .JoinAlias(() => licenseAlias.ParentServer, () => licenseServerAlias)
                       .Where(() => licenseAlias.Vendor == vendor && licenseAlias.Name == feature && licenseServerAlias.RelatedServersExist == 49 && licenseServerAlias.Enabled == 49 && licenseServerAlias.LmType == lmType &&
                       ((dateRangeStart >= licenseAlias.DateFromUTC && (licenseAlias.DateToUTC == null || dateRangeStart <= licenseAlias.DateToUTC))
                       || (dateRangeEnd >= licenseAlias.DateFromUTC && (licenseAlias.DateToUTC == null || dateRangeEnd <= licenseAlias.DateToUTC))
                       || (dateRangeStart <= licenseAlias.DateFromUTC && licenseAlias.DateToUTC != null && dateRangeEnd >= licenseAlias.DateToUTC)));

                        // Only the ID column is projected, so no License entities are loaded.
                        licenseServers = licenses.SelectList(list => list.Select(y => y.ID)).List<int>();
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Error getting licenses for: feature={0}, vendor={1}", feature, vendor), e);
            }

            return licenseServers; 
        }

        /// <summary>
        /// Returns list of licenses by provided request entity
        /// </summary>
        /// <param name="request">Project to session request</param>
        /// <returns>List of licenses</returns>
        public IList<License> GetByProjectToSessionRequest(ProjectToSessionRequest request)
        {
            // If the query throws, the exception propagates; this stays null only in that case.
            IList<License> licenseServers = null;

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                License licenseAlias = null;
                LicenseServer licenseServerAlias = null;
                MonitoredProcFeature monitoredProcFeatureAlias = null;

                // Unlike the other queries, this one has no ShowInStatistics filter, so licenses
                // hidden from statistics are included.
                var licenses = session.QueryOver<License>(() => licenseAlias)
                    .JoinAlias(() => licenseAlias.ParentServer, () => licenseServerAlias)
                    .Where(() => licenseAlias.DateToUTC == null)
                    .Where(() => licenseServerAlias.Enabled == '1');

                // Request must not be null, since its members are read without a check.
                if (request.Process != null)
                {
                    // The subquery returns the FeatureName of every MonitoredProcFeature belonging
                    // to the requested process. It is run inside the main query in the database,
                    // not as a separate load.
                    QueryOver<MonitoredProcFeature, MonitoredProcFeature> monitoredProcFeatureQueryOver =
                        QueryOver.Of<MonitoredProcFeature>(() => monitoredProcFeatureAlias)
                        .Where(() => monitoredProcFeatureAlias.ParentProc.ID == request.Process.ID)
                        .Select(@_ => monitoredProcFeatureAlias.FeatureName);

                    // With a process given, a license must match the process vendor and have a
                    // Name among that process's feature names. In that case request.FeatureName is
                    // ignored.
                    licenses.Where(() => licenseAlias.Vendor == request.Process.Vendor)
                        .WithSubquery.WhereProperty(() => licenseAlias.Name).In(monitoredProcFeatureQueryOver);
                }
                else
                {
                    licenses.Where(() => licenseAlias.Name == request.FeatureName);
                }

                // No collection is fetched here, so each License comes back once without a
                // distinct transform.
                licenseServers = licenses.List();
            }

            return licenseServers;
        }
    }
}
