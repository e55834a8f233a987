using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using System.Globalization;
using BravaTia.Server;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Export;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Shared.Enums;
using Xunit;

namespace ServerUi.Tests
{
    // Exports of the UI protocol: what RequestProcessor writes into the download folder (fetch_file_download_path,
    // here a temp folder of this test class) and the link (fetch_file_url) it answers with. The CSV of a report comes
    // from its XSLT stylesheet (RequestProcessor.Transform); the audit summary is a PDF (GET_PNG_REPORT_REQUEST, which
    // UIListener hands to GetAuditSummaryReportRequest for format="pdf"). pdftotext/pdftoppm: Debian's poppler-utils.
    [Collection("server")]
    public class ExportTests : UiJobTest, IDisposable
    {
        private const string DownloadUrl = "http://127.0.0.1:8080/downloads/";
        private static readonly DateTime Day = new DateTime(2011, 8, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly string _downloads = Path.Combine(Path.GetTempPath(), "ui-export-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        private readonly string _oldPath, _oldUrl;

        public ExportTests(ServerFixture server) : base(server)
        {
            _oldPath = Config.Get("fetch_file_download_path");
            _oldUrl = Config.Get("fetch_file_url");
            Config.SetValue("fetch_file_download_path", _downloads);
            Config.SetValue("fetch_file_url", DownloadUrl);
        }

        public void Dispose()
        {
            Config.SetValue("fetch_file_download_path", _oldPath);
            Config.SetValue("fetch_file_url", _oldUrl);
            if (Directory.Exists(_downloads)) Directory.Delete(_downloads, true);
            StoredUsage.CloseFeatures(Server);
        }

        private static ConfigService Config => CustomerMapper.Map[Customer].Config;

        // The not-in-use report asked for as CSV: the file in the download folder holds the features, one line each.
        [Fact]
        public void LicenseNotInUse_CsvExport_WrittenToTheDownloadFolder()
        {
            var server = StoredUsage.AddServer(Unique("csv"));
            StoredUsage.AddFeature(server, "cad,pro", 4, Day);
            StoredUsage.AddFeature(server, "inv", 2, Day);

            var reply = RequestProcessor.ProcessLicenseNotInUseRequest(Request("LICENSE_NOT_IN_USE_REQUEST",
                $"<PARAMETERS><PARAM name=\"server\">{server.Description}</PARAM>" + ReportsTests.Period(Day, Day.AddDays(1)) + "</PARAMETERS>" + ReportsTests.Page,
                "format=\"csv\""), false, new List<int>());

            string[] lines = File.ReadAllLines(ExportedFile(reply));
            Assert.Equal("Feature,Version,Vendor,Server,License Type,Additional Key,Quantity", lines[0]);
            Assert.Equal(new[] { $"\"cad,pro\",\"1.0\",\"{StoredUsage.Vendor}\",\"{server.Description}\",\"Floating\",\"\",\"4\"",
                                 $"\"inv\",\"1.0\",\"{StoredUsage.Vendor}\",\"{server.Description}\",\"Floating\",\"\",\"2\"" },
                lines.Skip(1).OrderBy(l => l));
        }

        // A second report as CSV: the features list (PRODUCTS_LIST2, one server's features), read back from its file.
        [Fact]
        public void ProductsList_CsvExport_TwoFeaturesReadBack()
        {
            var server = StoredUsage.AddServer(Unique("csvp"));
            StoredUsage.AddFeature(server, "cad", 4, Day);
            StoredUsage.AddFeature(server, "inv", 2, Day);

            var reply = RequestProcessor.ProcessProductsListRequest2(Request("PRODUCTS_LIST2_REQUEST",
                $"<PARAM type=\"server\">{server.Description}</PARAM>", "format=\"csv\""), new List<int>());

            string[] lines = File.ReadAllLines(ExportedFile(reply));
            Assert.Equal("Server,Vendor,Name,Version,Product Name,License Type,Additional Key", lines[0]);
            Assert.Equal(new[] { $"\"{server.Description}\",\"{StoredUsage.Vendor}\",\"cad\",\"1.0\",\"cad - 1.0\",\"Floating\",\"\"",
                                 $"\"{server.Description}\",\"{StoredUsage.Vendor}\",\"inv\",\"1.0\",\"inv - 1.0\",\"Floating\",\"\"" },
                lines.Skip(1).OrderBy(l => l));
        }

        // Every CSV stylesheet is named by a message type as RequestProcessor.Transform spells it (MessageTypes.ToString),
        // loads, and begins its text with the header line.
        [Fact]
        public void CsvStylesheets_NamedByTheirMessageType_Transform()
        {
            const string Prefix = "BravaTia.Server.Xslt_files.", Suffix = ".csv.xsl";
            var assembly = typeof(RequestProcessor).Assembly;
            foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(Prefix) && n.EndsWith(Suffix)))
            {
                string type = name.Substring(Prefix.Length, name.Length - Prefix.Length - Suffix.Length);
                Assert.Equal(type, ((MessageTypes)Enum.Parse(typeof(MessageTypes), type)).ToString());
                var xslt = new XslCompiledTransform();
                xslt.Load(new XmlTextReader(assembly.GetManifestResourceStream(name)));
                var csv = new StringWriter();
                xslt.Transform(Xml("<ULM><MESSAGE type=\"x\"/></ULM>"), null, csv);
                Assert.Matches("^[^<\n]+\n", csv.ToString());
            }
        }

        // The audit summary PDF (GET_PNG_REPORT_REQUEST): RequestProcessor.GetAuditSummaryReportRequest reads the vendors,
        // the licence servers with their first host and port, and the unique users of the last months, prints them with
        // PDFPrintUtils.PrintAuditReport and exports the PDF with UploadToFileFetchingDownloadDirectory. Its last section
        // is the product licence itself (BravaTiaLicensingManager.GetFeatureAvailability/GetLicenseManagerDetails), which a
        // server without a licence cannot give: 046 answers "not properly initialized" and the job stops there (null
        // details). So the test reads the same data with the same repository calls, gives the licence section as the
        // unlicensed server knows it (type None, no features), and runs the job's PDF printer and export step.
        [Fact]
        public void AuditSummary_PdfHoldsServersVendorsAndUsers()
        {
            string vendor = Unique("vnd");
            var stored = StoredUsage.AddServer(Unique("audit"), Unique("h"), 27123);
            var feature = StoredUsage.AddFeature(stored, "audited", 3, DateTime.UtcNow.AddDays(-3), vendor: vendor);
            StoredUsage.AddSessions(feature, StoredUsage.Session(Unique("aud"), DateTime.UtcNow.AddHours(-3), DateTime.UtcNow.AddHours(-2)),
                StoredUsage.Session(Unique("aud"), DateTime.UtcNow.AddHours(-3), DateTime.UtcNow.AddHours(-1)));
            var analyzer = new XmlAnalyzer("<ULM><MESSAGE type=\"GET_PNG_REPORT_REQUEST\" format=\"pdf\" timezone=\"UTC\"/></ULM>", Customer, null);

            var licenses = new LicenseRepository(Customer);
            var ports = new LicenseServerRepository(Customer).GetConfigServers(false).Select(server => new AuditReportPort
            {
                Description = server.Description, LmType = server.LmType, Status = server.Enabled == '1' ? "Enabled" : "Disabled",
                Since = server.InsertDateUTC.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                Host = server.LMHosts.FirstOrDefault()?.Hostname ?? "No Hosts", Port = server.LMHosts.FirstOrDefault()?.Port.ToString() ?? "",
                Vendors = string.Join("+", licenses.GetVendorsList(server.Description, null, true).Select(v => v.Vendor)),
            }).ToList();
            DateTime monthEnd = DateTime.UtcNow.Date.AddDays(1).AddSeconds(-1), monthStart = monthEnd.AddMonths(-1).AddDays(1).Date;
            var uniqueUsers = new List<string> { $"{monthStart:dd/MM/yyyy},{monthEnd:dd/MM/yyyy},{new UserRepository(Customer).GetNumberOfUniqueUsers(monthStart, monthEnd)}" };
            var licence = BravaTiaLicensingManager.Instance(Customer);
            var pdfStream = PDFPrintUtils.PrintAuditReport(licenses.GetVendorNames().Distinct().ToList(), ports, uniqueUsers, null,
                new List<string> { $"License Product: BravaTia Server,License Type: {licence.BravaTiaLicenseType},Master ID: {licence.MasterId}" }, "Audit");

            string pdf = ExportedFile((string)RequestProcessor.UploadToFileFetchingDownloadDirectory(analyzer, pdfStream, MessageTypes.XMLAuditReport, "pdf"));
            File.Copy(pdf, Path.Combine(Path.GetTempPath(), "ui-reports-audit.pdf"), true); // a copy to look at after the run
            Assert.Equal("%PDF", new string(File.ReadAllBytes(pdf).Take(4).Select(b => (char)b).ToArray()));
            string text = ServerFixture.Run("pdftotext", $"-layout \"{pdf}\" -");
            Assert.Contains("BravaTia Audit Report", text);
            Assert.Contains(vendor, text);
            var portLine = text.Split('\n').Single(l => l.Contains(stored.Description));
            Assert.Contains(stored.LMHosts[0].Hostname, portLine);
            Assert.Contains("27123", portLine);
            Assert.Contains(vendor, portLine);
            var usersLine = text.Split('\n').Single(l => l.Contains(monthStart.ToString("dd/MM/yyyy")) && l.Contains(monthEnd.ToString("dd/MM/yyyy")));
            Assert.True(int.Parse(usersLine.Split(' ').Last(t => t.Length > 0)) >= 2, usersLine);
        }

        // Rules of the export step: a format with no stylesheet saves the reply as it is; without a download URL the
        // file is still written and the reply says the URL is missing (and a console alert is stored); a download
        // folder that cannot be made gives the error reply.
        [Fact]
        public void Export_NoStylesheet_NoUrl_NoFolder()
        {
            var server = StoredUsage.AddServer(Unique("fmt"));
            StoredUsage.AddFeature(server, "raw", 1, Day);
            XmlAnalyzer Export(string format) => Request("LICENSE_NOT_IN_USE_REQUEST",
                $"<PARAMETERS><PARAM name=\"server\">{server.Description}</PARAM>" + ReportsTests.Period(Day, Day.AddDays(1)) + "</PARAMETERS>" + ReportsTests.Page,
                $"format=\"{format}\"");

            string saved = File.ReadAllText(ExportedFile(RequestProcessor.ProcessLicenseNotInUseRequest(Export("xml"), false, new List<int>())));
            Assert.Equal("raw", ((XmlElement)Xml(saved).SelectSingleNode("/ULM/FEATURES/FEATURE")).GetAttribute("name"));

            Config.SetValue("fetch_file_url", "");
            var noUrl = Xml(RequestProcessor.ProcessLicenseNotInUseRequest(Export("csv"), false, new List<int>()));
            Assert.Equal("download link prefix (file fetch url configuration value) is not defined",
                UrlDecode(noUrl.SelectSingleNode("/ULM/MESSAGE").InnerText));
            Assert.Equal(2, Directory.GetFiles(_downloads).Length);
            Assert.NotEqual("0", Server.Sql("SELECT COUNT(*) FROM jalderen_easyadmin_alerts WHERE ALERT_TITLE LIKE 'Export manager, missing configuration%'").Trim());

            string notAFolder = Path.Combine(Directory.GetFiles(_downloads).First(), "sub"); // under a file
            Config.SetValue("fetch_file_download_path", notAFolder);
            var noFolder = RequestProcessor.ProcessLicenseNotInUseRequest(Export("csv"), false, new List<int>());
            Assert.Equal(MessageTypes.ErrorMessage, TypeOf(noFolder));
            Assert.Contains($"The configured directory [{notAFolder}] does not exist", noFolder);
        }

        // The link as HttpUtility.UrlEncode wrote it into the reply.
        private static string UrlDecode(string encoded) => Uri.UnescapeDataString(encoded.Replace('+', ' '));

        // The file an export reply links to (the link is the download URL + the file's name), in the download folder.
        private string ExportedFile(string reply)
        {
            var message = (XmlElement)Xml(reply).SelectSingleNode("/ULM/MESSAGE");
            Assert.Equal("True", message.GetAttribute("is_export"));
            string link = UrlDecode(message.InnerText);
            Assert.StartsWith(DownloadUrl, link);
            string file = Path.Combine(_downloads, link.Substring(DownloadUrl.Length));
            Assert.True(File.Exists(file), file);
            return file;
        }
    }
}
