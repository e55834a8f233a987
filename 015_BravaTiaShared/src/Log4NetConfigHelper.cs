/*
 * Reads and rewrites the log level in a log4net XML config file. Both public methods resolve the
 * path through AppPathResolver, load the file into an XmlDocument and find the root logger's level
 * element with GetLevelNode. SetLogLevel also visits each per-logger level element through
 * GetLevelNodes and saves the document back to the same file. A missing file makes GetLogLevel
 * throw, but SetLogLevel logs an error and returns false.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using log4net;
using BravaTia.Shared.Enums;

namespace BravaTia.Shared
{
    public static class Log4NetConfigHelper
    {
        public static LoggingLevel? GetLogLevel([NotNull] string configPath)
        {
            if (configPath == null)
            {
                throw new System.ArgumentNullException(nameof(configPath));
            }

            var configFilePath = AppPathResolver.GetFullPath(configPath);

            if (!File.Exists(configFilePath))
            {
                throw new System.ArgumentException($"Config file '{configFilePath}' doesn't exist.");
            }

            // With XmlResolver set to null, DTDs or external entities that the file references are
            // not fetched while it loads.
            var configDocument = new XmlDocument { XmlResolver = null };
            configDocument.Load(configFilePath);

            // If there is no root level element or value attribute, the text "Off" is parsed
            // instead. Enum.Parse is case-sensitive here, so this gives a level only if
            // LoggingLevel has a member spelled exactly that way; otherwise the result is null.
            var levelValue = GetLevelNode(configDocument)?.Attributes?["value"]?.Value ?? "Off";

            if (!string.IsNullOrEmpty(levelValue) && TryParseLogLevel(levelValue, out var level))
            {
                return level;
            }

            return null;
        }

        public static bool SetLogLevel([NotNull] string configPath, LoggingLevel level, [CanBeNull] ILog logger = null)
        {
            if (configPath == null)
            {
                throw new System.ArgumentNullException(nameof(configPath));
            }

            var configFilePath = AppPathResolver.GetFullPath(configPath);
            if (!File.Exists(configFilePath))
            {
                logger?.Error($"Config file '{configFilePath}' doesn't exist.");
                return false;
            }

            var configDocument = new XmlDocument { XmlResolver = null };
            configDocument.Load(configFilePath);

            // The root level element comes first, then each logger's level element. If the root
            // has no level element, its null entry is logged and skipped in the same way as a
            // missing attribute.
            foreach (var levelNode in GetLevelNodes(configDocument))
            {
                var levelNodeValueAttribute = levelNode?.Attributes?["value"];
                if (levelNodeValueAttribute == null)
                {
                    logger?.Error(
                        "Can't fine attribute 'value' of root.level node.");
                    continue;
                }

                // The enum member name is written, so a level set here reads back through
                // GetLogLevel's Enum.Parse.
                levelNodeValueAttribute.Value = level.ToString();
            }

            // The file is saved, and true returned, even when no element was changed.
            configDocument.Save(configFilePath);

            return true;
        }

        private static IEnumerable<XmlNode> GetLevelNodes(XmlDocument document)
        {
            if (document == null)
            {
                throw new System.ArgumentNullException(nameof(document));
            }

            yield return GetLevelNode(document);

            foreach (XmlNode levelNode in document.SelectNodes(
                "//configuration/log4net/logger/level"))
            {
                yield return levelNode;
            }
        }

        private static XmlNode GetLevelNode(XmlDocument document)
        {
            if (document == null)
            {
                throw new System.ArgumentNullException(nameof(document));
            }

            // Looks for root/level under a configuration element first, then falls back to a
            // standalone log4net element; because of "//", either element may appear at any depth.
            return document.SelectSingleNode(
                       "//configuration/log4net/root/level")
                   ??
                   document.SelectSingleNode(
                       "//log4net/root/level");
        }

        private static bool TryParseLogLevel([CanBeNull] string value, out LoggingLevel level)
        {
            try
            {
                if (string.IsNullOrEmpty(value))
                {
                    level = LoggingLevel.ALL;
                    return false;
                }

                // Numeric text such as "2" also parses, to the value with that number even if no
                // member is named for it. Any other failure is caught and returned as false, with
                // ALL as a placeholder.
                level = (LoggingLevel) System.Enum.Parse(typeof(LoggingLevel), value);
                return true;
            }
            catch
            {
                level = LoggingLevel.ALL;
                return false;
            }
        }
    }
}
