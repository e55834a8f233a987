/*
 * Serves a SAAS management HTTP port: each incoming XML message is parsed by XmlAnalyzer,
 * dispatched on its message type by PerformRequest, and answered with an XML string. The largest
 * path reads a customer's domain entities through NHibernate, turning a client filter and sort
 * into parameterised HQL and serialising every result recursively by reflection into obj and prop
 * elements. UpdateObject and UpdateList walk the same obj/prop shape in reverse to save entities.
 * Other handlers change e-mail settings, send a test mail, push one license-server configuration
 * and list customers. InitPort uses the consumer-thread limit that Start assigns.
 */
using log4net;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading.Tasks.Schedulers;
using System.Web;
using System.Xml;
using System.Linq;
using System.Collections;
using BravaTia.Server.Listeners;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.ACL.Domain;
using SeltaNo.Shared.Mail.Workers;
using SeltaNo.Shared.Mail.Models;
namespace BravaTia.Server.Listeners
{
    /// <summary>
    /// Overrides the startup settings and the message handling of ListenerBase.
    /// </summary>
    class SaasListener : ListenerBase
    {
        bool _exportType = true; // export the type of the property in the object
        private const string C_DOMAIN_NS = "BravaTia.Server.DAL.Domain";
        private const string C_DOMAIN_ACL_NS = "BravaTia.Server.DAL.ACL.Domain";
        /// <summary>
        /// Example: the filter Name = 'O''Brien' and Active = 1 yields the tokens Name, 'O''Brien',
        /// and and Active. The equals signs and the digit 1 match neither alternative, so they pass
        /// through unchanged.
        /// </summary>
        private const string C_HQL_TOKEN = @"'((?:[^']|'')*)'|[A-Za-z_][\w.]*"; // a quoted value or a bare word
        /// <summary>
        /// These are the keywords a bare filter or sort word may be. The word is lower-cased before
        /// the check, so AND or Desc also pass.
        /// </summary>
        private static readonly string[] C_HQL_WORDS = { "and", "or", "not", "like", "in", "is", "null", "between", "asc", "desc" };

        /// <summary>
        /// Sets the values that InitPort and the base class read: ten consumer threads, the
        /// light-version flag, the assembly version string, and ACL turned off.
        /// </summary>
        public override void Start()
        {
            _maxNumberOfConsumerThreads = 10;
            _isLightVersion = ServerTools.IsLightVersion();
            _jalderenVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            _useACL = false;
        }

        /// <summary>
        /// Opens the HTTP server on the given port without SSL. It then creates a scheduler that
        /// caps concurrent consumers at the thread limit, and starts Listen on a long-running task
        /// tied to the cancellation token. Any failure is logged and swallowed, so the caller gets
        /// no exception when the port cannot be opened.
        /// </summary>
        public void InitPort(int saasPort = 7021)
        {
            _port = saasPort;
            _useSSL = false;
            try
            {
                _httpserver = new Http.HttpServer(_logger);
                _httpserver.Listen(_port.ToString(), _useSSL, RequireWindowsAuthentication);
                _logger.InfoFormat("SaasListener.InitPort() - on port {0}", _port);
                _logger.InfoFormat("Starting consumers. Number of consumer threads is: {0}", _maxNumberOfConsumerThreads);
                _consumptionScheduler = new LimitedConcurrencyLevelTaskScheduler(_maxNumberOfConsumerThreads);

                // Create a new Task to run an action until cancelled
                new Task(Listen, _cancelTokenSource.Token, TaskCreationOptions.LongRunning).Start();
            }
            catch (Exception e)
            {
                _logger.Error("SaasListener.InitPort()", e);
            }
        }
        // Analyze incoming client messages
        public override ResponseToRequest AnalyzeMessage(
            string message, string senderIP, string customerName, bool messageWasEnctypted, AuthenticationDto authentication)
        {
            // A fresh LoginSession is made for each message. Any exception from parsing or
            // handling becomes a generic Server Error reply, while the details go only to the log.
            ResponseToRequest resp = new ResponseToRequest();
            try
            {
                LoginSession session = new LoginSession();
                XmlAnalyzer analyzer = new XmlAnalyzer(message, customerName, authentication);

                resp.ResponseString = PerformRequest(analyzer, senderIP, session);
            }
            catch (Exception e)
            {
                resp.ResponseString = XMLBuilder.BuildErrorMessage("Server Error");
                _logger.Error("Server Error", e);
            }
            return resp;
        }
        #region PerformRequset

        /// <summary>
        /// Routes on TypeOfMessage. Three update types are handed to RequestProcessor and the rest
        /// to handlers in this class; an unrecognised type is logged and answered with an Unknown
        /// Request Error reply.
        /// </summary>
        public string PerformRequest(XmlAnalyzer analyzer, string senderIP, LoginSession session)
        {
            _logger.DebugFormat("=========== SAAS Listener processing - Start. Message type: {0}. Customer name: {1} =============", analyzer.TypeOfMessage.ToString(), analyzer.CustomerName);
            string responseToUser;
            switch (analyzer.TypeOfMessage)
            {
                case MessageTypes.SET_LICENSE_SERVER:   // Update information regarding license servers
                    responseToUser = ProcessSetLicenseServer(analyzer);
                    break;
                case MessageTypes.UPDATE_FEATURES_PACKAGES:
                    responseToUser = RequestProcessor.ProcessUpdateFeaturesPackages(analyzer);
                    break;
                case MessageTypes.UPDATE_PRODUCTS_FEATURES:
                    responseToUser = RequestProcessor.ProcessUpdateProductsFeatures(analyzer);
                    break;
                case MessageTypes.UPDATE_PRODUCTS_FEATURES_2:
                    responseToUser = RequestProcessor.ProcessUpdateProductsFeatures2(analyzer);
                    break;
                case MessageTypes.GET_SERVER_OBJECT:    // Gets an object for management consule
                    responseToUser = ProcessGetServerObject(analyzer);
                    break;
                case MessageTypes.UPDATE_EMAIL_SETTINGS:// Update (global) email settings
                    responseToUser = ProcessUpdateEmailSettings(analyzer);
                    break;
                case MessageTypes.SEND_TEST_EMAIL:      // Send a test email from the LMS to a user's email
                    responseToUser = ProcessSendTestEmail(analyzer);
                    break;
                case MessageTypes.GET_SAAS_CUSTOMER_LIST:   // Returns a list of all customers + additional info
                    responseToUser = ProcessGetSaasCustomerList(analyzer);
                    break;                
                default:
                    _logger.Error(string.Format("Unknown request type: {0}", analyzer.TypeOfMessage.ToString()));
                    // Build an error message
                    responseToUser = XMLBuilder.BuildErrorMessage("Unknown Request Error");
                    break;
            }
            _logger.Debug("=========== SAAS Listener processing - End =============");
            return responseToUser;
        }
        #endregion

        #region Process Functions
        internal override void Stop()
        {
            base.Stop();
        }

        /// <summary>
        /// Returns every persisted entity of the requested domain class as XML. Type.GetType with a
        /// namespace-qualified name and no assembly only searches the executing assembly and
        /// mscorlib, and the main domain namespace is tried before the ACL one. domainNs remembers
        /// which namespace matched, so the serialiser can resolve the type again. A missing PARAMS
        /// node or domainclass attribute throws, which ends in the generic Server Error reply.
        /// </summary>
        private string ProcessGetServerObject(XmlAnalyzer analyzer)
        {
            XmlNode prms = analyzer.XmlDoc.SelectSingleNode("ULM/PARAMS");
            string domainClass = prms.Attributes["domainclass"].Value;
            Type type = Type.GetType(C_DOMAIN_NS + "." + domainClass);

            var domainNs = C_DOMAIN_NS;
            if (type == null)
            {
                type = Type.GetType(C_DOMAIN_ACL_NS + "." + domainClass);
                domainNs = C_DOMAIN_ACL_NS;
            }
            if (type != null)
            {
                string responseToUser = "<result>";
                // PersistedMessage rows are read from the reserved none session and filtered by
                // the caller's customer name. Only six columns are projected, so the XML is built
                // by hand in the fixed row order CustomerName, IsZipped, LMServer, MsgType, Port,
                // MsgLmLocalTime.
                if (domainClass == "PersistedMessage")
                {
                    using (ISession session = SessionProducer.Instance.OpenSession("none"))
                    {
                        IList<object[]> rows = session.QueryOver<PersistedMessage>().Where(m => m.CustomerName == analyzer.CustomerName).Select(m => m.CustomerName, m => m.IsZipped, m => m.LMServer, m => m.MsgType, m => m.Port, m => m.MsgLmLocalTime).List<object[]>();
                        string objMess = "<obj type=\"PersistedMessage\">";
                        foreach (object[] row in rows)
                        {
                            // The sixth column, MsgLmLocalTime, is written under the name ReqUTC
                            // in the invariant dd-MMM-yyyy HH:mm:ss form. The cast expects that
                            // value to be a non-null DateTime.
                            string objXml = objMess + "<prop name=\"CustomerName\" val=\"" + HttpUtility.HtmlEncode(row[0]) + "\" type=\"String\"/>" +
                                "<prop name=\"IsZipped\" val=\"" + row[1] + "\" type=\"Boolean\"/>" +
                                "<prop name=\"LMServer\" val=\"" + HttpUtility.HtmlEncode(row[2]) + "\" type=\"String\"/>" +
                                "<prop name=\"MsgType\" val=\"" + row[3] + "\" type=\"String\"/>" +
                                "<prop name=\"Port\" val=\"" + row[4] + "\" type=\"String\"/>" +
                                "<prop name=\"ReqUTC\" val=\"" + ((DateTime)(row[5])).ToString("dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "\" type=\"String\"/></obj>";
                            responseToUser += objXml;
                        }
                    }
                    responseToUser += "</result>";
                }
                else
                {
                    // Every other class is read from the requesting customer's own session.
                    using (ISession session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                    {

                        var filterNode = prms.Attributes["filter"];
                        var sortnode = prms.Attributes["sort"];
                        // Quoted values go in as parameters; a bare word must be an HQL word or a property of the class (not a password).
                        var values = new List<string>();
                        // This is the Regex.Replace callback for both filter and sort. values
                        // collects quoted literals in order, so the n-th literal becomes :pn.
                        // Example: Name = 'O''Brien' and Active = 1 becomes Name = :p0 and Active
                        // = 1, with p0 bound to O'Brien once the doubled quote is undone.
                        MatchEvaluator bind = m =>
                        {
                            if (m.Groups[1].Success) { values.Add(m.Groups[1].Value.Replace("''", "'")); return ":p" + (values.Count - 1); }
                            // A bare word is kept if it is an HQL keyword. Otherwise its part
                            // before the first dot must be a public property of the class (matched
                            // case-sensitively), and no dotted part may be Password or
                            // LoginPassword. So Owner.Name passes when Owner is a property, while
                            // Owner.Password throws ArgumentException, which reaches
                            // AnalyzeMessage and returns Server Error.
                            if (!C_HQL_WORDS.Contains(m.Value.ToLower()) && (type.GetProperty(m.Value.Split('.')[0]) == null || m.Value.Split('.').Intersect(new[] { "Password", "LoginPassword" }).Any()))
                                throw new ArgumentException("'" + m.Value + "' is no property of " + domainClass);
                            return m.Value;
                        };
                        // An empty or absent attribute adds no clause. Because filter and sort
                        // share the values list, literals in the sort continue the numbering after
                        // those in the filter.
                        string filter = (filterNode!= null && !string.IsNullOrEmpty(filterNode.Value)) ? " where " +  Regex.Replace(filterNode.Value, C_HQL_TOKEN, bind) : "";
                        string sort = (sortnode != null && !string.IsNullOrEmpty(sortnode.Value)) ? " order by " + Regex.Replace(sortnode.Value, C_HQL_TOKEN, bind) : "";
                        IQuery query = session.CreateQuery("from " + domainClass+ filter+sort);
                        // Every literal is bound as a string parameter, whatever the type of the
                        // property it is compared with.
                        for (int i = 0; i < values.Count; i++) query.SetString("p" + i, values[i]);
                        IList ol = query.List();
                        // GetChildrenAsStr receives the namespace that matched above and an empty
                        // ancestry path, so each top-level entity starts a fresh back-reference
                        // chain.
                        responseToUser += GetChildrenAsStr("", domainNs + "." + domainClass, ol);
                    }
                    responseToUser += "</result>";

                    // XML 1.0 cannot carry the NUL character, so any NUL in the serialised values
                    // is turned into a space before the reply is wrapped.
                    responseToUser = responseToUser.Replace((char)0x00, ' ');
                }
                // The reply is a SERVER_OBJECT MESSAGE element naming the class, followed by the
                // result element with one obj per entity.
                return "<ULM><MESSAGE type=\"" + MessageTypes.SERVER_OBJECT.ToString() + "\"" +
                    " objecttype=\"" + domainClass + "\"/>" +
                    responseToUser +
                    "</ULM>";
            }
            return XMLBuilder.BuildErrorMessage("Type '" + domainClass + "' not found in domain.");
        }

        /// <summary>
        /// Serialises every element of a list as obj elements. elementTypeName is resolved with
        /// Type.GetType, so it must be a full name the executing assembly can resolve; the property
        /// list is read once and shared by all elements. An empty list gives an empty string, which
        /// GetChildAsStr writes as val null.
        /// </summary>
        private string GetChildrenAsStr(string parentType, string elementTypeName, object ol)
        {
            string responseToUser = "";
            IList idal = (IList)ol;
            Type childType = Type.GetType(elementTypeName);
            PropertyInfo[] ppi = childType.GetProperties();
            foreach (object el in idal)
            {
                responseToUser += GetChildAsStr(parentType, childType, ppi, el);
            }
            return responseToUser;
        }

        /// <summary>
        /// Writes one entity as an obj element with one prop child per public property. parentType
        /// is the ancestry path of full type names, each followed by a pipe; a property whose type
        /// is already on it is written as backref instead of being followed, which stops recursion
        /// on two-way associations. Example: serialising a Customer and then its LicenseServer
        /// gives the path ...Customer|...LicenseServer|, so the server's Customer property becomes
        /// backref. The match is by type, so a different object of an ancestor's type is also
        /// written as backref.
        /// </summary>
        private string GetChildAsStr(string parentType, Type childType, PropertyInfo[] props, object child)
        {
            parentType = parentType + childType.FullName + "|";
            
            // The obj type attribute is the class name with its namespace stripped.
            string objStr = "<obj type=\"" + childType.FullName.Substring(childType.FullName.LastIndexOf(".") + 1) + "\">";
            foreach (PropertyInfo pi in props)
            {
                object ob = pi.GetValue(child, null);
                string propTypeClass = "";
                bool isNested = false;
                bool isBackRef = false; // means that the curren is already translated from another object that refer this (as bi-direction association this not allowed by Xml)
                // Password properties are left out entirely, not even as empty props.
                if (pi.Name != "Password" && pi.Name != "LoginPassword")
                { 
                    // For Nullable<T>, FullName reads System.Nullable`1[[T, assembly...]]. The
                    // text between [[ and the first following comma is therefore T's full name,
                    // for example System.Int32.
                    if (pi.PropertyType.FullName.Contains("System.Nullable`1"))
                    {
                        int idxS = pi.PropertyType.FullName.IndexOf("[[") + 2;
                        propTypeClass = pi.PropertyType.FullName.Substring(idxS, pi.PropertyType.FullName.IndexOf(",", idxS) - idxS);
                    }
                    else if (pi.PropertyType.FullName.Contains("Generic.IList`1"))
                    {
                        // IList<T> properties use the same slice to get the element type, and are
                        // then serialised as nested lists.
                        int idxS = pi.PropertyType.FullName.IndexOf("[[") + 2;
                        propTypeClass = pi.PropertyType.FullName.Substring(idxS, pi.PropertyType.FullName.IndexOf(",", idxS) - idxS);
                        // For IList<Tuple<A,B>> the slice above stops at the comma after A, giving
                        // System.Tuple`2[[A. Cutting after the inner [[ then leaves A, so only the
                        // first tuple element type is used.
                        if (propTypeClass.IndexOf("System.Tuple`2") >= 0)
                        {
                            idxS = propTypeClass.IndexOf("[[") + 2;
                            propTypeClass = propTypeClass.Substring(idxS);
                        }
                        isNested = true;
                    }
                    else
                    {
                        propTypeClass = pi.PropertyType.FullName;
                    }
                    // The check includes the trailing pipe so that a type whose name is a prefix
                    // of another type on the path does not match.
                    if (parentType.Contains(propTypeClass + "|"))
                    {
                        isBackRef = true;
                    }
                    // This short name feeds the type attribute. For the Nullable and list cases it
                    // is the underlying or element type, not the declared property type.
                    string propTypeClassShort = propTypeClass.Substring(propTypeClass.LastIndexOf(".") + 1);

                    if (isBackRef)
                    {
                        objStr += _exportType ?
                            "<prop name=\"" + pi.Name + "\" val=\"backref\" type=\"" + propTypeClassShort + "\"/>" :
                            "<prop name=\"" + pi.Name + "\" val=\"backref\"/>";
                    }
                    else
                    {
                        if (isNested)
                        {
                            string nestedPropObjStr = GetChildrenAsStr(parentType, propTypeClass, ob);
                            // An empty nested list is written as val null, the same as a missing
                            // object.
                            if (nestedPropObjStr == "")
                            {
                                objStr += _exportType ?
                                   "<prop name=\"" + pi.Name + "\" val=\"null\" type=\"" + propTypeClassShort + "\"/>" :
                                   "<prop name=\"" + pi.Name + "\" val=\"null\"/>";
                            }
                            else
                            {
                                objStr += _exportType ?
                                   "<prop name=\"" + pi.Name + "\" val=\"list\" type=\"" + propTypeClassShort + "\">" + nestedPropObjStr + "</prop>" :
                                   "<prop name=\"" + pi.Name + "\" val=\"list\">" + nestedPropObjStr + "</prop>";
                            }
                        }
                        else
                        {
                            // Enums are written by member name through string concatenation, with
                            // ,enum appended to the type attribute.
                            if (pi.PropertyType.IsEnum)
                            {
                                objStr += _exportType ?
                                   "<prop name=\"" + pi.Name + "\" val=\"" + ob + "\" type=\"" + propTypeClassShort + ",enum\"/>" :
                                   "<prop name=\"" + pi.Name + "\" val=\"" + ob + "\"/>";
                            }
                            else if (pi.PropertyType.Namespace.StartsWith(C_DOMAIN_NS) || pi.PropertyType.Namespace.StartsWith(C_DOMAIN_ACL_NS) || pi.PropertyType.IsInterface) // properties represents an object
                            {
                                // Referenced domain objects and interface-typed values are
                                // expanded inline using the declared property type. The current
                                // path is passed along, so a reference back to an ancestor type
                                // stops as backref.
                                if (ob != null)
                                {
                                    objStr += _exportType ?
                                       "<prop name=\"" + pi.Name + "\" val=\"obj\" type=\"" + propTypeClassShort + "\">" :
                                       "<prop name=\"" + pi.Name + "\" val=\"obj\">";
                                    objStr += GetChildAsStr(parentType, pi.PropertyType, pi.PropertyType.GetProperties(), ob);
                                    objStr += "</prop>";
                                }
                                else
                                {
                                    objStr += _exportType ?
                                    "<prop name=\"" + pi.Name + "\" val=\"null\" type=\"" + propTypeClassShort + "\"/>" :
                                    "<prop name=\"" + pi.Name + "\" val=\"null\"/>";
                                }
                            }
                            else // basic properties
                            {
                                // Dates use the same invariant dd-MMM-yyyy HH:mm:ss form as the
                                // PersistedMessage branch. Every basic value is HTML-encoded so
                                // quotes and angle brackets cannot break the attribute.
                                if (ob is DateTime)
                                    ob = ((DateTime)ob).ToString("dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                                objStr += _exportType ?
                                 "<prop name=\"" + pi.Name + "\" val=\"" + HttpUtility.HtmlEncode(ob) + "\" type=\"" + propTypeClassShort + "\"/>" :
                                 "<prop name=\"" + pi.Name + "\" val=\"" + HttpUtility.HtmlEncode(ob) + "\"/>";
                            }

                        }
                    }
                }
            }
            objStr += "</obj>";
            return objStr;
        }

        /// <summary>
        /// Applies client edits to domain entities inside one transaction. Each child of
        /// ULM/objects names a domainclass plus getbyprop and getbyval: new with an empty value
        /// creates a fresh instance, and anything else loads matching entities by HQL. An unknown
        /// class returns an error before Commit is reached, so earlier changes in the same request
        /// are not committed.
        /// </summary>
        private string ProcessSetServerObject(XmlAnalyzer analyzer)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                foreach (XmlNode el in analyzer.XmlDoc.SelectSingleNode("ULM/objects"))
                {
                    string domainClass = el.Attributes["domainclass"].Value;
                    Type ty = Type.GetType(C_DOMAIN_NS + "." + domainClass);
                    if (ty == null)
                        ty = Type.GetType(C_DOMAIN_ACL_NS + "." + domainClass);
                    if (ty != null)
                    {
                        string getByProp = el.Attributes["getbyprop"].Value;
                        string getByVal = el.Attributes["getbyval"].Value;
                        if (getByProp == "new" && getByVal == "")
                        {
                            var nol = new List<object>() { GetNewObject(ty) };
                            UpdateObject(null, el, ty.FullName, nol, session);
                        }
                        else
                        {
                            // Single quotes in the value are doubled so it stays a single HQL
                            // string literal.
                            string filter = " where " + getByProp + " = '" + getByVal.Replace("'", "''") + "'";
                            IList ol = session.CreateQuery("from " + domainClass + filter).List();
                            UpdateObject(null, el, ty.FullName, ol, session);
                        }
                    }
                    else
                    {
                        return XMLBuilder.BuildErrorMessage("Type '" + domainClass + "' not found in domain.");
                    }
                }
                transaction.Commit();
            }

            // Runs only after every object in the request was saved and the transaction committed.
            CustomerMapper.RefreshCustomer(analyzer.CustomerName);

            return "<ULM><MESSAGE type=\"Success\" /></ULM>";
        }

        /// <summary>
        /// Saves each obj element of a nested list as an item of objTypeName, creating or loading
        /// it the same way ProcessSetServerObject does. refObject is passed on, so a backref prop
        /// in an item can point at the owning entity. If the type name does not resolve, the whole
        /// list is skipped without any error.
        /// </summary>
        private void UpdateList(object refObject, XmlNodeList objXmlData, string objTypeName, ISession session)
        {
            Type itemType = Type.GetType(objTypeName);
            if (itemType != null)
            {
                foreach (XmlNode el in objXmlData)
                {
                    string getByProp = el.Attributes["getbyprop"].Value;
                    string getByVal = el.Attributes["getbyval"].Value;
                    if (getByProp == "new" && getByVal == "")
                    {
                        var nol = new List<object>() { GetNewObject(itemType) };
                        UpdateObject(refObject, el, itemType.FullName, nol, session);
                    }
                    else
                    {
                        string filter = " where " + getByProp + " = '" + getByVal.Replace("'", "''") + "'";
                        IList ol = session.CreateQuery("from " + objTypeName + filter).List();
                        UpdateObject(refObject, el, itemType.FullName, ol, session);
                    }
                }
            }

        }

        /// <summary>
        /// Copies each prop of an obj element onto the first entity in ol, then saves or updates
        /// that entity. Only dol[0] is touched, so when getbyprop matches several rows the others
        /// are left unchanged.
        /// </summary>
        private void UpdateObject(object refObject, XmlNode objXmlData, string objTypeName, object ol, ISession session)
        {
            IList dol = (IList)ol;
            var ty = Type.GetType(objTypeName);
            foreach (XmlNode prop in objXmlData.SelectNodes("prop"))
            {
                string propName = prop.Attributes["name"].Value;
                string propVal = prop.Attributes["val"].Value;
                PropertyInfo pi = ty.GetProperty(propName);
                object val = null;
                bool insertAlways = false;
                // Reference-type and Nullable properties are always assigned, even with null.
                // Plain value types are assigned only when a value was parsed.
                insertAlways = (pi.PropertyType.IsValueType == false || Nullable.GetUnderlyingType(pi.PropertyType) != null);
                // A list prop takes its element type from the generic argument in FullName, sliced
                // as in GetChildAsStr. The current entity is passed down as the parent that
                // backref items will point to.
                if (propVal == "list")
                {
                    var nol = prop.SelectNodes("obj");
                    int idxS = pi.PropertyType.FullName.IndexOf("[[") + 2;
                    string pName = pi.PropertyType.FullName.Substring(idxS, pi.PropertyType.FullName.IndexOf(",", idxS) - idxS);
                    UpdateList(dol[0], nol, pName, session);
                }
                // A backref prop points the entity back at the parent passed down from UpdateList,
                // or at null at the top level.
                if (propVal == "backref")
                {
                    pi.SetValue(dol[0], refObject, null);
                }
                else
                {
                    // Converts the text according to the exact property type. DateTime must be in
                    // round-trip o format, unlike the display format used when reading, and int
                    // and double use the invariant culture. A bool becomes true only for the text
                    // true in any case. A domain-typed prop carries the referenced entity's ID and
                    // is resolved through GetObjectById.
                    if (pi.PropertyType == typeof(string))
                        val = propVal;
                    else if (pi.PropertyType == typeof(int))
                        val = Int32.Parse(propVal, CultureInfo.InvariantCulture);
                    else if (pi.PropertyType == typeof(bool))
                        val = (propVal.ToLower() == "true");
                    else if (pi.PropertyType == typeof(double))
                        val = Double.Parse(propVal, CultureInfo.InvariantCulture);
                    else if (pi.PropertyType == typeof(char) || pi.PropertyType == typeof(char))
                        val = string.IsNullOrEmpty(propVal) ? ' ' : propVal.ToCharArray()[0];
                    else if (pi.PropertyType == typeof(DateTime))
                        val = DateTime.ParseExact(propVal, "o", CultureInfo.InvariantCulture);
                    else if (pi.PropertyType == typeof(TimeSpan))
                        val = TimeSpan.Parse(propVal);
                    else if (pi.PropertyType.Namespace == C_DOMAIN_NS || pi.PropertyType.Namespace == C_DOMAIN_ACL_NS)
                        val = GetObjectById(session, pi.PropertyType.Name, propVal);
                    else if (propVal == "list")
                    {
                        var nol = prop.SelectNodes("obj");
                        int idxS = pi.PropertyType.FullName.IndexOf("[[") + 2;
                        string pName = pi.PropertyType.FullName.Substring(idxS, pi.PropertyType.FullName.IndexOf(",", idxS) - idxS);
                        UpdateList(refObject, nol, pName, session);
                    }

                    if (insertAlways || val != null)
                        pi.SetValue(dol[0], val, null);
                }
            }
            // An ID of 0 marks an entity that has never been saved, so it is inserted; any other
            // value updates the existing row. The class must expose an int property named ID for
            // the cast to succeed.
            PropertyInfo idPI = ty.GetProperty("ID");
            int idVal = (int)idPI.GetValue(dol[0], null);
            if (idVal == 0)
                session.Save(dol[0]);
            else
                session.Update(dol[0]);
        }

        /// <summary>
        /// Builds an instance through the public parameterless constructor. If there is no such
        /// constructor or it throws, null is returned instead of an exception.
        /// </summary>
        public object GetNewObject(Type t)
        {
            try
            {
                return t.GetConstructor(Type.EmptyTypes).Invoke(null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks an entity up by ID through HQL, with the ID quoted as a string literal and its
        /// quotes doubled. domainClass is the short class name, and the method returns the first
        /// row or null.
        /// </summary>
        public object GetObjectById(ISession session, string domainClass, string ID)
        {
            string filter = " where ID = '" + ID.Replace("'", "''") + "'";
            IList ol = session.CreateQuery("from " + domainClass + filter).List();
            if (ol.Count > 0)
                return ol[0];
            else
                return null;
        }

        /// <summary>
        /// Reads three attributes from PARAMS and stores them in the customer's config service
        /// under the same keys. The attribute reads sit outside the try, so a missing attribute
        /// ends in the generic Server Error reply. A failing customer lookup or SetValue is instead
        /// returned as an error carrying the exception text.
        /// </summary>
        private string ProcessUpdateEmailSettings(XmlAnalyzer analyzer)
        {
            XmlNode prms = analyzer.XmlDoc.SelectSingleNode("ULM/PARAMS");
            var sendEmailAlerts = prms.Attributes["send_email_alerts"].Value;
            var emailFrom = prms.Attributes["email_from"].Value;
            var emailRecipient = prms.Attributes["email_recipient"].Value;
            try
            {
                var cs = CustomerMapper.Map[analyzer.CustomerName];
                var configService = cs.Config;
                configService.SetValue("send_email_alerts", sendEmailAlerts);
                configService.SetValue("email_from", emailFrom);
                configService.SetValue("email_recipient", emailRecipient);

                return XMLBuilder.BuildSuccessMessage();
            }
            catch (Exception e)
            {
                return XMLBuilder.BuildErrorMessage(e.Message);
            }
        }

        /// <summary>
        /// Sends a one-off message using SMTP settings taken entirely from the request. port must
        /// parse as an integer before the try is entered, and enablessl is true only for the exact
        /// text 1. The subject carries the current UTC time in the invariant dd-MMM-yy HH:mm form.
        /// </summary>
        private string ProcessSendTestEmail(XmlAnalyzer analyzer)
        {
            XmlNode prms = analyzer.XmlDoc.SelectSingleNode("ULM/PARAMS");
            var host = prms.Attributes["host"].Value;
            var port = Int32.Parse(prms.Attributes["port"].Value);
            var smptUser= prms.Attributes["smptuser"].Value;
            var smtpPwd = prms.Attributes["smtppwd"].Value;
            var enableSsl = prms.Attributes["enablessl"].Value == "1";
            var from = prms.Attributes["from"].Value;
            var to = prms.Attributes["to"].Value;
            string subj = "Test message from BravaTia Server (SAAS) " + DateTime.UtcNow.ToString("dd-MMM-yy HH:mm", CultureInfo.InvariantCulture);
            string msg = "This is a test message to test e-mail conectivity" + Environment.NewLine + "Thanks";
            try
            {
                MailServerSettings mailSettings = new MailServerSettings();
                mailSettings.Host = host;
                mailSettings.Port = port;
                mailSettings.UserName = smptUser;
                mailSettings.Password = smtpPwd;
                mailSettings.EnableSsl = enableSsl;
                MailWorker mailWorker = MailWorker.GetMailWorker(mailSettings, null);
                // If GetMailWorker returns null, nothing is sent and the method still reports
                // Success. An exception thrown while sending comes back as an error reply.
                mailWorker?.SendMail(new MailParameters
                {
                    From = from,
                    To = to,
                    Subject = subj,
                    Msg = msg
                });

                return "<ULM><MESSAGE type=\"Success\" /></ULM>";
            }
            catch (Exception e)
            {
                return XMLBuilder.BuildErrorMessage(e.Message);
            }
        }

        #region License Server Config
        /// <summary>
        /// Builds one LicenseServerConfig from PARAMS and hands it to the customer's LmsSupervisor.
        /// The action add gives ID -1, while update and delete take the id attribute. Delete only
        /// sets Enabled to '2' and reads no other fields. Exceptions are returned with their inner
        /// message on a second line.
        /// </summary>
        private string ProcessSetLicenseServer(XmlAnalyzer analyzer)
        {
            XmlNode prms = analyzer.XmlDoc.SelectSingleNode("ULM/PARAMS");
            string action = prms.Attributes["action"].Value;

            LicenseServerConfig licenseServerConfig = new LicenseServerConfig();
            try
            {
                if (action == "add")
                    licenseServerConfig.ID = "-1";
                else if ((action == "update") || (action == "delete"))
                {
                    string Id = prms.Attributes["id"].Value;
                    licenseServerConfig.ID = Id;
                }

                if (action == "delete")
                {
                    licenseServerConfig.Enabled = '2';
                }
                else
                {                
                    // Convert.ToChar needs a one-character string such as 1 or 0. An empty or
                    // longer value throws FormatException, which the catch turns into an error
                    // reply.
                    licenseServerConfig.Enabled = Convert.ToChar(prms.Attributes["enabled"].Value);
                    licenseServerConfig.IsTriad = Convert.ToChar(prms.Attributes["istriad"].Value);
                    licenseServerConfig.HasLicenseFile = Convert.ToChar(prms.Attributes["hasfile"].Value);
                    licenseServerConfig.ServerSideSampling = '0'; // not relevant to SAAS
                    // These two flags default to 0 when their attribute is absent; every other
                    // attribute read here is required.
                    licenseServerConfig.RelatedServersExist = Convert.ToChar(prms.Attributes["related_servers_exist"]?.Value??"0"); 
                    licenseServerConfig.IsTokenEnabled = Convert.ToChar(prms.Attributes["is_token_enabled"]?.Value??"0"); 
                    licenseServerConfig.TimeZone = prms.Attributes["timezone"].Value;
                    licenseServerConfig.LmType = prms.Attributes["lmtype"].Value;
                    licenseServerConfig.Description = prms.Attributes["description"].Value;
                    int sampleRate = 60;
                    Int32.TryParse(prms.Attributes["samplerate"].Value, out sampleRate);
                    licenseServerConfig.SampleRate = sampleRate;
                    XmlNodeList lst = prms.SelectNodes("LMHOST");
                    analyzer.AnalyzeServerHosts(licenseServerConfig, lst); // This function add folrmation to the licenseServerConfig object
                }
                _logger.Debug("=======Start processing Servers configuration =======");
                IList<LicenseServerConfig> sl = new List<LicenseServerConfig>() { licenseServerConfig };
                string error;
                // The supervisor takes a list, so the single config is wrapped in one. A non-null
                // error is logged at info level and returned as the reply.
                CustomerMapper.Map[analyzer.CustomerName].LmsSupervisor.ProcessServerConfigurationChanges(sl, out error);
                if (error != null)
                {
                    _logger.InfoFormat("RequestProcessor->ProcessUpdateConfig() {0}", error);
                    return XMLBuilder.BuildErrorMessage(error);
                }
                _logger.Debug("=======Finished processing Servers configuration =======");
                return XMLBuilder.BuildSuccessMessage();
            }
            catch (Exception ex)
            {
                _logger.Error("failed to update license server", ex);
                return XMLBuilder.BuildErrorMessage(ex.Message + "\n" + ex.InnerException?.Message);
            }
        }
        #endregion

        /// <summary>
        /// Lists every name in CustomerMapper.CustomerNames as a customer element, except the
        /// reserved none. That is the same name whose session holds the PersistedMessage rows.
        /// </summary>
        private string ProcessGetSaasCustomerList(XmlAnalyzer analyzer)
        {
            try
            {
                string retXml = "<ULM><MESSAGE type=\"SaasCustomerList\" />";
                foreach (var customer in CustomerMapper.CustomerNames)
                {
                    // skip reserved customers (this happen to be multicast port customers)
                    if (customer != "none")
                    {
                        string customeInfoXml = "<customer name=\"" + customer + "\" />";
                        retXml += customeInfoXml;
                    }
                }
                retXml += "</ULM>";
                return retXml;
            }
            catch( Exception ex)
            {
                return XMLBuilder.BuildErrorMessage(ex.Message + "\n" + ((ex.InnerException != null)? ex.InnerException.Message:""));
            }
        }

        #endregion
    }
}
