/*
 * Turns a FlexNet Embedded license server response into a license-manager analysis. Analyze
 * deserializes the output stream and builds a header from its diagnostics. It then creates one
 * floating feature per listed feature and pools features that share a key. Next it attaches each
 * device's served features as active sessions and each device's unused reservations as reserved
 * licenses. Finally it folds those reservations into the active-license lists. The steps must run
 * in that order: sessions and reservations look features up by name and version in the pooled
 * list, and the last step turns the reservations gathered earlier into synthetic usages.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.FNE.XML;
using BravaTia.Shared.Public;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using Enums = BravaTia.Shared.Public.Enums;
using Feature = BravaTia.LicenseManager.Plugin.FNE.XML.Feature;

namespace BravaTia.LicenseManager.Plugin.FNE
{
    public class OutputAnalyzer
    {
        /// <summary>
        /// Time zone in which the server's date strings are written; ParseDate uses it to convert
        /// parsed dates to UTC.
        /// </summary>
        private TimeZoneInfo LMTimeZone { get; set; }
        /// <summary>
        /// Written as the Vendor of every feature created from the output.
        /// </summary>
        private String VendorName { get; set; }

        public OutputAnalyzer(TimeZoneInfo timeZone, string vendorName)
        {
            this.LMTimeZone = timeZone;
            this.VendorName = vendorName;
        }

        /// <summary>
        /// Returns SqlDateTime.MinValue when parsing fails, including a null input, because Trim
        /// throws and the catch leaves the initial value in place.
        /// </summary>
        private DateTime ParseDate(string dateStr)
        {
            DateTime retval = SqlDateTime.MinValue.Value;
            var cultureinfo = CultureInfo.InvariantCulture;
            try
            {
                dateStr = dateStr.Trim();
                // The literal "permanent" maps to the shared far-future expiration constant and
                // skips time zone conversion.
                if (dateStr.Equals("permanent", StringComparison.OrdinalIgnoreCase))
                {
                    retval = Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
                }
                else
                {
                    // The second pattern accepts a single-digit day followed by two spaces, such
                    // as "2024-03-5  10:00:00".
                    string[] formats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-d  HH:mm:ss" };

                    retval = DateTime.ParseExact(dateStr, formats, cultureinfo, DateTimeStyles.None);
                    // ParseExact yields an Unspecified-kind value, which ConvertTimeToUtc reads as
                    // local time in the server's zone.
                    retval = TimeZoneInfo.ConvertTimeToUtc(retval, this.LMTimeZone);
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error parsing expiration date " + dateStr, ex);
            }
            PluginLogger.Instance().InfoFormat("{0} converted to: {1} (UTC). Timezone: {2}", dateStr, retval, this.LMTimeZone.Id);
            return retval;
        }

        /// <summary>
        /// Returns null when there is no output stream, so callers must handle a missing analysis.
        /// </summary>
        internal ILicenseManagerAnalysis Analyze(LicenseOutput licenseOutput)
        {
            if (licenseOutput.OutputStream == null)
            {
                PluginLogger.Instance().Warn("FNE output is null. Can't analyze");
                return null;
            }

            PluginLogger.Instance().Info("Analyzing FNE output");
            LicenseOutputResponse response = new LicenseOutputResponse();
            response.Deserialize(licenseOutput.OutputStream);

            ILicenseManagerAnalysis retval = new LicenseManagerAnalysis();
            // The header's status key is always AllOk, and the raw server status is kept as its
            // message. The header is Up only when the server status is blank or equals "OK" in any
            // letter case; any other text yields NotConnected.
            retval.Header = new LicenseManagerHeader()
            {
                IsFromMaster = true,

                RequestTimeUtc = null,
                StatusDescription = new OutputState() { Key = Common.Enums.OutputStateKey.AllOk, Message = response.Diagnostics.ServerStatus },
                Status = (response.Diagnostics.ServerStatus.Trim() == "" || response.Diagnostics.ServerStatus.Equals("OK", StringComparison.OrdinalIgnoreCase)) ? Enums.LicenseManagerStatus.Up : Enums.LicenseManagerStatus.NotConnected,
                Version = new Version(response.Diagnostics.ServerVersion)

            };
            PluginLogger.Instance().InfoFormat("StatusDescription: {0}, Status: {1}, FNE Sever version; {2}",
                                                retval.Header.StatusDescription, retval.Header.Status, retval.Header.Version);

            retval.Features = new List<ILicenseManagerFeature>();
            // Features must exist before sessions and reservations are attached, because those
            // steps only attach to features already in the list.
            CreateFeaturesList(response, retval);

            //combine same feature
            PoolFeatures(retval);

            // Sessions are attached after pooling. SingleOrDefault throws when more than one
            // feature shares a name and version, so the lookups rely on merged entries.
            CreateSessionsList(response, retval);

            // Runs last so that reservations collected from every device are converted together,
            // with the execution time as their start time.
            AddReservedToActiveLicenses(licenseOutput.ExecutionTime, retval.Features);
            return retval;
        }

        /// <summary>
        /// Each feature's reservations become synthetic entries in its active licenses, and its
        /// reserved list is then emptied. Reserved seats are therefore reported only as usage.
        /// </summary>
        private void AddReservedToActiveLicenses(DateTime executionTime, IList<ILicenseManagerFeature> features)
        {
            if (features == null || !(features.Count > 0))
            {
                return;
            }

            foreach (ILicenseManagerFeature feature in features)//one feature
            {
                if (feature.CurrentlyReservedLicenses != null && feature.CurrentlyReservedLicenses.Count() > 0)
                {
                    // Reservations that match on all seven fields collapse into one usage. For
                    // example, two reservations with the same key and quantities 2 and 3 become
                    // one entry with NumOfLicenses 5.
                    var groupedReservations = feature.CurrentlyReservedLicenses
                        .GroupBy(crl => new
                        {
                            crl.HostID,
                            crl.LicenseType,
                            crl.LicenseVersion,
                            crl.Name,
                            crl.Port,
                            crl.Server,
                            crl.Type
                        });

                    foreach (var groupedReservation in groupedReservations)
                    {
                        ILicenseInUse fakelicense = new LicenseUsage();
                        fakelicense.Borrowed = 0;
                        fakelicense.LicenseVersion = groupedReservation.Key.LicenseVersion;
                        fakelicense.LicenseType = groupedReservation.Key.LicenseType;
                        fakelicense.HostID = groupedReservation.Key.HostID;
                        fakelicense.NumOfLicenses = groupedReservation.Sum(reservation => reservation.Quantity);
                        fakelicense.LmStartTime = executionTime;

                        // The synthetic user name is the reserving prefix, the first reservation's
                        // type abbreviation and the reservation name, joined by underscores.
                        fakelicense.LicenseUser = new User(Tools.ReservingUserNamePrefix + "_" + groupedReservation.First().GetTypeAbbreviation() + "_" + groupedReservation.Key.Name);
                        fakelicense.WorkstationName = groupedReservation.Key.Name;
                        fakelicense.ServerName = groupedReservation.Key.Server;
                        fakelicense.ServerPort = groupedReservation.Key.Port;
                        // The real reservation time is unknown and execution time is used instead,
                        // so the entry is marked as having an inaccurate start time.
                        fakelicense.StartTimeNotAccurate = true;

                          feature.ActiveLicenses.Add(fakelicense);
                   }
                    // Clearing stops the same reservations from being reported twice, once as
                    // reserved and once as active.
                    feature.CurrentlyReservedLicenses.Clear();

                }
            }
        }

        /// <summary>
        /// Creates one floating feature per listed entry, each with exactly one expiration record.
        /// When the list is null or empty, it only logs.
        /// </summary>
        private void CreateFeaturesList(LicenseOutputResponse response, ILicenseManagerAnalysis retval)
        {
            List<Feature> FeaturesList = response.Features?.FeaturesList;
            if (FeaturesList != null && FeaturesList.Count > 0)
            {

                foreach (Feature feature in FeaturesList)
                {
                    ILicenseManagerFeature newFeature = new LicenseManagerFeature();
                    newFeature.Name = feature.Name;
                    newFeature.Version = feature.Version;
                    newFeature.VendorString = feature.VendorString;
                    int tmpCountInt;
                    // When Count is not an integer, Quantity stays at its default and that same
                    // value is copied into the expiration record.
                    if (int.TryParse(feature.Count, out tmpCountInt))
                    {
                        newFeature.Quantity = tmpCountInt;
                    }

                    newFeature.ExpirationDates = new List<IExpirationDate>() {
                        new FeatureExpirationDate(){
                        ExpirationDate = ParseDate(feature.Expiry),
                        IssuingDate = ParseDate(feature.Starts),
                        Quantity = newFeature.Quantity,
                        SN = feature.Id}};
                    newFeature.LicenseType = Enums.LicenseTypes.Floating;
                    newFeature.Vendor = VendorName;

                    PluginLogger.Instance().InfoFormat(
                        "Feature name: {0} version: {1} vendor: {2} count: {3} issued: {4} expiration: {5} sn: {6}",
                        newFeature.Name, newFeature.Version, newFeature.Vendor, newFeature.Quantity,
                        newFeature.ExpirationDates[0].ExpirationDate, newFeature.ExpirationDates[0].IssuingDate, newFeature.ExpirationDates[0].SN);


                    retval.Features.Add(newFeature);
                }
            }
            else { PluginLogger.Instance().Info("No featues in output"); }
        }
        /// <summary>
        /// GroupBy builds every group on first enumeration, so removing merged duplicates from the
        /// list inside the loop leaves the grouping unchanged. Later members of each group are
        /// merged into the first one and then removed. If a removal fails, an exception aborts the
        /// whole analysis.
        /// </summary>
        private void PoolFeatures(ILicenseManagerAnalysis analysis)
        {
            LicenseManagerFeatureKey licenseManagerFeatureKey = new LicenseManagerFeatureKey();
            var groups = analysis.Features.GroupBy(f => f, licenseManagerFeatureKey);
            foreach (var group in groups)
            {
                var first = group.First();
                if (group.Count() > 1)
                {
                    PluginLogger.Instance().InfoFormat("There are features with the same key {1}.", group.Count(),
                        first.GetKeyString());

                    foreach (var f in group.Skip(1))
                    {
                        first.Merge(f);
                        if (!analysis.Features.Remove(f))
                        {
                            PluginLogger.Instance().ErrorFormat("Failed to remove duplicate feature from the list. Feature:{0} ", f.Name);
                            throw new Exception(string.Format("Failed validating uniquesness of features in the list, analysis time:{0}", analysis.Header.RequestTimeUtc));
                        }
                    }
                }
            } 
        }
        /// <summary>
        /// A device can contribute both sessions and reservations. Each list is processed only when
        /// it is non-null and non-empty.
        /// </summary>
        private void CreateSessionsList(LicenseOutputResponse response, ILicenseManagerAnalysis retval)
        {
            List<Device> DeviceList = response.Devices?.DeviceList;
            if (DeviceList != null && DeviceList.Count > 0)
            {

                foreach (Device device in DeviceList)
                {
                    if (device.ServedFeatures != null && device.ServedFeatures.Count > 0)
                    {
                        CreateSessions(device, retval);
                    }

                    if (device.ReservedFeatures != null && device.ReservedFeatures.Count > 0)
                    {
                        CreateReservations(device, retval);
                    }
                }
            }
            else { PluginLogger.Instance().Info("No devices in output"); }

        }

        /// <summary>
        /// Only seats that are reserved but not in use are recorded. For example, count 5 with used
        /// 2 gives a reservation of quantity 3, while count 2 with used 2 gives none. An entry
        /// whose count or used value is not an integer is logged and skipped.
        /// </summary>
        private void CreateReservations(Device outputDevice, ILicenseManagerAnalysis retval)
        {
            foreach (DeviceFeature outputDeviceFeature in outputDevice.ReservedFeatures)
            {
                int numOfReservedFeatures;
                if (int.TryParse(outputDeviceFeature.Count, out numOfReservedFeatures))
                {
                    int numOfActiveFeatures;
                    if (int.TryParse(outputDeviceFeature.Used, out numOfActiveFeatures))
                    {
                        if (numOfReservedFeatures > numOfActiveFeatures)
                        {
                            int numOfNonActiveReservations = numOfReservedFeatures - numOfActiveFeatures;
                            PluginLogger.Instance().InfoFormat("{0} reservations of: {1} version: {2} for device: {3} of total {4} are in use. Will show {5}",
                                                                         numOfActiveFeatures, outputDeviceFeature.Name, outputDeviceFeature.Version, outputDevice.Name, numOfReservedFeatures, numOfNonActiveReservations);

                            // The reservation's Name is the device host ID, which later becomes
                            // the workstation name and part of the synthetic user name.
                            ReservedLicense reservation = new ReservedLicense() { Name = outputDevice.HostID, LicenseType = Shared.Public.Enums.LicenseTypes.Floating, LicenseVersion = outputDeviceFeature.Version, Type = Shared.Public.Enums.LicenseRestrictionType.ANY, Quantity = numOfNonActiveReservations };
                            PluginLogger.Instance().InfoFormat("New reservation: [{0}]. Locating feature with name: {1}, version: {2}",
                                                             reservation, outputDeviceFeature.Name, outputDeviceFeature.Version);

                        AttachReservationToFeature(outputDeviceFeature, reservation, retval);
                        }
                        else {
                            PluginLogger.Instance().InfoFormat("All reservations of: {0} version: {1} for device: {2} are in use. Will not show",
                                                         outputDeviceFeature.Name, outputDeviceFeature.Version, outputDevice.Name);
                        }
                        
                    }
                    else
                    {
                        PluginLogger.Instance().WarnFormat("Can't parse used [{0}] of reserved license: {1} version: {2}. Ignoring",
                                                            outputDeviceFeature.Used, outputDeviceFeature.Name, outputDeviceFeature.Version);
                    }
                }
                else
                {
                    PluginLogger.Instance().WarnFormat("Can't parse count [{0}] of reserved license: {1} version: {2}. Ignoring",
                                                        outputDeviceFeature.Count, outputDeviceFeature.Name, outputDeviceFeature.Version);
                }
            }
        }

        /// <summary>
        /// Unmatched reservations are dropped with a warning. SingleOrDefault throws when several
        /// features match both name and version.
        /// </summary>
        private void AttachReservationToFeature(DeviceFeature outputDeviceFeature, ReservedLicense reservation, ILicenseManagerAnalysis retval)
        {
            ILicenseManagerFeature feature = retval.Features?.Where(f => f.Name == outputDeviceFeature.Name && f.Version == outputDeviceFeature.Version).SingleOrDefault();
            if (feature != null)
            {
                PluginLogger.Instance().InfoFormat("Feature found");
                feature.CurrentlyReservedLicenses.Add(reservation);
            }
            else
            {
                PluginLogger.Instance().WarnFormat("Feature not found. Reservation: {0} will be ignored", reservation);
            }

        }

        /// <summary>
        /// Creates one floating session per served feature, with the device host ID as the user.
        /// NumOfLicenses is set only when Count parses as an integer.
        /// </summary>
        private void CreateSessions(Device outputDevice, ILicenseManagerAnalysis retval)
        {
            foreach (DeviceFeature outputDeviceFeature in outputDevice.ServedFeatures)
            {
                ILicenseInUse session = new LicenseUsage();
                session.LicenseType = Shared.Public.Enums.LicenseTypes.Floating;
                session.LicenseUser = new User(outputDevice.HostID);
                session.LicenseVersion = outputDeviceFeature.Version;

                int numOfLicensesUsed;
                if (int.TryParse(outputDeviceFeature.Count, out numOfLicensesUsed))
                {
                    session.NumOfLicenses = numOfLicensesUsed;
                }

                session.Password = outputDevice.RequestHostID;
                // The host ID is used when the device has no name attribute.
                session.WorkstationName = outputDevice.Name != null ? outputDevice.Name : outputDevice.HostID;
                PluginLogger.Instance().InfoFormat("New session: [{0}]. Locating feature with name: {1}, version: {2}",
                                                 session, outputDeviceFeature.Name, outputDeviceFeature.Version);

                AttachSessionToFeature(outputDeviceFeature, session, retval);
            }
        }

        /// <summary>
        /// Matches on exact name and version. Sessions with no matching feature are logged and
        /// ignored.
        /// </summary>
        private void AttachSessionToFeature(DeviceFeature outputDeviceFeature, ILicenseInUse session, ILicenseManagerAnalysis retval)
        {
            ILicenseManagerFeature feature = retval.Features?.Where(f => f.Name == outputDeviceFeature.Name && f.Version == outputDeviceFeature.Version).SingleOrDefault();
            if (feature != null)
            {
                PluginLogger.Instance().InfoFormat("Feature found");
                feature.ActiveLicenses.Add(session);
            }
            else
            {
                PluginLogger.Instance().WarnFormat("Feature not found. Session: {0} will be ignored", session);
            }
        }
    }
}
