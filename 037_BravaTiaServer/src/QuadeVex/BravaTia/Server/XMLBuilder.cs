/*
 * Builds the XML messages the server sends, each under a ULM root element and returned as a string
 * through OuterXml. Most builders are static and use a fresh local XmlDocument, so every call
 * gives a separate document. BuildPolicyMessage, BuildAgentPolicyMessage and the list overload of
 * BuildShutdownMessage are instance methods and share the _xmlDoc field. Each call on the same
 * instance adds one more MESSAGE under the same root. The returned string then also holds every
 * message built earlier by that instance.
 */
using QuadeVex.BravaTia.Shared;
using QuadeVex.BravaTia.Shared.Enums;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml;

namespace QuadeVex.BravaTia.Server {
    public class XMLBuilder {
        /// <summary>
        /// Created lazily by the first instance builder and never cleared. A caller needing only
        /// one message per string must use a new XMLBuilder each time.
        /// </summary>
        private XmlDocument _xmlDoc;

        /// <summary>
        /// Produces a Policy MESSAGE with PARAMs in the order cycletime, cpurate, iorate, followed
        /// by a TARGET naming the process id and name. For example, cycleTime 30, ioRate 5 and
        /// cpuRate 20 give PARAM texts 30, 20, 5 in that order.
        /// </summary>
        public string BuildPolicyMessage(VO.AgentProcess agentProcess, int cycleTime, int ioRate, int cpuRate) {
            XmlElement _root;
            if (_xmlDoc == null) {
                _xmlDoc = new XmlDocument();
                _root = _xmlDoc.CreateElement("ULM");
                _xmlDoc.AppendChild(_root);
            } else {
                // On later calls the first ULM element of the shared document is reused, so the
                // new MESSAGE is appended after the earlier ones.
                _root = (XmlElement)_xmlDoc.GetElementsByTagName("ULM")[0];
            }
            XmlElement _message = _xmlDoc.CreateElement("MESSAGE");
            _message.SetAttribute("type", MessageTypes.Policy.ToString());

            //build cycletime
            XmlElement _param = _xmlDoc.CreateElement("PARAM");
            _param.SetAttribute("type", "cycletime");
            _param.InnerText = cycleTime.ToString();
            _message.AppendChild(_param);

            //build cpu rate
            _param = _xmlDoc.CreateElement("PARAM");
            _param.SetAttribute("type", "cpurate");
            _param.InnerText = cpuRate.ToString();
            _message.AppendChild(_param);

            //build io rate
            _param = _xmlDoc.CreateElement("PARAM");
            _param.SetAttribute("type", "iorate");
            _param.InnerText = ioRate.ToString();
            _message.AppendChild(_param);

            XmlElement _targetProcess = _xmlDoc.CreateElement("TARGET");
            _targetProcess.SetAttribute("process_id", agentProcess.ProcessID.ToString());
            _targetProcess.SetAttribute("process_name", agentProcess.ProcessName);
            _message.AppendChild(_targetProcess);

            _root.AppendChild(_message);

            return _xmlDoc.OuterXml;
        }

        /// <summary>
        /// Produces an AgentPolicy MESSAGE whose PARAMs carry the four flags as "True" or "False"
        /// text, then the unreported software list.
        /// </summary>
        public string BuildAgentPolicyMessage(
            bool isLightVersion,
            bool hideAgentExitOption,
            bool hideAgentConfigOption,
            bool hideAgentServerQueryOption,
            StringCollection unreportedSoftwareList) {

            XmlElement _root;
            if (_xmlDoc == null) {
                _xmlDoc = new XmlDocument();
                _root = _xmlDoc.CreateElement("ULM");
                _xmlDoc.AppendChild(_root);
            } else {
                _root = (XmlElement)_xmlDoc.GetElementsByTagName("ULM")[0];
            }
            XmlElement _message = _xmlDoc.CreateElement("MESSAGE");
            _message.SetAttribute("type", MessageTypes.AgentPolicy.ToString());
            // The MESSAGE is attached before its PARAMs are added. The output is the same either
            // way, because OuterXml is read only at the end.
            _root.AppendChild(_message);
        
            //build param lightVersion
            XmlElement _param = _xmlDoc.CreateElement("PARAM");
            _param.SetAttribute("type", "islightversion");
            _param.InnerText = isLightVersion.ToString();
            _message.AppendChild(_param);

            //build param hideAgentExitOption
            _param = _xmlDoc.CreateElement("PARAM");
            _param.SetAttribute("type", "hideagentexitoption");
            _param.InnerText = hideAgentExitOption.ToString();
            _message.AppendChild(_param);

            //build param HideAgentConfigOption
            _param = _xmlDoc.CreateElement("PARAM");
            _param.SetAttribute("type", "hideagentconfigoption");
            _param.InnerText = hideAgentConfigOption.ToString();
            _message.AppendChild(_param);

            //build param HideAgentServerQueryOption
            _param = _xmlDoc.CreateElement("PARAM");
            _param.SetAttribute("type", "hideagentserverqueryoption");
            _param.InnerText = hideAgentServerQueryOption.ToString();
            _message.AppendChild(_param);

            //build unrepored software list
            string[] softwareListArray = new string[unreportedSoftwareList.Count];
            unreportedSoftwareList.CopyTo(softwareListArray, 0);

            _param = _xmlDoc.CreateElement("PARAM");
            _param.SetAttribute("type", "unreportedsoftwarelist");
            _param.InnerText = String.Join(",", softwareListArray);
            _message.AppendChild(_param);

            return _xmlDoc.OuterXml;
        }

        // Build message for server shutdown
        public static string BuildShutdownMessage(VO.AgentProcess agentProcess, bool overrideExistingProject, string tempProjectsLocation) {
            XmlDocument _xmlDoc = new XmlDocument();
            XmlElement _root = _xmlDoc.CreateElement("ULM");

            XmlElement _targetProcess = _xmlDoc.CreateElement("TARGET");
            _targetProcess.SetAttribute("process_id", agentProcess.ProcessID.ToString());
            _targetProcess.SetAttribute("process_name", agentProcess.ProcessName);
            _root.AppendChild(_targetProcess);

            //create message
            XmlElement _message = _xmlDoc.CreateElement("MESSAGE");
            _message.SetAttribute("type", MessageTypes.ServerShutdown.ToString());

            //add param overrideExsitingProject to msg
            XmlElement _param = _xmlDoc.CreateElement("PARAM");
            _param.SetAttribute("type", "overrideexistingproject");
            _param.InnerText = overrideExistingProject.ToString();
            _message.AppendChild(_param);

            //add param tempProjectsLocation
            _param = _xmlDoc.CreateElement("PARAM");
            _param.SetAttribute("type", "tempprojectslocation");
            _param.InnerText = tempProjectsLocation;
            _message.AppendChild(_param);

            _root.AppendChild(_message);
            // The root is attached to the document last. Building the tree detached first does not
            // change the OuterXml result.
            _xmlDoc.AppendChild(_root);

            return _xmlDoc.OuterXml;
        }

        /// <summary>
        /// Build message for server shutdown to a specific list of agent processes
        /// </summary>
        public string BuildShutdownMessage(List<VO.AgentProcess> idleProcList, bool overrideExistingProject, string tempProjectsLocation) {
            XmlElement _root;
            if (_xmlDoc == null) {
                _xmlDoc = new XmlDocument();
                _root = _xmlDoc.CreateElement("ULM");
                _xmlDoc.AppendChild(_root);
            } else {
                _root = (XmlElement)_xmlDoc.GetElementsByTagName("ULM")[0];
            }

            foreach (VO.AgentProcess process in idleProcList) {
                XmlElement _message = _xmlDoc.CreateElement("MESSAGE");
                _message.SetAttribute("type", MessageTypes.ServerShutdown.ToString());

                //add param overrideExsitingProject to msg
                XmlElement _param = _xmlDoc.CreateElement("PARAM");
                _param.SetAttribute("type", "overrideexistingproject");
                _param.InnerText = overrideExistingProject.ToString();
                _message.AppendChild(_param);

                //add param tempProjectsLocation
                _param = _xmlDoc.CreateElement("PARAM");
                _param.SetAttribute("type", "tempprojectslocation");
                _param.InnerText = tempProjectsLocation;
                _message.AppendChild(_param);

                XmlElement _targetProcess = _xmlDoc.CreateElement("TARGET");
                _targetProcess.SetAttribute("process_id", process.ProcessID.ToString());
                _targetProcess.SetAttribute("process_name", process.ProcessName);
                _message.AppendChild(_targetProcess);

                _root.AppendChild(_message);
            }

            return _xmlDoc.OuterXml;
        }


        /// <summary>
        /// Produces a LicensesData MESSAGE holding one PARAM of type licenses. That PARAM has an
        /// Info child per product with vendor, name, total, used and server_name. A null list gives
        /// an empty licenses PARAM instead of throwing.
        /// </summary>
        public static string BuildLicenseServerInfoMessage(List<VO.ProductData> prodList) {
            XmlDocument _xmlDoc = new XmlDocument();
            XmlElement _root = _xmlDoc.CreateElement("ULM");
            XmlElement _message = _xmlDoc.CreateElement("MESSAGE");
            _message.SetAttribute("type", MessageTypes.LicensesData.ToString());
            XmlElement _licenses = _xmlDoc.CreateElement("PARAM");
            _licenses.SetAttribute("type", "licenses");

            if (prodList != null) {
                //add param licenses
                foreach (VO.ProductData prod in prodList) {
                    XmlElement _param = _xmlDoc.CreateElement("Info");
                    _param.SetAttribute("vendor", prod.Vendor);
                    _param.SetAttribute("name", prod.LicenseManagerName);
                    _param.SetAttribute("total", prod.TotalNumOfLicenses.ToString());
                    _param.SetAttribute("used", prod.NumOfLicensesInUse.ToString());
                    _param.SetAttribute("server_name", prod.Server);
                    _licenses.AppendChild(_param);
                };
            }

            _message.AppendChild(_licenses);
            _root.AppendChild(_message);
            _xmlDoc.AppendChild(_root);

            return _xmlDoc.OuterXml;
        }


        /// <summary>
        /// Produces a LicencesUsageData document in which LICENSE (with the total) and POINTS are
        /// siblings of MESSAGE under ULM, not children of it. A null prodList throws in the
        /// foreach.
        /// </summary>
        public static string BuildLicenseUsageInfoMessage(int totalNumOfLicenses, List<VO.LicenseUsageResponse> prodList) {
            XmlDocument _xmlDoc = new XmlDocument();
            XmlElement _root = _xmlDoc.CreateElement("ULM");
            XmlElement _message = _xmlDoc.CreateElement("MESSAGE");
            _message.SetAttribute("type", MessageTypes.LicencesUsageData.ToString());

            XmlElement _licenses = _xmlDoc.CreateElement("LICENSE");
            _licenses.SetAttribute("total", totalNumOfLicenses.ToString());

            XmlElement _points = _xmlDoc.CreateElement("POINTS");

            foreach (VO.LicenseUsageResponse prod in prodList) {
                XmlElement _point = _xmlDoc.CreateElement("POINT");

                // The date is converted with Tools.Date2Num and rounded up with Math.Ceiling, so
                // any fractional part moves to the next whole number before it is written.
                _point.SetAttribute("from", Convert.ToString(Math.Ceiling(Tools.Date2Num(prod.From))));

                // A To equal to DateTime.MinValue counts as unset, and the point is written with
                // no "to" attribute.
                if (prod.To != DateTime.MinValue) {
                    _point.SetAttribute("to", Convert.ToString(Math.Ceiling(Tools.Date2Num(prod.To))));
                }

                _point.SetAttribute("level", prod.Level.ToString());

                _points.AppendChild(_point);
            };

            _root.AppendChild(_message);
            _root.AppendChild(_licenses);
            _root.AppendChild(_points);
            _xmlDoc.AppendChild(_root);

            return _xmlDoc.OuterXml;
        }


        /// <summary>
        /// Produces an ActiveProductsInfo MESSAGE with a PRODUCTS element holding one PRODUCT per
        /// product in use. A null list gives an empty PRODUCTS element.
        /// </summary>
        public static string BuildActiveProductsInfoMessage(List<VO.ProductInUse> prodList) {
            XmlDocument _xmlDoc = new XmlDocument();
            XmlElement _root = _xmlDoc.CreateElement("ULM");
            XmlElement _message = _xmlDoc.CreateElement("MESSAGE");
            _message.SetAttribute("type", MessageTypes.ActiveProductsInfo.ToString());
            XmlElement _prods = _xmlDoc.CreateElement("PRODUCTS");
            
            if (prodList != null) {
                foreach (VO.ProductInUse prod in prodList) {
                    var diff = DateTime.Now.Subtract(prod.StartingDate);
                    // Duration is measured against local DateTime.Now. It is written as total
                    // hours:minutes:seconds without zero padding. For example, 1 day 2 h 5 min 7 s
                    // gives "26:5:7".
                    var timeSinceProdStarted = String.Format("{0}:{1}:{2}", ((int)diff.TotalHours), diff.Minutes, diff.Seconds);

                    XmlElement _prod = _xmlDoc.CreateElement("PRODUCT");
                    _prod.SetAttribute("username", prod.UserName);
                    _prod.SetAttribute("vendor", prod.Product.Vendor);
                    _prod.SetAttribute("product", prod.Product.Name);
                    _prod.SetAttribute("start_time", Convert.ToString(Math.Ceiling(Tools.Date2Num(prod.StartingDate))));
                    _prod.SetAttribute("workstation", prod.ComputerName);
                    _prod.SetAttribute("duration", timeSinceProdStarted);
                    _prod.SetAttribute("handle", prod.Handle);
                    _prod.SetAttribute("server_name", prod.LicenseServerName);

                    _prods.AppendChild(_prod);
                };
            }

            _message.AppendChild(_prods);
            _root.AppendChild(_message);
            _xmlDoc.AppendChild(_root);

            return _xmlDoc.OuterXml;
        }

        /// <summary>
        /// Produces a KillLicenseInfo document in which SUCCESS ("True" or "False") and RESPONSE
        /// are siblings of MESSAGE under ULM.
        /// </summary>
        public static string BuildRemoveLicenseInfoMessage(VO.KillLicenseResponse response) {
            XmlDocument _xmlDoc = new XmlDocument();
            XmlElement _root = _xmlDoc.CreateElement("ULM");
            XmlElement _message = _xmlDoc.CreateElement("MESSAGE");
            _message.SetAttribute("type", MessageTypes.KillLicenseInfo.ToString());

            XmlElement _isSucceeded = _xmlDoc.CreateElement("SUCCESS");
            _isSucceeded.InnerText = response.Success.ToString();


            XmlElement _responseStr = _xmlDoc.CreateElement("RESPONSE");
            _responseStr.InnerText = response.Response;

            _xmlDoc.AppendChild(_root);
            _root.AppendChild(_message);
            _root.AppendChild(_isSucceeded);
            _root.AppendChild(_responseStr);


            return _xmlDoc.OuterXml;
        }

        /// <summary>
        /// Produces an UnmanagedWorkstations MESSAGE followed by a WORKSTATIONS element with one
        /// WORKSTATION per response, each carrying only the Hostname attribute.
        /// </summary>
        public static string BuildUnmanagedWorkstationsMessage(List<VO.UnmanagedWorkstationsResponse> responses) {
            XmlDocument _xmlDoc = new XmlDocument();
            XmlElement _root = _xmlDoc.CreateElement("ULM");
            _xmlDoc.AppendChild(_root);

            XmlElement _message = _xmlDoc.CreateElement("MESSAGE");
            _message.SetAttribute("type", MessageTypes.UnmanagedWorkstations.ToString());
            _root.AppendChild(_message);

            XmlElement _workstations = _xmlDoc.CreateElement("WORKSTATIONS");

            foreach (VO.UnmanagedWorkstationsResponse prod in responses) {
                XmlElement _workstation = _xmlDoc.CreateElement("WORKSTATION");
                _workstation.SetAttribute("Hostname", prod.Hostname);
                _workstations.AppendChild(_workstation);
            };

            _root.AppendChild(_workstations);

            return _xmlDoc.OuterXml;
        }

        /// <summary>
        /// Writes two STAT elements, EFFICIENCY and then ACTIVEUSER, under a STATISTICS sibling of
        /// MESSAGE. ACTIVEUSER has an empty units attribute.
        /// </summary>
        public static string BuildStatisticsMessage(int numOfActiveUsers, double efficiency) {
            XmlDocument _xmlDoc = new XmlDocument();
            XmlElement _root = _xmlDoc.CreateElement("ULM");
            _xmlDoc.AppendChild(_root);
            XmlElement _message = _xmlDoc.CreateElement("MESSAGE");
            _message.SetAttribute("type", MessageTypes.StatisticsResponse.ToString());
            _root.AppendChild(_message);
            XmlElement _statistics = _xmlDoc.CreateElement("STATISTICS");
            _root.AppendChild(_statistics);

            XmlElement _stat = _xmlDoc.CreateElement("STAT");
            _stat.SetAttribute("name", "EFFICIENCY");
            // double.ToString uses the current culture, so 87.5 can come out as "87,5" on a
            // machine with a comma decimal separator.
            _stat.SetAttribute("value", efficiency.ToString());
            _stat.SetAttribute("units", "PERCENTS");
            _statistics.AppendChild(_stat);

            _stat = _xmlDoc.CreateElement("STAT");
            _stat.SetAttribute("name", "ACTIVEUSER");
            _stat.SetAttribute("value", numOfActiveUsers.ToString());
            _stat.SetAttribute("units", "");
            _statistics.AppendChild(_stat);

            return _xmlDoc.OuterXml;
        }

        /// <summary>
        /// Produces a Users MESSAGE followed by a USERS element with one USER name per response. A
        /// null list throws.
        /// </summary>
        public static string BuildUsersListMessage(List<VO.UserResponse> responses) {
            XmlDocument _xmlDoc = new XmlDocument();
            XmlElement _root = _xmlDoc.CreateElement("ULM");
            _xmlDoc.AppendChild(_root);

            XmlElement _message = _xmlDoc.CreateElement("MESSAGE");
            _message.SetAttribute("type", MessageTypes.Users.ToString());
            _root.AppendChild(_message);

            XmlElement _users = _xmlDoc.CreateElement("USERS");
            _root.AppendChild(_users);

            foreach (VO.UserResponse prod in responses) {
                XmlElement _user = _xmlDoc.CreateElement("USER");
                _user.SetAttribute("name", prod.Name);
                _users.AppendChild(_user);
            }
            return _xmlDoc.OuterXml;
        }

        /// <summary>
        /// Produces a Usage MESSAGE followed by PRODUCTS, with one PRODUCT per usage record.
        /// </summary>
        public static string BuildUserUsageMessage(List<VO.UserUsageResponse> responses) {
            XmlDocument _xmlDoc = new XmlDocument();
            XmlElement _root = _xmlDoc.CreateElement("ULM");
            _xmlDoc.AppendChild(_root);

            XmlElement _message = _xmlDoc.CreateElement("MESSAGE");
            _message.SetAttribute("type", MessageTypes.Usage.ToString());
            _root.AppendChild(_message);

            XmlElement _products = _xmlDoc.CreateElement("PRODUCTS");
            _root.AppendChild(_products);

            foreach (VO.UserUsageResponse prod in responses) {
                XmlElement _product = _xmlDoc.CreateElement("PRODUCT");
                _product.SetAttribute("hostname", prod.HostName);                
                // A null time becomes an empty attribute. The "G" format is culture dependent, for
                // example month/day/year order under en-US.
                _product.SetAttribute("start_time", prod.StartTime.HasValue ? prod.StartTime.Value.ToString("G") : "");
                _product.SetAttribute("end_time", prod.EndTime.HasValue ? prod.EndTime.Value.ToString("G") : "");                
                _product.SetAttribute("vendor", prod.Vendor);
                _product.SetAttribute("server", prod.Server);
                _product.SetAttribute("name", prod.Name);

                _products.AppendChild(_product);
            }
            return _xmlDoc.OuterXml;
        }

        /// <summary>
        /// Produces an ActiveUsers MESSAGE whose USERS element lists each active user's UserName.
        /// </summary>
        public static string BuildActiveUsersListMessage(List<VO.ActiveUser> responses) {
            XmlDocument _xmlDoc = new XmlDocument();
            XmlElement _root = _xmlDoc.CreateElement("ULM");
            _xmlDoc.AppendChild(_root);

            XmlElement _message = _xmlDoc.CreateElement("MESSAGE");
            _message.SetAttribute("type", MessageTypes.ActiveUsers.ToString());
            _root.AppendChild(_message);

            XmlElement _users = _xmlDoc.CreateElement("USERS");
            _root.AppendChild(_users);

            foreach (VO.ActiveUser prod in responses) {
                XmlElement _user = _xmlDoc.CreateElement("USER");
                _user.SetAttribute("name", prod.UserName);
                _users.AppendChild(_user);
            }
            return _xmlDoc.OuterXml;
        }

        /// <summary>
        /// The error text becomes the MESSAGE element's inner text, so XmlDocument escapes
        /// characters such as &lt; and &amp; in the output.
        /// </summary>
        public static string BuildErrorMessage(string errorMessage) {
            XmlDocument _xmlDoc = new XmlDocument();
            XmlElement _root = _xmlDoc.CreateElement("ULM");
            _xmlDoc.AppendChild(_root);
            XmlElement _message = _xmlDoc.CreateElement("MESSAGE");
            _message.SetAttribute("type", MessageTypes.Error.ToString());
            _message.InnerText = errorMessage;
            _root.AppendChild(_message);
            return _xmlDoc.OuterXml;
        }

        /// <summary>
        /// Returns a fixed literal instead of building it with XmlDocument, so its type text is not
        /// taken from MessageTypes.
        /// </summary>
        public static string BuildSuccessMessage() {
            return "<ULM><MESSAGE type=\"Success\" /></ULM>";
        }
    }
}
