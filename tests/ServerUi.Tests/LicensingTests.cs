/*
 * Checks the licensing manager of customer "none" before and after a licence file with invalid
 * keys is planted in its licence folder and reloaded; both times it must report no licence type,
 * no database licence and no UI operations. A log4net MemoryAppender on the root logger captures
 * the reload's events, so the test can require an error-level "Service aborted" entry. The finally
 * block restores the shared manager for later tests.
 */
using System.IO;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Licensing;
using log4net.Appender;
using Xunit;

namespace ServerUi.Tests
{
    // The server's own licence check (BravaTiaLicensingManager over 046) as the start ran it in the fixture: no key here
    // is valid, so the server is unlicensed with no licence file and stays so with a tampered one, and the log says why.
    [Collection("server")]
    public class LicensingTests : UiJobTest
    {
        public LicensingTests(ServerFixture server) : base(server) { }

        [Fact]
        public void NoLicenceAndTamperedLicence_LeaveTheServerUnlicensed()
        {
            var manager = BravaTiaLicensingManager.Instance("none");
            Assert.Equal(BravaTiaLicenseTypes.None, manager.BravaTiaLicenseType);
            Assert.False(manager.IsDBLicensed);
            Assert.Equal(LicensedUIOperations.None, manager.GetLicensedUIOperations());

            var log = new MemoryAppender();
            ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.AddAppender(log);
            // CreateDirectory also returns an existing folder, so the file lands wherever the
            // manager reads its licence files.
            string file = Path.Combine(Directory.CreateDirectory(manager.GetLicenseFilesDirectory()).FullName, "tampered.lic");
            File.WriteAllLines(file, new[] {
                "VENDOR_DEFINED name=LICENSE_TYPE version=99 vendor=BravaTia masterid=1 exp=permanent date_issued=2020-01-01 value=Enterprise key=\"AAAAAAAAAAA=\"",
                "FEATURE name=DB_MySQL version=99 vendor=BravaTia quantity=5 exp=permanent policy=increment date_issued=2020-01-01 key=\"AAAAAAAAAAB=\"" });
            try
            {
                // The reload has to come after the file is written; the manager is not expected to
                // see the file before this call.
                manager.ReloadLicenseFilesAndCheckLicensing();
                Assert.Equal(BravaTiaLicenseTypes.None, manager.BravaTiaLicenseType);
                Assert.False(manager.IsDBLicensed);
                Assert.Equal(LicensedUIOperations.None, manager.GetLicensedUIOperations());
                Assert.Contains(log.GetEvents(), e => e.Level >= log4net.Core.Level.Error && e.RenderedMessage.Contains("Service aborted"));
            }
            finally
            {
                ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.RemoveAppender(log);
                File.Delete(file);
                // Reloading with the file gone resets the shared manager's state for later tests
                // in the "server" collection.
                manager.ReloadLicenseFilesAndCheckLicensing();
            }
        }
    }
}
