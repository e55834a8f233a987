/*
 * Reads log4net levels from an XML configuration file, builds English-language exception text, and
 * masks password values inside ULM XML messages. Both readers open the file read-only with shared
 * read access and log any failure through the class logger. EncapsulatePasswords masks inside an
 * XDocument, falls back to the original text on any exception, and uses ReplaceConfig for named
 * CONFIG entries.
 */
namespace SeltaNo.Shared
{
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

using log4net;

public static class ServerTools
{

    #region Static Fields

    private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    #endregion

    /// <summary>
    /// Returns the root level and a map from logger name to level. Both are null when the file does
    /// not exist, and on an exception the values gathered up to that point are returned.
    /// </summary>
    public static Tuple<string, Dictionary<string, string>> ReadLoggingLevel(string path)
    {
        Dictionary<string, string> modules = null;
        string rootLevel = null;
        if (!File.Exists(path))
        {
            return Tuple.Create(rootLevel, modules);
        }

        var xDoc = new XmlDocument();
        FileStream fs = null;
        try
        {
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            xDoc.Load(fs);

            var levelNode = xDoc.SelectSingleNode("//configuration/log4net/root/level");
            if (levelNode != null)
            {
                var valueAttribute = levelNode.Attributes["value"];
                if (valueAttribute != null)
                {
                    rootLevel = valueAttribute.Value;
                }
            }

            var loggerNodes = xDoc.SelectNodes("//configuration/log4net/logger");
            if (loggerNodes != null)
            {
                modules = new Dictionary<string, string>();
                foreach (XmlNode logger in loggerNodes)
                {
                    // Example: a logger named BravaTia.Core whose first child is level
                    // value="DEBUG" maps BravaTia.Core to DEBUG, while a logger named BravaTiaCore
                    // is skipped because the required prefix includes the dot.
                    var name = logger.Attributes["name"].Value;
                    // Only BravaTia.* loggers are returned; the LicenseManager logger itself is
                    // excluded.
                    if (!name.StartsWith("BravaTia.") || name == "BravaTia.LicenseManager")
                    {
                        continue;
                    }

                    // The first child node is taken as the level element; a duplicate logger name
                    // makes Add throw, which ends the loop through the catch below.
                    var level = logger.FirstChild;
                    modules.Add(name, level.Attributes["value"].Value);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(string.Format("Error reading log4net level from: {0}", path), ex);
        }
        finally
        {
            if (fs != null)
            {
                fs.Flush();
                fs.Close();
                fs.Dispose();

                GC.Collect();
            }
        }

        return Tuple.Create(rootLevel, modules);
    }

    /// <summary>
    /// A missing file, element or attribute, or a failed read, gives null.
    /// </summary>
    public static string ReadRootLoggingLevel(string path)
    {
        string rootLevel = null;
        if (!File.Exists(path))
        {
            return null;
        }

        var xDoc = new XmlDocument();
        FileStream fs = null;
        try
        {
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            xDoc.Load(fs);

            var levelNode = xDoc.SelectSingleNode("//configuration/log4net/root/level");
            if (levelNode != null)
            {
                var valueAttribute = levelNode.Attributes["value"];
                if (valueAttribute != null)
                {
                    rootLevel = valueAttribute.Value;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(string.Format("Error reading log4net root level from: {0}", path), ex);
        }
        finally
        {
            if (fs != null)
            {
                fs.Flush();
                fs.Close();
                fs.Dispose();

                GC.Collect();
            }
        }

        return rootLevel;
    }

    /// <summary>
    /// Returns English exception text where the message is the type's built-in default, and
    /// restores the caller's UI culture on every path. A type without a parameterless constructor
    /// makes Activator throw, and the catch then returns ex.ToString().
    /// </summary>
    public static string GetEnglishMessage(this Exception ex, bool includeStackTrace = false)
    {
        var culture = Thread.CurrentThread.CurrentUICulture;

        try
        {
            dynamic newInstance = Activator.CreateInstance(ex.GetType());

            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");

            string errorMessage;
            // The first instance is built before the culture switch, so equal messages mean ex
            // carries the default text in the original language. The second instance, built under
            // en-US, supplies the English form, and its ToString has no stack trace of its own.
            if (ex.Message == newInstance.Message)
            {
                dynamic newInstance2 = Activator.CreateInstance(ex.GetType());
                errorMessage = newInstance2.ToString();
                if (includeStackTrace)
                {
                    errorMessage += ex.StackTrace;
                }
            }
            else
            {
                errorMessage = ex.ToString();
            }

            Thread.CurrentThread.CurrentUICulture = culture;
            return errorMessage;
        }
        catch (Exception)
        {
            Thread.CurrentThread.CurrentUICulture = culture;
            return ex.ToString();
        }
    }

    /// <summary>
    /// message must not be null, since StartsWith runs outside the try; text not starting with
    /// &lt;ULM&gt; is returned untouched.
    /// </summary>
    public static string EncapsulatePasswords(string message)
    {
        if (!message.StartsWith("<ULM>"))
        {
            return message;
        }

        string result;
        try
        {
            var xDoc = XDocument.Parse(message);

            // Encapsulate elements
            foreach (var element in xDoc.Descendants()
                .Where(elements => elements.Name.ToString().ToLower().Contains("password") ||
                                   elements.Name.ToString().ToLower().Contains("pwd")))
            {
                // Element names are matched case-insensitively on password or pwd, and setting
                // Value replaces all child content, so <Pwd>abc</Pwd> becomes <Pwd>*****</Pwd>.
                element.Value = "*****";
            }

            // Encapsulate attributes
            foreach (var element in xDoc.Descendants().Attributes()
                .Where(attr => attr.Name.ToString().ToLower().Contains("password")))
            {
                element.Value = "*****";
            }

            // CONFIG entries hold the secret in a value attribute, and their element name contains
            // no password text, so these named entries are masked separately for config messages.
            if (message.Contains("ConfigUpdated") || message.Contains("UpdateConfig") || message.Contains("ConfigList"))
            {
                ReplaceConfig(xDoc, "email_password");
                ReplaceConfig(xDoc, "epdm_password");
                ReplaceConfig(xDoc, "epdm_sqlConnectionString");
                ReplaceConfig(xDoc, "sms_pwd");
            }

            // The output is re-serialised from the XDocument, so its layout may differ from the
            // input; any parse or masking exception returns the input instead.
            result = xDoc.ToString();
        }
        catch (Exception)
        {
            result = message;
        }

        return result;
    }

    private static void ReplaceConfig(XDocument xDoc, string configName)
    {
        foreach (var dbPass in xDoc.Descendants()
                         .Where(
                             e => e.Name.ToString() == "CONFIG" && (string)e.Attribute("name") == configName))
        {
            dbPass.Attribute("value").Value = "*****";
        }
    }

}
}
