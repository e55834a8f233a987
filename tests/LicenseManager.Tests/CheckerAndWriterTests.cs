/*
 * Checks two things. The licence file checker reports an install directory without a licence file
 * as unlicensed, and the feature and vendor-defined line writers keep their exact text layout. The
 * first test points the registry's install directory at a temporary folder and removes that value
 * again afterwards. The second test matches each written line against a regular expression in
 * which only the key is left open.
 */
using System;
using System.IO;
using BravaTia.LicenseManager.Creator.Domain;
using BravaTia.LicenseManager.Enums;
using LicenseFileChecker;
using Microsoft.Win32;
using Xunit;

namespace LicenseManager.Tests
{
    public class CheckerAndWriterTests
    {
        [Fact]
        public void LFHandler_NoLicFileInInstallDir_IsUnlicensed()
        {
            // A fresh folder under the temp path, so no earlier run can leave a licence file
            // behind.
            string installDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lfc-" + Guid.NewGuid())).FullName;
            // The License subfolder exists but holds only a text file, so the checker finds the
            // folder and no licence in it.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(installDir, "License")).FullName, "readme.txt"), "no licence");
            // Mono keeps HKLM under /etc/mono/registry.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BravaTia\BravaTia Server"))
            {
                // The checker finds the install directory through this value. The finally block
                // deletes the value even when the assertion fails, so later runs don't read a
                // stale path.
                key.SetValue("InstallDir", installDir);
                try { Assert.Equal(LicenseStatus.Unlicensed, LFHandler.GetLicenseStatus()); }
                finally { key.DeleteValue("InstallDir"); }
            }
        }

        // "TEST" is no NIC's address, so the keys written here can never verify.
        [Fact]
        public void Writers_KeepTheirLineFormat()
        {
            // Quantity -1 and DateTime.MaxValue are the inputs that the regex below expects to be
            // written as quantity="permanent" and exp=permanent. The issuing date comes out as
            // yyyy-MM-dd.
            var feature = new NewLicenseFeature { Name = "USER", VendorName = "BravaTia", Quantity = -1, ExpirationDate = DateTime.MaxValue,
                Policy = BravaTia.LicenseManager.Shared.Enums.FeaturePolicies.increment, IssuingDate = new DateTime(2020, 1, 2), Remarks = "r" };
            // value="" is expected even though no Value is set. The key is anything without a
            // quote, because no fixed key is asserted.
            Assert.Matches("^FEATURE name=USER vendor=BravaTia value=\"\" quantity=\"permanent\" exp=permanent policy=increment date_issued=2020-01-02 remark=\"r\" key=\"[^\"]+\"$",
                feature.GetFeatureLine("TEST"));

            // A concrete expiration date, so here exp is written as a date (2030-05-06) and not as
            // permanent.
            var vendor = new NewVendorDefined { Name = "LICENSE_TYPE", VendorName = "BravaTia", Value = "Term", ExpirationDate = new DateTime(2030, 5, 6), IssuingDate = new DateTime(2020, 1, 2) };
            Assert.Matches("^VENDOR_DEFINED vendor=BravaTia name=LICENSE_TYPE value=\"Term\" exp=2030-05-06 date_issued=2020-01-02 key=\"[^\"]+\"$",
                vendor.GetVendorDefinedLine("TEST"));
        }
    }
}
