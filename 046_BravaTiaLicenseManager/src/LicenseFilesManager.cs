/*
 * Keeps one license manager per customer key in a static dictionary. Each manager loads license
 * data through a parser handler into cached lists of effective features, vendor-defined entries
 * and server details, and answers XML request messages from those caches. The standalone key
 * "none" loads on a timer that first fires after 10 ms and then every 24 hours; other keys load
 * during construction and again on UpdateLicenseContent. Every reload resets a ManualResetEvent
 * and sets it when done, and ProcessRequest and GetLicenseInfo wait on it so they never read a
 * half-built cache. Replies are ULM-rooted XML built per message type, and handled failures become
 * a MESSAGE of type Error.
 */
using log4net;
using log4net.Repository.Hierarchy;
using BravaTia.LicenseManager.Domain;
using BravaTia.LicenseManager.Enums;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.LicenseManager.Shared;
using BravaTia.LicenseManager.Shared.Domain;
using BravaTia.LicenseManager.Shared.Enums;
using BravaTia.LicenseManager.VO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace BravaTia.LicenseManager
{
  public class LicenseFilesManager
  {
    /// <summary>
    /// Key of the standalone instance. Besides being a dictionary key, it makes the constructor use
    /// timer-driven loading, changes the log wording, and makes GetLMInstance throw instead of
    /// returning null when the key is missing.
    /// </summary>
    public static readonly string NoneCustomerId = "none";

    private static readonly ILog _logger = LogManager.GetLogger(typeof(LicenseFilesManager));
    /// <summary>
    /// Registry shared by all callers: Create adds, Remove drops and GetLMInstance looks up. Adds
    /// and removes happen under _lock, while the first ContainsKey checks in Create and Remove run
    /// before the lock is taken.
    /// </summary>
    private static Dictionary<string, LicenseFilesManager> _instances = new Dictionary<string, LicenseFilesManager>();
    private System.Timers.Timer _lmTimer;
    /// <summary>
    /// Set by Stop. OnTimedEvent checks it before reloading and again before restarting the timer,
    /// so once it is set the timer is never restarted.
    /// </summary>
    private bool _shouldStop = false;
    private static object _lock = new object();
    private string _licenseFilesLocationOrContent;
    /// <summary>
    /// Replaced as a whole on every reload. It is null when the parser returned nothing valid.
    /// </summary>
    internal List<LicenseFileHandler> _licenseFiles;
    /// <summary>
    /// True when at least one loaded file reports a supported version. It is assigned only when a
    /// reload yields files, so a failed reload keeps the previous value.
    /// </summary>
    public bool IsLicenseFileVersionSupported { get; private set; }
    private List<EffectiveLicenseFeature> _effectiveFeatures;
    private List<VendorDefined> _vendorDefinedList;
    private LicenseServer _licenseServerDetails;
    XDocument _xDoc;
    private ManualResetEvent _eventSync;
    private string _customerName;
    // sync point is used in order to prevent more that one start of reloading
    private int _synchPoint;

    /// <summary>
    /// Static and shared by every instance. Here it only selects which log line ReloadLicenseFiles
    /// writes.
    /// </summary>
    public static bool IsSAASMode = false;

    private LicenseFilesManager(string licenseFilesLocationOrContent, string customerName)
    {
      _customerName = customerName;
      if (customerName == NoneCustomerId)
      {
        string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        string osVersion = Tools.OSVersion();
        _logger.InfoFormat("BravaTia License Manager Version {0} Init. OS version: {1}. License files folder: {2}", version, osVersion, licenseFilesLocationOrContent);
      }

      _licenseFilesLocationOrContent = licenseFilesLocationOrContent;
      // Created unsignaled, so readers block until the first reload finishes. For the standalone
      // instance, that first reload runs after the first timer tick.
      _eventSync = new ManualResetEvent(false);
      if (customerName == NoneCustomerId)
      {
        _lmTimer = new System.Timers.Timer();
        _lmTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
        // The 10 ms first interval runs the initial load on a timer thread shortly after
        // construction, so Create does not block. OnTimedEvent also uses the value 10 to recognise
        // the first run.
        _lmTimer.Interval = 10;
        _lmTimer.Enabled = true;
      }
      else
      {
        // Customer instances load synchronously, so Create returns with their caches already
        // populated.
        ReloadLicenseFiles();
      }
    }

    /// <summary>
    /// Create LicenseFilesManager for specific customer. Must stop and remove LicenseFilesManager when LMPro Agent stop or when changing License source using the Admin UI.
    /// </summary>
    /// <param name="licenseFilesLocationOrContent">This can be either licenses file path when running standalone LMPro or licenses content when running as LMPro Agent</param>
    /// <param name="customerName">Should be "none" when running standalone LMPro and actual external customer name when running as LMPro Agent</param>
    public static void Create(string licenseFilesLocationOrContent, string customerName)
    {
      // A duplicate key found before the lock throws. A duplicate found only inside the lock is
      // skipped silently. Construction, including the synchronous load for customer keys, runs
      // while _lock is held.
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
        throw new Exception("License Manager already created for customer " + customerName);
    }

    // Should be called when remove customer license or when LMPro agent service stop
    public static void Remove(string customerName)
    {
      // A missing key is a no-op. Remove only drops the dictionary entry and does not call Stop,
      // so callers stop an instance themselves.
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
      // The new content replaces the stored location/content before the reload, so
      // GetLicenseFilesDirectory returns it afterwards. This throws once this customer's key is no
      // longer registered, for example after Remove.
      if (_instances.ContainsKey(_customerName))
      {
        _instances[_customerName]._licenseFilesLocationOrContent = licenseFileContent;
        ReloadLicenseFiles();
      }
      else
        throw new Exception("License Manager not created for customer " + _customerName);
    }


    private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
    {
      // The timer stays stopped during the reload so ticks cannot overlap. The compare-exchange
      // moves _synchPoint from 0 to 1 to admit one reload at a time, and it goes back to 0 only
      // when the timer restarts. When a stop was requested, it stays 1.
      _lmTimer.Stop();
      if (!_shouldStop && Interlocked.CompareExchange(ref _synchPoint, 1, 0) == 0)
      {
        ReloadLicenseFiles();

        // Update timer to execute when day is changes
        if (_lmTimer.Interval == 10)
        {
          // After the first run the interval becomes 86,400,000 ms, so each later reload happens a
          // day after the timer restarts, not at a fixed time of day.
          _lmTimer.Interval = 24 * 60 * 60 * 1000; // 24 hours
        }

        // after 24 hours when date will be changed
        if (!_shouldStop)
        {
          _lmTimer.Start();
          _synchPoint = 0;
        }
      }
    }

    public static LicenseFilesManager GetLMInstance(string customerName)
    {
      // A missing standalone instance is treated as a setup error and throws. A missing customer
      // instance is logged and null is returned, so callers must check for null.
      if (!_instances.ContainsKey(customerName))
      {
        if (customerName == NoneCustomerId)
        {
          throw new Exception("LicenseFilesManager was not created");
        }
        else
        {
          _logger.Error("LicenseFilesManager was not created for customer " + customerName);
          return null;
        }
      }

      return _instances[customerName];
    }

    public void ReloadLicenseFiles()
    {
      // Reset blocks readers for the whole reload while the cached lists below are replaced one
      // after another.
      _eventSync.Reset();
      if (!IsSAASMode)
      {
        _logger.Info("Reading license files ...");
      }
      else
      {
        _logger.Info("Reading license files of customer: " + _customerName + " ...");
      }


      // A fresh parser is built for each reload, constructed with this instance's customer name.
      LicenseParserHandler parserHandler = new LicenseParserHandler(_customerName);
      _licenseFiles = parserHandler.ReadLicFile(_licenseFilesLocationOrContent, true);

      // On null, the previous features, vendor-defined list, server details and version flag stay
      // as they were. Only _licenseFiles becomes null, so ProcessRequest reports "not initialized"
      // and the content getters return null.
      if (_licenseFiles != null)
      {
        _effectiveFeatures = parserHandler.BuildEffectiveFeaturesList(_licenseFiles);
        _vendorDefinedList = parserHandler.BuildVendorDefinedList(_licenseFiles);
        _licenseServerDetails = parserHandler.BuildLicenseServerDetails(_licenseFiles);
        // Any is false for an empty list, so no files means unsupported.
        IsLicenseFileVersionSupported = _licenseFiles.Any(lf => lf.IsLicenseFileVersionSupported);

        _logger.DebugFormat("Finished reading files and creating objects at {0}", DateTime.Now);
      }
      else
      {
        if (_customerName == LicenseFilesManager.NoneCustomerId)
          _logger.Error("Could not find any valid License File at " + _licenseFilesLocationOrContent);
        else
          _logger.Error("Could not find valid License from " + _customerName);
      }

      // Releases every thread waiting in ProcessRequest or GetLicenseInfo.
      _eventSync.Set();
    }

    public List<string> GetLicenseFilesContent()
    {
      // Copied to a local so a concurrent reload that sets the field to null cannot change it
      // between the check and the Select.
      var licenseFiles = _licenseFiles;
      if (licenseFiles == null)
      {
        return null;
      }

      return licenseFiles.Select(l => l.LicenseFileContent).ToList();
    }

    public List<string> GetLicenseFilesNames()
    {
      var licenseFiles = _licenseFiles;
      if (licenseFiles == null)
      {
        return null;
      }

      // Newest first, by the issuing date of each file's first vendor-defined entry. First throws
      // for a file with no vendor-defined entries.
      return licenseFiles.OrderByDescending(l => l.VendorDefinedList.First().IssuingDate).Select(l => l.LicenseFilePath).ToList();
    }

    public string GetLicenseFilesDirectory()
    {
      // Returns what was passed to Create or last set by UpdateLicenseContent: a path for the
      // standalone instance, license content for a customer instance.
      return _licenseFilesLocationOrContent;
    }

    public string ProcessRequest(string message)
    {
      string retVal = null;
      try
      {
        // Any exception reaching the outer catch is only logged and leaves retVal null, so the
        // caller then gets null rather than an Error message.
        _eventSync.WaitOne(); // in case there is reload of license files waiting for it to be finished before returning response

        _logger.Info(string.Format("Processing message: {0}", message));

        // Checking _licenseFiles catches a failed latest reload, even though the feature list from
        // an earlier successful load is still present.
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
          case MessageTypes.LmServerReq:
            retVal = GetLicenseServerDetails(req);
            break;
          case MessageTypes.LmAvailabilityReq:
            retVal = GetLicenseAvailability(req);
            break;
          case MessageTypes.LmVendorKeyReq:
            retVal = GetVendorDefinedInformation(req);
            break;
          default:
            _logger.ErrorFormat("Invalid message type request: {0} for message: {1}", req.MessageType, message);
            retVal = BuildErrorMessage("Invalid message type request");
            break;
        }

        _logger.InfoFormat("Response: {0}", retVal);

      }
      catch (Exception ex)
      {
        _logger.Error(string.Format("Error processing request: {0}", message), ex);
      }

      return retVal;
    }

    /// <summary>
    /// The parsed document is kept in the shared _xDoc field. NAME and VENDOR are optional, and an
    /// absent element leaves its property null, which the lookups treat as "any". A repeated
    /// element makes Single throw, and a MESSAGE without a type attribute throws on .Value; both
    /// are caught, logged and turned into null. Enum.Parse is case-sensitive, so the type text must
    /// match a MessageTypes name exactly. Descendants searches the whole tree, so nesting depth
    /// does not matter.
    /// </summary>
    private LMRequest ReadMessage(string message)
    {
      LMRequest req;

      try
      {
        _xDoc = XDocument.Parse(message);
        req = new LMRequest();

        // message type
        var messageTypes = from mn in _xDoc.Descendants("MESSAGE") select mn.Attribute("type").Value;
        if (messageTypes.Count() > 0)
          req.MessageType = (MessageTypes)Enum.Parse(typeof(MessageTypes), messageTypes.Single());

        // feature name
        var features = from mn in _xDoc.Descendants("NAME") select mn.Value;
        if (features.Count() > 0)
          req.FeatureName = features.Single();

        // vendor name
        var vendorNames = from mn in _xDoc.Descendants("VENDOR") select mn.Value;
        if (vendorNames.Count() > 0)
        {
          req.VendorName = vendorNames.Single();
        }
      }
      catch (Exception ex)
      {
        _logger.Error(string.Format("Error processing message: {0}", message), ex);
        req = null;
      }

      return req;
    }

    internal string GetLicenseServerDetails(LMRequest req)
    {
      string retVal = null;

      try
      {
        _logger.InfoFormat("Processing license server details request");
        // _licenseServerDetails may be null, and the builder then returns only ULM with its
        // MESSAGE child.
        retVal = BuildLicenseServerDetailsResponse(_licenseServerDetails);
      }
      catch (Exception ex)
      {
        _logger.Error(string.Format("Error executing GetLicenseServerDetails request"), ex);
        retVal = BuildErrorMessage("Error while processing GetLicenseServerDetails request");
      }

      return retVal;
    }

    private string BuildLicenseServerDetailsResponse(LicenseServer licenseServerDetails)
    {
      string retVal = null;
      try
      {
        XmlDocument doc = new XmlDocument();
        XmlElement xmlELement = doc.CreateElement("ULM");
        doc.AppendChild(xmlELement);

        XmlElement messageELement = doc.CreateElement("MESSAGE");
        messageELement.SetAttribute("type", MessageTypes.LmAvailabilityRsp.ToString());
        xmlELement.AppendChild(messageELement);

        if (licenseServerDetails != null)
        {
          XmlAttributeOverrides xmlOverrides = new XmlAttributeOverrides();
          XmlAttributes attrs = new XmlAttributes();

          // Serialized with an empty namespace mapping and no XML declaration so the text can be
          // loaded into a document fragment. The fragment is appended under ULM after MESSAGE.
          XmlSerializer xmlSer =
            new XmlSerializer(typeof(LicenseServer), xmlOverrides);
          XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
          ns.Add("", "");
          var sb = new StringBuilder();

          XmlWriter xw = XmlWriter.Create(sb, new XmlWriterSettings() { OmitXmlDeclaration = true });
          xmlSer.Serialize(xw, licenseServerDetails, ns);

          var fragment = doc.CreateDocumentFragment();
          fragment.InnerXml = sb.ToString();
          xmlELement.AppendChild(fragment);
        }

        retVal = doc.OuterXml;
      }
      catch (Exception ex)
      {
        _logger.Error("Error building response", ex);
        retVal = BuildErrorMessage("Error while processing GetLicenseAvailability request");
      }

      return retVal;
    }

    internal string GetLicenseAvailability(LMRequest req)
    {
      string retVal = null;

      try
      {
        _logger.InfoFormat("Processing license availability request for feature: [{0}] vendor: [{1}]", req.FeatureName, req.VendorName);

        // find the feature/vendor info
        List<EffectiveLicenseFeature> featureInfo =
            _effectiveFeatures.Where(l => (req.FeatureName == null || l.FeatureName == req.FeatureName) && (req.VendorName == null || l.VendorName == req.VendorName)).ToList();

        retVal = BuildLicenseAvailabilityResponse(featureInfo);
      }
      catch (Exception ex)
      {
        _logger.Error(string.Format("Error executing GetLicenseAvailability request for feature: {0} vendor: {1}", req.FeatureName, req.VendorName), ex);
        retVal = BuildErrorMessage("Error while processing GetLicenseAvailability request");
      }

      return retVal;
    }

    private string BuildLicenseAvailabilityResponse(List<EffectiveLicenseFeature> featureInfo)
    {
      string retVal = null;
      try
      {
        XmlDocument doc = new XmlDocument();
        XmlElement xmlELement = doc.CreateElement("ULM");
        doc.AppendChild(xmlELement);

        XmlElement messageELement = doc.CreateElement("MESSAGE");
        messageELement.SetAttribute("type", MessageTypes.LmAvailabilityRsp.ToString());
        xmlELement.AppendChild(messageELement);

        if (featureInfo != null)
        {
          foreach (var f in featureInfo)
          {
            XmlAttributeOverrides xmlOverrides = new XmlAttributeOverrides();
            XmlAttributes attrs = new XmlAttributes();
            // Overrides for the Features member: items typed LicenseFeature keep the default
            // element name, and items typed LMLicenseFeature are written as PROCUREMENT elements.
            attrs.XmlElements.Add(new XmlElementAttribute("", typeof(LicenseFeature)));
            attrs.XmlElements.Add(new XmlElementAttribute("PROCUREMENT", typeof(LMLicenseFeature)));
            xmlOverrides.Add(typeof(EffectiveLicenseFeature), "Features", attrs);

            XmlSerializer xmlSer =
              new XmlSerializer(typeof(EffectiveLicenseFeature), xmlOverrides);
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            var sb = new StringBuilder();

            XmlWriter xw = XmlWriter.Create(sb, new XmlWriterSettings() { OmitXmlDeclaration = true });
            // Each feature becomes its own child of ULM, in list order after MESSAGE.
            xmlSer.Serialize(xw, f, ns);

            var fragment = doc.CreateDocumentFragment();
            fragment.InnerXml = sb.ToString();
            xmlELement.AppendChild(fragment);
          }
        }

        retVal = doc.OuterXml;
      }
      catch (Exception ex)
      {
        _logger.Error("Error building response", ex);
        retVal = BuildErrorMessage("Error while processing GetLicenseAvailability request");
      }

      return retVal;
    }


    private string GetVendorDefinedInformation(LMRequest req)
    {
      string retVal = null;

      try
      {
        // find the vendor defined info
        List<VendorDefined> vendorDefinedList =
              _vendorDefinedList
              .Where(v => (v.Name == req.FeatureName || req.FeatureName == null) &&
                          (v.VendorName == req.VendorName || req.VendorName == null))
              .ToList();

        retVal = BuildVendorDefinedResponse(vendorDefinedList);
      }
      catch (Exception e)
      {
        _logger.Error("GetLicenseInformation Error", e);
        return BuildErrorMessage("Error while processing GetLicenseInformation request");
      }

      return retVal;
    }

    private string BuildVendorDefinedResponse(List<VendorDefined> vendorDefinedList)
    {
      string retVal = null;
      try
      {
        XElement xmlELement = new XElement("ULM",
                                           new XElement("MESSAGE", new XAttribute("type", MessageTypes.LmVendorKeyRsp.ToString())));
        if (vendorDefinedList != null)
        {
          foreach (var v in vendorDefinedList)
          {
            // Version falls back to an empty string. A null Name, Value, VendorName or MasterID
            // makes XAttribute throw, and the catch below turns the whole reply into an Error
            // message. XElement.ToString indents its output, unlike the OuterXml of the other
            // builders.
            xmlELement.Add(new XElement("VENDOR_DEFINED",
                              new XAttribute("name", v.Name),
                              new XAttribute("version", v.Version ?? string.Empty),
                              new XAttribute("value", v.Value),
                              new XAttribute("vendor", v.VendorName),
                              new XAttribute("exp_date", ProcessExpDate(v.ExpirationDate)),
                              new XAttribute("issued", v.IssuingDate.ToString("yyyy-MM-dd")),
                              new XAttribute("master_id", v.MasterID)));
          }
        }

        retVal = xmlELement.ToString();
      }
      catch (Exception ex)
      {
        _logger.Error("Error building response", ex);
        retVal = BuildErrorMessage("Error while processing GetVendorDefinedInformation request");
      }

      return retVal;
    }

    /// <summary>
    /// The text is stored with InnerText, so markup characters are escaped. For example, "Invalid
    /// message type request" yields a MESSAGE of type Error reading "Invalid message type request.
    /// See log for more information".
    /// </summary>
    private static string BuildErrorMessage(string errorMessage)
    {
      XmlDocument doc = new XmlDocument();
      XmlElement xmlELement = doc.CreateElement("ULM");
      doc.AppendChild(xmlELement);

      XmlElement messageELement = doc.CreateElement("MESSAGE");
      messageELement.SetAttribute("type", "Error");
      messageELement.InnerText = errorMessage + ". See log for more information";
      xmlELement.AppendChild(messageELement);

      return doc.OuterXml;
    }

    /// <summary>
    /// DateTime.MaxValue marks an entry with no expiry and is written as "permanent". Any other
    /// date is written as its date part in yyyy-MM-dd form, with the time dropped.
    /// </summary>
    private string ProcessExpDate(DateTime expDate)
    {
      if (expDate == DateTime.MaxValue)
      {
        return "permanent";
      }

      return expDate.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// A quantity of -1 marks no limit and is written as "unlimited"; any other value is written as
    /// its decimal digits.
    /// </summary>
    private string ProcessQuantity(int qty)
    {
      if (qty == -1)
      {
        return "unlimited";
      }

      return qty.ToString();
    }

    /// <summary>
    /// Only the timer is affected: a reload already running completes, and the instance stays
    /// registered until Remove.
    /// </summary>
    public void Stop()
    {
      _shouldStop = true;

      if (_lmTimer != null)
      {
        _lmTimer.Stop();
      }
    }

    /// <summary>
    /// The result starts as LicenseFileIsInvalid and is returned unchanged whenever the cached data
    /// is missing. The version check comes first, so an unsupported version wins even over empty
    /// caches. All checks read values from the latest successful reload.
    /// </summary>
    public LicenseInfo GetLicenseInfo()
    {
      _eventSync.WaitOne(); // in case there is reload of license files waiting for it to be finished before returning response

      LicenseInfo li = new LicenseInfo() { Status = LicenseStatus.LicenseFileIsInvalid };

      if (!IsLicenseFileVersionSupported)
      {
        li.Status = LicenseStatus.LicenseVersionNotSupported;
        return li;
      }

      if (_vendorDefinedList == null || _vendorDefinedList.Count <= 0 ||
          _effectiveFeatures == null || _effectiveFeatures.Count <= 0 ||
          _licenseServerDetails == null)
      {
        return li;
      }

      // SingleOrDefault throws when more than one BravaTia LICENSE_TYPE entry is loaded. It
      // returns null when there is none.
      VendorDefined licenseTypeVenodorDefined = _vendorDefinedList.Where(v => v.Name == "LICENSE_TYPE" && v.VendorName == "BravaTia").SingleOrDefault();
      if (licenseTypeVenodorDefined == null)
      {
        // License Manager not initialized yet
        return li;
      }

      // Take BravaTia feature, and in case the BravaTia feature (and all his sub contained features are not expired) then the license is shown as valid.
      var bravaTiaFeatures = _effectiveFeatures.Where(l => l.VendorName == "BravaTia").ToList();
      // Expired only when the LICENSE_TYPE entry's date is before today and every feature of every
      // BravaTia effective feature is also before today. One unexpired feature keeps the license
      // valid. An empty BravaTia feature list passes TrueForAll, so the LICENSE_TYPE date alone
      // decides then.
      bool isExpired = licenseTypeVenodorDefined.ExpirationDate.Date < DateTime.Now.Date && bravaTiaFeatures.TrueForAll(fi => fi.Features.TrueForAll(f => f.ExpirationDate.Date < DateTime.Now.Date));

      // A leading "OptionsFile_" is stripped, so "OptionsFile_Term" and "Term" both parse as Term.
      string licenseType = licenseTypeVenodorDefined.Value;
      if (licenseTypeVenodorDefined.Value.StartsWith("OptionsFile_"))
        licenseType = licenseTypeVenodorDefined.Value.Substring("OptionsFile_".Length).ToString();
      // Enum.Parse throws when the remaining text names no BravaTiaLicenseTypes member. Nothing in
      // this method catches it, so the exception reaches the caller.
      BravaTiaLicenseTypes type = (BravaTiaLicenseTypes)Enum.Parse(typeof(BravaTiaLicenseTypes), licenseType);

      li.Type = type;
      // Trial has its own if, and the rest form one else-if chain. A type matches at most one
      // branch, so only one assignment happens. A type listed in no branch keeps
      // LicenseFileIsInvalid even though Type is set. For example, a Term entry dated before today
      // with one vendor feature still current gives isExpired false and the unexpired Term status.
      if (type == BravaTiaLicenseTypes.Trial)
      {
        li.Status = isExpired ? LicenseStatus.TrialExpired : LicenseStatus.Trial;
      }
      if (type == BravaTiaLicenseTypes.Term)
      {
        li.Status = isExpired ? LicenseStatus.BravaTiaTermExpired : LicenseStatus.BravaTiaTerm;
      }
      else if (type == BravaTiaLicenseTypes.Permanent ||
               type == BravaTiaLicenseTypes.PermanentPlusSA)
      {
        li.Status = isExpired ? LicenseStatus.PermanentExpired : LicenseStatus.Permanent;
      }
      else if (type == BravaTiaLicenseTypes.FLEX ||
               type == BravaTiaLicenseTypes.FLEXPlusSA ||
               type == BravaTiaLicenseTypes.OEM ||
               type == BravaTiaLicenseTypes.TEMP ||
               type == BravaTiaLicenseTypes.OEMPER ||
               type == BravaTiaLicenseTypes.AzureMarketplace ||
               type == BravaTiaLicenseTypes.Evaluation)
      {
        li.Status = isExpired ? LicenseStatus.SubscriptionExpired : LicenseStatus.Subscription;
      }

      return li;
    }
  }

  /// <summary>
  /// Type stays null when GetLicenseInfo returns before parsing the license type. Status is always
  /// assigned.
  /// </summary>
  public class LicenseInfo
  {
    public BravaTiaLicenseTypes? Type { get; set; }
    public LicenseStatus Status { get; set; }
  }
}
