/*
 * Records a Closure row describing how an agent-monitored process ended. UpdateClosingStatistics
 * fills the record from the process itself, derives the server name and product list only when the
 * process has products, and may rewrite the reason for normal shutdowns on token-enabled servers.
 * It then always saves the record through a ClosureRepository scoped to CustomerName.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using SeltaNo.Shared;
using SeltaNo.Shared.LicenseServerPlugin;
using System;
using System.Linq;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL;

namespace BravaTia.Server.Logic
{
    public class AgentProcessesHandler
    {
        /// <summary>
        /// Scopes every repository created here and selects this customer's entry in
        /// CustomerMapper.Map.
        /// </summary>
        public string CustomerName { get; }

        public AgentProcessesHandler(string customerName)
        {
            this.CustomerName = customerName;
        }

        internal void UpdateClosingStatistics(AgentProcess process, ShutdownReasons reason, string documentPath, DateTime? exitTime)
        {
            // When no exit time is given, the last heartbeat is used as the closing time.
            var closure = new Closure
            {
                Reason = reason.Description(),
                Vendor = process.Vendor,
                ClosingTimeUTC = exitTime ?? process.LastHeartbeatUTC,
                ProcessID = process.ProcessID,
                ProcessName = process.ProcessName,
                ClosingUser = process.ProcessUser.ToUser(),
                Workstation = process.Workstation,
                DocumentName = documentPath
            };

            if (!process.Products.IsNullOrEmpty())
            {
                string serverName;
                // When the first product sits on an AppManager-type server, a product from another
                // server type is preferred for the name; for products on [AppManager, other], the
                // second product's server description is used.
                if (process.Products[0]?.ParentLicense?.ParentServerHeader?.ParentServerLmType == LMPluginsManager.LicenseServerTypeAppManager)
                {
                    if (process.Products.Any(x => x?.ParentLicense?.ParentServerHeader?.ParentServerLmType != LMPluginsManager.LicenseServerTypeAppManager))
                        serverName = process.Products.FirstOrDefault(x => x?.ParentLicense?.ParentServerHeader?.ParentServerLmType != LMPluginsManager.LicenseServerTypeAppManager)?.ParentLicense?.ParentServerHeader?.ParentServerDescription;
                    else
                        serverName = process.Products[0]?.ParentLicense?.ParentServerHeader?.ParentServerDescription;
                }
                else
                {
                    serverName = process.Products[0]?.ParentLicense?.ParentServerHeader?.ParentServerDescription;
                }
                var featuresHeaders = process.Products.Select(p =>
                   p.ParentLicense
                ).ToList();

                string productsNames = null;
                // Only adskflex products get display names from the license repository; all others
                // use their parent license names directly, joined as "A, B".
                if (closure.Vendor == "adskflex")
                {
                    var productsRepository = new LicenseRepository(CustomerName);
                    var productsDecriptions = productsRepository.GetFeaturesDescriptions(featuresHeaders, closure.Vendor);
                    if (!productsDecriptions.IsNullOrEmpty())
                    {
                        productsNames = string.Join(", ", productsDecriptions.Select(d => d.Name));
                    }
                }
                else
                {
                    productsNames = string.Join(", ", featuresHeaders.Select(f => f.Name));
                }

                closure.ProductsList = productsNames;
                closure.ServerName = serverName;

                // A normal shutdown on a token-enabled server is stored with the License reason
                // instead, and the closure takes the token feature's family when that family is
                // assigned.
                if (reason == ShutdownReasons.Normal)
                {
                    var serverId = process.Products[0]?.ParentLicense?.ParentServerHeader?.ID;
                    if (serverId != null)
                    {
                        var lmproxy = CustomerMapper.Map[CustomerName].LmsSupervisor
                            .GetLMHandlerByLicenseServerID(serverId.Value);
                        if (lmproxy?.ConfigServer.IsTokenEnabled.IsTrue() == true)
                        {
                            closure.Reason = ShutdownReasons.License.Description();

                            var tokenFlexRepository = new TokenFlexRepository(CustomerName);
                            // Blocks the calling thread until the async lookup finishes; the first
                            // product's license vendor and name identify the feature.
                            var feature = tokenFlexRepository.GetFeatureByName(process.Products[0].ParentLicense.Vendor, process.Products[0].ParentLicense.Name).GetAwaiter().GetResult();
                            if (feature != null && feature.Family.IsUnassigned.IsFalse())
                            {
                                closure.Family = feature.Family;
                            }
                        }
                    }
                }
            }
            // Reached also when there are no products, so such a closure is saved without server
            // name or product list.
            var closureRepository = new ClosureRepository(CustomerName);
            closureRepository.Add(closure);
        }
    }
}
