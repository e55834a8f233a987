/*
 * Tests the configuration, feature-description and package jobs by calling RequestProcessor
 * directly and checking both the XML replies and the stored rows. Requests are built with the
 * UiJobTest helpers. Most calls pass no ACL (false and null); one test logs in a user without
 * rights and passes true with that session. Server.Sql answers as text, with columns separated by
 * tabs, and the tests trim it. A test that changes the live customer config restores the old
 * values in finally. AddFeature, FeatureList and Config are small helpers: they add a feature and
 * return its id, search the feature list, and pick a CONFIG element by name.
 */
using System.Linq;
using System.Xml;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.Server;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Shared.Enums;
using Xunit;

namespace ServerUi.Tests
{
    // The server configuration, feature descriptions and packages: the jobs UIListener.PerformRequest hands to
    // RequestProcessor after its licence gate, without ACL (session null, useACL false) unless a test says otherwise.
    [Collection("server")]
    public class ConfigurationTests : UiJobTest
    {
        /// <summary>
        /// The server fixture is passed to UiJobTest, which supplies Request, Xml, TypeOf, Unique,
        /// Customer and Server.
        /// </summary>
        public ConfigurationTests(ServerFixture server) : base(server) { }

        // GET_BASIC_CONFIG: the General/Plugin/Demo settings, the licence summary (here: the unlicensed server's port
        // count) and the logger file entry that lives only in the server's own config file.
        [Fact]
        public void GetBasicConfig_GivesGeneralSettingsAndTheLicenceSummary()
        {
            // ACL is off and there is no session.
            var reply = Xml(RequestProcessor.ProcessGetBasicConfig(Request("GET_BASIC_CONFIG_REQUEST"), false, null));

            // TypeOf reads the message type from the reply's XML text.
            Assert.Equal(MessageTypes.GetConfigMessages, TypeOf(reply.OuterXml));
            var licensing = (XmlElement)reply.SelectSingleNode("/ULM/LICENSING");
            // The expected port count is read from the licensing manager at run time, not fixed in
            // the test.
            Assert.Equal(BravaTiaLicensingManager.Instance(Customer).UsageInfo[BravaTiaFeatures.PORT].Quantity.ToString(), licensing.GetAttribute("Number_of_Ports"));
            Assert.Equal("false", licensing.GetAttribute("IsLightVersion"));
            // The test server's configured UI listener port.
            Assert.Equal("7014", Config(reply, "ui_listener_port").GetAttribute("value"));
            // The logger entry carries id -1, unlike the settings read from the database.
            Assert.Equal("-1", Config(reply, "logger_config_file").GetAttribute("id"));
            // Other categories (EmailSMS, FetchFile, ...) are not part of the basic configuration.
            Assert.Null(Config(reply, "email_server"));
            Assert.Null(Config(reply, "fetch_file_timeout"));
        }

        // GET_EXPORT_CONFIGURATION: every category, but no licence summary and no stored passwords.
        [Fact]
        public void ExportConfig_AllCategoriesWithoutLicensingAndPasswords()
        {
            // The export_request attribute marks the request as an export.
            var reply = Xml(RequestProcessor.ProcessGetExportConfig(
                Request("GET_EXPORT_CONFIGURATION_REQUEST", attributes: "export_request=\"true\""), false, null));

            Assert.Null(reply.SelectSingleNode("/ULM/LICENSING"));
            Assert.NotNull(Config(reply, "email_server"));
            Assert.NotNull(Config(reply, "fetch_file_timeout"));
            // The export carries every category, but no password setting.
            Assert.Null(Config(reply, "email_password"));
        }

        // UPDATE_ADVANCED_CONFIG: known settings are stored, an unknown one only if it is a plug-in setting; the
        // import-only lists (folders not to save) are left alone.
        [Fact]
        public void UpdateAdvancedConfig_StoresKnownAndPluginSettingsOnly_NotTheImportLists()
        {
            string unknown = Unique("no_such_setting_");
            string plugin = Unique("plugin_setting_");

            // The unknown setting is in category 0 and the plug-in setting in category 5. The
            // final false marks this as an advanced update, whereas the import tests pass true.
            var reply = RequestProcessor.ProcessUpdateConfig(Request("UPDATE_ADVANCED_CONFIG_REQUEST",
                "<CONFIG name=\"denial_usage_tolerance_interval\" type=\"System.Int32\" value=\"90\" category=\"0\"/>" +
                $"<CONFIG name=\"{unknown}\" type=\"System.String\" value=\"x\" category=\"0\"/>" +
                $"<CONFIG name=\"{plugin}\" type=\"System.String\" value=\"on\" category=\"5\"/>" +
                "<DONOTSAVECONFIG dirPath=\"/advanced/skip\"/>"), false, null, false);

            Assert.Equal(MessageTypes.LMCONFIGS_REPLY, TypeOf(reply));
            // Server.Sql returns the value as text, so numbers are compared as strings.
            Assert.Equal("90", Server.Sql("SELECT CONFIG_VAL FROM jalderen_config WHERE CONFIG_NAME='denial_usage_tolerance_interval'").Trim());
            // An empty answer means no row exists for the unknown setting.
            Assert.Equal("", Server.Sql($"SELECT CONFIG_VAL FROM jalderen_config WHERE CONFIG_NAME='{unknown}'").Trim());
            // The value and category come back separated by a tab: "on", then 5.
            Assert.Equal("on\t5", Server.Sql($"SELECT CONFIG_VAL, CONFIG_CATEGORY FROM jalderen_config WHERE CONFIG_NAME='{plugin}'").Trim());
            // The advanced update ignores DONOTSAVECONFIG, so no row exists.
            Assert.Equal("0", Server.Sql("SELECT COUNT(*) FROM jalderen_config_do_not_save WHERE DIR_PATH='/advanced/skip'").Trim());
        }

        // The configuration import (UPDATE_BRAVATIA_CONFIG) replaces the folders-not-to-save list; the export shows it.
        [Fact]
        public void ImportConfig_ReplacesTheDoNotSaveList()
        {
            string dir = "/import/" + Unique("d");

            // The final true marks this as an import.
            var reply = RequestProcessor.ProcessUpdateConfig(Request("UPDATE_BRAVATIA_CONFIG_REQUEST",
                $"<DONOTSAVECONFIG dirPath=\"{dir}\"/>"), false, null, true);

            Assert.Equal(MessageTypes.LMCONFIGS_REPLY, TypeOf(reply));
            // A single line equal to dir means the import removed every earlier entry.
            Assert.Equal(dir, Server.Sql("SELECT DIR_PATH FROM jalderen_config_do_not_save").Trim());
            var export = Xml(RequestProcessor.ProcessGetExportConfig(
                Request("GET_EXPORT_CONFIGURATION_REQUEST", attributes: "export_request=\"true\""), false, null));
            Assert.Equal(dir, ((XmlElement)export.SelectSingleNode("/ULM/DONOTSAVECONFIG")).GetAttribute("dirPath"));
        }

        // A new licence server in the configuration counts against the licensed ports (BravaTiaLicensingManager's PORT
        // quantity, none on this unlicensed server): refused, nothing stored.
        [Fact]
        public void UpdateConfig_NewLicenceServerBeyondTheLicensedPorts_IsRefused()
        {
            string description = Unique("lm-new-");

            // The id -1 and an empty host id make this a new server.
            var reply = RequestProcessor.ProcessUpdateConfig(Request("UPDATE_BRAVATIA_CONFIG_REQUEST",
                $"<SERVERCONFIG id=\"-1\" description=\"{description}\" timezone=\"UTC\" enabled=\"1\" sampleRate=\"60\" is_triad=\"0\" " +
                "licensemanager=\"FLEXlm\" has_license_file=\"0\"><HOST id=\"\" hostname=\"newlm\" port=\"27000\"/></SERVERCONFIG>"), false, null, true);

            int licensed = BravaTiaLicensingManager.Instance(Customer).UsageInfo[BravaTiaFeatures.PORT].Quantity;
            // The pattern is anchored at the start, allows any server count and escapes the final
            // dot. The licensed count comes from the live licensing manager.
            Assert.Matches($"^The number of servers: \\d+ is exceeding the licensed number of {licensed}\\.", Xml(reply).SelectSingleNode("/ULM/MESSAGE").InnerText);
            // The refused server left no row behind.
            Assert.Equal("0", Server.Sql($"SELECT COUNT(*) FROM jalderen_license_servers WHERE DESCRIPTION='{description}'").Trim());
        }

        // With ACL on, reading or changing the configuration needs the configuration_form_read/update rights.
        [Fact]
        public void Config_WithAcl_UserWithoutTheRight_GetsNoPermissionAndNothingChanges()
        {
            // A logged-in user without configuration rights; the read and update below pass true
            // and this session.
            var session = RolesTests.Login(Unique("nocfg"));
            // The stored value is captured so the test can show that the refused update left it
            // untouched.
            string before = Server.Sql("SELECT CONFIG_VAL FROM jalderen_config WHERE CONFIG_NAME='fetch_file_url'").Trim();

            var read = RequestProcessor.ProcessGetBasicConfig(Request("GET_BASIC_CONFIG_REQUEST"), true, session);
            var update = RequestProcessor.ProcessUpdateConfig(Request("UPDATE_ADVANCED_CONFIG_REQUEST",
                "<CONFIG name=\"fetch_file_url\" type=\"System.String\" value=\"http://changed\" category=\"6\"/>"), true, session, false);

            Assert.Equal(MessageTypes.MSG_NO_PERMISSION, TypeOf(read));
            Assert.Equal(MessageTypes.MSG_NO_PERMISSION, TypeOf(update));
            Assert.Equal(before, Server.Sql("SELECT CONFIG_VAL FROM jalderen_config WHERE CONFIG_NAME='fetch_file_url'").Trim());
        }

        // The admin API's default time zone (UpdateDefaultTimeZoneSettings): a new zone under an unchanged use-default
        // flag is stored, and answered as a change.
        [Fact]
        public void DefaultTimeZone_NewZoneUnderTheSameFlag_IsStored()
        {
            // The current flag and zone are saved, then set to true and Europe/Berlin, so the
            // request keeps the flag and changes only the zone.
            var config = CustomerMapper.Map[Customer].Config;
            string flag = config.Get(ConfigService.UseDefaultTimeZone), zone = config.Get(ConfigService.DefaultTimeZone);
            config.SetValue(ConfigService.UseDefaultTimeZone, true);
            config.SetValue(ConfigService.DefaultTimeZone, "Europe/Berlin");
            try
            {
                // The analyzer is built from the request with a null identity; MessageType is set
                // inside the request itself.
                var reply = (BravaTia.Server.Services.DataContracts.ResultResponse)RequestProcessor.UpdateDefaultTimeZoneSettings(new SoapAnalyzer(
                    new BravaTia.Server.Services.DataContracts.UpdateDefaultTimeZoneSettingRequest
                    { UseDefaultTimeZoneSetting = true, DefaultTimeZoneSetting = "Europe/Paris", MessageType = MessageTypes.UPDATE_DEFAULT_TIME_ZONE_SETTINGS_REQUEST }, null));

                // Status true means the call reported a change.
                Assert.True(reply.Status);
                Assert.Equal("Europe/Paris", Server.Sql("SELECT CONFIG_VAL FROM jalderen_config WHERE CONFIG_NAME='default_timezone'").Trim());
            }
            finally
            {
                config.SetValue(ConfigService.UseDefaultTimeZone, flag);
                config.SetValue(ConfigService.DefaultTimeZone, zone);
            }
        }

        [Fact]
        public void FeatureDescriptions_AddListUpdateDelete()
        {
            string feature = Unique("feat");
            // AddFeature returns the new row's id as text.
            string id = AddFeature(feature, "Drawing tool", "adskflex", false);

            var listed = FeatureList(feature);
            // The feature name is unique, so searching for it finds exactly one row.
            Assert.Equal("1", listed.SelectSingleNode("/ULM/TOTAL").InnerText);
            var row = (XmlElement)listed.SelectSingleNode("/ULM/FEATUREDESCRIPTION");
            Assert.Equal(id, row.GetAttribute("id"));
            Assert.Equal("Drawing tool", row.GetAttribute("description"));

            // The update sends only the id, description and package flag.
            var updated = RequestProcessor.ProcessUpdateFeatureDescription(Request("UPDATE_FEATURE_DESCRIPTION_REQUEST",
                $"<PARAM name=\"id\">{id}</PARAM><PARAM name=\"description\">CAD suite</PARAM><PARAM name=\"ispackage\">false</PARAM>"));
            Assert.Equal(MessageTypes.Success, TypeOf(updated));
            row = (XmlElement)FeatureList(feature).SelectSingleNode("/ULM/FEATUREDESCRIPTION");
            Assert.Equal("CAD suite", row.GetAttribute("description"));
            // The feature name and vendor survive an update that did not send them.
            Assert.Equal(feature, row.GetAttribute("feature"));
            Assert.Equal("adskflex", row.GetAttribute("vendor"));

            var deleted = RequestProcessor.ProcessDeleteFeatureDescription(Request("DELETE_FEATURE_DESCRIPTION_REQUEST", $"<ID>{id}</ID>"));
            Assert.Equal(MessageTypes.Success, TypeOf(deleted));
            // The deleted feature is no longer found by its search.
            Assert.Equal("0", FeatureList(feature).SelectSingleNode("/ULM/TOTAL").InnerText);
        }

        [Fact]
        public void FeatureDescriptions_MissingFieldOrUnknownId_GetTheErrorReply()
        {
            // The vendor parameter is missing, which is enough to get the generic ERROR reply.
            var noVendor = RequestProcessor.ProcessAddFeatureDescription(Request("ADD_FEATURE_DESCRIPTION_REQUEST",
                $"<PARAM name=\"feature\">{Unique("f")}</PARAM><PARAM name=\"description\">d</PARAM><PARAM name=\"ispackage\">false</PARAM>"));
            // 987654 is used as an id with no stored row.
            var unknown = RequestProcessor.ProcessDeleteFeatureDescription(Request("DELETE_FEATURE_DESCRIPTION_REQUEST", "<ID>987654</ID>"));

            Assert.Equal("ERROR", Xml(noVendor).SelectSingleNode("/ULM/MESSAGE").InnerText);
            Assert.Equal("Feature description not found", Xml(unknown).SelectSingleNode("/ULM/MESSAGE").InnerText);
        }

        // A package takes features as its components (never another package), lists them, and cannot be deleted while
        // it has any.
        [Fact]
        public void Packages_ComponentsListedAndDeleteOfAFullPackageRefused()
        {
            string package = AddFeature(Unique("suite"), "Design suite", "adskflex", true);
            string otherPackage = AddFeature(Unique("suite"), "Other suite", "adskflex", true);
            string component = AddFeature(Unique("acad"), "AutoCAD", "adskflex", false);

            // The package is given a plain feature and another package; only the plain feature is
            // kept.
            var updated = RequestProcessor.ProcessUpdateFeaturesPerPackage(Request("UPDATE_FEATURES_PER_PACKAGE_REQUEST",
                $"<PACKAGEID>{package}</PACKAGEID><ID>{component}</ID><ID>{otherPackage}</ID>"));
            Assert.Equal(MessageTypes.Success, TypeOf(updated));

            var members = Xml(RequestProcessor.ProcessGetFeaturesPerPackage(Request("GET_FEATURES_PER_PACKAGE_REQUEST",
                $"<PARAM name=\"packageid\">{package}</PARAM>"))).SelectNodes("/ULM/FEATUREDESCRIPTION").Cast<XmlElement>().Select(e => e.GetAttribute("id")).ToList();
            // The only member is the component.
            Assert.Equal(new[] { component }, members);
            var packages = Xml(RequestProcessor.ProcessGetPackagesList(Request("GET_PACKAGES_LIST_REQUEST")))
                .SelectNodes("/ULM/FEATUREDESCRIPTION").Cast<XmlElement>().Select(e => e.GetAttribute("id")).ToList();
            Assert.Contains(package, packages);
            Assert.Contains(otherPackage, packages);
            // The packages list holds both packages but not the plain feature.
            Assert.DoesNotContain(component, packages);

            // While the package still has a component, its delete is refused.
            var refused = RequestProcessor.ProcessDeleteFeatureDescription(Request("DELETE_FEATURE_DESCRIPTION_REQUEST", $"<ID>{package}</ID>"));
            Assert.Equal("Failed to remove feature. Feature is a package with components", Xml(refused).SelectSingleNode("/ULM/MESSAGE").InnerText);
            // The component must be deleted first; after that the package delete succeeds.
            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessDeleteFeatureDescription(Request("DELETE_FEATURE_DESCRIPTION_REQUEST", $"<ID>{component}</ID>"))));
            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessDeleteFeatureDescription(Request("DELETE_FEATURE_DESCRIPTION_REQUEST", $"<ID>{package}</ID>"))));
        }

        [Fact]
        public void Packages_UpdateWithoutComponentsOrUnknownPackage_IsRefused()
        {
            string package = AddFeature(Unique("suite"), "Design suite", "adskflex", true);

            // A package id with no component ids is refused.
            var empty = RequestProcessor.ProcessUpdateFeaturesPerPackage(Request("UPDATE_FEATURES_PER_PACKAGE_REQUEST", $"<PACKAGEID>{package}</PACKAGEID>"));
            // An unknown package id is refused with the same message.
            var unknown = RequestProcessor.ProcessUpdateFeaturesPerPackage(Request("UPDATE_FEATURES_PER_PACKAGE_REQUEST", "<PACKAGEID>987654</PACKAGEID><ID>1</ID>"));

            Assert.Equal("Cannot update package list features", Xml(empty).SelectSingleNode("/ULM/MESSAGE").InnerText);
            Assert.Equal("Cannot update package list features", Xml(unknown).SelectSingleNode("/ULM/MESSAGE").InnerText);
        }

        /// <summary>
        /// The name is inserted into the XPath unquoted-escaped, so it must not contain a quote.
        /// </summary>
        private static XmlElement Config(XmlDocument reply, string name)
            => (XmlElement)reply.SelectSingleNode($"/ULM/CONFIG[@name='{name}']");

        /// <summary>
        /// Returns the first page of up to 20 rows matching search; TOTAL in the reply counts every
        /// match.
        /// </summary>
        private static XmlDocument FeatureList(string search)
            => Xml(RequestProcessor.ProcessGetFeatureDescriptionList(Request("GET_FEATURE_DESCRIPTION_LIST_REQUEST",
                $"<PAGING start_record=\"0\" page_size=\"20\" search=\"{search}\"/>")));

        private static string AddFeature(string feature, string description, string vendor, bool isPackage)
        {
            var reply = Xml(RequestProcessor.ProcessAddFeatureDescription(Request("ADD_FEATURE_DESCRIPTION_REQUEST",
                $"<PARAM name=\"feature\">{feature}</PARAM><PARAM name=\"description\">{description}</PARAM>" +
                $"<PARAM name=\"vendor\">{vendor}</PARAM><PARAM name=\"ispackage\">{isPackage.ToString().ToLower()}</PARAM>")));
            // A successful add answers with the AddFeatureDescription message type.
            Assert.Equal(MessageTypes.AddFeatureDescription, TypeOf(reply.OuterXml));
            // The new row's id is read from the ID element of the reply.
            return reply.SelectSingleNode("/ULM/ID").InnerText.Trim();
        }
    }
}
