/*
 * Runs the server's SaaS code paths against a Python SaaS-manager process and a separate MariaDB
 * database for one customer. SaasManagerStandIn sets this up for each test: it creates the
 * customer database, writes a JSON state file that names one customer and a SaaS listener port,
 * starts saasmanager.py, reads the manager's address from its first stdout line and turns on the
 * static SaaS switches; its Dispose turns the same statics off again. Each test first runs
 * Handshake, which fetches customer licences and then notifies the manager. It then drives the
 * SaasListener over HTTP or the subscription API, and checks the customer database, the main
 * database and CustomerMapper's static maps. These switches and maps are process-wide statics, and
 * the "server" collection makes xUnit run these tests one after another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using BravaTia.LicenseManager;
using BravaTia.Server.Listeners;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Properties;
using BravaTia.Server.Services;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Enums;
using MySql.Data.MySqlClient;
using Xunit;

namespace ServerListeners.Tests
{
    /// <summary>
    /// The server in SaaS mode as BravaTia_Services.StartBravaTia puts it there (the saasManager setting names the
    /// SaaS manager), with the SaaS-manager stand-in (stubs/saas/saasmanager.py) on a free loopback port keeping one
    /// customer in its state file. The customer has its own database (&lt;server db&gt;-&lt;customer&gt;, as the
    /// server's SessionProducer names it), made the way the SaaS operator makes it. The customer's licence text is
    /// not one 046 accepts. Afterwards the customers are removed again and SaaS mode is left.
    /// </summary>
    public sealed class SaasManagerStandIn : IDisposable
    {
        /// <summary>
        /// Kept in lower case as the map key; the tests also send it upper-cased ("ACME", ToUpper)
        /// and still expect the server to match it.
        /// </summary>
        public const string Customer = "acme";
        private readonly Process _process;
        private readonly ServerDb _db;
        public string StateFile { get; }
        /// <summary>
        /// Written into the state file; Handshake expects the manager to hand this same port back,
        /// unless a test rewrites the file first.
        /// </summary>
        public int SaasPort { get; } = TestPorts.FreePort();
        public string SaasManager { get; }
        /// <summary>
        /// For example, server database bravatia_ls_1a2b3c4d gives bravatia_ls_1a2b3c4d-acme;
        /// because of the hyphen, Dispose has to quote the name in backticks.
        /// </summary>
        public string CustomerDb => _db.Name + "-" + Customer;

        public SaasManagerStandIn(ServerDb db)
        {
            _db = db;
            // Run throws when start.sh exits non-zero, so a failed database setup stops
            // construction before any SaaS switch is turned on.
            ServerDb.Run("bash", Path.Combine(ServerDb.Root, "stubs", "mariadb", "start.sh") + " " + CustomerDb);
            // The path comes from the fixture's database name, so every test in the run reuses one
            // path; each test creates the file and deletes it again.
            StateFile = Path.Combine(Path.GetTempPath(), db.Name + "-saas.json");
            // The customer is marked valid, but the licence text is one the tests expect the
            // server to refuse, and they assert IsLicensed false.
            File.WriteAllText(StateFile, "{\"saasport\": " + SaasPort + ", \"customers\": {\"" + Customer + "\": {\"valid\": true, " +
                "\"license\": \"SERVER saashost 000000000000\\nVENDOR_DEFINED BravaTia LICENSE_TYPE ENTERPRISE 1-jan-2030 key=0\"}}}");
            // Both output streams are redirected: stdout is read once below for the address, and
            // stderr is drained.
            _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(ServerDb.Root, "stubs", "saas", "saasmanager.py")}\" 0 \"{StateFile}\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            _process.ErrorDataReceived += (s, e) => { };
            // Draining stderr asynchronously with a handler that discards the data keeps the child
            // from blocking on a full stderr pipe.
            _process.BeginErrorReadLine();
            SaasManager = new Uri(_process.StandardOutput.ReadLine().Split(' ').Last()).Authority + "/SaasPages";

            // Handshake reads the manager's address from this setting through
            // Settings.Default.saasManager.
            Settings.Default["saasManager"] = SaasManager;
            // Four static switches are set here, and Dispose clears exactly these four again.
            CustomerMapper.SaasMode = true;
            LicenseFilesManager.IsSAASMode = true;
            SeltaNo.Shared.Mail.Workers.MailWorker.SaasMode = true;
        }

        /// <summary>
        /// Opens a new connection to the customer database for each call. Convert.ToString turns a
        /// null or DBNull result into "", so an INSERT run through this method returns "".
        /// </summary>
        public string CustomerSql(string sql, params (string, object)[] args)
        {
            using (var c = new MySqlConnection($"Server=127.0.0.1;Port=3306;Database={CustomerDb};Uid=bravatia;Pwd=bravatia;CharSet=utf8"))
            using (var cmd = new MySqlCommand(sql, c))
            {
                c.Open();
                // Each name must match an @placeholder in sql, for example ("@a", value) for @a.
                foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
                return Convert.ToString(cmd.ExecuteScalar());
            }
        }

        public void Dispose()
        {
            // What the SaaS manager's "reloadsaascustomers" with no customers does: customers stopped and removed.
            try { CustomerMapper.ReloadCustomersList("<customers/>"); } catch { }
            // Runs after the empty reload so that the customer's licensing instance is taken out
            // of BravaTiaLicensingManager as well.
            BravaTiaLicensingManager.RemoveInstance(Customer);
            CustomerMapper.SaasMode = false;
            LicenseFilesManager.IsSAASMode = false;
            SeltaNo.Shared.Mail.Workers.MailWorker.SaasMode = false;
            // An empty address clears the saasManager setting.
            Settings.Default["saasManager"] = "";
            // Kill throws if the process has already exited, so it is wrapped in a try; Dispose
            // still runs afterwards.
            try { _process.Kill(); } catch { }
            _process.Dispose();
            // Errors are swallowed here so that the state file below is still deleted.
            try { _db.Exec($"DROP DATABASE `{CustomerDb}`"); } catch { }
            File.Delete(StateFile);
        }
    }

    /// <summary>
    /// SaaS: the outgoing handshake SeltaNo.Start makes in SaaS mode (GetCustomersLicensesFromSaasManager, then
    /// NotifySaasManager), the SaasListener on the port the SaaS manager names, and the subscription service's
    /// licence-change call for a SaaS customer.
    /// </summary>
    [Collection("server")]
    public class SaasTests : WcfJobTest, IDisposable
    {
        /// <summary>
        /// xUnit creates a new test-class instance for every test, so each test gets its own
        /// manager process and customer database.
        /// </summary>
        private readonly SaasManagerStandIn _saas;

        /// <summary>
        /// The ServerDb collection fixture is shared by the whole "server" collection and is passed
        /// on to WcfJobTest.
        /// </summary>
        public SaasTests(ServerDb db) : base(db)
        {
            _saas = new SaasManagerStandIn(db);
        }

        public void Dispose() => _saas.Dispose();

        /// <summary>The handshake as SeltaNo.Start runs it in SaaS mode; returns the SaaS listener port it got.</summary>
        private int Handshake()
        {
            // Licences are fetched first and the manager is notified second, the order
            // SeltaNo.Start uses; the notify call hands back the manager's listener port.
            CustomerMapper.GetCustomersLicensesFromSaasManager(Settings.Default.saasManager, null);
            CustomerMapper.NotifySaasManager(Settings.Default.saasManager, out int saasPort);
            return saasPort;
        }

        [Fact]
        public void Handshake_CustomersFromTheManager_PushedLicenceCheckedAndRefused()
        {
            int saasPort = Handshake();

            // The port comes from the "saasport" value in the state file.
            Assert.Equal(_saas.SaasPort, saasPort);
            Assert.Equal(new[] { SaasManagerStandIn.Customer }, CustomerMapper.CustomerNames);
            Assert.True(CustomerMapper.Map.ContainsKey(SaasManagerStandIn.Customer));
            // The manager sent the customer's licence as valid; the server checks it like any licence file.
            Assert.True(CustomerMapper.CustomersLicenseFileContent.ContainsKey(SaasManagerStandIn.Customer));
            // The licence was pushed as valid, yet the server's own licence check still reports
            // the customer as not licensed.
            Assert.False(BravaTiaLicensingManager.Instance(SaasManagerStandIn.Customer).IsLicensed);
            // The manager knows this server by the id the server sent (machine|ip, with its MD5 token).
            Assert.Contains("\"" + CustomerMapper.CreateIdAndToken().Item1 + "\"", File.ReadAllText(_saas.StateFile));
        }

        [Fact]
        public void CustomerMarkedInvalidByTheManager_LicenceDropped_RemovedCustomerIsStopped()
        {
            Handshake();
            Assert.True(CustomerMapper.Map.ContainsKey(SaasManagerStandIn.Customer));

            // The customer name is sent upper-cased, and valid="false" is expected to drop the
            // customer's licence-manager instance.
            CustomerMapper.ReloadCustomersLicensesList($"<Customers><Customer name=\"{SaasManagerStandIn.Customer.ToUpper()}\" valid=\"false\"/></Customers>");
            Assert.Null(LicenseFilesManager.GetLMInstance(SaasManagerStandIn.Customer));
            // An empty customer list removes the customer from both Map and CustomerNames; the
            // saasport element only has to be present.
            CustomerMapper.ReloadCustomersList("<SaasManager><customers/><saasport>1</saasport></SaasManager>");

            Assert.False(CustomerMapper.Map.ContainsKey(SaasManagerStandIn.Customer));
            Assert.Empty(CustomerMapper.CustomerNames);
        }

        [Fact]
        public void SaasListener_CustomerListEmailSettingsProductsFeatures_AndLicenceServerRefusedUnlicensed()
        {
            int port = TestPorts.FreePort();
            // Replace only works while the file still holds the exact text "\"saasport\": N"
            // written by the constructor, so a change to that formatting breaks this rewrite.
            File.WriteAllText(_saas.StateFile, File.ReadAllText(_saas.StateFile).Replace("\"saasport\": " + _saas.SaasPort, "\"saasport\": " + port));
            int saasPort = Handshake();
            Assert.Equal(port, saasPort);

            // Products file the SaaS manager points the server at (PRODUCTS/RECORD: product, feature, vendor, original feature, licence type).
            var products = new HttpListener();
            int productsPort = TestPorts.FreePort();
            products.Prefixes.Add($"http://127.0.0.1:{productsPort}/");
            products.Start();
            // Serves exactly one request, the products file, and then the thread ends.
            var serving = new Thread(() =>
            {
                try
                {
                    var context = products.GetContext();
                    // The second RECORD has no type attribute, yet the count check below still
                    // expects both rows to be stored.
                    var body = Encoding.UTF8.GetBytes("<PRODUCTS><RECORD product=\"AutoCAD\" feature=\"acad\" vendor=\"adskflex\" orig=\"ACD\" type=\"Floating\"/>" +
                                                       "<RECORD product=\"Inventor\" feature=\"inv\" vendor=\"adskflex\" orig=\"INV\"/></PRODUCTS>");
                    context.Response.ContentType = "text/xml";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (HttpListenerException) { }
            });
            serving.Start();

            // As SeltaNo.Start: the listener object started on its thread, then InitPort with the manager's port.
            var listener = new SaasListener();
            OnOwnThread(listener.Start);
            // InitPort comes after Start, with the port the handshake returned.
            listener.InitPort(saasPort);
            try
            {
                string customer = $"<customerid>{SaasManagerStandIn.Customer}</customerid>";

                // The connection check is answered with the listener's name as the root element's
                // text.
                var check = Post(saasPort, "<ULM>BravaTia Connection Check</ULM>");
                Assert.Equal("SaasListener", check.DocumentElement.InnerText);

                var list = Post(saasPort, "<ULM><MESSAGE type=\"GET_SAAS_CUSTOMER_LIST\"/></ULM>");
                Assert.Equal(new[] { SaasManagerStandIn.Customer }, list.SelectNodes("/ULM/customer").Cast<XmlElement>().Select(c => c.GetAttribute("name")));

                var email = Post(saasPort, $"<ULM>{customer}<MESSAGE type=\"UPDATE_EMAIL_SETTINGS\"/>" +
                    "<PARAMS send_email_alerts=\"True\" email_from=\"lm@acme.test\" email_recipient=\"ops@acme.test\"/></ULM>");
                Assert.Equal(MessageTypes.Success, Type(email));
                Assert.Equal("ops@acme.test", _saas.CustomerSql("SELECT CONFIG_VAL FROM jalderen_config WHERE CONFIG_NAME='email_recipient'"));
                Assert.Equal("True", _saas.CustomerSql("SELECT CONFIG_VAL FROM jalderen_config WHERE CONFIG_NAME='send_email_alerts'"));
                // The main database's email_recipient stays empty, which shows the update was
                // routed to the customer database named by customerid.
                Assert.Equal("", Db.Scalar("SELECT CONFIG_VAL FROM jalderen_config WHERE CONFIG_NAME='email_recipient'"));

                // The listener fetches the URL itself, so the thread above has to be serving
                // before this post is sent.
                var features = Post(saasPort, $"<ULM>{customer}<MESSAGE type=\"UPDATE_PRODUCTS_FEATURES\"/><URL>http://127.0.0.1:{productsPort}/products.xml</URL></ULM>");
                Assert.Equal(MessageTypes.Success, Type(features));
                Assert.Equal("2", _saas.CustomerSql("SELECT COUNT(*) FROM jalderen_products_features"));
                Assert.Equal("AutoCAD", _saas.CustomerSql("SELECT PRODUCT FROM jalderen_products_features WHERE FEATURE='acad'"));

                // An unlicensed customer has no licensed licence-server count: the server is not added.
                var server = Post(saasPort, $"<ULM>{customer}<MESSAGE type=\"SET_LICENSE_SERVER\"/><PARAMS action=\"add\" enabled=\"1\" istriad=\"0\" hasfile=\"0\" " +
                    "timezone=\"UTC\" lmtype=\"FlexLM\" description=\"acme-lm\" samplerate=\"60\"><LMHOST hostname=\"lmhost\" port=\"27000\"/></PARAMS></ULM>");
                // No licence-server row is written for the unlicensed customer.
                Assert.Equal(MessageTypes.ErrorMessage, Type(server));
                Assert.Equal("0", _saas.CustomerSql("SELECT COUNT(*) FROM jalderen_license_servers"));
            }
            finally
            {
                OnOwnThread(listener.Stop);
                // Closing the listener makes a GetContext that is still waiting fail; the catch in
                // the thread absorbs that, so Join can return within its 5-second limit.
                products.Close();
                serving.Join(5000);
            }
        }

        [Fact]
        public void SaasListener_ServerObjectFilteredOnAWindowsPath_ReturnsThatRow()
        {
            int port = TestPorts.FreePort();
            File.WriteAllText(_saas.StateFile, File.ReadAllText(_saas.StateFile).Replace("\"saasport\": " + _saas.SaasPort, "\"saasport\": " + port));
            Handshake();
            // Parameters are used so the backslashes reach the database as written; two rows are
            // inserted so the filter has something to exclude.
            _saas.CustomerSql("INSERT INTO jalderen_config_do_not_save (DIR_PATH) VALUES (@a), (@b)", ("@a", @"C:\Windows\Temp"), ("@b", @"D:\Scratch"));
            var listener = new SaasListener();
            OnOwnThread(listener.Start);
            listener.InitPort(port);
            try
            {
                var reply = Post(port, $"<ULM><customerid>{SaasManagerStandIn.Customer}</customerid><MESSAGE type=\"GET_SERVER_OBJECT\"/>" +
                    @"<PARAMS domainclass=""ConfigDontSave"" filter=""DirPath = 'C:\Windows\Temp'"" sort=""ID desc""/></ULM>");
                // Only the row that matches the filter should come back, here C:\Windows\Temp and
                // not D:\Scratch.
                Assert.Equal(new[] { @"C:\Windows\Temp" }, reply.SelectNodes("/ULM/result/obj/prop[@name='DirPath']/@val").Cast<XmlAttribute>().Select(a => a.Value));
            }
            finally
            {
                OnOwnThread(listener.Stop);
            }
        }

        [Fact]
        public void SubscriptionLicenseChanged_ForASaasCustomer_LicenceFetchedAndRefused_UnknownCustomerStoppedAtTheGate()
        {
            Handshake();
            var service = new SubscriptionService();
            OnOwnThread(service.Start);
            try
            {
                string url = $"http://localhost:{Db.ApiPort}/SubscriptionAPI/SubscriptionLicenseChanged";
                // "ACME" only differs from the mapped "acme" in case; "globex" is a customer the
                // manager never sent.
                var changed = PostWeb<BaseRequest, BaseResponse>(url, new BaseRequest { BaseInfo = new RequestBaseInfo { CustomerId = "ACME" } });
                var unknown = PostWeb<BaseRequest, BaseResponse>(url, new BaseRequest { BaseInfo = new RequestBaseInfo { CustomerId = "globex" } });

                // Fetching the licence again yields the same refused text, so the call fails with
                // this code and message.
                Assert.Equal((int)MessageErrorCodes.OperationFailed, changed.Error.Code);
                Assert.Equal("Failed to update license content.", changed.Error.Message);
                Assert.False(BravaTiaLicensingManager.Instance(SaasManagerStandIn.Customer).IsLicensed);
                // The unknown customer is turned away with ERR_UNKNOWN_CUST.
                Assert.Equal((int)MessageErrorCodes.ERR_UNKNOWN_CUST, unknown.Error.Code);
            }
            finally
            {
                OnOwnThread(service.Stop);
            }
        }

        private static XmlDocument Post(int port, string body)
        {
            var doc = new XmlDocument();
            // LoadXml throws XmlException if the listener's reply is not well-formed XML.
            doc.LoadXml(ServerDb.Post(port, body));
            return doc;
        }

        // The reply's MESSAGE type as a MessageTypes value (several names share one value, so names are not compared).
        private static MessageTypes Type(XmlDocument reply)
            => (MessageTypes)Enum.Parse(typeof(MessageTypes), ((XmlElement)reply.SelectSingleNode("/ULM/MESSAGE")).GetAttribute("type"), true);
    }
}
