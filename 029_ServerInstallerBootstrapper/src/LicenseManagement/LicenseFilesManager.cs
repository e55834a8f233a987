/*
 * Keeps one license manager per customer key in a static registry; each instance loads license
 * files through LicenseParserHandler into effective-feature, vendor-defined and license-server
 * lists, then answers XML requests from those lists. The "none" customer reloads on a timer that
 * fires after 10 ms and then every 24 hours, while other customers load once in the constructor
 * and again through UpdateLicenseContent. A ManualResetEvent is reset when a reload starts and set
 * when it ends, and ProcessRequest and GetLicenseInfo wait on it, so callers arriving during a
 * reload block until it finishes. ProcessRequest parses a message, dispatches on its MESSAGE type
 * attribute and returns a ULM XML response or a ULM Error message, while GetLicenseInfo turns the
 * BravaTia LICENSE_TYPE entry and feature dates into a LicenseInfo.
 */
namespace Server.Installer.Bootstrapper.LicenseManagement
{
    using log4net;
    using BravaTia.LicenseManager;
    using BravaTia.LicenseManager.MitaRex;
    using BravaTia.LicenseManager.MitaRex.Enums;
    using BravaTia.LicenseManager.Shared;
    using BravaTia.LicenseManager.Shared.Domain;
    using BravaTia.LicenseManager.Shared.Enums;
    using BravaTia.LicenseManager.VO;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Timers;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using LicensingEnums = BravaTia.LicenseManager.Enums;

    public class LicenseFilesManager
    {
        /// <summary>
        /// Stripped from a LICENSE_TYPE value before enum parsing, so "OptionsFile_Node" is read as
        /// "Node".
        /// </summary>
        public const String EMBEDDED_OPTIONS_FILE_PREFIX = "OptionsFile_";
        /// <summary>
        /// Customer key for the single non-SaaS instance: only this key logs version details, runs
        /// the timer, makes GetLMInstance throw when missing, and uses the folder wording in reload
        /// errors.
        /// </summary>
        public static readonly String NoneCustomerId = "none";

        private static readonly ILog _logger = LogManager.GetLogger(typeof(LicenseFilesManager));

        /// <summary>
        /// Registry keyed by customer name; Create adds entries, Remove deletes them and
        /// GetLMInstance reads them.
        /// </summary>
        private static Dictionary<string, LicenseFilesManager> _instances = new Dictionary<string, LicenseFilesManager>();
        private static object _lock = new Object();
        /// <summary>
        /// Static, shared by all instances; in the code shown it only switches the reload log line
        /// to include the customer name.
        /// </summary>
        public static Boolean IsSAASMode = false;

        /// <summary>
        /// Created only for the "none" customer and null for all others, which is why Stop checks
        /// it.
        /// </summary>
        private System.Timers.Timer _lmTimer;
        private Boolean _shouldStop;
        /// <summary>
        /// Passed unchanged to ReadLicFile; the "none" startup log calls it the files folder, while
        /// UpdateLicenseContent replaces it with license content.
        /// </summary>
        private string _licenseFilesLocationOrContent;
        internal List<LicenseFileHandler> _licenseFiles;
        private List<EffectiveLicenseFeature> _effectiveFeatures;
        private List<VendorDefined> _vendorDefinedList;
        private LicenseServer _licenseServerDetails;
        /// <summary>
        /// Overwritten by every ReadMessage call, so it holds only the most recently parsed
        /// message.
        /// </summary>
        private XDocument _xDoc;
        /// <summary>
        /// Starts unsignaled, so for the "none" customer requests block until the first
        /// timer-driven reload sets it.
        /// </summary>
        private ManualResetEvent _eventSync;
        private string _customerName;
        /// <summary>
        /// 0 when idle and 1 while a timer callback is reloading; OnTimedEvent's CompareExchange
        /// lets only one callback in at a time.
        /// </summary>
        private int _synchPoint;


        /// <summary>
        /// True when at least one loaded file reports a supported version; it is left unchanged
        /// when a reload finds no files, and stays false if nothing ever loaded.
        /// </summary>
        public bool IsLicenseFileVersionSupported
        {
            get;
            private set;
        }

        public LicenseFilesManager(string licenseFilesLocationOrContent, string customerName)
        {
            _customerName = customerName;
            if (customerName == NoneCustomerId)
            {
                String version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                String osVersion = Tools.OSVersion();

                _logger.InfoFormat("BravaTia License Manager Version {0} Init. OS version: {1}. License files folder: {2}",
                                            version, osVersion, licenseFilesLocationOrContent);
            }

            _licenseFilesLocationOrContent = licenseFilesLocationOrContent;
            _eventSync = new ManualResetEvent(false);


            if (customerName == NoneCustomerId)
            {
                // initialize timer: first run almost immediately, then once a day
                _lmTimer = new System.Timers.Timer();
                _lmTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                // 10 ms makes the first load start almost at once; OnTimedEvent tests for this
                // exact value to recognise the first run.
                _lmTimer.Interval = 10;
                _lmTimer.Enabled = true;
            }
            else
            {
                // Synchronous load, so the sync event is already set when the constructor returns
                // and requests never wait on a first load.
                ReloadLicenseFiles();
            }
        }

        public static void Create(string licenseFilesLocationOrContent, string customerName)
        {
            // Double-checked: the inner check under the lock stops two threads adding the same
            // key, so a duplicate seen by the outer check throws, while one added by another
            // thread between the two checks is skipped without an error.
            if (!_instances.ContainsKey(customerName))
            {
                lock (_lock)
                {
                    if (!_instances.ContainsKey(customerName))
                    {
                        _instances.Add(customerName, new LicenseFilesManager(licenseFilesLocationOrContent, customerName));
                    }
                }
            }
            else
            {
                throw new Exception("License Manager already created for customer " + customerName);
            }
        }

        public static void Remove(string customerName)
        {
            if (_instances.ContainsKey(customerName))
            {
                lock (_lock)
                {
                    if (_instances.ContainsKey(customerName))
                    {
                        _instances.Remove(customerName);
                    }
                }
            }
        }

        public void UpdateLicenseContent(string licenseFileContent)
        {
            // Writes the new content to the registered instance for this customer and then reloads
            // this object; a customer removed from the registry makes this throw instead.
            if (_instances.ContainsKey(_customerName))
            {
                _instances[_customerName]._licenseFilesLocationOrContent = licenseFileContent;
                ReloadLicenseFiles();
            }
            else
            {
                throw new Exception("License Manager not created for customer " + _customerName);
            }
        }

        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            // Stopping first keeps the repeating timer from raising another Elapsed while a long
            // reload is still running.
            _lmTimer.Stop();
            // Skips the work after Stop, and CompareExchange sets _synchPoint to 1 only when it
            // was 0, so a second concurrent callback does nothing.
            if (!_shouldStop && Interlocked.CompareExchange(ref _synchPoint, 1, 0) == 0)
            {
                ReloadLicenseFiles();
                // Only after the first 10 ms run does the interval become 86,400,000 ms, which is
                // 24 h × 60 × 60 × 1000.
                if (_lmTimer.Interval == 10)
                {
                    _lmTimer.Interval = 24 * 60 * 60 * 1000;
                }
                // If Stop ran during the reload, the timer stays stopped and _synchPoint stays 1,
                // so any late callback also does nothing.
                if (!_shouldStop)
                {
                    _lmTimer.Start();
                    _synchPoint = 0;
                }
            }
        }

        /// <summary>
        /// A missing "none" instance throws; a missing customer instance is logged and returns
        /// null, so callers must check for null.
        /// </summary>
        public static LicenseFilesManager GetLMInstance(string customerName)
        {
            if (!_instances.ContainsKey(customerName))
            {
                if (customerName == NoneCustomerId)
                {
                    throw new Exception("LicenseFilesManager was not created");
                }
                _logger.Error("LicenseFilesManager was not created for customer " + customerName);
                return null;
            }

            return _instances[customerName];
        }

        public void ReloadLicenseFiles()
        {
            // Reset before reading, so ProcessRequest and GetLicenseInfo block until the Set at
            // the end of this method.
            _eventSync.Reset();
            if (!IsSAASMode)
            {
                _logger.Info("Reading license files ...");
            }
            else
            {
                _logger.Info("Reading license files of customer: " + _customerName + " ...");
            }

            LicenseParserHandler lph = new LicenseParserHandler(_customerName);
            // A null result means no valid file was read; _licenseFiles becomes null, so
            // ProcessRequest answers with the initialization error, while the other lists keep
            // their values from any earlier load.
            _licenseFiles = lph.ReadLicFile(_licenseFilesLocationOrContent,true);
            if (_licenseFiles != null)
            {
                _effectiveFeatures = lph.BuildEffectiveFeaturesList(_licenseFiles);
                _vendorDefinedList = lph.BuildVendorDefinedList(_licenseFiles);
                _licenseServerDetails = lph.BuildLicenseServerDetails(_licenseFiles);
                IsLicenseFileVersionSupported = _licenseFiles.Any(lf => lf.IsLicenseFileVersionSupported);
                _logger.DebugFormat("Finished reading files and creating objects at {0}", DateTime.Now);
            }
            else
            {
                if (_customerName == NoneCustomerId)
                {
                    _logger.Error("Could not find any valid License File at " + _licenseFilesLocationOrContent);
                }
                else
                {
                    _logger.Error("Could not find valid License from " + _customerName);
                }
                
            }
            _eventSync.Set();
        }

        public List<string> GetLicenseFilesContent()
        {
            // Returns null, not an empty list, when the last reload found no files.
            return _licenseFiles?.Select(l => l.LicenseFileContent).ToList();
        }

        public List<string> GetLicenseFilesNames()
        {
            // Orders newest first by the IssuingDate of each file's first vendor-defined entry;
            // First throws for a file that has none.
            return _licenseFiles?.OrderByDescending(l => l.VendorDefinedList.First().IssuingDate).Select(l => l.LicenseFilePath).ToList();
        }

        public string GetLicenseFilesDirectory()
        {
            return _licenseFilesLocationOrContent;
        }

        public string ProcessRequest(string message)
        {
            string resp = null;
            try
            {
                // Blocks while a reload is in progress, so the lists read below come from a
                // finished load.
                _eventSync.WaitOne();

                _logger.Info(string.Format("Processing message: {0}", message));
                // Checked on every request because a failed reload leaves _licenseFiles null.
                if (_effectiveFeatures == null || _licenseFiles == null)
                {
                    _logger.Error("License Manager was not properly initialized. FeaturesList and/or LicenseFiles objects are null.");
                    return BuildErrorMessage("License Manager was not properly initialized. Please restart service");
                }

                LMRequest req = ReadMessage(message);
                if (req == null)
                {
                    _logger.ErrorFormat("Was not able to process message: {0}", message);
                    return BuildErrorMessage("Was not able to process message");
                }

                switch (req.MessageType)
                {
                    case MessageTypes.LicenseServerDetails:
                        resp = GetLicenseServerDetails(req);
                        break;
                    case MessageTypes.QueryLicenseAvailability:
                        resp = GetLicenseAvailability(req);
                        break;
                    case MessageTypes.QueryVendorDefined:
                        resp = GetVendorDefinedInformation(req);
                        break;
                    default:
                        _logger.ErrorFormat("Invalid message type request: {0} for message: {1}", req.MessageType, message);
                        resp = BuildErrorMessage("Invalid message type request");
                        break;
                }

                _logger.InfoFormat("Response: {0}", resp);
            }
            catch (Exception ex)
            {
                // Exceptions escaping the steps above are logged and not rethrown, and resp is
                // returned as it stood, which is null if no handler had returned yet.
                _logger.Error(string.Format("Error processing request: {0}", message), ex);
            }

            return resp;
        }

        /// <summary>
        /// For &lt;ULM&gt;&lt;MESSAGE
        /// type="QueryLicenseAvailability"/&gt;&lt;NAME&gt;X&lt;/NAME&gt;&lt;/ULM&gt; this gives
        /// MessageType QueryLicenseAvailability, FeatureName "X" and VendorName null, where null
        /// later means match any. Single throws on repeated NAME or VENDOR elements, and a type not
        /// named in MessageTypes or a MESSAGE with no type attribute also throws; each such message
        /// returns null.
        /// </summary>
        private LMRequest ReadMessage(string message)
        {
            LMRequest req;
            try
            {
                _xDoc = XDocument.Parse(message);
                req = new LMRequest();

                IEnumerable<string> typeResult = _xDoc.Descendants("MESSAGE").Select(mn => mn.Attribute("type").Value);
                if (typeResult.Count() > 0)
                {
                    req.MessageType = (MessageTypes)Enum.Parse(typeof(MessageTypes), typeResult.Single());
                }

                IEnumerable<string> serverNameResult = _xDoc.Descendants("NAME").Select(mn => mn.Value);
                if (serverNameResult.Count() > 0)
                {
                    req.FeatureName = serverNameResult.Single();
                }

                IEnumerable<string> serverVendorResult = _xDoc.Descendants("VENDOR").Select(mn => mn.Value);
                if (serverVendorResult.Count() > 0)
                {
                    req.VendorName = serverVendorResult.Single();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error processing message: {0}", message), ex);
                req = null;
            }

            return req;
        }

        internal String GetLicenseServerDetails(LMRequest req)
        {
            String resp = null;
            try
            {
                _logger.InfoFormat("Processing license server details request");
                // Uses the server details from the last successful build; when they are null, the
                // response holds only the MESSAGE element.
                resp = BuildLicenseServerDetailsResponse(_licenseServerDetails);
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("Error executing GetLicenseServerDetails request"), ex);
                resp = BuildErrorMessage("Error while processing GetLicenseServerDetails request");
            }
            return resp;
        }


        private String BuildLicenseServerDetailsResponse(LicenseServer licenseServerDetails)
        {
            String resp = null;

            try
            {
                XmlDocument xd = new XmlDocument();
                XmlElement ulmNode = xd.CreateElement("ULM");
                xd.AppendChild(ulmNode);

                XmlElement messageNode = xd.CreateElement("MESSAGE");
                messageNode.SetAttribute("type", MessageTypes.ResponseLicenseAvailability.ToString());
                ulmNode.AppendChild(messageNode);

                if (licenseServerDetails != null)
                {
                    // Empty overrides, so LicenseServer is serialised with its own XML attributes.
                    XmlAttributeOverrides overrides = new XmlAttributeOverrides();

                    XmlSerializer ser = new XmlSerializer(typeof(LicenseServer), overrides);
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                    // An empty prefix and namespace pair stops XmlSerializer from adding xsi and
                    // xsd namespace declarations to the root element.
                    ns.Add(string.Empty, string.Empty);

                    StringBuilder output = new StringBuilder();
                    // The declaration is omitted because the output is inserted as a fragment,
                    // where an XML declaration cannot appear.
                    XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings() { OmitXmlDeclaration = true });
                    ser.Serialize(writer, licenseServerDetails, ns);

                    XmlDocumentFragment docFrag = xd.CreateDocumentFragment();
                    // The serialised text is parsed into nodes owned by xd and appended under ULM
                    // as a sibling after MESSAGE.
                    docFrag.InnerXml = output.ToString();
                    ulmNode.AppendChild(docFrag);
                }
                resp = xd.OuterXml;
            }
            catch (Exception ex)
            {
                _logger.Error("Error building response", ex);
                resp = BuildErrorMessage("Error while processing GetLicenseAvailability request");
            }
            return resp;
        }

        internal String GetLicenseAvailability(LMRequest req)
        {
            String resp = null;
            try
            {
                _logger.InfoFormat("Processing license availability request for feature: [{0}] vendor: [{1}]", req.FeatureName, req.VendorName);
                // A null filter matches everything; with FeatureName null and VendorName
                // "BravaTia", every BravaTia feature is returned.
                List<EffectiveLicenseFeature> licFeatures =
                        _effectiveFeatures
                        .Where(l => (req.FeatureName == null || l.FeatureName == req.FeatureName)
                                    && (req.VendorName == null || l.VendorName == req.VendorName))
                        .ToList();

                resp = BuildLicenseAvailabilityResponse(licFeatures);
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("Error executing GetLicenseAvailability request for feature: {0} vendor: {1}", req.FeatureName, req.VendorName), ex);
                resp = BuildErrorMessage("Error while processing GetLicenseAvailability request");
            }
            return resp;
        }

        private String BuildLicenseAvailabilityResponse(List<EffectiveLicenseFeature> featureInfo)
        {
            String resp = null;
            try
            {
                XmlDocument xd = new XmlDocument();
                XmlElement ulmNode = xd.CreateElement("ULM");
                xd.AppendChild(ulmNode);

                XmlElement messageNode = xd.CreateElement("MESSAGE");
                messageNode.SetAttribute("type", MessageTypes.ResponseLicenseAvailability.ToString());
                ulmNode.AppendChild(messageNode);

                if (featureInfo != null)
                {
                    foreach (EffectiveLicenseFeature info in featureInfo)
                    {

                        // Rebuilt for each feature; the overrides map items of the Features member
                        // by type, writing LMLicenseFeature items as PROCUREMENT elements and
                        // giving LicenseFeature items an element attribute with an empty name.
                        XmlAttributeOverrides overrides = new XmlAttributeOverrides();
                        XmlAttributes attributes = new XmlAttributes();
                        attributes.XmlElements.Add(new XmlElementAttribute("", typeof(LicenseFeature)));
                        attributes.XmlElements.Add(new XmlElementAttribute("PROCUREMENT", typeof(BravaTia.LicenseManager.Domain.LMLicenseFeature)));
                        overrides.Add(typeof(EffectiveLicenseFeature), "Features", attributes);

                        XmlSerializer ser = new XmlSerializer(typeof(EffectiveLicenseFeature), overrides);
                        XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                        ns.Add(string.Empty, string.Empty);

                        StringBuilder output = new StringBuilder();
                        XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings() { OmitXmlDeclaration = true });
                        ser.Serialize(writer, info, ns);

                        XmlDocumentFragment docFrag = xd.CreateDocumentFragment();
                        docFrag.InnerXml = output.ToString();
                        // Each feature becomes one element after MESSAGE under ULM; an empty list
                        // yields a response with only MESSAGE.
                        ulmNode.AppendChild(docFrag);
                    }
                }
                resp = xd.OuterXml;
            }
            catch (Exception ex)
            {
                _logger.Error("Error building response", ex);
                resp = BuildErrorMessage("Error while processing GetLicenseAvailability request");
            }
            return resp;
        }

        private string GetVendorDefinedInformation(LMRequest req)
        {
            String resp = null;
            try
            {
                // Same rule as availability: a null FeatureName or VendorName matches every entry,
                // and otherwise Name and VendorName must match exactly.
                List<VendorDefined> vendorDefinedList =
                    _vendorDefinedList
                    .Where(v => (String.Equals(v.Name, req.FeatureName) || req.FeatureName == null)
                                && (String.Equals(v.VendorName, req.VendorName) || req.VendorName == null))
                    .ToList();

                resp = BuildVendorDefinedResponse(vendorDefinedList);
            }
            catch (Exception ex)
            {
                _logger.Error("GetLicenseInformation Error", ex);
                return BuildErrorMessage("Error while processing GetLicenseInformation request");
            }
            return resp;
        }

        private String BuildVendorDefinedResponse(List<VendorDefined> vendorDefinedList)
        {
            String resp = null;
            try
            {
                // Built with LINQ to XML, so the result comes from XElement.ToString, which is
                // indented and has no XML declaration.
                XElement ulmNode = new XElement("ULM", new XElement("MESSAGE",
                                                                     new XAttribute("type", MessageTypes.VendorDefinedResponse.ToString())));
                if (vendorDefinedList != null)
                {
                    foreach (VendorDefined cfi in vendorDefinedList)
                    {
                        // Version falls back to an empty string, while null Name, Value,
                        // VendorName or MasterID make XAttribute throw, which produces the error
                        // response below.
                        ulmNode.Add(new XElement("VENDOR_DEFINED",
                            new XAttribute("name", cfi.Name),
                            new XAttribute("version", cfi.Version ?? string.Empty),
                            new XAttribute("value", cfi.Value),
                            new XAttribute("vendor", cfi.VendorName),
                            new XAttribute("exp_date", ProcessExpDate(cfi.ExpirationDate)),
                            new XAttribute("issued", cfi.IssuingDate.ToString("yyyy-MM-dd")),
                            new XAttribute("master_id", cfi.MasterID)
                            )
                        );
                    }
                }
                resp = ulmNode.ToString();
            }
            catch (Exception ex)
            {
                _logger.Error("Error building response", ex);
                resp = BuildErrorMessage("Error while processing GetVendorDefinedInformation request");
            }
            return resp;
        }

        /// <summary>
        /// Produces &lt;ULM&gt;&lt;MESSAGE type="Error"&gt;text. See log for more
        /// information&lt;/MESSAGE&gt;&lt;/ULM&gt;, with the suffix always appended to the given
        /// text.
        /// </summary>
        private static String BuildErrorMessage(String errorMessage)
        {
            XmlDocument xd = new XmlDocument();
            XmlElement ulmNode = xd.CreateElement("ULM");
            xd.AppendChild(ulmNode);

            XmlElement messageNode = xd.CreateElement("MESSAGE");
            messageNode.SetAttribute("type", "Error");

            messageNode.InnerText = errorMessage + ". See log for more information";
            ulmNode.AppendChild(messageNode);
            return xd.OuterXml;
        }

        /// <summary>
        /// DateTime.MaxValue marks a license with no end and becomes "permanent"; any other date is
        /// written as yyyy-MM-dd, so 31 Dec 2030 gives "2030-12-31".
        /// </summary>
        private String ProcessExpDate(DateTime expDate)
        {
            return expDate == DateTime.MaxValue ? "permanent" : expDate.ToString("yyyy-MM-dd");
        }
        /// <summary>
        /// -1 becomes "unlimited", and any other count is written as digits, so 5 gives "5".
        /// </summary>
        private String ProcessQuantity(int qty)
        {
            return qty == -1 ? "unlimited" : qty.ToString();
        }

        public void Stop()
        {
            // OnTimedEvent checks this flag both before and after a reload, so a callback already
            // running will not restart the timer.
            _shouldStop = true;
            if (_lmTimer != null)
            {
                _lmTimer.Stop();
            }
        }

        public LicenseInfo GetLicenseInfo()
        {
            _eventSync.WaitOne();

            LicenseInfo licenseInfo = new LicenseInfo();
            // Default result: it is returned with Type null when any list is null or empty, the
            // server details are null, or no BravaTia LICENSE_TYPE entry exists.
            licenseInfo.Status = LicensingEnums.LicenseStatus.MissingLicenseFiles;

            // Checked before the lists: if nothing has ever loaded, this property is still false,
            // so the status is InvalidLicenseFileVersion rather than MissingLicenseFiles.
            if (!IsLicenseFileVersionSupported)
            {
                licenseInfo.Status = LicensingEnums.LicenseStatus.InvalidLicenseFileVersion;
                return licenseInfo;
            }

            if (_vendorDefinedList != null
                && _vendorDefinedList.Count > 0
                && _effectiveFeatures != null
                && _effectiveFeatures.Count > 0
                && _licenseServerDetails != null)
            {
                // SingleOrDefault throws if more than one BravaTia LICENSE_TYPE entry is loaded.
                VendorDefined licenseType = _vendorDefinedList.Where(v => v.Name == "LICENSE_TYPE" && v.VendorName == "BravaTia").SingleOrDefault();
                if (licenseType != null)
                {
                    List<EffectiveLicenseFeature> managerFeatures =
                        _effectiveFeatures
                        .Where(l => l.VendorName == "BravaTia")
                        .ToList();
                    // Expired only when the LICENSE_TYPE entry and every feature of every BravaTia
                    // effective feature are all past today's date; one live feature keeps the
                    // license valid. With no BravaTia features, TrueForAll is true, so only the
                    // LICENSE_TYPE date decides.
                    bool isLicenseExpired = licenseType.ExpirationDate.Date < DateTime.Now.Date
                                              && managerFeatures.TrueForAll(fi => fi.Features.TrueForAll(f => f.ExpirationDate.Date < DateTime.Now.Date));

                    // The value is used as is unless it carries the embedded-options prefix, which
                    // is removed first.
                    String type = licenseType.Value;
                    if (licenseType.Value.StartsWith(EMBEDDED_OPTIONS_FILE_PREFIX))
                    {
                        type = licenseType.Value.Substring(EMBEDDED_OPTIONS_FILE_PREFIX.Length).ToString();
                    }
                    // Enum.Parse throws for a value that is not an BravaTiaLicenseTypes name.
                    BravaTiaLicenseTypes licenseTypeEnum = (BravaTiaLicenseTypes)Enum.Parse(typeof(BravaTiaLicenseTypes), type);
                    licenseInfo.Type = licenseTypeEnum;
                    // Each expiry result maps to a status pair by license type; a type that
                    // matches no branch keeps MissingLicenseFiles with Type set.
                    if (licenseTypeEnum == BravaTiaLicenseTypes.Node)
                    {
                        licenseInfo.Status = isLicenseExpired ? LicensingEnums.LicenseStatus.Expired : LicensingEnums.LicenseStatus.Valid;
                    }
                    else if (licenseTypeEnum == BravaTiaLicenseTypes.Cloud)
                    {
                        licenseInfo.Status = isLicenseExpired ? LicensingEnums.LicenseStatus.CloudNotValid : LicensingEnums.LicenseStatus.CloudValid;
                    }
                    else if (licenseTypeEnum == BravaTiaLicenseTypes.Metering || licenseTypeEnum == BravaTiaLicenseTypes.IT_Inventory)
                    {
                        licenseInfo.Status = isLicenseExpired ? LicensingEnums.LicenseStatus.MeteringNotValid : LicensingEnums.LicenseStatus.MeteringValid;
                    }
                    else if (licenseTypeEnum == BravaTiaLicenseTypes.Pay_Per_Use
                        || licenseTypeEnum == BravaTiaLicenseTypes.Pay_Per_Actual_Use
                        || licenseTypeEnum == BravaTiaLicenseTypes.License_Optimization
                        || licenseTypeEnum == BravaTiaLicenseTypes.Instrumentation
                        || licenseTypeEnum == BravaTiaLicenseTypes.IT_Network_Monitoring
                        || licenseTypeEnum == BravaTiaLicenseTypes.IT_Network_Device
                        || licenseTypeEnum == BravaTiaLicenseTypes.IT_Server)
                    {
                        licenseInfo.Status = isLicenseExpired ? LicensingEnums.LicenseStatus.AddOnNotValid : LicensingEnums.LicenseStatus.AddOnValid;
                    }
                }
            }

            return licenseInfo;
        }
    }

}
