/*
 * Handles administration requests for unmanaged vendors: deleting a vendor or some of its
 * process/feature pairs, listing a vendor's processes, adding a vendor and its features, editing
 * one existing process, and queueing a license-file upload command for a broker host. Each request
 * handler parses its request from the SoapAnalyzer and picks a branch from vendorId and the
 * ProcessFeatures list. It then writes through repositories and NHibernate sessions and
 * transactions, and refreshes the customer's statistics cache for affected servers or features
 * after the writes. The vendor handlers call UpdateProcessFeatureLastUpdate only when the response
 * carries no error.
 */
using log4net;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using SeltaNo.Shared;
using SeltaNo.Shared.LicenseServerPlugin;
using System;
using System.Collections.Generic;
using System.Linq;
using LicenseProcurement = BravaTia.Server.DAL.Domain.LicenseProcurement;


namespace BravaTia.Server
{
	public static partial class RequestProcessor
	{
		#region Unmanaged Client

		/// <summary>
		/// The administration permission is checked first, and the request shape then chooses the
		/// work. A nonzero vendorId with an empty feature list deletes the whole vendor. Any
		/// non-empty feature list deletes only those features. A vendorId of 0 with no features
		/// deletes nothing and still returns success. For example, vendorId 7 with no features
		/// removes vendor 7, while vendorId 7 with two features removes only those two. Exceptions
		/// from either path become an Internal_Error response instead of propagating.
		/// </summary>
		internal static BaseResponse DeleteUnmanagedVendorAndFeatures(SoapAnalyzer analyzer, DAL.ACL.Domain.LoginSession loginSession, bool useACL)
		{
			var res = new BaseResponse();
			if (!CheckPermissionAllowed("control_panel_menu_administration", loginSession, useACL))
			{
				_logger.Error("User does not have permissions to delete unmanaged vendor\\process");
				res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ACLCantViewFeaturesConfig, "You do not have permissions to edit Unmanaged configuration").Error;
				return res;
			}
			// This repository is only used by the feature-deletion branch.
			var monitoredProcessRepository = new MonitoredProcessRepository(analyzer.CustomerName);

			var models = analyzer.GetDeleteVendorsProcessRequest();

			_logger.Debug($"Request to delete unmanaged vendor\\process received. Starting to process the request...");

			if (models.vendorId != 0 && models.ProcessFeatures.Count == 0)
			{
				_logger.DebugFormat("Request to delete vendor with vendor Id {0}.", models.vendorId);
				try
				{
					// Wraps the id and name in a single LicenseServer so the bulk helper can be
					// reused; that helper reads only ID and VendorName.
					DeleteUnmanagedServersAndProcesses(new List<LicenseServer>() { new LicenseServer() { ID = models.vendorId, VendorName = models.VendorName } }, analyzer.CustomerName);
				}
				catch (Exception exp)
				{
					_logger.Error("Error occurred during Deletion of server " + models.VendorName + ".", exp);
					res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.Internal_Error, $"Error occurred during Deletion of server {models.VendorName}. Please contact support@vendor.example").Error;
				}
			}
			else if (models.ProcessFeatures.Count != 0)
			{
				try
				{
					RemoveUnmanagedFeatureProcess(monitoredProcessRepository, models, analyzer);
				}
				catch (Exception exp)
				{
					_logger.Error($"Error occurred during Deletion of selected features.", exp);
					res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.Internal_Error, $"Error occurred during Deletion of features {models.VendorName}. Please contact support@vendor.example").Error;
				}
			}

			// Runs whenever no error was set, including the case where nothing was deleted.
			if (res.Error == null)
			{
				UpdateProcessFeatureLastUpdate(analyzer);
			}

			return res;
		}

		/// <summary>
		/// A null or empty list is a no-op. The order of steps matters. First every unmanaged
		/// monitored process of the named vendors is marked deleted. Then, in one transaction, the
		/// vendors' active licenses are made obsolete with reason RemoveUnmanaged. Only after that
		/// commit are the server ids removed from the supervisor. If the license step throws, the
		/// processes stay marked deleted and the supervisor is not called.
		/// </summary>
		public static void DeleteUnmanagedServersAndProcesses(IList<LicenseServer> unmanagedServers, String customerName)
		{
			if (!unmanagedServers.IsNullOrEmpty())
			{
				var ids = unmanagedServers.Select(s => s.ID).ToList();
				// Lookups below are keyed by vendor name, so duplicate names are removed here,
				// while the supervisor call uses the full id list.
				var unmanagedVendorNames = unmanagedServers.Select(s => s.VendorName).Distinct().ToList();

				var repo = new MonitoredProcessRepository(customerName);
				// The processes are updated one at a time through the repository and are not part
				// of the license transaction opened below.
				var unmanagedMpList = repo.GetUnmanagedByVendors(unmanagedVendorNames);
				if (!unmanagedMpList.IsNullOrEmpty())
				{
					foreach (var mp in unmanagedMpList)
					{
						UpdateDeletedProcess(repo, mp);
					}
				}

				using (var session = SessionProducer.Instance.OpenSession(customerName))
				{
					using (var transaction = session.BeginTransaction())
					{
						var licenseRepo = new LicenseRepository(customerName);
						// The license query runs in the same session so the obsolete marks are
						// committed together.
						var activeUnmanagedLicensesForVendor = licenseRepo.GetActiveLicensesByVendor(session, unmanagedVendorNames);

						if (!activeUnmanagedLicensesForVendor.IsNullOrEmpty())
						{
							foreach (var license in activeUnmanagedLicensesForVendor)
							{
								license.SetUnmanagedLicenseObsolete(session, DateTime.UtcNow, LicenseObsoleteReason.RemoveUnmanaged);
							}
						}

						transaction.Commit();
					}
				}

				// Called only after the license transaction has committed.
				CustomerMapper.Map[customerName].LmsSupervisor.DeleteServers(ids);
			}
		}

		/// <summary>
		/// One entry point serves three requests. A blank vendor name is rejected. A nonzero
		/// vendorId with no features returns that vendor's processes with their quantities. Any
		/// other request adds a vendor and/or features inside one transaction. Afterwards, if the
		/// first feature carries a nonzero ID, that existing process is edited outside the
		/// transaction. The three success flags decide in the finally block whether the transaction
		/// commits or rolls back.
		/// </summary>
		internal static AddUnmanagedVendorResponse UnlicensedProcessFeature(SoapAnalyzer analyzer, DAL.ACL.Domain.LoginSession loginSession, bool useACL)
		{
			var res = new AddUnmanagedVendorResponse();
			// Set to false when the new vendor's name is already used by a license server; this
			// also blocks adding features for a new vendor.
			var vendorAddedSuccessfully = true;
			var featureAddedSuccessfully = true;
			// True only when two submitted features share a FeatureName.
			var featureWithSameNameAppearsMoreThanOnce = false;
			bool actionWasSuccessfull = true;

			var monitoredProcessRepository = new MonitoredProcessRepository(analyzer.CustomerName);
			var licenseServerRepository = new LicenseServerRepository(analyzer.CustomerName);
			var licenseInventoryRepository = new LicenseRepository(analyzer.CustomerName);

			try
			{
				if (CheckPermissionAllowed("control_panel_menu_administration", loginSession, useACL))
				{
					var models = analyzer.GetAddUnlicensedVendorRequest();
					// The null-conditional Trim keeps a null name null so the blank check below
					// catches it.
					string addOrEditVendorName = models.VendorName?.Trim();

					if (addOrEditVendorName.IsNullOrWhiteSpace())
					{
						res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.Internal_Error, $"Please fill the vendor name").Error;
						_logger.Error($"Can't find monitored process connected to Vendor name \"{addOrEditVendorName}\"");
					}
					else if (models.vendorId != 0 && models.ProcessFeatures.Count == 0)
					{
						_logger.Debug($"Received request for all process of vendor name {models.VendorName}");

						res.features = new UnmanagedProcessVendorRequest();
                        res.features.VendorName = addOrEditVendorName;
						res.features.vendorId = models.vendorId;
						res.features.ProcessFeatures = new List<UnmanagedProcessFeature>();

						// Deleted processes are excluded. initFeatures loads ProcFeatures, which
						// is needed because the first ProcFeature supplies the feature name below.
						var processes = monitoredProcessRepository.GetUnmanagedByVendors(new List<string> { addOrEditVendorName }, initFeatures: true, includeDeleted: false);
						if (processes.Count == 0)
						{
							_logger.Error($"Can't find monitored process connected to Vendor name {models.VendorName}");
						}
						else
						{
							foreach (var process in processes)
							{
								_logger.Debug($"Getting information for process name {process.ProcName}.");
								var processFeature = CreateUnmanagedProcessFeatureFromMonitoredProcess(process);

								_logger.Debug("Get quantity for process name");
								// Quantity comes from the vendor's active unmanaged license for
								// the process's first feature.
								var license = licenseInventoryRepository.GetUnmanagedActiveLicenseByFeatureAndVendor(addOrEditVendorName, process.ProcFeatures.First().FeatureName);
								processFeature.Quantity = license.Quantity;
								_logger.Debug($"Quantity {processFeature.Quantity} updated for process name");

								res.features.ProcessFeatures.Add(processFeature);
							}
						}

					}
					else //Add new vendor / release agent
					{
						// Holds the server created in this request, or the one found by vendor
						// name for an existing vendor. It becomes the parent of new licenses and
						// is refreshed in the cache after commit.
						LicenseServer licenseServerWasCreated = null;
						using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
						{
							using (var transaction = session.BeginTransaction())
							{
								// This repository is bound to the open session so process inserts
								// join the same transaction as the server and license inserts.
								var monitoredProcessRepoditoryWithCurrentSession = new MonitoredProcessRepository(analyzer.CustomerName, session);
								try
								{
									if (models.vendorId == 0)
									{
										_logger.Debug($"Request to Add new vendor with vendor name {addOrEditVendorName}, received. Starting to process...");

										_logger.Debug("Checking if License with the same name already exists.");
										// The vendor name must not match any license server
										// description. A match sets the error and stops every
										// later add for this request.
										LicenseServer licenseServerWithVendorName = licenseServerRepository.GetByServerDescription(addOrEditVendorName);
										if (licenseServerWithVendorName != null)
										{
											_logger.Debug($"License server with the same name \"{licenseServerWithVendorName.Description}\" already exists.");
											res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LicenseServerWithSameNameExist, $"License Server with the name \"{licenseServerWithVendorName.Description}\" already exists." + "Please select another name as vendor name").Error;
											vendorAddedSuccessfully = false;
										}
										else
										{
											licenseServerWasCreated = CreateLicenseServer(models, licenseServerRepository, session);
										}
									}

									// Add a new process/feature
									var addProcessFeature = ((models.vendorId == 0 && vendorAddedSuccessfully && models.ProcessFeatures != null && models.ProcessFeatures.Count > 0 && models.ProcessFeatures[0].ID == 0) || (models.vendorId != 0 && models.ProcessFeatures != null && models.ProcessFeatures.Count > 0 && models.ProcessFeatures[0].ID == 0));
									if (addProcessFeature)
									{
										if (models.ProcessFeatures.Count > 1)
										{
											// Grouping uses the untrimmed FeatureName. For
											// example, ["X","Y","X"] gives true, and the whole
											// batch is rejected and rolled back.
											featureWithSameNameAppearsMoreThanOnce = models.ProcessFeatures.GroupBy(n => n.FeatureName).Any(c => c.Count() > 1);
										}

										if(!featureWithSameNameAppearsMoreThanOnce)
										{
											if(licenseServerWasCreated == null)
											{
												// For an existing vendor, the parent server is found
												// by description equal to the trimmed vendor name.
												licenseServerWasCreated = licenseServerRepository.GetByServerDescription(addOrEditVendorName);
											}

											foreach (UnmanagedProcessFeature featureProcess in models.ProcessFeatures)
											{
												string featureName = featureProcess.FeatureName?.Trim();
												// If the vendor already has an active license for
												// this feature name, the loop stops and
												// actionWasSuccessfull turns false, which rolls back
												// every earlier add in the batch.
												var checkForFeatureExists = licenseInventoryRepository.GetUnmanagedActiveLicenseByFeatureAndVendor(session, addOrEditVendorName, featureName);
												if (checkForFeatureExists == null)
												{
													// The licensing checks run before anything is
													// written for this feature.
													if (featureProcess.TrackIdleTimes == '1' && !BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsActualUsageLicensed)
                                                    {
														res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.NotLiceanced, "You are not licensed to use 'Track process idle/active periods' setting.").Error;
														_logger.Error("Not licensed to use 'Track process idle/active periods' setting.");
														break;
													}

													if (featureProcess.ShutIdleSessions == '1' && !BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsActiveAgentLicensed)
                                                    {
														res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.NotLiceanced, "You are not licensed to use 'License release functionality' setting.").Error;
														_logger.Error("Not licensed to use 'License release functionality' setting.");
														break;
													}

                                                    // The license is written before the process, and
                                                    // both use the shared session.
                                                    AddUnmanagedLicenseInventory(models, licenseServerRepository, session, licenseInventoryRepository, featureProcess, licenseServerWasCreated);
													var customerData = CustomerMapper.Map[analyzer.CustomerName];
													var configService = customerData.Config;

													// A null result means a process with that name
													// already exists. Clearing featureAddedSuccessfully
													// rolls back this feature's license, which has
													// already been added, along with everything else.
													if (monitoredProcessRepoditoryWithCurrentSession.AddUnlicensedMonitoredProcess(featureProcess, addOrEditVendorName, session, analyzer.CustomerName, models.vendorId == 0, configService) == null)
													{
														featureAddedSuccessfully = false; //Process with the same name exist
														// Replaces the whole response, so only the error is
														// returned.
														res = new AddUnmanagedVendorResponse()
														{
															Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LicenseServerWithSameNameExist, $"Process named \"{featureProcess.ProcName}\" already exists. Please rename in order to continue").Error
														};
														_logger.Error($"Process with the name {featureProcess.ProcName} under vendor {addOrEditVendorName} already exists");
														break;
													}								
												}
												else
												{
													_logger.Debug($"Transaction for featureName:{featureName} and vendor: {addOrEditVendorName} rollback, feature with the same name already exists");
													res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LicenseServerWithSameNameExist, $"Feature named \"{featureName}\"' with the same name already exists for vendor \"{addOrEditVendorName}\"").Error;
													actionWasSuccessfull = false; //Rollback. Feature with the same name exist.
													break;
												}
											}
										}
										else
										{
											_logger.Debug($"2 features with the same name ");
											res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LicenseServerWithSameNameExist, $"Feature with the same name already exists for vendor \"{addOrEditVendorName}\"").Error;
											actionWasSuccessfull = false; //Rollback. Feature with the same name exist in same 
										}
									}
								}
								catch (Exception exp)
								{
									// After this rollback the flags are unchanged, so the finally
									// block may enter its commit path. WasRolledBack stops a
									// second commit there.
									transaction.Rollback();
									res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.Internal_Error, "Failed adding vendor\\feature , vendor name : "+addOrEditVendorName+" does not exist ").Error;
									_logger.Error($"Transaction for vendor name {addOrEditVendorName} failed commit", exp);
								}
								finally
								{
									//Commit the transaction if everything was good
									if (vendorAddedSuccessfully && actionWasSuccessfull && featureAddedSuccessfully)
									{
										try
										{
											if (!transaction.WasRolledBack)
											{
												transaction.Commit();
												// If the commit did not report success, the
												// transaction is rolled back explicitly.
												if (transaction.WasCommitted)
												{
													if (licenseServerWasCreated != null)
													{
														// The statistics cache is refreshed only after a
														// successful commit, for the created or looked-up
														// server.
														CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache.RefreshLM(licenseServerWasCreated.ID);
													}

													_logger.Debug($"{models.ProcessFeatures.Count} Unmanaged processes were added to db");
													_logger.Debug($"Transaction for featureNameNotExists vendor: {addOrEditVendorName} committed");
												}
												else
												{
													transaction.Rollback();
												}
											}
											
										}
										catch (Exception exp)
										{
											transaction.Rollback();
											res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.Internal_Error, $"Failed adding vendor\\feature , vendor name : \"{ addOrEditVendorName }\" does not exist ").Error;
											_logger.Error($"Transaction for featureNameNotExists vendor name {addOrEditVendorName} failed commit", exp);
										}
									}
									else
									{
										// In this branch at least one flag is false, so the
										// rollback runs every time the branch is reached.
										if (!vendorAddedSuccessfully || !actionWasSuccessfull || !featureAddedSuccessfully || featureWithSameNameAppearsMoreThanOnce)
										{
											transaction.Rollback();
										}
									}
								}
							}
						}

						// The edit branch runs after the transaction block and uses repositories
						// without that session. Only the first feature in the list is edited.
						if (models.vendorId != 0 && models.ProcessFeatures != null && models.ProcessFeatures.Count > 0 && models.ProcessFeatures[0].ID != 0)
						{
							// Another process with the same trimmed name blocks the edit. Matching
							// its own ID is allowed, so the process can keep its current name.
							MonitoredProcess processWithSameName = monitoredProcessRepository.GetByName(models.ProcessFeatures[0].ProcName?.Trim(), false);
							if (processWithSameName != null && processWithSameName.ID != models.ProcessFeatures[0].ID)
							{
								res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LicenseServerWithSameNameExist, $"Process named {models.ProcessFeatures[0].ProcName} already exists. Please rename.").Error;
								_logger.Error($"Process with the name {models.ProcessFeatures[0].ProcName} already exists");
							}
							else if (models.ProcessFeatures[0].TrackIdleTimes == '1' && !BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsActualUsageLicensed)
							{
								res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.NotLiceanced, "You are not licensed to use 'Track process idle/active periods' setting.").Error;
								_logger.Error("Not licensed to use 'Track process idle/active periods' setting.");
							}
							else if (models.ProcessFeatures[0].ShutIdleSessions == '1' && !BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsActiveAgentLicensed)
							{
								res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.NotLiceanced, "You are not licensed to use 'License release functionality' setting.").Error;
								_logger.Error("Not licensed to use 'License release functionality' setting.");
							}
							else
							{
								// The requested quantity is captured so it can be compared against
								// the stored license below.
								var editQuantity = models.ProcessFeatures[0].Quantity;
								MonitoredProcess editProcess = monitoredProcessRepository.GetByID(models.ProcessFeatures[0].ID, true, false);

								// Copies the editable fields from the request onto the loaded
								// process before it is saved.
								EditExistingProcess(models, editProcess);

								monitoredProcessRepository.Update(editProcess);

								var editLicense = licenseInventoryRepository.GetUnmanagedActiveLicenseByFeatureAndVendor(addOrEditVendorName, models.ProcessFeatures[0].FeatureName?.Trim());
								// The license is written only when the quantity changed. For
								// example, a stored 5 with a requested 8 updates the license, its
								// quantity history and the feature cache, while 5 to 5 writes
								// nothing.
								if (editLicense != null && editLicense.Quantity != editQuantity)
								{
									editLicense.Quantity = editQuantity;
									licenseInventoryRepository.Update(editLicense);
									licenseInventoryRepository.UpdateLicenseWithQuantity(editLicense, DateTime.UtcNow);
									CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache.RefreshFeature(editLicense.ID);
								}
							}
						}
					}
				}
				else
				{
				    _logger.Error($"User {loginSession.SessionUser.UserName} does not have permissions to remove users from projects");
					res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ACLCantViewFeaturesConfig, "You do not have permissions to view Unmanaged configuration").Error;
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Update failed", ex);
                res.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.Internal_Error, "Update failed").Error;
			}

			// The last-update stamp is refreshed only when the response has no error.
			if (res.Error == null)
			{
				UpdateProcessFeatureLastUpdate(analyzer);
			}

			return res;
		}

		/// <summary>
		/// Overwrites every editable field of the stored process with the first requested feature.
		/// The cycle time is raised to at least 60 seconds: 30 becomes 60, and 120 stays 120. A
		/// ProcedureID of 0 clears the agent procedure; any other value attaches a template that
		/// carries only that ID.
		/// </summary>
		private static void EditExistingProcess(UnmanagedProcessVendorRequest proc, MonitoredProcess editProcess)
		{
			editProcess.ProcName = proc.ProcessFeatures[0].ProcName.Trim();
			editProcess.CycleTimeInSeconds = Math.Max(proc.ProcessFeatures[0].CycleTimeInSeconds, 60); //Process Cycle must be greater than or equal to 60
			editProcess.IoRate = proc.ProcessFeatures[0].IoRate;
			editProcess.UserRate = proc.ProcessFeatures[0].UserRate;
			editProcess.CpuRate = proc.ProcessFeatures[0].CpuRate;
			editProcess.MinInacivityTimeInMinutes = proc.ProcessFeatures[0].MinInacivityTimeInMinutes;
			editProcess.ConsiderCPU = proc.ProcessFeatures[0].ConsiderCPU;
			editProcess.TrackIdleTimes = proc.ProcessFeatures[0].TrackIdleTimes;
			editProcess.Enabled = proc.ProcessFeatures[0].Enabled;
			editProcess.ProcDesc = proc.ProcessFeatures[0].ProcDesc.Trim();
			editProcess.MinIdleTimeInMinutes = proc.ProcessFeatures[0].MinIdleTimeInMinutes;
			editProcess.ReleaseMethod = proc.ProcessFeatures[0].ReleaseMethod;
			editProcess.ReleaseThreshold = proc.ProcessFeatures[0].ReleaseThreshold;
			editProcess.ShutIdleSessions = proc.ProcessFeatures[0].ShutIdleSessions;
			editProcess.AgentProcedure = proc.ProcessFeatures[0].ProcedureID == 0 ? null : new AgentProcedureTemplate { ID = proc.ProcessFeatures[0].ProcedureID };
		}

		/// <summary>
		/// Maps a stored process back to the request shape. The cycle time gets the same 60-second
		/// floor on read. ShutIdleSessions is normalized so that any value other than '1' is
		/// returned as '0'. The feature name comes from the process's first ProcFeature.
		/// </summary>
		private static UnmanagedProcessFeature CreateUnmanagedProcessFeatureFromMonitoredProcess(MonitoredProcess process)
		{
			var processFeature = new UnmanagedProcessFeature();

			processFeature.FeatureName = process.ProcFeatures.First().FeatureName;
			processFeature.ProcName = process.ProcName;
			processFeature.ProcDesc = process.ProcDesc;
			processFeature.TrackIdleTimes = process.TrackIdleTimes;
			processFeature.ConsiderCPU = process.ConsiderCPU;
			processFeature.CpuRate = process.CpuRate;
			processFeature.CycleTimeInSeconds = Math.Max(process.CycleTimeInSeconds, 60);
			processFeature.Enabled = process.Enabled;
			processFeature.IoRate = process.IoRate;
			processFeature.MinInacivityTimeInMinutes = process.MinInacivityTimeInMinutes;
			processFeature.UserRate = process.UserRate;
			processFeature.ID = process.ID;
			processFeature.MinIdleTimeInMinutes = process.MinIdleTimeInMinutes;
			processFeature.ReleaseMethod = process.ReleaseMethod;
			processFeature.ReleaseThreshold = process.ReleaseThreshold;
			processFeature.ShutIdleSessions = process.ShutIdleSessions == '1' ? '1' : '0';
			// Procedure fields stay at their defaults when the process has no agent procedure.
			if (process.AgentProcedure != null)
			{
				processFeature.ProcedureID = process.AgentProcedure.ID;
				processFeature.ProcedureName = process.AgentProcedure.Name;
			}

			_logger.DebugFormat("Feature named {0} added to feature list. Process attributes: proc name: {1} , proc desc: {2}",
				process.ProcFeatures.First().FeatureName,
				process.ProcName,
				process.ProcDesc);

			return processFeature;
		}

		/// <summary>
		/// Each feature is handled on its own. Its process is marked deleted, then a separate
		/// session and transaction make its active license obsolete, commit, and refresh the cache
		/// for the license's parent server. Because every feature commits separately, an exception
		/// partway through leaves the earlier features deleted, and the caller still reports an
		/// error.
		/// </summary>
		private static void RemoveUnmanagedFeatureProcess(MonitoredProcessRepository mpRepository,
			UnmanagedProcessVendorRequest proc, SoapAnalyzer analyzer)
		{
			var licenseRepo = new LicenseRepository(mpRepository.CustomerName);
			foreach (UnmanagedProcessFeature featProcess in proc.ProcessFeatures)
			{
				var mp = mpRepository.GetByID(featProcess.ID, true, false);
				UpdateDeletedProcess(mpRepository, mp);

				using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
				{
					using (var transaction = session.BeginTransaction())
					{
						// The vendor and feature names are trimmed before the lookup, matching how
						// they were trimmed when stored.
						var license = licenseRepo.GetUnnmanagedActiveLicenseByFeatureAndVendor(session,
							proc.VendorName?.Trim(), featProcess.FeatureName?.Trim());
						license.SetUnmanagedLicenseObsolete(session, DateTime.UtcNow, LicenseObsoleteReason.RemoveUnmanaged);
						transaction.Commit();
						CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache.RefreshLM(license.ParentServer.ID);
					}
				}
			}
		}

		/// <summary>
		/// Builds one license for the feature with a single permanent, uncounted procurement whose
		/// quantity matches the license. It is added through the given session, so it commits or
		/// rolls back with the caller's transaction.
		/// </summary>
		private static void AddUnmanagedLicenseInventory(UnmanagedProcessVendorRequest proc,
			LicenseServerRepository licenseServerRepository, ISession session,
			LicenseRepository licenseInventoryRepository, UnmanagedProcessFeature featProcess,
			LicenseServer license)
		{
			License licenseInventory = new License();
			licenseInventory.Name = featProcess.FeatureName.Trim();
			licenseInventory.Vendor = proc.VendorName.Trim();
			// Falls back to 1 only when the quantity's string form is empty.
			licenseInventory.Quantity = featProcess.Quantity.ToString() != String.Empty
				? featProcess.Quantity
				: 1;

			licenseInventory.ShowInStatistics = 'T';
			licenseInventory.LicenseType = BravaTia.Shared.Public.Enums.LicenseTypes.Not_specified;
			licenseInventory.ParentServer = license;
			licenseInventory.DateFromUTC = DateTime.UtcNow;
			licenseInventory.CreationSource = BravaTia.Shared.Public.Enums.LicenseCreationSource.File;
			licenseInventory.Procurements = new List<LicenseProcurement>();
			licenseInventory.Procurements.Add(new LicenseProcurement
			{
				DateFromUTC = DateTime.UtcNow,
				ExpirationDate = Tools.PERMANENT_LICENSE_EXPIRATION_DATE,
				Quantity = licenseInventory.Quantity,
				Policy = BravaTia.Shared.Public.Enums.FLEXlmLicensePolicy.Uncounted,
				ParentLicense = licenseInventory
			});
			licenseInventoryRepository.Add(licenseInventory, true, session);
		}

		/// <summary>
		/// Creates an enabled unmanaged license server that reports status UP, uses the local time
		/// zone and a sample rate of 60. Its single host name is a fixed unmanaged prefix plus a
		/// new GUID, so each unmanaged server gets a distinct host name. It is added through the
		/// caller's session and is not committed here.
		/// </summary>
		private static LicenseServer CreateLicenseServer(UnmanagedProcessVendorRequest proc,
			LicenseServerRepository licenseServerRepository, ISession session)
		{
			LicenseServer licenseServer = new LicenseServer();
			licenseServer.Description = proc.VendorName.Trim();
			licenseServer.LmType = LMPluginsManager.LicenseServerTypeUnmanaged.Type;
			licenseServer.TimeZone = TimeZoneInfo.Local.Id;
			licenseServer.Enabled = '1';
			licenseServer.Status = BravaTia.Shared.Public.Enums.LicenseManagerStatus.UP;
			licenseServer.StatusDescription = "ok";
			licenseServer.SampleRate = 60;
			licenseServer.IsTriad = '0';

			var licenseServerHost = new LMHost()
			{
				Hostname = LicenseServerRepository.HOSTUNMANAGED + Guid.NewGuid().ToString(),
				Port = 0,
				LicServer = licenseServer
			};

			IList<LMHost> licenseServerHosts = new List<LMHost>();
			licenseServerHosts.Add(licenseServerHost);
			licenseServer.LMHosts = licenseServerHosts;
			licenseServerRepository.Add(licenseServer, session);
			_logger.Debug($"license server with name {licenseServer.Description} added");

			return licenseServer;
		}
        #endregion

        /// <summary>
        /// Only the reread and restart upload actions are accepted, and both the file path and the
        /// content must be non-blank. When the host ID resolves inside the session, a broker
        /// command is built for that host and queued with the broker manager. Its ID is returned as
        /// TaskID and the transaction commits. Every failure here, including exceptions, is
        /// reported with the NotLiceanced code.
        /// </summary>
        internal static UploadLicenseFileResponse UploadLicenseFile(SoapAnalyzer analyzer)
        {
            UploadLicenseFileResponse result = new UploadLicenseFileResponse();
            try
            {
                var musterDetails = analyzer.GetRequest<UploadLicenseFileRequest>();

                if (musterDetails.Action != BrokerCommands.upload_license_file_reread && musterDetails.Action != BrokerCommands.upload_license_file_restart)
                {
                    _logger.ErrorFormat("Wrong Action {0}", musterDetails.Action);
                    result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.NotLiceanced, "Wrong Action").Error;
                    return result;
                }

                if (!string.IsNullOrWhiteSpace(musterDetails.FilePath) && !string.IsNullOrWhiteSpace(musterDetails.FileContent))
                {
                    using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                    {
                        using (var tx = session.BeginTransaction())
                        {
                            var licenseServerRepository = new LicenseServerRepository(analyzer.CustomerName);
                            var host = licenseServerRepository.GetHostById(musterDetails.HostID, session);
                            if (host != null)
                            {
                                BrokerLmCommands brokerCommands = new BrokerLmCommands()
                                {
                                    ParentHost = host,
                                    Command = musterDetails.Action
                                };
                                // Path and content are joined with a colon: path "lic.dat" and
                                // content "X" give "lic.dat:X".
                                string parameter = $"{musterDetails.FilePath}:{musterDetails.FileContent}";

                                brokerCommands.CreateSingleCommandData(parameter, "", "", "", BravaTia.Shared.Public.Enums.CheckoutPolicy.Normal);
                                CustomerMapper.Map[analyzer.CustomerName].BrokersMgr.AddBrokerCommand(brokerCommands);
                                result.TaskID = brokerCommands.ID;
                                tx.Commit();
                            }
                            else
                            {
                                // An unknown host leaves the transaction uncommitted and no
                                // command is queued.
                                _logger.Error($"Wrong host id");
                                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.NotLiceanced, "Wrong host id").Error;
                            }
                        }
                    }
                }
                else
                {
                    _logger.Error($"File path or content is empty");
                    result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.NotLiceanced, "File path or content is empty").Error;
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error("Failed to process UploadLicenseFile request", ex);
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.NotLiceanced, "Failed to process Upload License File request").Error;
            }

            return result;
        }

    }
}
