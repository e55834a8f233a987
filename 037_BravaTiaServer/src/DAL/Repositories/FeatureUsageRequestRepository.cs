/*
 * Stores and reads per-user feature usage requests through NHibernate in the database of the
 * customer given to the constructor. AddRequest turns each feature of an incoming request into a
 * FeatureUsageRequest, resolving a server description to a license server ID. It inserts the row
 * only when CheckIfUsageRequestAlreadyExists finds no matching row. GetByUserId projects stored
 * rows into UsageRequest value objects, and Remove deletes a row by ID through the base class.
 * Results come back as XMLBuilder messages, a list or a boolean, and failures are logged through
 * the static logger.
 */
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using SeltaNo.Shared;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// Repository Pattern, to hide database queries from the rest of the system and encapsulate them in a specialised class, 
    /// can be used to Query database(in a efficient manner) and retrieve data specific to Web Server Statistics
    /// </summary>
    class FeatureUsageRequestRepository : RepositoryBase<FeatureUsageRequest, Int32?>
    {
        #region Constructors
        /// <summary>
        /// Initialize Repository and save session to a customer; 
        /// </summary>
        public FeatureUsageRequestRepository(string custName)
            : base(custName, delegate(FeatureUsageRequest item) { return item.ID; }, null, null)
        {
        }
        #endregion

        /// <summary>
        /// A method to check is the Usage Request is already inserted into Database
        /// </summary>
        /// <param name="featureUsageRequest"></param>
        /// <returns></returns>
        private bool CheckIfUsageRequestAlreadyExists(FeatureUsageRequest featureUsageRequest)
        {
            try
            {
                //Alias of FeatureUsageRequest to use within QueryOver    
                FeatureUsageRequest request = null;

                // Builds a detached query so more filters can be added before it is bound to a
                // session; request is only an alias used inside the lambdas. Name, version,
                // vendor, server and user must all match.
                var query = QueryOver.Of<FeatureUsageRequest>(() => request)
                    .Where(() => request.FeatureName == featureUsageRequest.FeatureName &&
                    request.FeatureVersion == featureUsageRequest.FeatureVersion &&
                    request.VendorName == featureUsageRequest.VendorName &&
                    request.RequestServer == featureUsageRequest.RequestServer &&
                    request.RequestUser == featureUsageRequest.RequestUser
                    );

                // LicenseType and AdditionalKey only become filters when the candidate has them. A
                // candidate with no AdditionalKey therefore matches a stored row with any key, as
                // long as the other fields are equal.
                if (featureUsageRequest.LicenseType.HasValue)
                {
                    // The result of Where is not reassigned, so this relies on Where adding the
                    // restriction to the same query object.
                    query.Where(() => request.LicenseType == featureUsageRequest.LicenseType);
                }

                if (!string.IsNullOrWhiteSpace(featureUsageRequest.AdditionalKey))
                {
                    query.Where(() => request.AdditionalKey == featureUsageRequest.AdditionalKey);
                }

                // PerformOperation from the base class supplies the session. RowCount issues a
                // count query, so only existence is tested, not which row matched.
                int recordCount = PerformOperation(delegate (ISession session)
                {
                    return query.GetExecutableQueryOver(session).RowCount();
                });

                return recordCount > 0;
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Exception in Checking Feature Usage Request for User ID = {0}",
                    featureUsageRequest.RequestUser.ID.ToString()), e);
                // The exception propagates into AddRequest, which does not catch it. Features
                // after the failing one are not processed, while earlier ones have already been
                // passed to AddInternal.
                throw e;
            }
        }

        /// <summary>
        /// A method to remove a Usage Request from Database
        /// </summary>
        /// <param name="usageRequestID"></param>
        /// <returns></returns>
        public bool Remove(int usageRequestID)
        {
            // RemoveInternal is given the key selector. A false result means no row with that ID
            // was found, which is logged but not thrown.
            bool isRemoved = RemoveInternal(usageRequestID, request => request.ID);

            if (!isRemoved)
            {
                _logger.ErrorFormat("Usage Reuquest ID:{0} does not exist", usageRequestID);
            }

            return isRemoved;
        }

        /// <summary>
        /// A method to fetch all the Usage Request entries from DB by User ID
        /// </summary>
        /// <param name="requestUserID"></param>
        /// <returns></returns>
        public IList<UsageRequest> GetByUserId(int requestUserID)
        {
            IList<UsageRequest> usageRequests = null;

            try
            {
                //Open session
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
                {
                    //Begin transaction
                    using (session.BeginTransaction())
                    {
                        // Keeps the user's rows whose server is absent or whose server Enabled
                        // value is not 50. The projection into UsageRequest is part of the same
                        // query.
                        usageRequests = (from usageRequest in session.Query<FeatureUsageRequest>()
                                         where usageRequest.RequestUser.ID == requestUserID &&
                                         (usageRequest.RequestServer == null ||
                                         usageRequest.RequestServer.Enabled != 50)
                                         select new UsageRequest
                                         {
                                             AdditionalKey = usageRequest.AdditionalKey,
                                             FeatureName = usageRequest.FeatureName,
                                             FeatureVersion = usageRequest.FeatureVersion,
                                             RequestID = usageRequest.ID,
                                             LicenseType = usageRequest.LicenseType,
                                             LicenseServerID = usageRequest.RequestServer.ID,
                                             Description = usageRequest.RequestServer.Description,
                                             VendorName = usageRequest.VendorName
                                         }).ToList();
                    }
                }
            }

            catch (Exception e)
            {
                _logger.Error(string.Format("Exception in GetByUserId of Feature Usage Request for User ID = {0}",
                    requestUserID.ToString()), e);
                // On any failure the caller receives null rather than an empty list, so null must
                // be told apart from a user with no requests.
                usageRequests = null;
            }

            return usageRequests;
        }


        /// <summary>
        /// A method to insert a new Usage Request into DB
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public string AddRequest(AddSelectedStatisticsRequest request)
        {
            // A null request or an empty feature list skips all work and falls through to the
            // generic error message at the end.
            if (request != null && !request.Features.IsNullOrEmpty())
            {
                bool alreadyAdded = false;

                foreach (var feature in request.Features)
                {
                    FeatureUsageRequest usageRequest = new FeatureUsageRequest();

                    // Only the ID is set, so the User serves as a reference for the foreign key
                    // rather than a loaded entity.
                    usageRequest.RequestUser = new User { ID = request.UserID };

                    if (!string.IsNullOrEmpty(feature.Server))
                    {
                        LicenseServerRepository licServerRepository = new LicenseServerRepository(CustomerName, null);

                        // The server is looked up by its description text. Only its ID is copied
                        // into a new LicenseServer used as a reference.
                        var licenseServer = licServerRepository.GetByServerDescription(feature.Server);

                        usageRequest.RequestServer = new LicenseServer { ID = licenseServer.ID };
                    }

                    if (!string.IsNullOrEmpty(feature.Vendor))
                    {
                        usageRequest.VendorName = feature.Vendor;
                    }

                    usageRequest.FeatureName = feature.Feature;

                    if (!string.IsNullOrEmpty(feature.Version))
                    {
                        usageRequest.FeatureVersion = feature.Version;
                    }

                    if (feature.LicenseType.HasValue)
                    {
                        usageRequest.LicenseType = feature.LicenseType;
                    }

                    if (!string.IsNullOrWhiteSpace(feature.AdditionalKey))
                    {
                        usageRequest.AdditionalKey = feature.AdditionalKey;
                    }

                    // Each feature is checked and inserted on its own, so a duplicate found later
                    // does not undo features already added from the same request.
                    bool alreadyExists = CheckIfUsageRequestAlreadyExists(usageRequest);

                    if (!alreadyExists) { AddInternal(usageRequest); }

                    else
                    {
                        alreadyAdded = true;
                        continue;
                    }

                }

                // Any single duplicate turns the reply into an error even though the non-duplicate
                // features were inserted. With three features and one duplicate, two rows are
                // added and the error message is returned.
                if (!alreadyAdded) { return XMLBuilder.BuildSuccessMessage(); }
                else return XMLBuilder.BuildErrorMessage("Some features have been already added and will be ignored in the request.");
            }

            else _logger.Debug("Request object is null or no features exist in the request.");

            // Reached only when the request was null or had no features, because both branches of
            // the loop result return earlier.
            return XMLBuilder.BuildErrorMessage("Was not able to add the Feature Usage request. Check log file for more details");
        }

        #region Fields
        /// <summary>
        /// A single logger named after the declaring type, shared by all instances and used by
        /// every method here.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
    }
}
