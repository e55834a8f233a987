/*
 * Runs each cloud plugin type against a canned vendor account through CloudHost.Sample and checks
 * the analysis that results. Each test passes a vendor key, the plugin type, and a state file name
 * or inline JSON, and can override the password or a plugin option. The returned run exposes the
 * executer's output, the analysis and the state text afterwards. The success tests check parsed
 * features, quantities, users, licence types and expiry. The wrong-password theory checks that the
 * vendor's failure text is passed through unchanged, and the empty-account theory checks that an
 * account without features still reports OK.
 */
using System;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public.Enums;
using Xunit;

namespace PluginsCloud.Tests
{
    public class CloudPluginsTests
    {
        /// <summary>
        /// Joins the user names of the feature's active licences, sorted, so assertions do not
        /// depend on the order the plugin returns them. Unlike Host.Users in the tools tests, it
        /// leaves out the workstation. A feature with no active licences yields an empty string.
        /// </summary>
        static string Users(ILicenseManagerFeature f) => string.Join(",", f.ActiveLicenses.Select(l => l.LicenseUser.UserName).OrderBy(u => u));

        [Fact]
        public void AutodeskCloud_LogsIn_ReadsPoolsSubscriptionsAndUsers()
        {
            var run = CloudHost.Sample("autodesk", "AutodeskCloud", "autodesk.json");

            // The executer's output must be OK before the analysis status is checked.
            Assert.Equal(OutputStateKey.OK, run.Output.Result.Key);
            Assert.Equal(LicenseManagerStatus.OK, run.Analysis.Header.Status);
            var acd = run.Analysis.Features.Single(f => f.Name == "ACDLT");
            // Compares a tuple, so a single assertion reports every mismatched field together:
            // quantity 5, two in use, both users and the single-user licence type.
            Assert.Equal((5, 2, "Ann Lee,Bob Stone", LicenseTypes.SingleUserAccess), (acd.Quantity, acd.NumberOfLicensesInUse, Users(acd), acd.LicenseType));
            Assert.Equal(new DateTime(2025, 2, 28, 23, 59, 59, DateTimeKind.Utc), acd.ExpirationDates.Single().ExpirationDate);
            var rvt = run.Analysis.Features.Single(f => f.Name == "RVT");
            Assert.Equal((2, 1, "Ann Lee", LicenseTypes.Token), (rvt.Quantity, rvt.NumberOfLicensesInUse, Users(rvt), rvt.LicenseType));
            // This token-type feature has a null expiration list rather than an empty one, so
            // Assert.Null is the check.
            Assert.Null(rvt.ExpirationDates);
        }

        [Fact]
        public void AutodeskCloud_LegacyContracts_BecomeFeaturesWithTheirUsers()
        {
            var run = CloudHost.Sample("autodesk", "AutodeskCloud", "autodesk-legacy.json");

            // Single() also asserts that the legacy sample yields exactly one feature.
            var acd = run.Analysis.Features.Single();
            Assert.Equal(LicenseManagerStatus.OK, run.Analysis.Header.Status);
            // The legacy contract puts its number in AdditionalKey and maps to the Network licence
            // type.
            Assert.Equal(("ACD", "AutoCAD", "110000123", 3, 1, "Dan Old", LicenseTypes.Network),
                (acd.Name, acd.ProductName, acd.AdditionalKey, acd.Quantity, acd.NumberOfLicensesInUse, Users(acd), acd.LicenseType));
            Assert.Equal(new DateTime(2020, 12, 31, 23, 59, 59, DateTimeKind.Utc), acd.ExpirationDates.Single().ExpirationDate);
        }

        [Theory]
        [InlineData('0', "ann", "")]      // sessions: only open sessions are in use
        [InlineData('1', "ann,bob", "bob")] // allocations: every assigned user holds one
        public void ArcGISOnline_ReadsPurchasesEntitlementsAndSessions(char showAllocations, string advUsers, string analystUsers)
        {
            // showAllocations is handed to the plugin as a char option, '0' or '1', as the
            // InlineData rows pass it.
            var run = CloudHost.Sample("esri", "ArcGIS Online", "esri.json", showAllocations: showAllocations);

            Assert.Equal(LicenseManagerStatus.OK, run.Analysis.Header.Status);
            var adv = run.Analysis.Features.Single(f => f.Name == "desktopAdvN");
            var analyst = run.Analysis.Features.Single(f => f.Name == "3DAnalystN");
            // The in-use count is derived from the expected list: "ann" splits into 1 name and
            // "ann,bob" into 2. This works only because neither row expects zero users here, since
            // "".Split(',') still has length 1.
            Assert.Equal((5, advUsers.Split(',').Length, advUsers), (adv.Quantity, adv.NumberOfLicensesInUse, Users(adv)));
            // The second feature's users may be empty, in which case Users returns "" to match the
            // first row.
            Assert.Equal((2, analystUsers), (analyst.Quantity, Users(analyst)));
            Assert.Equal(new DateTime(2025, 12, 31, 23, 59, 59, DateTimeKind.Utc), adv.ExpirationDates.Single().ExpirationDate);
            // The workstation and session start are asserted only in session mode.
            if (showAllocations == '0')
                Assert.Equal(("WS-ANN", new DateTime(2024, 5, 1, 8, 0, 0)), (adv.ActiveLicenses[0].WorkstationName, adv.ActiveLicenses[0].LmStartTime));
        }

        [Fact]
        public void AdobeCloud_LogsIn_ReadsContractsProductsAndUsers()
        {
            var run = CloudHost.Sample("adobe", "AdobeCloud", "adobe.json");

            Assert.Equal(LicenseManagerStatus.OK, run.Analysis.Header.Status);
            var cc = run.Analysis.Features.Single(f => f.Name == "Creative Cloud All Apps");
            Assert.Equal((10, 2, "Ann Lee,Bob Stone", LicenseTypes.Named), (cc.Quantity, cc.NumberOfLicensesInUse, Users(cc), cc.LicenseType));
            Assert.Equal(new DateTime(2025, 5, 31, 23, 59, 59, DateTimeKind.Utc), cc.ExpirationDates.Single().ExpirationDate);
            var acrobat = run.Analysis.Features.Single(f => f.Name == "Acrobat Pro");
            Assert.Equal((3, 1, "Ann Lee"), (acrobat.Quantity, acrobat.NumberOfLicensesInUse, Users(acrobat)));
        }

        [Theory]
        [InlineData("autodesk", "AutodeskCloud", "autodesk.json", "Incorrect username or password.")]
        [InlineData("esri", "ArcGIS Online", "esri.json", "Unable to generate token. Invalid username or password.")]
        [InlineData("adobe", "AdobeCloud", "adobe.json", "Adobe login failed: Invalid username or password")]
        public void WrongPassword_FailsWithTheVendorsMessage(string vendor, string type, string state, string message)
        {
            // Only the password is overridden; the same state as the success tests is used, so the
            // failure comes from the login alone.
            var run = CloudHost.Sample(vendor, type, state, password: "wrong");

            Assert.Equal(OutputStateKey.FAILED_EXECUTE, run.Output.Result.Key);
            // The message must equal the vendor's own wording exactly, as given in each row.
            Assert.Equal(message, run.Output.Result.Message);
            // After a rejected login, the state text must not gain a logins entry.
            Assert.DoesNotContain("logins", run.State);
        }

        [Theory]
        [InlineData("autodesk", "AutodeskCloud", "{'users':[{'user':'admin@acme.com','password':'Secret1','firstName':'Ada','lastName':'Admin'}],'pools':[],'subscriptions':[]}")]
        [InlineData("esri", "ArcGIS Online", "{'users':[{'user':'gisadmin','password':'Secret1'}],'listings':[],'assignments':{},'sessions':[]}")]
        [InlineData("adobe", "AdobeCloud", "{'org':'O','users':[{'user':'admin@acme.com','password':'Secret1'}],'contracts':[],'products':[],'members':[]}")]
        public void EmptyAccount_IsOkWithoutFeatures(string vendor, string type, string state)
        {
            // The inline state uses single quotes for JSON strings and holds one admin user with
            // empty collections.
            var run = CloudHost.Sample(vendor, type, state);
            // An empty message shows that login and reads went through without error text, even
            // though nothing was found.
            Assert.Equal("", run.Output.Result.Message);

            Assert.Equal(LicenseManagerStatus.OK, run.Analysis.Header.Status);
            // No features, yet the status is still OK.
            Assert.Empty(run.Analysis.Features);
        }
    }
}
