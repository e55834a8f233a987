/*
 * Writes the result of comparing the license features stored in the database against a freshly
 * read feature pool back into the database. PrepareComparedList must run first: it stores the pool
 * and splits features into new, obsolete and existing ones. It also moves any existing feature
 * that has no Active or PendingActive procurement left into the obsolete list. Persist then opens
 * one session and one transaction and runs adding, obsoleting and updating in that order, moves
 * the server's LicensesValidUntil date forward and commits only if none of those steps threw.
 * Adding creates License rows with their procurements and attaches components to their parent
 * package; obsoleting closes DateToUTC on licenses, procurements and quantities at the relevant
 * date; updating compares procurements and quantity feature by feature. All lookups go through the
 * in-memory LicenseData snapshot given to the constructor rather than through fresh queries.
 */
using NHibernate;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Logic.TokenFlex;
using BravaTia.Server.Utils;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Logic.Licenses
{
    /// <summary>
    /// Instances are bound to one customer and one snapshot of database state, and they keep
    /// per-run state in fields, so PrepareComparedList and Persist are expected to be called on the
    /// same instance, in that order.
    /// </summary>
    public class LicensesPersisterHandler
    {
        private ILog _lmLogger;
        private string _customerName;
        protected LicenseServer _configServer;
        /// <summary>
        /// Set only by PrepareComparedList. AddFeature searches this pool for the components of a
        /// newly added package, so if PrepareComparedList has not run first, that search has no
        /// pool to read.
        /// </summary>
        private IList<IFeature> _updatedFeaturesPool;
        /// <summary>
        /// Snapshot of licenses, procurements, quantities and persisted features loaded before this
        /// run. Every lookup by ID uses it, so an ID missing from it makes Single throw or makes
        /// SingleOrDefault return null.
        /// </summary>
        private LicenseData _currentLicenseData;
        private FeatureKeyComparer _featureKeyComparer;
        /// <summary>
        /// Set at the start of Persist. It becomes DateFromUTC for every row created in this run
        /// and DateToUTC for every row closed in this run.
        /// </summary>
        private DateTime _licenseRelevantDate;
        /// <summary>
        /// New components still waiting to be added. AddFeature removes those it attaches under a
        /// new package. Example: new package P with components C1 and C2, plus C3 whose parent
        /// already exists; after P is added the list holds only C3.
        /// </summary>
        private List<IFeature> _newComponents = null;
        /// <summary>
        /// Both repositories are created in Persist and stay null until then.
        /// </summary>
        private LicenseRepository _licRepository;
        private LicenseProcurementRepository _licProcRepo;

        /// <summary>
        /// Builds only the comparer and keeps the references it is given. The repositories and the
        /// relevant date are filled in later by Persist.
        /// </summary>
        public LicensesPersisterHandler(string customerName, LicenseServer configServer, ILog lmLogger, LicenseData currentLicenseData)
        {
            _lmLogger = lmLogger;
            _customerName = customerName;
            _featureKeyComparer = new FeatureKeyComparer();
            _configServer = configServer;
            _currentLicenseData = currentLicenseData;
        }

        public void Persist(CompareListResult<PersistedFeature, IFeature> comparedListResult, DateTime licenseRelevantDate)
        {
            using (new LogStageNamer("PersistLicenses"))
            {
                // The repositories are created again on every Persist call, tied to the customer
                // name.
                _licRepository = new LicenseRepository(_customerName);
                _licProcRepo = new LicenseProcurementRepository(_customerName);
                _licenseRelevantDate = licenseRelevantDate;

                _lmLogger.InfoFormat("There are {0} NEW features.", comparedListResult.New.Count);
                _lmLogger.InfoFormat("There are {0} OBSOLETE features.", comparedListResult.Obsolete.Count);
                _lmLogger.InfoFormat("There are {0} EXSITING features that should be checked if changed.", comparedListResult.Exist.Count);


                // Must be filled before HandleAdd runs, because AddFeature trims this list while
                // packages are added and HandleAdd's second loop reads what is left.
                _newComponents = comparedListResult.New.Where(f => f.FeatureKind == FeatureKind.Component).ToList();
                using (var dbSession = SessionProducer.Instance.OpenSession(_customerName))
                {
                    // Every handler below rethrows its errors, so any failure skips Commit and the
                    // transaction is disposed without being committed.
                    using (var trans = dbSession.BeginTransaction())
                    {
                        // The returned License objects cover new features and their components.
                        // The token logic below needs them.
                        var addedFeatures = HandleAdd(dbSession, comparedListResult);
                        HandleObsolete(dbSession, comparedListResult);
                        HandleExists(dbSession, comparedListResult);
                        // Also changes the in-memory server object, not only the database row.
                        UpdateLicenseValidationDate(dbSession, licenseRelevantDate);
                        // The token step runs only when the licensing manager reports
                        // IsTokenFlexLicensed and the server's IsTokenEnabled flag is the
                        // character '1'.
                        if (BravaTiaLicensingManager.Instance(_customerName).IsTokenFlexLicensed && _configServer.IsTokenEnabled == '1')
                        {
                            TokenFlexLogic tfl = new TokenFlexLogic(_customerName, _lmLogger);
                            // GetAwaiter().GetResult() blocks until the async work ends, so it
                            // finishes before Commit, and its exception is thrown unwrapped rather
                            // than inside an AggregateException.
                            tfl.BuildActualFamiliesForNewFeatures(addedFeatures).GetAwaiter().GetResult();
                        }

                        trans.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Licenses stay valid until midnight that starts the day after the calculation. A
        /// calculation at any time of day gives 00:00 of the following date.
        /// </summary>
        private void UpdateLicenseValidationDate(ISession dbSession, DateTime dateLicenseCalculated)
        {
            DateTime newLicensesValidUntil = dateLicenseCalculated.Date.AddDays(1);
            _configServer.LicensesValidUntil = newLicensesValidUntil;
            LicenseServerRepository licServRepo = new LicenseServerRepository(_customerName);
            // Written through the same session, so it is committed or dropped together with the
            // feature changes.
            licServRepo.UpdateLicenseValidationDate(dbSession, _configServer.ID, newLicensesValidUntil);
        }

        /// <summary>
        /// Stops at the first feature that fails. The log names the incoming feature, and the
        /// rethrow aborts the whole transaction.
        /// </summary>
        private void HandleExists(ISession dbSession, CompareListResult<PersistedFeature, IFeature> comparedListResult)
        {
            foreach (var changedFeature in comparedListResult.Exist)
            {
                try
                {
                    UpdateFeature(dbSession, changedFeature);
                }
                catch (Exception e)
                {
                    _lmLogger.Error(string.Format("Failed to update feature:{0}", changedFeature.Item2), e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Like HandleExists, one failure logs the persisted feature and rethrows, so no obsolete
        /// change is committed.
        /// </summary>
        private void HandleObsolete(ISession dbSession, CompareListResult<PersistedFeature, IFeature> comparedListResult)
        {


            foreach (var obsoleteFeatureInDb in comparedListResult.Obsolete)
            {
                try
                {
                    ObsoleteFeature(dbSession, obsoleteFeatureInDb);
                }
                catch (Exception e)
                {
                    _lmLogger.Error(string.Format("Failed to obsolete feature:{0}", obsoleteFeatureInDb), e);
                    throw;
                }
            }

        }

        /// <summary>
        /// Works in two passes: first every non-component feature, which can pull in its own new
        /// components, then any new components that no new package claimed.
        /// </summary>
        private List<License> HandleAdd(ISession dbSession, CompareListResult<PersistedFeature, IFeature> comparedListResult)
        {
            List<License> addedFeatures = new List<License>();
            // Components are skipped here. They are added either under their new package inside
            // AddFeature or by the second loop.
            foreach (var newFeature in comparedListResult.New.Where(f => f.FeatureKind != FeatureKind.Component))
            {
                // A feature with no Active or PendingActive procurement is only logged. It is not
                // stored and not returned.
                if (newFeature.Procurements.Any(p => p.Status == ProcurementStatus.Active || p.Status == ProcurementStatus.PendingActive))
                {
                    _lmLogger.InfoFormat("Adding new feature:{0}", newFeature);
                    addedFeatures.AddRange(AddFeature(dbSession, newFeature));
                }
                else
                {
                    _lmLogger.ErrorFormat("NOT Adding new feature:{0} since it has no valid procurements.", newFeature);
                }
            }

            // Add remaining of new components, that did not belong to a new feature.
            foreach (var newComp in _newComponents)
            {
                // Components pass the same procurement filter as features before they are added.
                if (newComp.Procurements.Any(p => p.Status == ProcurementStatus.Active || p.Status == ProcurementStatus.PendingActive))
                {
                    _lmLogger.InfoFormat("Adding new component:{0}", newComp);
                    // For a component, AddFeature looks for its parent package among the features
                    // already in the database, and falls back to a simple feature if none is
                    // found.
                    addedFeatures.AddRange(AddFeature(dbSession, newComp));
                }
                else
                {
                    _lmLogger.ErrorFormat("NOT Adding new component:{0} since it has no valid procurements.", newComp);
                }
            }

            return addedFeatures;
        }

        /// <summary>
        /// Must run before Persist. Judging by how the result is used, New holds pool features with
        /// no database match, Obsolete holds database features with no pool match, and Exist holds
        /// matched pairs with the persisted feature as Item1 and the incoming feature as Item2.
        /// </summary>
        public CompareListResult<PersistedFeature, IFeature> PrepareComparedList(IList<IFeature> updatedFeaturesPool)
        {
            // Kept for AddFeature, which searches it for package components.
            _updatedFeaturesPool = updatedFeaturesPool;
            var listCompareHelper = new ListCompareHelper();
            CompareListResult<PersistedFeature, IFeature> comparedListResult = listCompareHelper.CompareLists(_currentLicenseData.PersistedFeaturesInDB,
                                                                                               _updatedFeaturesPool,
                                                                                               _featureKeyComparer);
            // find exists but obsolete, and also move them to obsolete list 
            IList<PersistedFeature> existsObsolete = comparedListResult.Exist.Where(pf => !pf.Item2.Procurements.Any(proc => proc.Status == ProcurementStatus.Active || proc.Status == ProcurementStatus.PendingActive))
                                                                                       .Select(pf => pf.Item1)
                                                                                       .ToList();
            // Example: Exist holds A, which has an active procurement, and B, whose procurements
            // are all neither Active nor PendingActive. B is added to Obsolete and A stays.
            comparedListResult.Obsolete = comparedListResult.Obsolete.Concat(existsObsolete).ToList();
            // Removal is matched by the persisted Id, so a moved feature is never both obsoleted
            // and updated.
            comparedListResult.Exist = comparedListResult.Exist.Where(ef => !existsObsolete.Select(ex => ex.Id).Contains(ef.Item1.Id)).ToList();
            return comparedListResult;
        }

        /// <summary>
        /// Closes a license at the relevant date. It also closes the procurements of non-component
        /// licenses, then closes the open quantity.
        /// </summary>
        private void ObsoleteFeature(ISession dbSession, PersistedFeature obsoleteFeatureInDb)
        {
            _lmLogger.InfoFormat("Obsolete feature:{0}", obsoleteFeatureInDb);
            // The license is looked up by ID in the snapshot, not queried through the session.
            License licenseToObsolete = _currentLicenseData.LicensesInDB.Where(lic => lic.ID == obsoleteFeatureInDb.Id)
                                                                    .SingleOrDefault();
            licenseToObsolete.DateToUTC = _licenseRelevantDate;
            // Keeps the date range from going negative. If the license started after the relevant
            // date, its end is set equal to its start.
            if (licenseToObsolete.DateToUTC < licenseToObsolete.DateFromUTC)
            {
                _lmLogger.WarnFormatEx($"License has wrong dates: DateFrom > DateTo. License id:{licenseToObsolete.ID} . DateFromUTC:{licenseToObsolete.DateFromUTC}, DateToUTC:{licenseToObsolete.DateToUTC}. Setting DateTo be same as DateFrom. ");
                licenseToObsolete.DateToUTC = licenseToObsolete.DateFromUTC;
            }
            dbSession.Update(licenseToObsolete);

            List<LicenseProcurement> allProcs = (from proc in _currentLicenseData.ProcurementsInDB
                                                 where proc.ParentLicense == licenseToObsolete
                                                 select proc).ToList();
            // Component licenses are created without procurements of their own, so only
            // non-components have procurements to close.
            if (obsoleteFeatureInDb.FeatureKind != FeatureKind.Component)
            {
                foreach (PersistedProcurement persistedProc in obsoleteFeatureInDb.Procurements)
                {
                    // Single throws if the persisted procurement ID is not among the license's
                    // loaded procurements, and the exception reaches HandleObsolete.
                    var procInDb = (from proc in licenseToObsolete.Procurements
                                    where proc.ID == persistedProc.Id
                                    select proc).Single();

                    ObsoleteProcurement(dbSession, procInDb, persistedProc); ;
                }
            }

            // Fix license quantity
            ObsoleteQuantities(dbSession, licenseToObsolete);
        }

        /// <summary>
        /// Expects at most one quantity row per license in the snapshot. SingleOrDefault throws if
        /// there are more, and a missing row only produces a warning.
        /// </summary>
        private void ObsoleteQuantities(ISession dbSession, License licenseToObsolete)
        {
            var qty = (from q in _currentLicenseData.QuantitiesInDB
                       where q.ParentLicense == licenseToObsolete
                       select q).SingleOrDefault();
            if (qty != null)
            {
                qty.DateToUTC = _licenseRelevantDate;
                // Uses the same clamp as for licenses: a start later than the relevant date gives
                // an end equal to the start.
                if (qty.DateToUTC == null || qty.DateFromUTC > qty.DateToUTC)
                {
                    string msg = $"Quantity has wrong dates: DateFrom > DateTo, or DateTo is NULL. Quantity id:{qty.ID} of license id:{licenseToObsolete.ID}, license name:{licenseToObsolete.Name}. DateFromUTC:{qty.DateFromUTC}, DateToUTC:{qty.DateToUTC}";
                    _lmLogger.Warn(msg);
                    qty.DateToUTC = qty.DateFromUTC;
                }
                dbSession.Update(qty);
            }
            else
            {
                _lmLogger.WarnFormat("Could not find quantity for license id:{0}, license name:{1}, DateFromUTC:{2} ", licenseToObsolete.ID, licenseToObsolete.Name, licenseToObsolete.DateFromUTC);
            }
        }

        /// <summary>
        /// Ends a procurement at the relevant date, with the end clamped so it is never before the
        /// start.
        /// </summary>
        private void ObsoleteProcurement(ISession dbSession, LicenseProcurement licProc, PersistedProcurement persistedProc)
        {
            licProc.DateToUTC = _licenseRelevantDate;
            if (licProc.DateFromUTC > licProc.DateToUTC)
            {
                _lmLogger.WarnFormatEx($"Procurement has wrong dates: DateFrom > DateTo. Procurement id:{licProc.ID} . DateFromUTC:{licProc.DateFromUTC}, DateToUTC:{licProc.DateToUTC}. Setting DateTo be same as DateFrom. ");
                licProc.DateToUTC = licProc.DateFromUTC;
            }
            // Status is copied from the persisted procurement passed in. The callers in this file
            // build that object from the database side.
            licProc.Status = persistedProc.Status;
            dbSession.Update(licProc);
        }

        /// <summary>
        /// Returns every License created for this feature: one for a simple feature or component,
        /// or the package plus one for each of its components found in the pool.
        /// </summary>
        private List<License> AddFeature(ISession dbSession, IFeature newFeature)
        {
            List<License> retVal = new List<License>();
            // This check sits outside the try, so a null feature is not logged by the catch below.
            if (newFeature == null)
            {
                throw new ArgumentNullException("newFeature");
            }

            try
            {
                License newLicense = null;
                if (newFeature.FeatureKind == FeatureKind.Component)
                {
                    // The parent is matched with the key comparer against the features already in
                    // the database. That means only a package that existed before this run counts
                    // here.
                    PersistedFeature parentPersistedFeature =
                        _currentLicenseData.PersistedFeaturesInDB.Where(
                            feature => _featureKeyComparer.Equals(feature, newFeature.ParentPackageFeature))
                        .SingleOrDefault();
                    if (parentPersistedFeature == null)
                    {
                        _lmLogger.WarnFormat(
                            "Could not find a parent package for component name:{0}. will assume it is a simple feature.", newFeature.FeatureName);
                        // This changes the kind on the incoming feature object itself.
                        // CreateLicense then copies its procurements, and the Package check below
                        // sees Simple.
                        newFeature.FeatureKind = FeatureKind.Simple;
                        newLicense = CreateLicense(newFeature);
                    }
                    else
                    {
                        // Single throws if the persisted parent has no license with the same ID in
                        // the snapshot.
                        License parentLicense =
                            _currentLicenseData.LicensesInDB.Where(
                                lic => lic.ID == parentPersistedFeature.Id).Single();
                        _lmLogger.InfoFormat("Adding new component:{0} for exsiting feature:{1}", newFeature,
                                             parentLicense.Name);
                        newLicense = CreateFeatureInPackage(newFeature, parentLicense);
                    }
                }
                else
                {
                    newLicense = CreateLicense(newFeature);
                }
                // The license is stored through the same session, so it is part of Persist's
                // transaction.
                _licRepository.Add(newLicense, true, dbSession);
                retVal.Add(newLicense);

                // Only a package added in this run pulls its components in here. Components of
                // packages that already existed go through the parent lookup above.
                if (newFeature.FeatureKind == FeatureKind.Package)
                {
                    // Check new components who beong to newFeature  
                    IList<IFeature> componentsInPackage =
                        _updatedFeaturesPool.Where(
                            feature =>
                            feature.FeatureKind == FeatureKind.Component &&
                            feature.ParentPackageFeature != null &&
                            _featureKeyComparer.Equals(
                                feature.ParentPackageFeature,
                                newFeature)).ToList();

                    // for those component found, add them
                    foreach (var component in componentsInPackage)
                    {
                        _lmLogger.InfoFormat("Adding new component:{0} for NEW feature:{1}", component,
                                             newFeature.FeatureName);
                        // The component's PackageID is taken from newLicense.ID as it stands after
                        // the repository Add call above.
                        License newComponentLicense = CreateFeatureInPackage(component, newLicense);
                        _licRepository.Add(newComponentLicense, true, dbSession);
                        retVal.Add(newComponentLicense);
                    }

                    // The removal uses the key comparer, so HandleAdd's second loop skips these
                    // components and does not add them a second time.
                    _newComponents = _newComponents.Except(componentsInPackage, _featureKeyComparer).ToList();
                }
            }
            catch (Exception e)
            {
                _lmLogger.Error(string.Format("Failed to add feature:{0}", newFeature), e);
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Builds a component license under a package. Besides Quantity and PackageID, it empties
        /// the incoming component's own procurement list.
        /// </summary>
        private License CreateFeatureInPackage(IFeature component, License parentPackage)
        {
            License newComponentLicense = CreateLicense(component);
            newComponentLicense.Quantity = component.Quantity;
            // The link to the package goes through PackageID, the parent's ID, rather than an
            // object reference.
            newComponentLicense.PackageID = parentPackage.ID;

            // I want it to persist later - not as an imidiate procurment
            component.Procurements.Clear();

            return newComponentLicense;
        }

        /// <summary>
        /// ParentLicense is set before InitProcurement runs. InitProcurement stamps DateFromUTC
        /// only while the ID is 0.
        /// </summary>
        private LicenseProcurement CreateProcurementOfLicense(IProcurement newProc, License newLicense)
        {
            LicenseProcurement licProc = new LicenseProcurement();
            licProc.ParentLicense = newLicense;
            InitProcurement(licProc, newProc);

            return licProc;
        }

        /// <summary>
        /// Used for simple features, packages and components. Only non-components get procurement
        /// rows here.
        /// </summary>
        private License CreateLicense(IFeature newFeature)
        {
            License newLicense = new License();
            newLicense.ParentServer = _configServer;
            InitLicense(newLicense, newFeature);

            // Every newly created license starts out shown in statistics and marked as
            // JALDEREN-licensed, with its start date set to the relevant date.
            newLicense.ShowInStatistics = 'T';
            newLicense.JALDERENLicensed = '1';
            newLicense.DateFromUTC = _licenseRelevantDate;

            // Every procurement of the feature is copied, whatever its status. Example: a package
            // with two procurements gets two LicenseProcurement rows, each with the new license as
            // ParentLicense. With no procurements, the Procurements property is left untouched.
            if (newFeature.FeatureKind != FeatureKind.Component && newFeature.Procurements.Count > 0)
            {
                newLicense.Procurements = new List<LicenseProcurement>();
                foreach (IProcurement newProc in newFeature.Procurements)
                {
                    LicenseProcurement licProc = CreateProcurementOfLicense(newProc, newLicense);
                    newLicense.Procurements.Add(licProc);
                }
            }

            return newLicense;
        }
        /// <summary>
        /// Shared by create and update, so on an update it overwrites the stored license's fields
        /// with the incoming values.
        /// </summary>
        private void InitLicense(License newLicense, IFeature newFeature)
        {
            newLicense.Vendor = newFeature.Vendor;
            newLicense.Name = newFeature.FeatureName;
            newLicense.Quantity = newFeature.Quantity;
            newLicense.BaseQuantity = newFeature.BaseQuantity;

            // Packages get PackageID 0. Other kinds keep their current value, and components are
            // linked afterwards by CreateFeatureInPackage.
            if (newFeature.FeatureKind == FeatureKind.Package)
            {
                newLicense.PackageID = 0;
            }

            newLicense.LicenseType = newFeature.LicenseType;
            newLicense.Version = newFeature.Version;
            newLicense.AdditionalKey = newFeature.AdditionalKey;
            newLicense.ParentServer = _configServer;
            newLicense.HostIDs = newFeature.HostIDs;
            newLicense.VendorString = newFeature.VendorString.Truncate(1000);
            newLicense.SortOrder = newFeature.SortOrder;
            newLicense.CreationSource = newFeature.CreationSource;

            // An Unknown DupGroup leaves the license's value as it was, which on an update keeps
            // the stored group.
            if (newFeature.DupGroup != FLEXlmDupGroup.Unknown)
            {
                newLicense.DupGroup = newFeature.DupGroup;
                // AdminForced records the DupGroup as the policy source. A ConfigFile source is
                // set further down, so it wins over this.
                if (newLicense.CreationSource == LicenseCreationSource.AdminForced)
                {
                    newLicense.DupGroupSource = CheckoutPolicySource.DupGroup;
                }
            }

            newLicense.BaseQuantity = newFeature.BaseQuantity;
            // Booleans are stored as the characters '1' and '0'.
            newLicense.IsTokenBased = newFeature.IsTokenBased ? '1' : '0';
            newLicense.NumOfTokens = newFeature.NumOfTokens;

            // The description changes only when ProductName is given and differs from the current
            // one. GetOrCreateFeatureDescription then supplies the object, and a null ProductName
            // leaves the description alone.
            if (newFeature.ProductName != null)
            {
                if (newLicense.DescriptionObj == null || newLicense.DescriptionObj.Description == null ||
                    !string.Equals(newLicense.DescriptionObj.Description, newFeature.ProductName))
                {
                    FeatureDescriptionRepository featureDescriptionRepository = new FeatureDescriptionRepository(_customerName);
                    newLicense.DescriptionObj = featureDescriptionRepository.GetOrCreateFeatureDescription(newLicense, newFeature.ProductName);
                }
            }

            if (newLicense.CreationSource == LicenseCreationSource.ConfigFile)
            {
                newLicense.DupGroupSource = CheckoutPolicySource.DupGroupConfigFile;
            }

            newLicense.RequiresActiveAgent = newFeature.RequiresActiveAgent ? '1' : '0';
        }

        /// <summary>
        /// Updates one matched pair. It does nothing when the incoming feature is null, and writes
        /// only when the comparison finds a difference.
        /// </summary>
        private void UpdateFeature(ISession dbSession, Tuple<PersistedFeature, IFeature> changedFeature)
        {
            ListCompareHelper listCompareHelper = new ListCompareHelper();
            FeatureKeyComparer featureKeyComparer = new FeatureKeyComparer();
            PersistedFeature changedPersitedFeature = changedFeature.Item1;
            IFeature updatedFeature = changedFeature.Item2;
            // Single throws if the persisted feature's ID has no license in the snapshot.
            // HandleExists logs that and rethrows.
            License updateLicenseInDb = _currentLicenseData.LicensesInDB.Where(lic => lic.ID == changedPersitedFeature.Id).Single();

            if (updatedFeature != null)
            {
                if (updatedFeature.ProductName == null)
                {
                    // Copying the stored description into a missing ProductName means the
                    // comparison below and InitLicense see the stored text rather than null.
                    if (updateLicenseInDb.DescriptionObj?.Description != null)
                    {
                        updatedFeature.ProductName = updateLicenseInDb.DescriptionObj.Description;
                    }
                }

                // When the comparison reports no difference, nothing is written and only an info
                // line is logged.
                if (!changedPersitedFeature.Equals(updatedFeature))
                {
                    _lmLogger.InfoFormat("Update feature:{0}", updatedFeature);
                    HandleFeatureProcurements(dbSession, changedFeature, listCompareHelper, changedPersitedFeature,
                                              updatedFeature, updateLicenseInDb);

                    // Must run before InitLicense, because InitLicense copies the new Quantity
                    // onto the license and the change would no longer be seen.
                    HandleQuantity(dbSession, updatedFeature, updateLicenseInDb);

                    InitLicense(updateLicenseInDb, updatedFeature);
                    dbSession.Update(updateLicenseInDb);

                }
                else
                {
                    _lmLogger.InfoFormat("Feature ID:{0}, Name:{1}, Version:{2} is the same", changedPersitedFeature.Id, changedPersitedFeature.FeatureName,
                                         changedPersitedFeature.Version);
                }
            }
        }

        /// <summary>
        /// Example: the license holds 10 and the feature now has 12. The current quantity row is
        /// closed at the relevant date, and a new row of 12 starting at that date is added.
        /// </summary>
        private void HandleQuantity(ISession dbSession, IFeature updatedFeature, License updateLicenseInDb)
        {
            if (updateLicenseInDb.Quantity != updatedFeature.Quantity)
            {
                // obsolete old ones, and create the new one
                ObsoleteQuantities(dbSession, updateLicenseInDb);
                LicenseQuantity qty = CreateQuantityOfLicense(updatedFeature, updateLicenseInDb);
                _licRepository.AddQuantity(dbSession, qty);
            }
        }

        /// <summary>
        /// Compares only open database procurements, those with no DateToUTC, against only Active
        /// or PendingActive incoming ones. A procurement that stops being active therefore falls
        /// into Obsolete and is closed. Changed ones are refreshed first, then new ones are added,
        /// then obsolete ones are closed.
        /// </summary>
        private void HandleFeatureProcurements(ISession dbSession, Tuple<PersistedFeature, IFeature> changedFeature, ListCompareHelper lch, PersistedFeature changedPersitedFeature, IFeature updatedFeature,
                                               License updateLicenseInDb)
        {
            ProcurementKeyComparer procComparer = new ProcurementKeyComparer();

            // Each open row is wrapped in a PersistedProcurement so the comparer can match it
            // against the incoming procurements.
            IList<PersistedProcurement> allProcsInDb = (from proc in _currentLicenseData.ProcurementsInDB
                                                        where proc.ParentLicense.ID == changedPersitedFeature.Id &&
                                                            !proc.DateToUTC.HasValue
                                                        select new PersistedProcurement(proc)).ToList();

            var comparedProcListResult = lch.CompareLists(
                allProcsInDb,
                (from proc in updatedFeature.Procurements
                 where proc.Status == ProcurementStatus.Active || proc.Status == ProcurementStatus.PendingActive
                 select proc).ToList(),
                procComparer);

            HandleExistsProcurements(changedFeature, comparedProcListResult);

            HandleNewProcurements(dbSession, updatedFeature, updateLicenseInDb, comparedProcListResult);

            HandleObsoleteProcurements(dbSession, comparedProcListResult);

        }

        /// <summary>
        /// Each obsolete procurement is found again in the snapshot by ID and ended at the relevant
        /// date.
        /// </summary>
        private void HandleObsoleteProcurements(ISession dbSession, CompareListResult<PersistedProcurement, IProcurement> comparedProcListResult)
        {
            if (comparedProcListResult.Obsolete.Count > 0)
            {
                foreach (PersistedProcurement obsoleteProc in comparedProcListResult.Obsolete)
                {
                    var procInDb = (from proc in _currentLicenseData.ProcurementsInDB
                                    where proc.ID == obsoleteProc.Id
                                    select proc).Single();

                    ObsoleteProcurement(dbSession, procInDb, obsoleteProc);
                }
            }
        }

        private void HandleNewProcurements(ISession dbSession, IFeature updatedFeature, License updateLicenseInDb, CompareListResult<PersistedProcurement, IProcurement> comparedProcListResult)
        {
            // Components are skipped, so a component license never gains procurement rows through
            // an update.
            if (comparedProcListResult.New.Count > 0 && updatedFeature.FeatureKind != FeatureKind.Component)
            {
                foreach (IProcurement newProc in comparedProcListResult.New)
                {
                    LicenseProcurement licProc = CreateProcurementOfLicense(newProc, updateLicenseInDb);
                    InitProcurement(licProc, newProc);

                    // New procurement rows go through the procurement repository with the same
                    // session as the rest of the run.
                    _licProcRepo.Add(dbSession, licProc);
                }
            }
        }

        /// <summary>
        /// A matched procurement that compares as different has its stored row overwritten with the
        /// incoming values. Its ID is not 0, so it keeps its original DateFromUTC.
        /// </summary>
        private void HandleExistsProcurements(Tuple<PersistedFeature, IFeature> changedFeature, CompareListResult<PersistedProcurement, IProcurement> comparedProcListResult)
        {
            if (comparedProcListResult.Exist.Count > 0)
            {
                foreach (Tuple<PersistedProcurement, IProcurement> changedProc in comparedProcListResult.Exist)
                {
                    if (!changedProc.Item1.Equals(changedProc.Item2))
                    {
                        var procInDb = (from proc in _currentLicenseData.ProcurementsInDB
                                        where changedProc.Item1.Id.Value ==
                                        proc.ID
                                        select proc).Single();

                        if (procInDb != null)
                        {
                            InitProcurement(procInDb, changedProc.Item2);
                            // This repository call takes no session argument, unlike the Add calls
                            // elsewhere in this file.
                            _licProcRepo.Update(procInDb);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The new quantity row starts at the relevant date and has no end date, so it is the open
        /// one until a later run closes it.
        /// </summary>
        private LicenseQuantity CreateQuantityOfLicense(IFeature updatedFeature, License licenseInDb)
        {
            LicenseQuantity lq = new LicenseQuantity()
            {
                ParentLicense = licenseInDb,
                DateFromUTC = _licenseRelevantDate,
                Quantity = updatedFeature.Quantity
            };
            return lq;
        }

        /// <summary>
        /// An ID of 0 marks a row not yet saved, which gets the relevant date as its start. Saved
        /// rows keep their start date. Every other field, Status included, is overwritten from the
        /// incoming procurement.
        /// </summary>
        private void InitProcurement(LicenseProcurement dbProc, IProcurement changedProc)
        {
            if (dbProc.ID == 0)
            {
                dbProc.DateFromUTC = _licenseRelevantDate;
            }

            dbProc.Quantity = changedProc.Quantity;
            dbProc.AssetInfo = changedProc.AssetInfo;
            dbProc.Borrow = changedProc.Borrow;
            dbProc.DistInfo = changedProc.DistInfo;
            dbProc.ExpirationDate = changedProc.ExpirationDate;
            dbProc.StartDate = changedProc.StartDate;
            // Some names differ between the two sides: IssuingDate is stored in Issued, and
            // Signature in Sign.
            dbProc.Issued = changedProc.IssuingDate;
            dbProc.Issuer = changedProc.Issuer;
            dbProc.Notice = changedProc.Notice;
            dbProc.Overdraft = changedProc.Overdraft;
            dbProc.Policy = changedProc.Policy;
            dbProc.Sign = changedProc.Signature;
            dbProc.Sign2 = changedProc.Sign2;
            dbProc.SN = changedProc.SN;
            dbProc.UserInfo = changedProc.UserInfo;
            dbProc.VendorInfo = changedProc.VendorInfo;
            dbProc.Status = changedProc.Status;
            dbProc.ComponentsInfo = changedProc.ComponentsInfo;
        }
    }
}
