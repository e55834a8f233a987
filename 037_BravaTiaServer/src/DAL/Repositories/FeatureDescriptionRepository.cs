/*
 * Keeps one table of feature descriptions per customer: a feature's display text, its vendor and
 * version, whether it is a package, and which package it belongs to. Every public method opens its
 * own NHibernate session for CustomerName and, where it writes, usually its own transaction, so
 * entities returned to callers are detached once the method returns. The private helpers
 * (FeatureExists, GetDescriptionsList, CreateDescriptionForFeature, the session-taking Add and
 * Update) run inside a session the caller opened. GetOrCreateFeatureDescription is serialized by a
 * static lock. The two bulk editors call ResetHashForAllLMHandlers on the customer's supervisor
 * after they commit.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Criterion.Lambda;
using NHibernate.Linq;
using NHibernate.SqlCommand;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Server.VO.ResponseObjects;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// Holds no session or cache between calls; the only per-instance state is the customer name
    /// used to pick the database session.
    /// </summary>
    public class FeatureDescriptionRepository
    {
        /// <summary>
        /// Passed as the first argument to every SessionProducer.OpenSession call here, so one
        /// instance always works against one customer's data.
        /// </summary>
        public string CustomerName;
        /// <summary>
        /// Shared by all instances; writes the debug, info and error messages of the methods below.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(FeatureDescriptionRepository));

        public FeatureDescriptionRepository(string custName)
        {
            CustomerName = custName;
        }

        /// <summary>
        /// Looks up one description by feature, vendor and version within the caller's session;
        /// returns null when nothing matches. The version rule matches the one in
        /// GetByFeatureVendor.
        /// </summary>
        private BravaTia.Server.DAL.Domain.FeatureDescription FeatureExists(
            NHibernate.ISession session,
            string featureName,
            string vendor,
            string version)
        {
            BravaTia.Server.DAL.Domain.FeatureDescription featureDescription = null;
            // Feature and vendor are always part of the filter; the version condition is appended
            // to the same queryOver below.
            IQueryOver<BravaTia.Server.DAL.Domain.FeatureDescription, BravaTia.Server.DAL.Domain.FeatureDescription> queryOver = session.QueryOver<BravaTia.Server.DAL.Domain.FeatureDescription>().Where((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, bool>>)(f => f.Feature == featureName)).And((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, bool>>)(f => f.Vendor == vendor));
            // A non-blank version is matched exactly. Null, empty and whitespace versions all
            // count as the versionless form.
            if (!string.IsNullOrWhiteSpace(version))
            {
                queryOver.And((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, bool>>)(f => f.FeatureVersion == version));
            }
            else
            {
                // Versionless rows are matched against a single space on Oracle, where an empty
                // string is stored as NULL and would match nothing, and against an empty string on
                // other databases.
                string str = SessionProducer.Instance.DBType != "Oracle" ? "" : " ";
                queryOver.And((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, bool>>)(f => f.FeatureVersion == str));
            }
            IList<BravaTia.Server.DAL.Domain.FeatureDescription> list = queryOver.List();
            // With no rows the method returns the initial null.
            if (list != null && list.Count > 0)
            {
                // One row is returned as is, without checking its version again in memory.
                if (list.Count == 1)
                {
                    featureDescription = list[0];
                }
                else
                {
                    // With several rows, the one whose version equals the argument exactly is
                    // preferred; if none does, the first row of the list is used.
                    featureDescription = list.Where<BravaTia.Server.DAL.Domain.FeatureDescription>((Func<BravaTia.Server.DAL.Domain.FeatureDescription, bool>)(f => f.FeatureVersion == version)).SingleOrDefault<BravaTia.Server.DAL.Domain.FeatureDescription>();
                    if (featureDescription == null)
                        featureDescription = list[0];
                }
            }
            return featureDescription;
        }

        /// <summary>
        /// Returns every row for a feature and vendor, whatever its version. UpdateFeaturesPackages
        /// uses it to spread a new description across all versions of a feature.
        /// </summary>
        private IList<BravaTia.Server.DAL.Domain.FeatureDescription> GetDescriptionsList(
            NHibernate.ISession session,
            string featureName,
            string vendor)
        {
            return session.QueryOver<BravaTia.Server.DAL.Domain.FeatureDescription>().Where((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, bool>>)(f => f.Feature == featureName)).And((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, bool>>)(f => f.Vendor == vendor)).List<BravaTia.Server.DAL.Domain.FeatureDescription>();
        }

        /// <summary>
        /// Builds a new, unsaved description from a license without touching the database;
        /// GetOrCreateFeatureDescription compares it with the stored row or saves it.
        /// </summary>
        private BravaTia.Server.DAL.Domain.FeatureDescription CreateDescriptionForFeature(
            BravaTia.Server.DAL.Domain.License license,
            string description)
        {
            BravaTia.Server.DAL.Domain.FeatureDescription featureDescription = new BravaTia.Server.DAL.Domain.FeatureDescription();
            featureDescription.Feature = license.Name;
            featureDescription.Vendor = license.Vendor;
            int? packageId = license.PackageID;
            // A license whose PackageID is 0 is marked as a package ('1'); any other value,
            // including null, gives '0'.
            featureDescription.IsPackage = new char?(packageId == 0 ? '1' : '0');
            if (license.DescriptionObj != null && license.DescriptionObj.Package != null)
                featureDescription.Package = license.DescriptionObj.Package;
            // An explicit description wins. Otherwise the name is used, with the version appended
            // when there is one: name "X" and version "2.1" give "X - 2.1".
            if (!string.IsNullOrEmpty(description))
                featureDescription.Description = description;
            else if (string.IsNullOrEmpty(license.Version))
                featureDescription.Description = license.Name;
            else
                featureDescription.Description = license.Name + " - " + license.Version;
            // The version is copied as it is, so a versionless license keeps a null or empty
            // FeatureVersion on the new row.
            featureDescription.FeatureVersion = license.Version;
            return featureDescription;
        }

        /// <summary>
        /// Returns, for the given vendors, every row that is itself a package or that belongs to
        /// one.
        /// </summary>
        public IList<BravaTia.Server.DAL.Domain.FeatureDescription> GetPackagesAndComponentsByVendors(
            NHibernate.ISession session,
            List<string> vendors)
        {
            // IsPackage is a char, so the query compares its integer code with that of '1'. Rows
            // with no package and an IsPackage other than '1' are excluded.
            return (IList<BravaTia.Server.DAL.Domain.FeatureDescription>)session.QueryOver<BravaTia.Server.DAL.Domain.FeatureDescription>().WhereRestrictionOn((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, object>>)(fd => fd.Vendor)).IsIn((System.Collections.ICollection)vendors).Where((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, bool>>)(fd => (int?)fd.IsPackage == new int?((int)'1') || fd.Package != null)).List<BravaTia.Server.DAL.Domain.FeatureDescription>();
        }

        /// <summary>
        /// Same feature, vendor and version rule as FeatureExists, but the match is left to the
        /// database and at most one row is expected.
        /// </summary>
        public BravaTia.Server.DAL.Domain.FeatureDescription GetByFeatureVendor(
            NHibernate.ISession session,
            string feature,
            string vendor,
            string version = null)
        {
            IQueryOver<BravaTia.Server.DAL.Domain.FeatureDescription, BravaTia.Server.DAL.Domain.FeatureDescription> queryOver = session.QueryOver<BravaTia.Server.DAL.Domain.FeatureDescription>().Where((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, bool>>)(fd => fd.Feature == feature)).And((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, bool>>)(fd => fd.Vendor == vendor));
            // The blank-version branch uses the same Oracle single-space value as FeatureExists,
            // so both methods find the same versionless rows.
            if (!string.IsNullOrWhiteSpace(version))
                queryOver = queryOver.And((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, bool>>)(f => f.FeatureVersion == version));
            else
            {
                string str = SessionProducer.Instance.DBType != "Oracle" ? "" : " ";
                queryOver = queryOver.And((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, bool>>)(f => f.FeatureVersion == str));
            }
            // Returns null when no row matches.
            return queryOver.SingleOrDefault<BravaTia.Server.DAL.Domain.FeatureDescription>();
        }

        /// <summary>
        /// Inserts a single description in its own session and transaction.
        /// </summary>
        internal void Add(BravaTia.Server.DAL.Domain.FeatureDescription featureDes)
        {
            using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
            {
                using (NHibernate.ITransaction transaction = session.BeginTransaction())
                {
                    this.Add(session, featureDes);
                    // The insert is written only here; if Add throws, disposing the uncommitted
                    // transaction rolls it back.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Used both by the public Add and inside callers' transactions. It only schedules the
        /// insert, so the write happens when the caller flushes or commits.
        /// </summary>
        private void Add(NHibernate.ISession session, BravaTia.Server.DAL.Domain.FeatureDescription feature)
        {
            session.Save(feature);
            Log4NetExtensions.DebugFormatEx(FeatureDescriptionRepository._logger, FormattableStringFactory.Create("Add FeatureDescription {0}", feature));
        }

        /// <summary>
        /// No transaction is opened here; the flush writes the change (a session does not flush on
        /// dispose).
        /// </summary>
        internal void Update(BravaTia.Server.DAL.Domain.FeatureDescription featToUpdate)
        {
            using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
            {
                this.Update(session, featToUpdate);
                session.Flush();
            }
        }

        /// <summary>
        /// Reattaches a detached entity so that the caller's flush writes it.
        /// </summary>
        private void Update(NHibernate.ISession session, BravaTia.Server.DAL.Domain.FeatureDescription feature)
        {
            session.Update(feature);
        }

        /// <summary>
        /// Deletes a single row in its own transaction. Rows or inventory records that still point
        /// to it are not unlinked here; UpdateFeaturesDescription clears those references before it
        /// deletes.
        /// </summary>
        public void Remove(BravaTia.Server.DAL.Domain.FeatureDescription feature)
        {
            using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
            {
                using (NHibernate.ITransaction transaction = session.BeginTransaction())
                {
                    session.Delete(feature);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Returns null when no row has this ID. The entity comes back after its session is
        /// disposed, so it is detached.
        /// </summary>
        public BravaTia.Server.DAL.Domain.FeatureDescription GetByID(int featID)
        {
            BravaTia.Server.DAL.Domain.FeatureDescription featureDescription = null;
            using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
                featureDescription = session.Get<BravaTia.Server.DAL.Domain.FeatureDescription>(featID);
            return featureDescription;
        }

        /// <summary>
        /// True when at least one description names featDescID as its package.
        /// </summary>
        public bool PackageHasChildren(int featDescID)
        {
            long num = 0;
            using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
            {
                // Package is an association, so the HQL compares its identifier with the integer
                // parameter; a count of rows whose Package matches decides the result.
                IQuery query = session.CreateQuery("select count(Package) from FeatureDescription where Package = :featPackageNum");
                query.SetInt32("featPackageNum", featDescID);
                num = query.UniqueResult<long>();
            }
            return num > 0L;
        }

        /// <summary>
        /// Lists every description flagged as a package, with no vendor filter.
        /// </summary>
        public IList<BravaTia.Server.DAL.Domain.FeatureDescription> GetPackagesList()
        {
            IList<BravaTia.Server.DAL.Domain.FeatureDescription> featureDescriptionList = null;
            using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
                featureDescriptionList = session.CreateQuery("from FeatureDescription where IsPackage = 1").List<BravaTia.Server.DAL.Domain.FeatureDescription>();
            return featureDescriptionList;
        }

        /// <summary>
        /// Lists the members of one package through the Package association's ID; an unknown ID
        /// gives an empty list.
        /// </summary>
        public IList<BravaTia.Server.DAL.Domain.FeatureDescription> GetFeaturesPerPackage(int packageID)
        {
            IList<BravaTia.Server.DAL.Domain.FeatureDescription> featureDescriptionList = null;
            using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
            {
                IQuery query = session.CreateQuery("from FeatureDescription where Package.ID = :packID");
                query.SetInt32("packID", packageID);
                featureDescriptionList = query.List<BravaTia.Server.DAL.Domain.FeatureDescription>();
            }
            return featureDescriptionList;
        }

        /// <summary>
        /// Applies a batch of delete, add and edit actions in one transaction. Returns true only
        /// when the commit and the handler reset both succeed, and false when any exception is
        /// caught. For each action type, SingleOrDefault allows at most one Action entry; a second
        /// one throws and ends up in the catch below.
        /// </summary>
        public bool UpdateFeaturesDescription(UpdateFeaturesDescriptionList request, out string errorMessage)
        {
            bool flag = false;
            errorMessage = null;
            try
            {
                using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        // Collects the IDs of the records under the single "delete" action. With
                        // no such action, SingleOrDefault gives null and the ?. keeps list1 null,
                        // which skips the deletes.
                        List<int> list1 = request.Items.Where<BravaTia.Server.VO.ResponseObjects.Action>((Func<BravaTia.Server.VO.ResponseObjects.Action, bool>)(d => d.ActionType == "delete")).Select<BravaTia.Server.VO.ResponseObjects.Action, List<FeatureDescriptionRecord>>((Func<BravaTia.Server.VO.ResponseObjects.Action, List<FeatureDescriptionRecord>>)(d => d.featureDescriptions)).SingleOrDefault<List<FeatureDescriptionRecord>>()?.Select<FeatureDescriptionRecord, int>((Func<FeatureDescriptionRecord, int>)(f => f.ID)).ToList<int>();
                        if (list1 != null && list1.Count > 0)
                        {
                            // References are cleared first so no row is left pointing at a deleted
                            // ID: members of a deleted package become unpackaged.
                            ISQLQuery sqlQuery1 = session.CreateSQLQuery("UPDATE " + Tables.JALDEREN_FEATURES_DESCRIPTION_LUT + " SET PACKAGE_ID = NULL Where PACKAGE_ID In (:idList)");
                            sqlQuery1.SetParameterList("idList", list1);
                            sqlQuery1.ExecuteUpdate();
                            // License inventory records that used a deleted description lose their
                            // link rather than keep a dangling ID.
                            ISQLQuery sqlQuery2 = session.CreateSQLQuery("UPDATE " + Tables.JALDEREN_LICENSE_INVENTORY + " SET FEATURE_LUT_ID = NULL Where FEATURE_LUT_ID In (:idList)");
                            sqlQuery2.SetParameterList("idList", list1);
                            sqlQuery2.ExecuteUpdate();
                            // The rows themselves are deleted only after both references above
                            // have been cleared.
                            ISQLQuery sqlQuery3 = session.CreateSQLQuery("Delete From " + Tables.JALDEREN_FEATURES_DESCRIPTION_LUT + " Where ID In (:idList)");
                            sqlQuery3.SetParameterList("idList", list1);
                            sqlQuery3.ExecuteUpdate();
                        }
                        // Adds come after deletes, so an add that names a just-deleted package
                        // fails the existence check below.
                        IList<FeatureDescriptionRecord> list2 = request.Items.Where<BravaTia.Server.VO.ResponseObjects.Action>((Func<BravaTia.Server.VO.ResponseObjects.Action, bool>)(d => d.ActionType == "add")).Select<BravaTia.Server.VO.ResponseObjects.Action, List<FeatureDescriptionRecord>>((Func<BravaTia.Server.VO.ResponseObjects.Action, List<FeatureDescriptionRecord>>)(d => d.featureDescriptions)).SingleOrDefault<List<FeatureDescriptionRecord>>();
                        if (list2 != null)
                        {
                            foreach (FeatureDescriptionRecord descriptionRecord in list2)
                            {
                                BravaTia.Server.DAL.Domain.FeatureDescription featureDescription = descriptionRecord.ToFeatureDescription();
                                BravaTia.Server.DAL.Domain.FeatureDescription package = featureDescription.Package;
                                // A record is saved when it has no package, has a package without
                                // an ID, or names a package that exists in this session. Otherwise
                                // it is skipped, and the loop goes on with the next record.
                                if (package == null || !package.ID.HasValue || session.Get<BravaTia.Server.DAL.Domain.FeatureDescription>(featureDescription.Package.ID) != null)
                                {
                                    session.Save(featureDescription);
                                }
                                else
                                {
                                    FeatureDescriptionRepository._logger.Error(string.Format("Failed to add feature description: Package ID {0} does not exist.", featureDescription.Package.ID));
                                    flag = false;
                                    // errorMessage keeps only the message for the last skipped
                                    // record; earlier ones are only logged.
                                    errorMessage = string.Format(": Package ID {0} does not exist.", featureDescription.Package.ID);
                                }
                            }
                        }
                        // Edits run last and go through the same package-existence check as adds.
                        IList<FeatureDescriptionRecord> list3 = request.Items.Where<BravaTia.Server.VO.ResponseObjects.Action>((Func<BravaTia.Server.VO.ResponseObjects.Action, bool>)(d => d.ActionType == "edit")).Select<BravaTia.Server.VO.ResponseObjects.Action, List<FeatureDescriptionRecord>>((Func<BravaTia.Server.VO.ResponseObjects.Action, List<FeatureDescriptionRecord>>)(d => d.featureDescriptions)).SingleOrDefault<List<FeatureDescriptionRecord>>();
                        if (list3 != null)
                        {
                            foreach (FeatureDescriptionRecord descriptionRecord in list3)
                            {
                                BravaTia.Server.DAL.Domain.FeatureDescription featureDescription = descriptionRecord.ToFeatureDescription();
                                BravaTia.Server.DAL.Domain.FeatureDescription package = featureDescription.Package;
                                if (package == null || !package.ID.HasValue || session.Get<BravaTia.Server.DAL.Domain.FeatureDescription>(featureDescription.Package.ID) != null)
                                {
                                    session.Update(featureDescription);
                                }
                                else
                                {
                                    FeatureDescriptionRepository._logger.Error(string.Format("Failed to update feature description: Package ID {0} does not exist.", featureDescription.Package.ID));
                                    flag = false;
                                    errorMessage = string.Format(": Package ID {0} does not exist.", featureDescription.Package.ID);
                                }
                                // When an edited record is not a package, every row that named it
                                // as a package is released. For example, editing ID 7 to IsPackage
                                // false sets PACKAGE_ID to NULL on the rows that pointed to 7.
                                if (!descriptionRecord.IsPackage)
                                {
                                    ISQLQuery sqlQuery = session.CreateSQLQuery("UPDATE " + Tables.JALDEREN_FEATURES_DESCRIPTION_LUT + " SET PACKAGE_ID=NULL where PACKAGE_ID in (:idList)");
                                    sqlQuery.SetInt32("idList", descriptionRecord.ID);
                                    sqlQuery.ExecuteUpdate();
                                }
                            }
                        }
                        // Every delete, add and edit above is written together here; an exception
                        // before this point skips the commit and leaves the work uncommitted.
                        transaction.Commit();
                        // Runs only after a successful commit, so it is never reached when the
                        // commit throws.
                        CustomerMapper.Map[CustomerName].LmsSupervisor.ResetHashForAllLMHandlers();
                        flag = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a duplicate action type, a failed lookup or the commit
                // itself, is logged and reported as false.
                FeatureDescriptionRepository._logger.Error("Failed to commit transaction", ex);
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// Replaces a package's membership: it first detaches all current members of packageID,
        /// then attaches the listed IDs to packageFeature. For example, if package 5 had {1,2} and
        /// the list is {2,3}, it ends with {2,3}.
        /// </summary>
        public void UpdateFeaturesPerPackage(
            int packageID,
            BravaTia.Server.DAL.Domain.FeatureDescription packageFeature,
            List<int> featToPackageList)
        {
            NHibernate.ISession session = null;
            try
            {
                using (session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
                {
                    // ExecuteUpdate runs each bulk HQL statement directly against the database,
                    // and no transaction is opened here. Clearing comes first so that the list
                    // replaces the membership instead of adding to it.
                    IQuery query1 = session.CreateQuery("update FeatureDescription set Package = null where Package.ID = :packid");
                    query1.SetInt32("packid", packageID);
                    query1.ExecuteUpdate();
                    // The IsPackage <> 1 condition keeps packages from being placed inside another
                    // package, even when their IDs are in the list.
                    IQuery query2 = session.CreateQuery("update FeatureDescription set Package = :packFeature where ID in (:idList) and IsPackage <> 1");
                    query2.SetParameter<BravaTia.Server.DAL.Domain.FeatureDescription>("packFeature", packageFeature);
                    query2.SetParameterList("idList", featToPackageList);
                    query2.ExecuteUpdate();
                }
            }
            catch (Exception ex)
            {
                FeatureDescriptionRepository._logger.Error("Failed to execute update of features per package", ex);
            }
            finally
            {
                // Errors are logged and not rethrown, so callers cannot tell whether the update
                // took place. The session is closed only when it is still open.
                if (session != null && session.IsOpen)
                {
                    session.Close();
                    session.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates or updates descriptions and package membership from a request list in one
        /// transaction. Rows with IsFixed set to '1' keep their text, and the rows it loads and
        /// changes are written by the commit's flush, with no explicit Update call.
        /// </summary>
        public void UpdateFeaturesPackages(List<FeaturesPackagesRequest> request)
        {
            using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    foreach (FeaturesPackagesRequest packagesRequest in request)
                    {
                        // Looks up the row for the exact version, or the versionless row, as
                        // FeatureExists defines them.
                        BravaTia.Server.DAL.Domain.FeatureDescription feature = this.FeatureExists(session, packagesRequest.Feature, packagesRequest.Vendor, packagesRequest.FeatureVersion);
                        if (feature == null)
                        {
                            feature = new BravaTia.Server.DAL.Domain.FeatureDescription();
                            feature.Description = packagesRequest.Description;
                            feature.Feature = packagesRequest.Feature;
                            feature.FeatureVersion = packagesRequest.FeatureVersion;
                            feature.IsFixed = new char?();
                            feature.IsPackage = packagesRequest.IsPackage;
                            feature.Vendor = packagesRequest.Vendor;
                            this.Add(session, feature);
                        }
                        else if (!feature.IsFixed.HasValue || feature.IsFixed == '0')
                        {
                            feature.Description = packagesRequest.Description;
                            feature.IsPackage = packagesRequest.IsPackage;
                        }
                        // The request's description is spread to every version of the same feature
                        // and vendor, except rows fixed with '1'.
                        foreach (BravaTia.Server.DAL.Domain.FeatureDescription descriptionsList in this.GetDescriptionsList(session, packagesRequest.Feature, packagesRequest.Vendor))
                        {
                            if (!descriptionsList.IsFixed.HasValue || descriptionsList.IsFixed == '0')
                                descriptionsList.Description = packagesRequest.Description;
                        }
                        // Member features are processed only for requests marked as packages that
                        // list at least one member.
                        if (packagesRequest.IsPackage == '1' && packagesRequest.PackageFeatures != null && packagesRequest.PackageFeatures.Count > 0)
                        {
                            foreach (BravaTia.Server.DAL.Domain.FeatureDescription packageFeature in packagesRequest.PackageFeatures)
                            {
                                BravaTia.Server.DAL.Domain.FeatureDescription feature1 = this.FeatureExists(session, packageFeature.Feature, packageFeature.Vendor, packageFeature.FeatureVersion);
                                if (feature1 == null)
                                {
                                    // A new member is linked to the package row found or created
                                    // above, so the member's Package refers to the entity saved in
                                    // this session.
                                    packageFeature.Package = feature;
                                    packageFeature.IsFixed = new char?();
                                    this.Add(session, packageFeature);
                                }
                                else if (!feature1.IsFixed.HasValue || feature1.IsFixed == '0')
                                {
                                    feature1.Description = packageFeature.Description;
                                    feature1.Package = feature;
                                }
                                // As for the package itself, every unfixed version of the member
                                // feature takes the member's description.
                                foreach (BravaTia.Server.DAL.Domain.FeatureDescription descriptionsList in this.GetDescriptionsList(session, packageFeature.Feature, packageFeature.Vendor))
                                {
                                    if (!descriptionsList.IsFixed.HasValue || descriptionsList.IsFixed == '0')
                                        descriptionsList.Description = packageFeature.Description;
                                }
                            }
                        }
                    }
                    // One commit writes all inserts and changes for the whole request list; the
                    // handler reset follows only if the commit succeeds.
                    transaction.Commit();
                    CustomerMapper.Map[CustomerName].LmsSupervisor.ResetHashForAllLMHandlers();
                }
            }
        }

        /// <summary>
        /// Returns one page of descriptions, filtered by the search in pagingData and ordered by
        /// its sort list.
        /// </summary>
        public IList<BravaTia.Server.DAL.Domain.FeatureDescription> GetFeaturesDescriptionPerPage(
            PagingData pagingData)
        {
            IList<BravaTia.Server.DAL.Domain.FeatureDescription> featureDescriptionList = null;
            using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
            {
                IQueryOver<BravaTia.Server.DAL.Domain.FeatureDescription, BravaTia.Server.DAL.Domain.FeatureDescription> query = this.BuildFeatureDescriptionsQuery(session, pagingData);
                if (pagingData != null)
                {
                    this.SortFeaturesDescriptions(query, pagingData);
                    // Either value set to -1 turns off paging. StartRecord 20 with NumOfRecord 10
                    // returns the 21st to 30th matching rows.
                    if (pagingData.StartRecord != -1 && pagingData.NumOfRecord != -1)
                        query.Skip(pagingData.StartRecord).Take(pagingData.NumOfRecord);
                }
                featureDescriptionList = query.List();
            }
            return featureDescriptionList;
        }

        /// <summary>
        /// Builds the filter shared by the page query and the count query, so both see the same
        /// rows. A left outer join to the package makes unpackaged features still appear while the
        /// package's name remains searchable.
        /// </summary>
        private IQueryOver<BravaTia.Server.DAL.Domain.FeatureDescription, BravaTia.Server.DAL.Domain.FeatureDescription> BuildFeatureDescriptionsQuery(
            NHibernate.ISession session,
            PagingData pagingData)
        {
            BravaTia.Server.DAL.Domain.FeatureDescription featureDescriptionAlias = null;
            BravaTia.Server.DAL.Domain.FeatureDescription packageAlias = null;
            // QueryOver resolves aliases by the names of these local variables.
            // SortFeaturesDescriptions declares variables with the same two names so that its
            // orderings refer to these aliases.
            IQueryOver<BravaTia.Server.DAL.Domain.FeatureDescription, BravaTia.Server.DAL.Domain.FeatureDescription> queryOver = session.QueryOver<BravaTia.Server.DAL.Domain.FeatureDescription>((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription>>)(() => featureDescriptionAlias)).JoinAlias((System.Linq.Expressions.Expression<Func<object>>)(() => featureDescriptionAlias.Package), (System.Linq.Expressions.Expression<Func<object>>)(() => packageAlias), JoinType.LeftOuterJoin);
            // A null, empty or whitespace-only search adds no filter. Otherwise the trimmed text
            // is matched case-insensitively anywhere in the field: " abc " matches "xABCy".
            if (pagingData.Search != null && pagingData.Search.Trim() != "")
            {
                string strB = pagingData.Search.Trim();
                Disjunction disjunction = new Disjunction();
                // Only the first SearchColumns entry is checked for "all". The listed columns are
                // ORed together, and unknown names add nothing.
                if (pagingData.SearchColumns != null && pagingData.SearchColumns[0].ToLower() != "all")
                {
                    foreach (string searchColumn in pagingData.SearchColumns)
                    {
                        switch (searchColumn.Trim().ToLower())
                        {
                            case "feature":
                                disjunction.Add((ICriterion)Restrictions.On<BravaTia.Server.DAL.Domain.FeatureDescription>((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, object>>)(f => f.Feature)).IsInsensitiveLike(strB, MatchMode.Anywhere));
                                continue;
                            case "feature_version":
                                disjunction.Add((ICriterion)Restrictions.On<BravaTia.Server.DAL.Domain.FeatureDescription>((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, object>>)(f => f.FeatureVersion)).IsInsensitiveLike(strB, MatchMode.Anywhere));
                                continue;
                            case "product":
                                disjunction.Add((ICriterion)Restrictions.On<BravaTia.Server.DAL.Domain.FeatureDescription>((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, object>>)(f => f.Description)).IsInsensitiveLike(strB, MatchMode.Anywhere));
                                continue;
                            case "vendor":
                                disjunction.Add((ICriterion)Restrictions.On<BravaTia.Server.DAL.Domain.FeatureDescription>((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, object>>)(f => f.Vendor)).IsInsensitiveLike(strB, MatchMode.Anywhere));
                                continue;
                            // Matches on the parent package's feature name. Rows without a package
                            // fail the IsNotNull tests and drop out of this condition.
                            case "parentpackage":
                                disjunction.Add((ICriterion)(Restrictions.On<BravaTia.Server.DAL.Domain.FeatureDescription>((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, object>>)(_ => packageAlias.ID)).IsNotNull
                                    && Restrictions.On<BravaTia.Server.DAL.Domain.FeatureDescription>((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, object>>)(_ => packageAlias.Feature)).IsNotNull
                                    && Restrictions.On<BravaTia.Server.DAL.Domain.FeatureDescription>((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, object>>)(_ => packageAlias.Feature)).IsInsensitiveLike(strB, MatchMode.Anywhere)));
                                continue;
                            default:
                                continue;
                        }
                    }
                    // The disjunction holds only the conditions for recognized column names.
                    queryOver.Where((ICriterion)disjunction);
                }
                else
                    queryOver.Where((ICriterion)(Restrictions.On<BravaTia.Server.DAL.Domain.FeatureDescription>((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, object>>)(f => f.Feature)).IsInsensitiveLike(strB, MatchMode.Anywhere)
                        || Restrictions.On<BravaTia.Server.DAL.Domain.FeatureDescription>((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, object>>)(f => f.Description)).IsInsensitiveLike(strB, MatchMode.Anywhere)
                        || Restrictions.On<BravaTia.Server.DAL.Domain.FeatureDescription>((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, object>>)(f => f.FeatureVersion)).IsInsensitiveLike(strB, MatchMode.Anywhere)
                        || Restrictions.On<BravaTia.Server.DAL.Domain.FeatureDescription>((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, object>>)(f => f.Vendor)).IsInsensitiveLike(strB, MatchMode.Anywhere)
                        || (Restrictions.On<BravaTia.Server.DAL.Domain.FeatureDescription>((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, object>>)(_ => packageAlias.ID)).IsNotNull
                            && Restrictions.On<BravaTia.Server.DAL.Domain.FeatureDescription>((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, object>>)(_ => packageAlias.Feature)).IsNotNull
                            && Restrictions.On<BravaTia.Server.DAL.Domain.FeatureDescription>((System.Linq.Expressions.Expression<Func<BravaTia.Server.DAL.Domain.FeatureDescription, object>>)(_ => packageAlias.Feature)).IsInsensitiveLike(strB, MatchMode.Anywhere))));
            }
            return queryOver;
        }

        /// <summary>
        /// Adds one ORDER BY per recognized name in pagingData.Sort, in list order, so the first
        /// name is the primary key. All of them share one direction.
        /// </summary>
        private void SortFeaturesDescriptions(
            IQueryOver<BravaTia.Server.DAL.Domain.FeatureDescription, BravaTia.Server.DAL.Domain.FeatureDescription> query,
            PagingData pagingData)
        {
            BravaTia.Server.DAL.Domain.FeatureDescription featureDescriptionAlias = null;
            BravaTia.Server.DAL.Domain.FeatureDescription packageAlias = null;
            // 1 means ascending and 2 descending. A missing or blank direction stays ascending,
            // and any value other than "asc" gives descending.
            int num = 1;
            List<string> sort = pagingData.Sort;
            if (pagingData.Direction != null && pagingData.Direction.Trim() != "")
            {
                if (pagingData.Direction.Trim().ToLower() == "asc")
                    num = 1;
                else
                    num = 2;
            }
            if (sort != null)
            {
                // Unknown sort names are skipped. "product" sorts by Description and
                // "parentpackage" by the joined package's feature name.
                foreach (string str in sort)
                {
                    switch (str.Trim().ToLower())
                    {
                        case "feature":
                            if (num == 1)
                            {
                                query.OrderBy((System.Linq.Expressions.Expression<Func<object>>)(() => featureDescriptionAlias.Feature)).Asc();
                                continue;
                            }
                            query.OrderBy((System.Linq.Expressions.Expression<Func<object>>)(() => featureDescriptionAlias.Feature)).Desc();
                            continue;
                        case "feature_version":
                            if (num == 1)
                            {
                                query.OrderBy((System.Linq.Expressions.Expression<Func<object>>)(() => featureDescriptionAlias.FeatureVersion)).Asc();
                                continue;
                            }
                            query.OrderBy((System.Linq.Expressions.Expression<Func<object>>)(() => featureDescriptionAlias.FeatureVersion)).Desc();
                            continue;
                        case "product":
                            if (num == 1)
                            {
                                query.OrderBy((System.Linq.Expressions.Expression<Func<object>>)(() => featureDescriptionAlias.Description)).Asc();
                                continue;
                            }
                            query.OrderBy((System.Linq.Expressions.Expression<Func<object>>)(() => featureDescriptionAlias.Description)).Desc();
                            continue;
                        case "vendor":
                            if (num == 1)
                            {
                                query.OrderBy((System.Linq.Expressions.Expression<Func<object>>)(() => featureDescriptionAlias.Vendor)).Asc();
                                continue;
                            }
                            query.OrderBy((System.Linq.Expressions.Expression<Func<object>>)(() => featureDescriptionAlias.Vendor)).Desc();
                            continue;
                        case "parentpackage":
                            if (num == 1)
                            {
                                query.OrderBy((System.Linq.Expressions.Expression<Func<object>>)(() => packageAlias.Feature)).Asc();
                                continue;
                            }
                            query.OrderBy((System.Linq.Expressions.Expression<Func<object>>)(() => packageAlias.Feature)).Desc();
                            continue;
                        case "ispackage":
                            if (num == 1)
                            {
                                query.OrderBy((System.Linq.Expressions.Expression<Func<object>>)(() => featureDescriptionAlias.IsPackage)).Asc();
                                continue;
                            }
                            query.OrderBy((System.Linq.Expressions.Expression<Func<object>>)(() => featureDescriptionAlias.IsPackage)).Desc();
                            continue;
                        default:
                            continue;
                    }
                }
            }
        }

        /// <summary>
        /// Counts the rows that the page query would return without paging, using the same filter
        /// and no sort; this is the total a pager needs.
        /// </summary>
        internal long GetTotalFeatureDescriptions(PagingData pagingData)
        {
            long num = 0;
            using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
                num = this.BuildFeatureDescriptionsQuery(session, pagingData).RowCountInt64();
            return num;
        }

        /// <summary>
        /// Static, so a single lock is shared by all instances and customers in the process.
        /// </summary>
        private static object featureDescLocker = new object();

        /// <summary>
        /// Finds the stored description for a license's feature, vendor and version, creating it
        /// when missing. The lock serializes the lookup and the insert, so two calls in this
        /// process cannot both insert the same feature.
        /// </summary>
        public BravaTia.Server.DAL.Domain.FeatureDescription GetOrCreateFeatureDescription(
          BravaTia.Server.DAL.Domain.License license,
          string description = null)
        {
            Log4NetExtensions.DebugFormatEx(FeatureDescriptionRepository._logger, FormattableStringFactory.Create("Handling description for feature: {0}", license));
            BravaTia.Server.DAL.Domain.FeatureDescription featureDescription = null;
            lock (FeatureDescriptionRepository.featureDescLocker)
            {
                try
                {
                    // The candidate is built before the session opens. It is either saved as the
                    // new row or compared with the stored one.
                    BravaTia.Server.DAL.Domain.FeatureDescription descriptionForFeature = this.CreateDescriptionForFeature(license, description);
                    using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
                    {
                        using (ITransaction transaction = session.BeginTransaction())
                        {
                            // The lookup uses the candidate's version, so a versionless license
                            // looks for the versionless row.
                            featureDescription = this.FeatureExists(session, descriptionForFeature.Feature, descriptionForFeature.Vendor, descriptionForFeature.FeatureVersion);
                            if (featureDescription == null)
                            {
                                FeatureDescriptionRepository._logger.Debug("Description does not exist");
                                // A new versioned feature takes the text of the versionless row
                                // for the same feature when that text has been changed from the
                                // bare feature name. For example, a versionless "X" described as
                                // "Report Tool" gives new version "3" the description "Report
                                // Tool" instead of "X - 3".
                                if (!string.IsNullOrWhiteSpace(descriptionForFeature.FeatureVersion))
                                {
                                    BravaTia.Server.DAL.Domain.FeatureDescription featureDescription2 = this.FeatureExists(session, descriptionForFeature.Feature, descriptionForFeature.Vendor, null);
                                    if (featureDescription2 != null && featureDescription2.Description != null && !featureDescription2.Description.Equals(featureDescription2.Feature))
                                    {
                                        Log4NetExtensions.InfoFormatEx(FeatureDescriptionRepository._logger, FormattableStringFactory.Create("New feature: [{0}] version: [{1}] will get its description: [{2}] copied from existing description for same feature without version", descriptionForFeature.Feature, descriptionForFeature.FeatureVersion, featureDescription2.Description));
                                        descriptionForFeature.Description = featureDescription2.Description;
                                    }
                                }
                                this.Add(session, descriptionForFeature);
                                featureDescription = descriptionForFeature;
                            }
                            else if (!featureDescription.Equals((object)descriptionForFeature) || !string.IsNullOrEmpty(description) && !string.Equals(featureDescription.Description, description))
                            {
                                // Rows fixed with '1' are left unchanged. A null IsFixed is not
                                // equal to '1', so unfixed rows are updated.
                                if (featureDescription.IsFixed != '1')
                                {
                                    featureDescription.Description = description;
                                    featureDescription.IsPackage = descriptionForFeature.IsPackage;
                                    featureDescription.Package = descriptionForFeature.Package;
                                    session.Update(featureDescription);
                                }
                            }
                            transaction.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and not rethrown; the lock is released when the lock
                    // block exits.
                    FeatureDescriptionRepository._logger.Error(string.Format("Error handling description for feature: {0}", license), ex);
                }
            }
            // Returns the stored or new row, or after an exception whatever had been found before
            // the failure, which may be null.
            return featureDescription;
        }
    }
}
