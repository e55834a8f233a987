/*
 * Builds report responses for a customer. The audit summary collects vendor names, configured
 * license servers with their vendors and hosts, three monthly unique-user counts and one
 * active-agent count, then turns them into comma-joined rows for a PDF. The support summary
 * gathers versions, brokers, routers, a fixed set of config values, LDAP sync definitions and
 * server ports with downloadable files, and renders them to another PDF. Each PDF stream is passed
 * to UploadToFileFetchingDownloadDirectory, whose result becomes the response. The last two
 * methods return XML strings: a paged or CSV user-details audit passed through Transform, and a
 * list of license manager hostnames.
 */
using log4net;
using NHibernate;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.LicenseManager.Shared.Domain;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Repositories.LDAP;
using BravaTia.Server.DAL.Repositories.Router;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Export;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Server.VO.Licensing;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using LicenseServer = BravaTia.Server.DAL.Domain.LicenseServer;
using Microsoft.VisualBasic.Devices;

// ReSharper disable ImplicitlyCapturedClosure

namespace BravaTia.Server
{
    /// <summary>
    /// This class isolates the request processing logic from the web service API.
    /// </summary>
    public static partial class RequestProcessor
    {
        #region Audit SummaryReport

        internal static ResponseToRequest GetAuditSummaryReportRequest(XmlAnalyzer analyzer)
        {
            ResponseToRequest response = new ResponseToRequest();

            // The same repository instance later supplies each server's vendor list inside the
            // server loop.
            LicenseRepository license = new LicenseRepository(analyzer.CustomerName);
            var vendorList = license.GetVendorNames();
            // The null-conditional check skips both calls when the repository returns null or an
            // empty list, so vendorList may reach BuildAuditPDF as null.
            if (vendorList?.Count>0)
            {
                VendorsHelper.SuppressVendorsForAudit(analyzer.CustomerName, vendorList);
                // Duplicates are removed only after the suppression call has run on the list.
                vendorList = vendorList.Distinct().ToList();
            }

            LicenseServerRepository lsRepository = new LicenseServerRepository(analyzer.CustomerName);
            // Each configured server is paired with its own vendor list, and its hosts are added
            // to a global hostname map.
            var servers = lsRepository.GetConfigServers(false);

            var serversVendors = new List<LicenseServerVendors>();
            // Maps each hostname to the order in which it was first seen, starting at 1. A host
            // shared by two servers keeps the number from its first server and does not advance
            // the counter.
            var hostsLst = new Dictionary<string, int>();
            int hostCounter = 1;
            foreach (var server in servers)
            {
                var vendorsList = license.GetVendorsList(server.Description, null, true);
                serversVendors.Add(new LicenseServerVendors { Server = server, VendorsList = vendorsList});
                if (server.LMHosts != null && server.LMHosts.Count > 0)
                {
                    foreach (var host in server.LMHosts)
                    {
                        if (!hostsLst.ContainsKey(host.Hostname))
                        {
                            hostsLst.Add(host.Hostname, hostCounter);
                            hostCounter++;
                        }
                    }
                }
            }

            UserRepository userRepository = new UserRepository(analyzer.CustomerName);

            var counts = new List<PeriodCounter>();
            DateTime startMonth, endMonth, tmpTime;
            
            // The session is used only for the unique-user queries and is disposed once all three
            // periods are counted.
            using (ISession session = SessionProducer.Instance.OpenSession(analyzer.CustomerName, true))
            {
                // Builds the first window in the requester's time zone. If today is the 15th,
                // endMonth becomes 23:59:59 on the 15th. One month back gives 23:59:59 on the 15th
                // of the previous month, plus a day gives the 16th, and Date truncates it to
                // midnight. The window is therefore the 16th of last month through the end of
                // today.
                tmpTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, analyzer.ReqHeader.TimeZoneData);
                tmpTime = tmpTime.Date;
                tmpTime = tmpTime.AddDays(1);
                endMonth = tmpTime.AddSeconds(-1);
                tmpTime = endMonth.AddMonths(-1);
                tmpTime = tmpTime.AddDays(1);
                startMonth = tmpTime.Date;

                // Three consecutive windows are counted, newest first.
                for (int index = 0; index < 3; index++)
                {
                    // The bounds are converted to UTC from the requester's zone used to build them.
                    var start = TimeZoneInfo.ConvertTimeToUtc(startMonth, analyzer.ReqHeader.TimeZoneData);
                    var end = TimeZoneInfo.ConvertTimeToUtc(endMonth, analyzer.ReqHeader.TimeZoneData);
                    int numberOfUniqueUsers = userRepository.GetNumberOfUniqueUsers(start, end, session);
                    // The stored bounds stay in local time, so the report shows the requester's
                    // dates while only the query uses the UTC conversions.
                    counts.Add(new PeriodCounter { Count = numberOfUniqueUsers, StartTime = startMonth, EndTime = endMonth });
                    
                    _logger.DebugFormatEx($"Number of unique users between: {startMonth} and {endMonth} is {numberOfUniqueUsers}");

                    // Both bounds move back one month with AddMonths, which clamps the day to the
                    // target month's length. For example, a bound on the 31st moved into a 30-day
                    // month lands on the 30th.
                    endMonth = endMonth.AddMonths(-1);
                    startMonth = startMonth.AddMonths(-1);

                }
            }

            List<PeriodCounter> activeAgentUsersCounts = null;

                #region Alway send just this month
                // Only one period is produced here. It starts ActiveUserPeriod before today and
                // ends at 23:59:59 today in the requester's zone.
                activeAgentUsersCounts = new List<PeriodCounter>();
                tmpTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, analyzer.ReqHeader.TimeZoneData);
                tmpTime = tmpTime.Date;
                tmpTime = tmpTime.AddDays(1);
                endMonth = tmpTime.AddSeconds(-1);
                var cDate = DateTime.Today;
                startMonth = cDate.Subtract(ActiveAgentUserService.ActiveUserPeriod);

                var aaur = new ActiveAgentUsersRepository(analyzer.CustomerName);
                // The count comes from the same ActiveUserPeriod span used for startMonth, so the
                // label and the query cover the same length of time.
                var nAgents = aaur.NoOfActiveAgents(ActiveAgentUserService.ActiveUserPeriod);
                activeAgentUsersCounts.Add(new PeriodCounter { Count = nAgents, StartTime = startMonth, EndTime = endMonth });
                #endregion

            string asFileName = "";
            // The file name returned through the out parameter is not used further here. Only the
            // stream is uploaded, and the upload result, cast to string, becomes the response
            // text.
            MemoryStream ms = BuildAuditPDF(vendorList, serversVendors, hostsLst, counts, activeAgentUsersCounts, out asFileName, analyzer.CustomerName);
            response.ResponseString = (string)UploadToFileFetchingDownloadDirectory(analyzer, ms, MessageTypes.XMLAuditReport, "pdf");
            return response;
        }

        private static MemoryStream BuildAuditPDF(IList<string> vendors, List<LicenseServerVendors> serversDetails, Dictionary<string, int> globalHosts,
                                            List<PeriodCounter> counts, List<PeriodCounter> activeAgentUsersCounts, out string asFileName, string custName)
        {
            List<AuditReportPort> ports = new List<AuditReportPort>();
            if (serversDetails != null)
            {
                foreach (var det in serversDetails)
                {
                    // Since uses a fixed dd/MM/yyyy invariant format. Status is Enabled only when
                    // the Enabled char is '1', and any other value reads Disabled.
                    AuditReportPort port = new AuditReportPort
                    {
                        Description = det.Server.Description,
                        LmType = det.Server.LmType,
                        Since = det.Server.InsertDateUTC.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                        Status = det.Server.Enabled == '1' ? "Enabled" : "Disabled"
                    };
                    // GetHostPort always returns text containing a comma. A server with no hosts
                    // yields "No Hosts," and splits into Host "No Hosts" and an empty Port.
                    // Otherwise the first host's name and port are used.
                    string[] toks = GetHostPort(det).Split(',');
                    port.Host = toks[0];
                    port.Port = toks[1];
                    port.Vendors = GetVendorsList(det);
                    ports.Add(port);
                }
            }

            List<string> usage = new List<string>();

            if (counts != null)
            {
                foreach (var val in counts)
                {
                    // Each usage row is "start,end,count", for example "16/01/2024,15/02/2024,42"
                    // for 42 users.
                    var str = val.StartTime.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + "," +
                              val.EndTime.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + "," + val.Count;
                    usage.Add(str);
                }
            }

            // This stays null when the active-agent feature is not licensed, so the printer
            // receives no rows for that section.
            List<string> activeAgentUsage = null;
            bool isActiveAgentLicensed = BravaTiaLicensingManager.Instance(custName).IsActiveAgentLicensed;
            if (isActiveAgentLicensed)
            {
                activeAgentUsage = new List<string>();
                if (counts != null)
                {
                    foreach (var val in activeAgentUsersCounts)
                    {
                        var str = val.StartTime.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + "," +
                                  val.EndTime.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + "," + val.Count;
                        activeAgentUsage.Add(str);
                    }
                }
            } 

            List<string> featureAvailability = new List<string>();
            BravaTiaLicensingManager licManager = BravaTiaLicensingManager.Instance(custName);
            List<EffectiveLicenseFeature> features = licManager.GetFeatureAvailability();
            var licenseType = licManager.BravaTiaLicenseType;
            var licenseExpiration = licManager.BravaTiaLicExpirationDate;
            var lmDetails = licManager.GetLicenseManagerDetails();
            // All license details go into one row of "Label: value" parts joined by commas, added
            // before the feature rows. An expiration year of 9999 is shown as Permanent instead of
            // a date.
            string lmInfo = "License Product: " + (licManager.BravaTiaLicensingProduct == BravaTiaLicensingProduct.BravaTia_OPTIONS_FILE ? "BravaTia Options File" : "BravaTia Server") +
                    ",License Type: " + licManager.BravaTiaLicenseType.ToString() +
                    ",Version: " + licManager.Version +
                    ",Expiration: " + ((licManager.BravaTiaLicExpirationDate.Year != 9999) ? licManager.BravaTiaLicExpirationDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : "Permanent") +
                    ",Machine Name: " + lmDetails.ServerName +
                    ",MAC Address: " + lmDetails.MacAddress +
                    ",Master ID: " + licManager.MasterId;
            featureAvailability.Add(lmInfo);

            foreach (var feature in features)
            {
                // Each feature row is "name,version,quantity".
                string str = feature.FeatureName + "," + feature.Version + "," + feature.Quantity;
                featureAvailability.Add(str);
            }
            // The name has the form Audit-<machine name>-<MAC address>, taken from the license
            // manager details.
            asFileName = "Audit" + "-" + lmDetails.ServerName + "-" + lmDetails.MacAddress;

            return PDFPrintUtils.PrintAuditReport(vendors, ports, usage, activeAgentUsage, featureAvailability, asFileName);
        }

        #endregion

        #region Support SummaryReport

        internal static BaseResponse GetSupportSummaryReportRequest(SoapAnalyzer analyzer)
        {
            List<string> versions = new List<string>();
            // Fills the list with three "label,value" rows read from log4net global properties.
            GetVersionsList(versions);

            IList<Broker> brkList = null;
            BrokerRepository br = new BrokerRepository(analyzer.CustomerName);
            // The broker list is filled through the ref parameter rather than returned.
            br.GetBrokerList(ref brkList);

            RouterRepository rtr = new RouterRepository(analyzer.CustomerName);
            var rtrLst = rtr.GetAllRouters();

            List<string> listStr = GetConfigListStr(analyzer);

            ConfigLdapSyncDefRepository ldp = new ConfigLdapSyncDefRepository(analyzer.CustomerName);
            var ldapLst = ldp.GetAll();

            // CreatePortFileList must run first because BuildSupportPDF reads each server's
            // LMHosts and each host's FilesForDownload from the objects it returns.
            MemoryStream ms = BuildSupportPDF(CreatePortFileList(analyzer.CustomerName), versions, brkList,
                rtrLst, listStr, ldapLst, analyzer.CustomerName);

            return (BaseResponse)UploadToFileFetchingDownloadDirectory(analyzer, ms, MessageTypes.SupportReport, "pdf");
        }

        private static IList<LicenseServer> CreatePortFileList(string CustomerName)
        {
            LicenseServerRepository rep = new LicenseServerRepository(CustomerName);
            var servers = rep.GetConfigServers(false);
            LmFilesForDownloadRepository fdRepo = new LmFilesForDownloadRepository(CustomerName);
            // Ports are loaded for the whole server list before each host's download files are
            // fetched, since the inner loop walks LMHosts.
            rep.GetAllServersPorts(servers);
            foreach (var srv in servers)
            {
                foreach (var host in srv.LMHosts)
                {
                    // The shared download-file repository is passed in for every host rather than
                    // created per host.
                    rep.GetHostDnldFiles(host, fdRepo);
                }
            }

            return servers;
        }

        private static MemoryStream BuildSupportPDF(IList<LicenseServer> serversList, List<string> versions,
            IList<Broker> brokersList, IList<Router> routersList, List<string> cnfListStr, IList<ConfigLdapSyncDef> cnfLdapList,
            string custName)
        {
            List<string> brokers = new List<string>();
            List<string> routers = new List<string>();
            List<string> cnfLdap = new List<string>();
            var servers = new List<SupportReportServer>();
            var serverFiles = new List<string>();
            var positions = new List<string>();
            // One SupportReportServer is built per license server, and one file row is added per
            // downloadable file of each host.
            foreach(var det in serversList)
            {
                SupportReportServer server = new SupportReportServer
                {
                    Description = det.Description,
                    LmType = det.LmType,
                    TimeZone = det.TimeZone,
                    IsTriad = det.IsTriad.ToString(),
                    ServerSideSampling = det.ServerSideSampling,
                    HasLicenseFile = det.HasLicenseFile,
                    ShowAllocations = det.ShowAllocations,
                    VendorName = det.VendorName
                };
                string ports = string.Empty;
                foreach (var host in det.LMHosts)
                {
                    // Hosts are joined as "port@host" with "+ " between them. Hosts 27000@a and
                    // 27001@b give "27000@a+ 27001@b".
                    if (string.IsNullOrEmpty(ports)) ports = string.Format("{0}@{1}", host.Port.ToString(), host.Hostname);
                    else ports = ports + "+ " + string.Format("{0}@{1}", host.Port.ToString(), host.Hostname);

                    foreach (var file in host.FilesForDownload)
                    {
                        // Each file row is "description,port,file name,path on host", so the
                        // server description repeats on every file of that server.
                        string ss = det.Description+","+host.Port+","+file.FileName +","+file.PathOnHost;
                        serverFiles.Add(ss);
                    }
                }

                server.Ports = ports;
                servers.Add(server);
            }

            foreach (var det in brokersList)
            {
                // The broker row order here must match the columns PrintSupportReport expects; the
                // same applies to the router and LDAP rows.
                string port = det.Hostname + "," + det.Ip + "," + det.LocalTime + "," +
                    det.TimeZone + "," + det.InstallationPath + "," + det.BrokerVersion + "," + det.JavaVersion + "," + det.State;
                brokers.Add(port);
            }

            foreach (var det in routersList)
            {
                string rdetails = det.Hostname + "," + det.IP + "," + det.Enabled.ToString() + "," + det.ConfiguredDate + "," +
                    det.RouterVersion + "," + det.ActivityLogInterval + "," + det.KeepAliveInterval + "," +
                    det.StatisticsInterval + "," + det.ID + "," + det.Description;
                routers.Add(rdetails);
            }

            foreach (var det in cnfLdapList)
            {
                string ldapcnf = det.Name + "," + det.SyncInterval + "," + det.Enabled + "," + det.CreatedUtc
                            + "," + det.RecentSyncUtc;
                cnfLdap.Add(ldapcnf);
            }

            // Private bytes of this process are divided by 1024 twice to get MB. For example,
            // 524288000 bytes prints as 500.0 MB. The empty middle field keeps the three-column
            // "label,,value" shape.
            double total = Process.GetCurrentProcess().PrivateMemorySize64 / 1024d / 1024d;
            string mem = string.Format("BravaTia Server Memory Usage,,{0:F1} MB", total);
            positions.Add(mem);

            var computerInfo = new ComputerInfo();
            // TotalPhysicalMemory is an unsigned byte count, cast to double before the same MB
            // conversion.
            double amountOfRAM = (double)computerInfo.TotalPhysicalMemory / 1024d / 1024d;
            mem = string.Format("Physical RAM,,{0:F1} MB", amountOfRAM);
            positions.Add(mem);

            BravaTiaLicensingManager lic = BravaTiaLicensingManager.Instance(custName);
            var lmDetails = lic.GetLicenseManagerDetails();
            // This name follows the audit pattern but with a Support prefix, and it is passed only
            // to the printer.
            string asFileName = "Support" + "-" + lmDetails.ServerName + "-" + lmDetails.MacAddress;
            return PDFPrintUtils.PrintSupportReport(servers, serverFiles, versions, brokers, routers, cnfListStr, cnfLdap, positions, asFileName);
        }

        private static List<string> GetConfigListStr(IAnalyzer analyzer)
        {
            if (analyzer == null)
            {
                throw new ArgumentNullException(nameof(analyzer));
            }

            var configService = GetConfigService(analyzer);

            List<string> list = new List<string>();

            // The local function captures configService and list, so each call appends one
            // "name,value" row. The rows come out in the fixed order of the six calls below.
            void AddToList(string name)
            {
                var cfg = configService.GetConfig(name);
                list.Add(cfg.ConfigName + "," + cfg.ConfigVal);
            }

            AddToList("use_acl");
            AddToList("router_service_port");
            AddToList("api_service_port");
            AddToList("ui_listener_port");
            AddToList("agent_listener_port");
            AddToList("logging_listener_port");

            return list;
        }

        private static void GetVersionsList(List<string> versions)
        {
            // The log4net GlobalContext properties are concatenated as they are. A property that
            // was never set contributes an empty string to the row.
            string versionPath = (GlobalContext.Properties["DBType"] + " DB," + GlobalContext.Properties["DBVersion"]);
            versions.Add(versionPath);

            versionPath = ("JALDEREN Server," + GlobalContext.Properties["Version"]);
            versions.Add(versionPath);

            versionPath = ("Operating System," + GlobalContext.Properties["OsVersion"]);
            versions.Add(versionPath);
        }

        private static string GetHostPort(LicenseServerVendors det)
        {
            // The trailing comma keeps the split in BuildAuditPDF at two fields when there are no
            // hosts.
            string port = "No Hosts,";
            // Only the first host is reported, even when a server has several.
            if (det != null && det.Server.LMHosts != null && det.Server.LMHosts.Count > 0)
            {
                port = det.Server.LMHosts[0].Hostname + "," + det.Server.LMHosts[0].Port;
            }
            return port;
        }

        private static string GetVendorsList(LicenseServerVendors det)
        {
            // Every name is prefixed with "+" and the first character is cut off at the end.
            // Vendors A and B build "+A+B" and return "A+B", while no vendors returns "No
            // vendors".
            string vendorsStr = "+No vendors";
            if (det.VendorsList != null && det.VendorsList.Count > 0)
            {
                vendorsStr = "";
                foreach (var v in det.VendorsList)
                {
                    vendorsStr = vendorsStr + "+" + v.Vendor;
                }
            }
            return vendorsStr.Substring(1);
        }

        #endregion

        internal static string GetAuditUserDetailsReportRequest(XmlAnalyzer analyzer, List<int> deniedServersIds)
        {
            // The error message is the result whenever the repository returns null; otherwise it
            // is replaced by the built report.
            string response = XMLBuilder.BuildErrorMessage("Failed to generate User Details Audit report");
            bool isCsv = analyzer.ReqHeader.XslFormat == CsvFormat;

            LicenseAuditRequest licenseAuditRequest = analyzer.GetLicenseAuditRequest();
            if (isCsv)
            {
                // For CSV output both paging fields are set to -1 before the query, replacing
                // whatever paging the request carried.
                licenseAuditRequest.Paging.StartRecord = -1;
                licenseAuditRequest.Paging.NumOfRecord = -1;
            }
            var count = -1;
            LicenseInUseRepository licenseInUseRepository = new LicenseInUseRepository(analyzer.CustomerName);
            // Count is filled by the repository and passed to the builder together with the rows.
            var userDetailsAudit = licenseInUseRepository.GenerateAuditUserDetailsReport(licenseAuditRequest, out count, deniedServersIds);
            if (userDetailsAudit != null)
            {
                response = XMLBuilder.BuildUserDetailsAuditReport(userDetailsAudit, count, isCsv, analyzer.ReqHeader);
            }
            // Both the success and the error XML go through Transform with the user-details
            // message type.
            return Transform(response, MessageTypes.XMLUserDetailsAudit, analyzer);
        }

        internal static string ProcessLmHostnameListRequest(XmlAnalyzer analyzer, List<int> denSrvsIds)
        {
            var retVal = "";
            // Any exception from the repository or builder is logged and turned into an error
            // message, so the caller always gets a string back.
            try
            {
                LicenseServerRepository repository = new LicenseServerRepository(analyzer.CustomerName);
                // Servers whose ids are in denSrvsIds are passed to the repository together with
                // the false flag.
                retVal = XMLBuilder.BuildLmHostnamesList(repository.GetHostNames(false, denSrvsIds));
            }
            catch (Exception exp)
            {
                _logger.Error("Could not get license managers hostnames", exp);
                retVal = XMLBuilder.BuildErrorMessage("Could not get license managers hostnames");
            }
            return retVal;
        }
    }
} // end of namespace BravaTia.Server
