/*
 * Translates between the text of a license-server options file and per-command database records
 * for one customer. ReadOptionFile checks its inputs, clears the file's earlier results, and calls
 * ParseOptionFile. ParseOptionFile runs each raw line through BuildOptionLine, which gathers words
 * into the shared lWords list across backslash continuations, and then through GetOptionLine,
 * which dispatches on the first word to a Process*Statement builder and pairs the command with the
 * repository that will store it. Entity commands have their user, group, host or IP resolved to an
 * ID, or created, before they are saved. WriteOptionFile does the reverse: it reads stored records
 * back per statement kind and emits them in a fixed section order, keeping feature commands only
 * when they match active license statistics. PrepareUserFeaturePoolsFromOptionsFile and
 * IsUserInWhiteListOfFeature evaluate parsed include and exclude lines for one user and feature.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using log4net;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Server.Logic.OptionFiles;
using BravaTia.Server.VO;
using SeltaNo.Shared;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Logic
{
    /// <summary>
    /// Each instance is bound to one customer name, which every repository and cache lookup below
    /// is keyed by. The lWords list is instance state used by every call to ParseOptionFile on the
    /// instance.
    /// </summary>
    public class OptionFileHandler
    {
        readonly ILog _logger;
        private string _customerName;

        /// <summary>
        /// GetOptionLine assigns these three repositories: the included one for INCLUDE lines, the
        /// excluded one for EXCLUDE lines, and the default one for everything else, including lines
        /// that failed to parse.
        /// </summary>
        IOptRepository _repositoryExcluded;
        IOptRepository _repositoryIncluded;
        IOptRepository _repositoryDefault;
        /// <summary>
        /// FormatFeature uses this pattern when the feature name has no colon. For example, name
        /// f1, keyword K and value v give f1:K=v.
        /// </summary>
        private const string FEATURE_WITH_KEYWORD_PATTERN = "{0}:{1}={2}";
        /// <summary>
        /// FormatFeature uses this pattern when the feature name already contains a colon. A colon
        /// could not also separate the keyword, so the keyword follows a space and the whole token
        /// is quoted, for example "v:f1 K=v". SplitFeatureName accepts that form back, because it
        /// looks for a space before it looks for a colon.
        /// </summary>
        private const string FEATURE_WITH_COLON_AND_KEYWORD_PATTERN = "\"{0} {1}={2}\"";

        /// <summary>
        /// Holds the words of the logical line being assembled. BuildOptionLine clears it only when
        /// the previous physical line did not end in a continuation backslash, so words from
        /// continued lines collect here until the statement is complete.
        /// </summary>
        List<string> lWords = new List<string>();

        public OptionFileHandler(string custName, ILog logger)
        {
            _customerName = custName;
            _logger = logger;
            _repositoryExcluded = new OptExcludedRepository(_customerName);
            _repositoryIncluded = new OptIncludedRepository(_customerName);
            _repositoryDefault = new OptRepository(_customerName);
        }

        /// <summary>
        /// Writes one line per stored policy: the policy name, a space, then its value. The value
        /// is the stored string, or, when an enum code was stored, the text the repository maps
        /// that code back to. A null result from the repository writes nothing.
        /// </summary>
        private void WritePolicy(StringBuilder wr, OptionFile of)
        {
            OptPolicyRepository repository = new OptPolicyRepository(_customerName);
            var result = repository.GetByOptFileID(of.ID);

            if (result == null)
                return;

            foreach (OptPolicyValues item in result)
            {
                wr.Append(item.PolicyName);
                wr.Append(" ");

                if (item.PolicyEnum != null)
                {
                    // GROUPCASEINSENSITIVE and NOLOG values are stored as enum codes by
                    // ProcessPolicyStatement, so their text is looked up again by policy name and
                    // code.
                    var value = repository.GetPolicyValue(item.PolicyName, item.PolicyEnum.Value);
                    wr.AppendLine(value);
                }
                else
                {
                    wr.AppendLine(item.PolicyString);
                }
            }
        }

        /// <summary>
        /// Emits "RESERVE count feature TYPE name" for each stored reservation whose feature
        /// matches an active license. A record whose entity ID no longer resolves to a name is
        /// logged and skipped, so no line with an empty name is written.
        /// </summary>
        private void WriteReserved(StringBuilder wr, OptionFile of, Func<OptFeatureCommand, bool> isActiveLicenseFound)
        {
            OptReservedRepository repository = new OptReservedRepository(_customerName);
            var result = repository.GetByOptFileID(of.ID);

            if (result == null)
                return;

            foreach (OptReserved item in result)
            {
                if (isActiveLicenseFound(item))
                {
                    // EntityType is stored as an int. Casting it back and calling ToString writes
                    // the enum member name (USER, GROUP, HOST and so on) as the entity keyword.
                    OptionEntityType enEntityType = (OptionEntityType)item.EntityType;
                    string strEntityName = new OptRepository(_customerName).GetEntityName(item.EntityId, enEntityType);
                    if (strEntityName == null)
                    {
                        _logger.Error(string.Format("Wrong Entity Name in Reserve Statement. iEntityType = {0}, iEntityID = {1}", item.EntityType, item.EntityId));
                        continue;
                    }
                    wr.Append("RESERVE ");
                    wr.Append(item.NumLic.ToString());
                    wr.Append(" ");
                    wr.Append(FormatFeature(item.FeatureName, item.KeywordName, item.KeywordValue));
                    wr.Append(" ");
                    wr.Append(enEntityType.ToString());
                    wr.Append(" ");
                    // Entity names that contain whitespace are quoted, so BuildOptionLine reads
                    // them back as a single word.
                    wr.AppendLine(GetQuotedStringIfWhitespaced(strEntityName));
                }
            }
        }

        /// <summary>
        /// Emits "EXCLUDEALL TYPE name" lines. These carry no feature, so they are written without
        /// the active-license filter. Unresolvable entities are logged and skipped.
        /// </summary>
        private void WriteExcludeAll(StringBuilder wr, OptionFile of)
        {
            OptExcludeAllRepository repository = new OptExcludeAllRepository(_customerName);
            var result = repository.GetByOptFileID(of.ID);

            if (result == null)
                return;

            foreach (OptExcludeAll item in result)
            {
                OptionEntityType enEntityType = (OptionEntityType)item.EntityType;
                string strEntityName = new OptRepository(_customerName).GetEntityName(item.EntityId, enEntityType);
                if (strEntityName == null)
                {
                    _logger.Error(string.Format("Wrong Entity Name in ExcludeAll Statement. iEntityType = {0}, iEntityID = {1}", item.EntityType, item.EntityId));
                    continue;
                }

                wr.Append("EXCLUDEALL ");
                wr.Append(enEntityType.ToString());
                wr.Append(" ");
                wr.AppendLine(GetQuotedStringIfWhitespaced(strEntityName));
            }
        }

        /// <summary>
        /// Emits "INCLUDEALL TYPE name" lines in the same way as WriteExcludeAll. These are also
        /// unfiltered by active licenses, because they apply to all features.
        /// </summary>
        private void WriteIncludeAll(StringBuilder wr, OptionFile of)
        {
            OptIncludeAllRepository repository = new OptIncludeAllRepository(_customerName);
            var result = repository.GetByOptFileID(of.ID);

            if (result == null)
                return;

            foreach (OptIncludeAll item in result)
            {
                OptionEntityType enEntityType = (OptionEntityType)item.EntityType;
                string strEntityName = new OptRepository(_customerName).GetEntityName(item.EntityId, enEntityType);
                if (strEntityName == null)
                {
                    _logger.Error(string.Format("Wrong Entity Name in ExcludeAll Statement. iEntityType = {0}, iEntityID = {1}", item.EntityType, item.EntityId));
                    continue;
                }

                wr.Append("INCLUDEALL ");
                wr.Append(enEntityType.ToString());
                wr.Append(" ");
                wr.AppendLine(GetQuotedStringIfWhitespaced(strEntityName));
            }
        }

        /// <summary>
        /// Emits "BORROW_LOWWATER feature count" for each stored record whose feature matches an
        /// active license. There is no entity to resolve here.
        /// </summary>
        private void WriteBorrowLowwater(StringBuilder wr, OptionFile of, Func<OptFeatureCommand, bool> isActiveLicenseFound)
        {
            OptBorrowLowwaterRepository repository = new OptBorrowLowwaterRepository(_customerName);
            var result = repository.GetByOptFileID(of.ID);

            if (result == null)
                return;

            foreach (OptBorrowLowwater item in result)
            {
                if (isActiveLicenseFound(item))
                {
                    wr.Append("BORROW_LOWWATER ");
                    wr.Append(FormatFeature(item.FeatureName, item.KeywordName, item.KeywordValue));
                    wr.Append(" ");
                    wr.AppendLine(item.NLicenses.ToString());
                }
            }
        }

        /// <summary>
        /// Emits "EXCLUDE feature TYPE name" for records whose feature matches an active license. A
        /// record whose entity ID no longer maps to a name is logged and dropped.
        /// </summary>
        private void WriteExcluded(StringBuilder wr, OptionFile of, Func<OptFeatureCommand, bool> isActiveLicenseFound)
        {
            OptExcludedRepository repository = new OptExcludedRepository(_customerName);
            var result = repository.GetByOptFileID(of.ID);

            if (result == null)
                return;

            foreach (OptExcluded item in result)
            {
                if (isActiveLicenseFound(item))
                {
                    OptionEntityType enEntityType = (OptionEntityType)item.EntityType;
                    string strEntityName = new OptRepository(_customerName).GetEntityName(item.EntityId, enEntityType);
                    if (strEntityName == null)
                    {
                        _logger.Error(string.Format("Wrong Entity Name in Exclude Statement. iEntityType = {0}, iEntityID = {1}", item.EntityType, item.EntityId));
                        continue;
                    }

                    wr.Append("EXCLUDE ");
                    wr.Append(FormatFeature(item.FeatureName, item.KeywordName, item.KeywordValue));
                    wr.Append(" ");
                    wr.Append(enEntityType.ToString());
                    wr.Append(" ");
                    wr.AppendLine(GetQuotedStringIfWhitespaced(strEntityName));
                }
            }
        }

        /// <summary>
        /// Emits "INCLUDE feature TYPE name" for records whose feature matches an active license.
        /// It follows the same skip-on-missing-entity rule as the other entity writers.
        /// </summary>
        private void WriteIncluded(StringBuilder wr, OptionFile of, Func<OptFeatureCommand, bool> isActiveLicenseFound)
        {
            OptIncludedRepository repository = new OptIncludedRepository(_customerName);
            var result = repository.GetByOptFileID(of.ID);

            if (result == null)
                return;

            foreach (OptIncluded item in result)
            {
                if (isActiveLicenseFound(item))
                {
                    OptionEntityType enEntityType = (OptionEntityType)item.EntityType;
                    string strEntityName = new OptRepository(_customerName).GetEntityName(item.EntityId, enEntityType);
                    if (strEntityName == null)
                    {
                        _logger.Error(string.Format("Wrong Entity Name in Include Statement. iEntityType = {0}, iEntityID = {1}", item.EntityType, item.EntityId));
                        continue;
                    }

                    wr.Append("INCLUDE ");
                    wr.Append(FormatFeature(item.FeatureName, item.KeywordName, item.KeywordValue));
                    wr.Append(" ");
                    wr.Append(enEntityType.ToString());
                    wr.Append(" ");
                    wr.AppendLine(GetQuotedStringIfWhitespaced(strEntityName));
                }
            }
        }

        /// <summary>
        /// Emits "EXCLUDE_BORROW feature TYPE name" for records whose feature matches an active
        /// license. Unresolvable entities are logged and skipped.
        /// </summary>
        private void WriteExcludeBorrow(StringBuilder wr, OptionFile of, Func<OptFeatureCommand, bool> isActiveLicenseFound)
        {
            OptExcludeBorrowRepository repository = new OptExcludeBorrowRepository(_customerName);
            var result = repository.GetByOptFileID(of.ID);

            if (result == null)
                return;

            foreach (OptExcludeBorrow item in result)
            {
                if (isActiveLicenseFound(item))
                {
                    OptionEntityType enEntityType = (OptionEntityType)item.EntityType;
                    string strEntityName = new OptRepository(_customerName).GetEntityName(item.EntityId, enEntityType);
                    if (strEntityName == null)
                    {
                        _logger.Error(string.Format("Wrong Entity Name in Exclude Statement. iEntityType = {0}, iEntityID = {1}", item.EntityType, item.EntityId));
                        continue;
                    }

                    wr.Append("EXCLUDE_BORROW ");
                    wr.Append(FormatFeature(item.FeatureName, item.KeywordName, item.KeywordValue));
                    wr.Append(" ");
                    wr.Append(enEntityType.ToString());
                    wr.Append(" ");
                    wr.AppendLine(GetQuotedStringIfWhitespaced(strEntityName));
                }
            }
        }

        /// <summary>
        /// Emits "INCLUDE_BORROW feature TYPE name" for records whose feature matches an active
        /// license. Unresolvable entities are logged and skipped.
        /// </summary>
        private void WriteIncludeBorrow(StringBuilder wr, OptionFile of, Func<OptFeatureCommand, bool> isActiveLicenseFound)
        {
            OptIncludeBorrowRepository repository = new OptIncludeBorrowRepository(_customerName);
            var result = repository.GetByOptFileID(of.ID);

            if (result == null)
                return;

            foreach (OptIncludeBorrow item in result)
            {
                if (isActiveLicenseFound(item))
                {
                    OptionEntityType enEntityType = (OptionEntityType)item.EntityType;
                    string strEntityName = new OptRepository(_customerName).GetEntityName(item.EntityId, enEntityType);
                    if (strEntityName == null)
                    {
                        _logger.Error(string.Format("Wrong Entity Name in Exclude Statement. iEntityType = {0}, iEntityID = {1}", item.EntityType, item.EntityId));
                        continue;
                    }

                    wr.Append("INCLUDE_BORROW ");
                    wr.Append(FormatFeature(item.FeatureName, item.KeywordName, item.KeywordValue));
                    wr.Append(" ");
                    wr.Append(enEntityType.ToString());
                    wr.Append(" ");
                    wr.AppendLine(GetQuotedStringIfWhitespaced(strEntityName));
                }
            }
        }

        /// <summary>
        /// Emits "LINGER feature seconds" for records whose feature matches an active license.
        /// </summary>
        private void WriteLinger(StringBuilder wr, OptionFile of, Func<OptFeatureCommand, bool> isActiveLicenseFound)
        {
            OptLingerRepository repository = new OptLingerRepository(_customerName);
            var result = repository.GetByOptFileID(of.ID);

            if (result == null)
                return;

            foreach (OptLinger item in result)
            {
                if (isActiveLicenseFound(item))
                {
                    wr.Append("LINGER ");
                    wr.Append(FormatFeature(item.FeatureName, item.KeywordName, item.KeywordValue));
                    wr.Append(" ");
                    wr.AppendLine(item.NSeconds.ToString());
                }
            }
        }

        /// <summary>
        /// Emits "MAX count feature TYPE name" for records whose feature matches an active license.
        /// The count comes before the feature, matching the word positions ProcessMaxStatement
        /// reads.
        /// </summary>
        private void WriteMax(StringBuilder wr, OptionFile of, Func<OptFeatureCommand, bool> isActiveLicenseFound)
        {
            OptMaxRepository repository = new OptMaxRepository(_customerName);
            var result = repository.GetByOptFileID(of.ID);

            if (result == null)
                return;

            foreach (OptMax item in result)
            {
                if (isActiveLicenseFound(item))
                {
                    OptionEntityType enEntityType = (OptionEntityType)item.EntityType;
                    string strEntityName = new OptRepository(_customerName).GetEntityName(item.EntityId, enEntityType);
                    if (strEntityName == null)
                    {
                        _logger.Error(string.Format("Wrong Entity Name in Exclude Statement. iEntityType = {0}, iEntityID = {1}", item.EntityType, item.EntityId));
                        continue;
                    }

                    wr.Append("MAX ");
                    wr.Append(item.NumLic.ToString());
                    wr.Append(" ");
                    wr.Append(FormatFeature(item.FeatureName, item.KeywordName, item.KeywordValue));
                    wr.Append(" ");
                    wr.Append(enEntityType.ToString());
                    wr.Append(" ");
                    wr.AppendLine(GetQuotedStringIfWhitespaced(strEntityName));
                }
            }
        }

        /// <summary>
        /// Emits "MAX_BORROW_HOURS feature hours" for records whose feature matches an active
        /// license.
        /// </summary>
        private void WriteMaxBorrowHours(StringBuilder wr, OptionFile of, Func<OptFeatureCommand, bool> isActiveLicenseFound)
        {
            OptMaxBorrowHoursRepository repository = new OptMaxBorrowHoursRepository(_customerName);
            var result = repository.GetByOptFileID(of.ID);

            if (result == null)
                return;

            foreach (OptMaxBorrowHours item in result)
            {
                if (isActiveLicenseFound(item))
                {
                    wr.Append("MAX_BORROW_HOURS ");
                    wr.Append(FormatFeature(item.FeatureName, item.KeywordName, item.KeywordValue));
                    wr.Append(" ");
                    wr.AppendLine(item.NHours.ToString());
                }
            }
        }

        /// <summary>
        /// Emits "MAX_OVERDRAFT feature count" for records whose feature matches an active license.
        /// </summary>
        private void WriteMaxOverdraft(StringBuilder wr, OptionFile of, Func<OptFeatureCommand, bool> isActiveLicenseFound)
        {
            OptMaxOverdraftRepository repository = new OptMaxOverdraftRepository(_customerName);
            var result = repository.GetByOptFileID(of.ID);

            if (result == null)
                return;

            foreach (OptMaxOverdraft item in result)
            {
                if (isActiveLicenseFound(item))
                {
                    wr.Append("MAX_OVERDRAFT ");
                    wr.Append(FormatFeature(item.FeatureName, item.KeywordName, item.KeywordValue));
                    wr.Append(" ");
                    wr.AppendLine(item.NLicenses.ToString());
                }
            }
        }

        /// <summary>
        /// Emits "TIMEOUT feature seconds" for records whose feature matches an active license.
        /// </summary>
        private void WriteTimeout(StringBuilder wr, OptionFile of, Func<OptFeatureCommand, bool> isActiveLicenseFound)
        {
            OptTimeoutRepository repository = new OptTimeoutRepository(_customerName);
            var result = repository.GetByOptFileID(of.ID);

            if (result == null)
                return;

            foreach (OptTimeout item in result)
            {
                if (isActiveLicenseFound(item))
                {
                    wr.Append("TIMEOUT ");
                    wr.Append(FormatFeature(item.FeatureName, item.KeywordName, item.KeywordValue));
                    wr.Append(" ");
                    wr.AppendLine(item.NSeconds.ToString());
                }
            }
        }

        /// <summary>
        /// Writes each group of the option file as "GROUP name member member ...". Long member
        /// lists are wrapped onto extra physical lines, and each extra line repeats the "GROUP name
        /// " prefix. This yields several GROUP lines with the same name, which the readers below
        /// merge by group name.
        /// </summary>
        private void WriteGroups(StringBuilder wr, OptionFile of)
        {
            int length = 0;
            var groups = of.Groups;

            if (groups == null)
                return;

            foreach (DAL.Domain.Group item in groups)
            {
                string cmd = string.Format("GROUP {0} ", GetQuotedStringIfWhitespaced(item.GroupName));
                // The length variable counts characters on the current output line and starts with
                // the prefix length. For example, "GROUP eng " starts it at 10.
                length = cmd.Length;
                wr.Append(cmd);
                // Members are written only for groups flagged as user groups with the character
                // '1'.
                if (item.IsUsersGroup == '1')
                {
                    var users = item.Users;
                    if (users != null)
                    {
                        foreach (User ib in users)
                        {

                            // Wraps before a name would push the line past 78 characters. For
                            // example, at length 76 a 3-character name gives 76 > 75, so a new
                            // line is started with the prefix and the count resets to the prefix
                            // length. A 2-character name would still fit, since 76 > 76 is false.
                            if (length > 78 - ib.UserName.Length)
                            {
                                wr.AppendLine("");
                                length = cmd.Length;
                                wr.Append(cmd);
                            }

                            // The extra 1 accounts for the trailing space written after every
                            // name.
                            length += ib.UserName.Length + 1;

                            wr.Append(GetQuotedStringIfWhitespaced(ib.UserName));
                            wr.Append(" ");
                        }
                        // Ends the last physical line of this group, so the next statement starts
                        // on its own line.
                        wr.AppendLine();

                    }
                }
            }
        }

        /// <summary>
        /// Returns the value wrapped in double quotes when it contains any whitespace character,
        /// and otherwise returns it unchanged. For example, John Smith becomes "John Smith". A null
        /// value comes back as null.
        /// </summary>
        private string GetQuotedStringIfWhitespaced(string value)
        {
            string retVal = value;
            if (value != null)
            {
                if(value.Any(c => char.IsWhiteSpace(c)))
                {
                    retVal = string.Format("\"{0}\"", value);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Rebuilds the feature token of a statement from its stored parts. The name is returned
        /// alone unless both the keyword name and the keyword value are non-blank. A keyword value
        /// that contains a space character is quoted first. For example, f1 with K and a b gives
        /// f1:K="a b". Only the space character triggers quoting here, not other whitespace.
        /// </summary>
        private string FormatFeature(string name, string keywordName, string keywordValue)
        {
            string retVal = name;

            if (name != null && !(string.IsNullOrWhiteSpace(keywordName) || string.IsNullOrWhiteSpace(keywordValue)))
            {
                string newKeywordValue = keywordValue.Contains(' ') ?
                                            string.Format("\"{0}\"", keywordValue) :
                                            keywordValue;

                retVal = name.Contains(':') ?
                    string.Format(FEATURE_WITH_COLON_AND_KEYWORD_PATTERN, name, keywordName, newKeywordValue) :
                    string.Format(FEATURE_WITH_KEYWORD_PATTERN, name, keywordName, newKeywordValue);
            }

            return retVal;
        }

        /// <summary>
        /// Writes each host group as "HOST_GROUP name host host ...". It uses the same 78-character
        /// wrapping and repeated prefix as WriteGroups. Unlike WriteGroups, it writes members
        /// without checking a group-type flag.
        /// </summary>
        private void WriteHostGroups(StringBuilder wr, OptionFile of)
        {
            int length = 0;
            var groups = of.HostGroups;

            if (groups == null)
                return;

            foreach (DAL.Domain.Group item in groups)
            {
                string cmd = string.Format("HOST_GROUP {0} ", GetQuotedStringIfWhitespaced(item.GroupName));
                length = cmd.Length;
                wr.Append(cmd);
                if (item.Computers != null)
                {
                    foreach (Computer ib in item.Computers)
                    {
                        if (length > 78 - ib.Hostname.Length)
                        {
                            wr.AppendLine("");
                            length = cmd.Length;
                            wr.Append(cmd);
                        }

                        length += ib.Hostname.Length + 1;

                        wr.Append(GetQuotedStringIfWhitespaced(ib.Hostname));
                        wr.Append(" ");
                    }
                    wr.AppendLine();
                }
            }
        }

        /// <summary>
        /// Rebuilds the options file text from stored records. Policies come first, then a blank
        /// line, then the per-feature TIMEOUT, LINGER and borrow settings, then another blank line.
        /// After that come the GROUP and HOST_GROUP definitions, and last the MAX, RESERVE and
        /// include/exclude restrictions, so groups appear before the lines that name them.
        /// Policies, groups and the *ALL statements are written in full. Every feature-specific
        /// statement passes through the active-license predicate.
        /// </summary>
        public string WriteOptionFile(OptionFile optFile)
        {
            // Active license statistics are taken from the customer's feature statistics cache.
            // They are narrowed to the server and vendor that own this option file.
            FeaturesStatisticsCache _featuresStatisticsCache = CustomerMapper.Map[_customerName].CustomerFeaturesStatisticsCache;
            IList<FeatureStatistics> activeLicenses = _featuresStatisticsCache.GetByLicenseServerAndVendor(optFile.ParentServer.ID, optFile.Vendor);

            // A feature command counts as active when some statistics row has exactly the same
            // feature name (case-sensitive). If the command has no keyword, any such row is
            // enough. Otherwise the keyword selects which statistics field must equal the keyword
            // value: ASSET_INFO uses AdditionalKey, VERSION uses Version, VENDOR_STRING uses
            // VendorString, and HOSTID uses HostIds. A command with any other keyword never
            // matches, so it is left out of the output.
            Func<OptFeatureCommand, bool> isActiveLicenseFound = inc => activeLicenses.Any(l =>
                                        (l.FeatureName == inc.FeatureName) &&
                                        (inc.KeywordName.IsNullOrEmpty() ||
                                         (inc.KeywordName == BravaTia.Server.Enums.OptionFileFeatureKeywordName.ASSET_INFO.Description() && inc.KeywordValue == l.AdditionalKey) ||
                                         (inc.KeywordName == BravaTia.Server.Enums.OptionFileFeatureKeywordName.VERSION.Description() && inc.KeywordValue == l.Version) ||
                                         (inc.KeywordName == BravaTia.Server.Enums.OptionFileFeatureKeywordName.VENDOR_STRING.Description() && inc.KeywordValue == l.VendorString) ||
                                         (inc.KeywordName == BravaTia.Server.Enums.OptionFileFeatureKeywordName.HOSTID.Description() && inc.KeywordValue == l.HostIds)));

            StringBuilder sw = new StringBuilder();

            WritePolicy(sw, optFile);

            // A blank line separates the policy section from the per-feature settings.
            sw.AppendLine();

            WriteTimeout(sw, optFile, isActiveLicenseFound);
            WriteLinger(sw, optFile, isActiveLicenseFound);

            WriteMaxBorrowHours(sw, optFile, isActiveLicenseFound);
            WriteMaxOverdraft(sw, optFile, isActiveLicenseFound);
            WriteBorrowLowwater(sw, optFile, isActiveLicenseFound);

            // A blank line separates the per-feature settings from the group definitions and
            // restrictions.
            sw.AppendLine();

            WriteGroups(sw, optFile);
            WriteHostGroups(sw, optFile);

            WriteMax(sw, optFile, isActiveLicenseFound);
            WriteReserved(sw, optFile, isActiveLicenseFound);
            WriteExcludeAll(sw, optFile);
            WriteIncludeAll(sw, optFile);
            WriteExcluded(sw, optFile, isActiveLicenseFound);
            WriteIncluded(sw, optFile, isActiveLicenseFound);
            WriteExcludeBorrow(sw, optFile, isActiveLicenseFound);
            WriteIncludeBorrow(sw, optFile, isActiveLicenseFound);
            return sw.ToString();
        }

        /// <summary>
        /// Parse the options file lines and store their commands
        /// </summary>
        /// <param name="sr"></param>
        /// <returns></returns>
        internal bool ReadOptionFile(string[] sr, OptionFile optionsFile, LicenseServer server)
        {
            // Stays false unless parsing and saving finish. Any exception after the argument
            // checks is caught below, so the caller then receives false instead of an exception.
            var result = false;

            // A null line array is the only argument error that also raises a console alert before
            // throwing. The other two null checks only throw.
            if (sr == null)
            {
                _logger.Error("Can't read option file - null");
                string cAlertMessageRead = string.Format("Can't read option file: {0}, the data is empty.", optionsFile);
                ConsoleAlertHelper.AddConsoleAlert(server, cAlertMessageRead, null, AlertSeverity.Alert, AlertSource.OptionsFile, _customerName);
                throw new ArgumentNullException("sr");
            }
            if (optionsFile == null)
                throw new ArgumentNullException("optionsFile");
            if (server == null)
                throw new ArgumentNullException("server");

            try
            {
                // The time of day is captured once and used in both the start and the finish
                // alert, so both messages carry the start time. The stopwatch measures the actual
                // duration for the debug log.
                var time = DateTime.Now.TimeOfDay.ToString();
                var timerOptionsFileHandle = new Stopwatch();
                timerOptionsFileHandle.Start();

                var aAlertMessageStartRead = string.Format("Start reading options file: {0}, TS:{1}", optionsFile, time);
                _logger.Debug("**************** Start reading options file: [" + optionsFile.Description + "] ****************");
                ConsoleAlertHelper.AddConsoleAlert(server, aAlertMessageStartRead, null, AlertSeverity.Notice, AlertSource.OptionsFile, _customerName);
                // Earlier stored results for this option file are removed before anything new is
                // saved, so reading the same file again replaces its records instead of adding to
                // them.
                OptRepository.CleanPrevOptionFileResults(optionsFile, false, _customerName);

                // fill commands from file
                var lines = ParseOptionFile(sr, optionsFile);
                // An empty parse result skips saving, but the read still counts as successful.
                if (lines != null && lines.Count > 0)
                {
                    // The entity handler receives all parsed lines before any command is saved.
                    new OptionsFileEntityHandler(_customerName, optionsFile, _logger)
                        .HandleOptionsFileEntities(lines);

                    // now save all commands
                    foreach (OptionLinePair item in lines.Where(l => l.OptionLinePair != null).Select(l => l.OptionLinePair))
                    {
                        // Commands that name an entity are saved only when HandleEntityID resolves
                        // or creates an ID for it. Otherwise the command is logged and not stored.
                        // Other commands are always saved.
                        if (item.Command is OptCommandWithEntity)
                        {
                            if (HandleEntityID(item.Command as OptCommandWithEntity, optionsFile))
                            {
                                // Add stores the command through the repository that GetOptionLine
                                // paired with it.
                                item.Add();
                            }
                            else
                            {
                                _logger.Error("optionPair is not added to DB");
                            }
                        }
                        else
                        {
                            // Policy commands are also checked for NOLOG, which raises a console
                            // alert before the command is saved.
                            if (item.Command is OptPolicyValues)
                            {
                                HandlePolicyAlert(item.Command as OptPolicyValues, server);
                            }
                            item.Add();
                        }
                    }
                }
                timerOptionsFileHandle.Stop();
                _logger.DebugFormat(
                    "**************** Finished reading options file: [{0}]. Duration: {1} ****************",
                    optionsFile.Description, timerOptionsFileHandle.Elapsed);
                // Reached only after every command was handled. If a save throws partway, the
                // commands saved before it stay stored and the method returns false.
                result = true;
                aAlertMessageStartRead = string.Format("Finished reading options file: {0}, TS:{1}", optionsFile, time);
                ConsoleAlertHelper.AddConsoleAlert(server, aAlertMessageStartRead, null, AlertSeverity.Notice, AlertSource.OptionsFile, _customerName);
            }
            catch (Exception ex)
            {
                // The failure alert points to the log, where the exception details are written.
                var msg = string.Format("Failed reading options file: {0}, see more details in log file.", optionsFile);
                _logger.Error(msg, ex);
                ConsoleAlertHelper.AddConsoleAlert(server, msg, null, AlertSeverity.Alert, AlertSource.OptionsFile, _customerName);
            }

            return result;
        }

        /// <summary>
        /// Fills command.EntityId from the entity name and returns whether the command may be
        /// saved. A blank entity name returns false straight away.
        /// </summary>
        private bool HandleEntityID(OptCommandWithEntity command, OptionFile optionsFile)
        {
            var result = true;
            if (!string.IsNullOrWhiteSpace(command.EntityName))
            {
                var entityName = command.EntityName;
                OptionEntityType iEntityType = (OptionEntityType)command.EntityType;
                // GetEntityId returns null when nothing is found, and Convert.ToInt32 of a boxed
                // null gives 0. So 0 here means the entity is not in the database yet.
                command.EntityId = Convert.ToInt32(GetEntityId(entityName, iEntityType, optionsFile));
                if (command.EntityId == 0)
                {
                    // Users, hosts and internet addresses are created on demand. Groups, host
                    // groups and displays are not created, so for those the command is rejected.
                    // The Add helpers return 0 rather than null on failure, and 0 counts as a
                    // value here.
                    var entityId = ProcessMissingEntity(entityName, iEntityType, optionsFile);
                    if (entityId.HasValue)
                    {
                        command.EntityId = entityId.Value;
                    }
                    else
                    {
                        result = false;
                        _logger.ErrorFormat("Setting command with entity {0} to null since we have problem with the entity {0}", command.EntityName);
                    }
                }
            }
            else
            {
                _logger.Error("Entity name of command is empty");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Raises an alert for every NOLOG policy. The name can be compared exactly because
        /// ProcessPolicyStatement has already upper-cased it. PolicyString holds the upper-cased
        /// argument, for example IN, which becomes part of the message.
        /// </summary>
        private void HandlePolicyAlert(OptPolicyValues command, LicenseServer server)
        {
            // this is Policy command
            // check if it is 'NOLOG IN' or 'NOLOG ker_check_checkin'
            // Somebody disabled logging. We should warn about it
            if (!string.IsNullOrEmpty(command.PolicyName) && command.PolicyName.Equals("NOLOG"))
            {
                var msg = "Read Options file: Not logging " + command.PolicyString + " messages for " + server.Description;
                _logger.Error(msg);
                ConsoleAlertHelper.AddConsoleAlert(server, msg, null, AlertSeverity.Alert, AlertSource.OptionsFile, _customerName);
            }
        }

        /// <summary>
        /// Parse config lines from options file
        /// </summary>
        /// <param name="sr"></param>
        /// <param name="of"></param>
        public List<OptionFileHandler.OptionLine> ParseOptionFile(string[] sr, OptionFile of)
        {
            // Always returns a list, never null. It is empty when the input is null or holds no
            // statements.
            List<OptionFileHandler.OptionLine> retList = new List<OptionFileHandler.OptionLine>();

            if (sr != null)
            {
                var cnt = sr.Length;
                string line;

                var timerOptionsFileParse = new Stopwatch();
                timerOptionsFileParse.Start();
                _logger.Debug("=============== Start parsing options file ===============");

                // Carries the continuation flag from one physical line to the next. While it is
                // true, BuildOptionLine keeps adding to lWords instead of clearing it.
                bool eol = false;

                for (var i = 0; i < cnt; i++)
                {
                    line = sr[i];
                    // Appends this line's words to lWords and returns true when the line ends with
                    // a lone backslash. For example, "INCLUDE f1 USER \" followed by "bob" returns
                    // true with three words, then false with four words, and the statement is
                    // processed once.
                    eol = BuildOptionLine(line, eol);

                    // skip blank lines
                    if (eol || lWords.Count == 0)
                        continue;

                    _logger.Debug("Parsing options line: " + line);
                    _logger.Debug("Process " + lWords[0] + " Statement " + line);

                    // The first word is the command keyword, and GetOptionLine upper-cases it
                    // before dispatching.
                    OptionFileHandler.OptionLine ol = GetOptionLine(lWords, lWords[0], of);
                    if (ol != null)
                        retList.Add(ol);
                }

                timerOptionsFileParse.Stop();
                _logger.DebugFormat("=============== Finished parsing options file. duration: {0} ===============", timerOptionsFileParse.Elapsed);
            }
            else
            {
                _logger.Error("Can't parse options file - null");
            }

            return retList;
        }

        /// <summary>
        /// Returns the positions of the licenses this user may draw from for the feature. Positions
        /// refer to the licenses after sorting by SortOrder. An EXCLUDEALL for the user, or for a
        /// group holding the user, returns an empty list. A matching INCLUDEALL adds every
        /// position. Each license is then checked against keyword-matching INCLUDE and EXCLUDE
        /// lines. Floating licenses that no such line restricts are open to the user.
        /// </summary>
        public List<int> PrepareUserFeaturePoolsFromOptionsFile(List<OptionLine> lines, string feature, string username, List<License> licenses)
        {
            HashSet<int> retVal = new HashSet<int>();
            // Marks license positions that some INCLUDE for another entity or some EXCLUDE has
            // restricted. A marked floating license is added only when an include for this user or
            // one of the user's groups adds it explicitly.
            HashSet<int> excludesIndicateIncludes = new HashSet<int>();

            LicenseSortComparer comparer = new LicenseSortComparer();
            // The parameter is replaced by a sorted copy, so returned positions refer to this
            // order and not to the caller's list.
            licenses = licenses.OrderBy(l => l.SortOrder, comparer).ToList();

            if (licenses != null && licenses.Count > 0)
            {
                // Feature names are compared exactly here, so INCLUDE and EXCLUDE lines only count
                // when their feature matches case and all.
                var includesSelected = lines.Where(l => l.OptionLinePair != null && ((l.OptionLinePair.Command is OptIncluded && ((l.OptionLinePair.Command as OptIncluded).FeatureName == feature)))).Select(p => p.OptionLinePair);
                var includesAll = lines.Where(l => l.OptionLinePair != null && (l.OptionLinePair.Command is OptIncludeAll)).Select(p => p.OptionLinePair);

                var excludesSelected = lines.Where(l => l.OptionLinePair != null && ((l.OptionLinePair.Command is OptExcluded && ((l.OptionLinePair.Command as OptExcluded).FeatureName == feature)))).Select(p => p.OptionLinePair);
                var excludesAll = lines.Where(l => l.OptionLinePair != null && (l.OptionLinePair.Command is OptExcludeAll)).Select(p => p.OptionLinePair);

                // Only GROUP and USER_GROUP lines are used; host groups lack the user-group flag.
                // Lines that share a name are merged. For example, "GROUP eng a b" and "GROUP eng
                // c" give eng with members a, b and c, which undoes the wrapping done by
                // WriteGroups.
                var groupedOptFileGroups = lines.Where(l => l.Group != null && l.OptionLinePair == null && l.Group.IsUsersGroup == '1').Select(p => p.Group).GroupBy(g => g.GroupName);
                Dictionary<string, IList<User>> optionsFileUsersGroups = new Dictionary<string, IList<User>>();
                foreach (IGrouping<string, DAL.Domain.Group> group in groupedOptFileGroups)
                {
                    optionsFileUsersGroups.Add(group.Key, group.SelectMany(g => g.Users).ToList());
                }

                bool isUserExcluded = false;

                // Exclusion from all features is checked first and stops at the first hit. User
                // names compare without regard to case.
                foreach (OptionLinePair exclude in excludesAll)
                {
                    var exludedEntityType = (exclude.Command as OptExcludeAll).EntityType;
                    string exludedEntityName = (exclude.Command as OptExcludeAll).EntityName;

                    if (exludedEntityType == (int)OptionFileEntityType.User)
                    {
                        if (exludedEntityName.Equals(username, StringComparison.OrdinalIgnoreCase))
                        {
                            isUserExcluded = true;
                            break;
                        }
                    }
                    else if (exludedEntityType == (int)OptionFileEntityType.Group)
                    {
                        // Group names are dictionary keys, so at most one entry matches. A missing
                        // group gives a default pair whose Value is null, which the next check
                        // handles.
                        var existingGroup = optionsFileUsersGroups.Where(g => g.Key == exludedEntityName).SingleOrDefault();
                        if (existingGroup.Value != null && existingGroup.Value.Count > 0)
                        {
                            if(existingGroup.Value.Any(u => u.UserName.Equals(username, StringComparison.OrdinalIgnoreCase)))
                            {
                                isUserExcluded = true;
                                break;
                            }
                        }
                    }
                }

                if (!isUserExcluded)
                {

                    // An INCLUDEALL for the user or for a group containing the user opens every
                    // license position. Later EXCLUDE lines can still remove single positions.
                    foreach (OptionLinePair include in includesAll)
                    {
                        var includedEntityType = (include.Command as OptIncludeAll).EntityType;
                        string includedEntityName = (include.Command as OptIncludeAll).EntityName;

                        if (includedEntityType == (int)OptionFileEntityType.User)
                        {
                            if (includedEntityName.Equals(username, StringComparison.OrdinalIgnoreCase))
                            {
                                // All licenses pool is included
                                for (int i = 0; i < licenses.Count; i++)
                                {
                                    retVal.Add(i);
                                }
                            }
                        }
                        else if (includedEntityType == (int)OptionFileEntityType.Group)
                        {
                            var existingGroup = optionsFileUsersGroups.Where(g => g.Key == includedEntityName).SingleOrDefault();
                            if (existingGroup.Value != null && existingGroup.Value.Count > 0)
                            {
                                if(existingGroup.Value.Any(u => u.UserName.Equals(username, StringComparison.OrdinalIgnoreCase)))
                                {
                                    for (int i = 0; i < licenses.Count; i++)
                                    {
                                        retVal.Add(i);
                                    }
                                }
                            }
                        }
                    }

                    // Counts positions in the same sorted order that the returned positions refer
                    // to.
                    int licenseIndex = 0;

                    foreach (var license in licenses)
                    {
                        foreach (OptionLinePair include in includesSelected)
                        {
                            var featureCommand = include.Command as OptFeatureCommand;
                            var includedEntityType = (include.Command as OptIncluded).EntityType;
                            string includedEntityName = (include.Command as OptIncluded).EntityName;

                            // INCLUDE lines affect this license only when their keyword value
                            // equals the matching field of the license, as decided by
                            // IsKeywordMatchingLicense.
                            if (IsKeywordMatchingLicense(featureCommand, license))
                            {
                                if (includedEntityType == (int)OptionFileEntityType.User)
                                {
                                    // An include for this user adds the position and clears any
                                    // restriction mark on it. An include for another user marks
                                    // the position as restricted instead.
                                    if (includedEntityName.Equals(username, StringComparison.OrdinalIgnoreCase))
                                    {
                                        retVal.Add(licenseIndex);
                                        excludesIndicateIncludes.Remove(licenseIndex);
                                    }
                                    else
                                    {
                                        excludesIndicateIncludes.Add(licenseIndex);
                                    }
                                }
                                else if (includedEntityType == (int)OptionFileEntityType.Group)
                                {
                                    var existingGroup = optionsFileUsersGroups.Where(g => g.Key == includedEntityName).SingleOrDefault();
                                    if (existingGroup.Value != null && existingGroup.Value.Count > 0)
                                    {
                                        if(existingGroup.Value.Any(u => u.UserName.Equals(username, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            retVal.Add(licenseIndex);
                                            excludesIndicateIncludes.Remove(licenseIndex);
                                            // Skips the mark below once the user is found in the
                                            // included group. If the group is unknown or does not
                                            // contain the user, the position is marked.
                                            continue;
                                        }
                                    }
                                    excludesIndicateIncludes.Add(licenseIndex);
                                }
                            }
                        }

                        // Excludes run after includes for the same license, so an exclude for the
                        // user removes a position that an include just added.
                        foreach (OptionLinePair exclude in excludesSelected)
                        {
                            var featureCommand = exclude.Command as OptFeatureCommand;
                            var exludedEntityType = (exclude.Command as OptExcluded).EntityType;
                            string exludedEntityName = (exclude.Command as OptExcluded).EntityName;

                            if (IsKeywordMatchingLicense(featureCommand, license))
                            {
                                if (exludedEntityType == (int)OptionFileEntityType.User)
                                {
                                    if (exludedEntityName.Equals(username, StringComparison.OrdinalIgnoreCase))
                                    {
                                        excludesIndicateIncludes.Add(licenseIndex);
                                        retVal.Remove(licenseIndex);
                                    }
                                }
                                else if (exludedEntityType == (int)OptionFileEntityType.Group)
                                {
                                    var existingGroup = optionsFileUsersGroups.Where(g => g.Key == exludedEntityName).SingleOrDefault();
                                    if (existingGroup.Value != null && existingGroup.Value.Count > 0)
                                    {
                                        if(existingGroup.Value.Any(u => u.UserName.Equals(username, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            excludesIndicateIncludes.Add(licenseIndex);
                                            retVal.Remove(licenseIndex);
                                        }
                                    }
                                }
                            }
                        }

                        // An unmarked floating license is open to everyone. For example, with two
                        // floating licenses and only "INCLUDE f:VERSION=1 USER bob" matching the
                        // first, alice gets position 1 while bob gets positions 0 and 1.
                        if (!excludesIndicateIncludes.Contains(licenseIndex) && (license.LicenseType == LicenseTypes.FLOATING))
                        {
                            retVal.Add(licenseIndex);
                        }

                        licenseIndex++;
                    }
                }
            }

            return retVal.ToList();
        }

        /// <summary>
        /// Returns true for the first keyword whose value equals the corresponding license field.
        /// Values are compared exactly. VERSION, VENDOR_STRING and HOSTID are checked against the
        /// license itself. The remaining keywords are checked only against the first procurement,
        /// and without procurements they never match. Commands with a keyword the checks below do
        /// not cover return false.
        /// </summary>
        private static bool IsKeywordMatchingLicense(OptFeatureCommand featureCommand, License license)
        {
            if(featureCommand.KeywordName == OptionFileFeatureKeywordName.VERSION.Description() &&
                    featureCommand.KeywordValue == license.Version)
            {
                return true;
            }

            if(featureCommand.KeywordName == OptionFileFeatureKeywordName.VENDOR_STRING.Description() &&
                    featureCommand.KeywordValue == license.VendorString)
            {
                return true;
            }

            if(featureCommand.KeywordName == OptionFileFeatureKeywordName.HOSTID.Description() &&
                    featureCommand.KeywordValue == license.HostIDs)
            {
                return true;
            }

            if (license.Procurements != null && license.Procurements.Count > 0)
            {
                if (featureCommand.KeywordName == OptionFileFeatureKeywordName.ASSET_INFO.Description() &&
                    featureCommand.KeywordValue == license.Procurements[0].AssetInfo)
                {
                    return true;
                }

                if (featureCommand.KeywordName == OptionFileFeatureKeywordName.ISSUER.Description() &&
                    featureCommand.KeywordValue == license.Procurements[0].Issuer)
                {
                    return true;
                }

                if (featureCommand.KeywordName == OptionFileFeatureKeywordName.SIGN.Description() &&
                    featureCommand.KeywordValue == license.Procurements[0].Sign)
                {
                    return true;
                }

                if (featureCommand.KeywordName == OptionFileFeatureKeywordName.NOTICE.Description() &&
                    featureCommand.KeywordValue == license.Procurements[0].Notice)
                {
                    return true;
                }

                if (featureCommand.KeywordName == OptionFileFeatureKeywordName.DIST_INFO.Description() &&
                    featureCommand.KeywordValue == license.Procurements[0].DistInfo)
                {
                    return true;
                }

                if (featureCommand.KeywordName == OptionFileFeatureKeywordName.USER_INFO.Description() &&
                    featureCommand.KeywordValue == license.Procurements[0].UserInfo)
                {
                    return true;
                }

                // EXPDATE matches the word permanent against the shared permanent expiration
                // sentinel. Otherwise the value must equal the expiration date written as day,
                // three-letter month and four-digit year with dashes, in the invariant culture and
                // all lower case.
                if (featureCommand.KeywordName == OptionFileFeatureKeywordName.EXPDATE.Description())
                {
                    if (license.Procurements[0].ExpirationDate != null)
                    {
                        if (featureCommand.KeywordValue == "permanent" &&
                            license.Procurements[0].ExpirationDate.Value == BravaTia.Shared.Public.Tools.PERMANENT_LICENSE_EXPIRATION_DATE)
                        {
                            return true;
                        }

                        if (featureCommand.KeywordValue == license.Procurements[0].ExpirationDate.Value.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture).ToLowerInvariant())
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Parse line from options file, take care about \ and "
        /// </summary>
        /// <param name="strReadLine"></param>
        /// <param name="bContinue"></param>
        /// <returns></returns>
        private bool BuildOptionLine(string strReadLine, bool bContinue)
        {
            // Starts a fresh statement unless the previous physical line asked to continue.
            if (bContinue == false)
            {
                lWords.Clear();
            }

            string strLine = strReadLine.Trim();

            // Only a # after the first character strips a trailing remark. A line that starts with
            // # keeps it, so it reaches GetOptionLine as a comment statement.
            int iRemark = strLine.IndexOf("#");
            if (iRemark > 0)
            // strip a trailing remark
            {
                strLine = strLine.Substring(0, iRemark).Trim();
                _logger.DebugFormat("Remark removed. line: {0}", strLine);
            }


            // With IgnorePatternWhitespace the space in the pattern is ignored. A word is
            // therefore a run of non-whitespace, non-quote characters and quoted spans that touch
            // each other. For example, INCLUDE f1:VERSION="a b" USER bob yields four words, with
            // the quotes kept in the second.
            var matches = Regex.Matches(strLine, @"([^\s""]+| ""[^""]*"")+", RegexOptions.IgnorePatternWhitespace);

            if (matches.Count == 0)
            {
                // A line with no words never starts a continuation. It leaves the words collected
                // so far in place.
                return false;
            }

            foreach (Match match in matches)
            {
                // Lone backslashes are dropped wherever they appear; only the last one decides
                // continuation.
                if (match.Value == "\\" || match.Value == "")
                    continue;

                // A word that starts with a quote has quotes trimmed from both ends, so "John
                // Smith" is stored as John Smith. Words with an inner quoted part keep their
                // quotes for SplitFeatureName to handle.
                lWords.Add(match.Value[0] == '"' ? match.Value.Trim(new char[] { '"' }) : match.Value);
            }

            // Continuation needs the final word to be a backslash on its own. A backslash attached
            // to a word, as in bob\, does not continue the line.
            if (matches[matches.Count - 1].Value == "\\")
            {
                return true;
            }

            return false;
        }

        private string BuildLineFromWords(List<string> lineWords)
        {
            // An empty word list yields an empty string instead of throwing.
            if (lineWords.Count == 0)
                return "";

            string retVal = lineWords[0];

            for (int i = 1; i < lineWords.Count; i++)
            {
                // Words are joined by single spaces. Quotes removed by BuildOptionLine are not
                // restored.
                retVal += " " + lineWords[i];
            }

            return retVal;
        }

        #region Process statements

        /// <summary>
        /// Reads "MAX count feature TYPE name". Fewer than five words, a count that is not an int,
        /// or an unknown keyword return null, and GetOptionLine then stores the line as
        /// unrecognized. Extra words are ignored.
        /// </summary>
        private OptMax ProcessMaxStatement(List<string> lineWords, OptionFile optFile)
        {
            if (lineWords.Count < 5)
                return null;

            try
            {
                OptMax optMax = new OptMax(optFile);
                optMax.NumLic = Convert.ToInt32(lineWords[1]);

                // Splits the feature word into name, keyword and value. Null means the keyword was
                // unknown.
                var optFileFeature = SplitFeatureName(lineWords[2]);
                if (optFileFeature == null)
                {
                    _logger.ErrorFormat("Failed to parse the feature, the line is skipped: {0}", string.Join(" ", lineWords.ToArray()));
                    return null;
                }

                optMax.FeatureName = optFileFeature.FeatureName;
                optMax.KeywordName = optFileFeature.KeywordName;
                optMax.KeywordValue = optFileFeature.KeywordValue;

                // An unknown entity word becomes NONE instead of failing. Such a command is later
                // rejected by HandleEntityID, because GetEntityId and ProcessMissingEntity both
                // give up on NONE.
                OptionEntityType iEntityType = GetEntityType(lineWords[3]);
                optMax.EntityType = Convert.ToInt32(iEntityType);
                optMax.EntityName = lineWords[4];

                return optMax;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Splits a feature token into name, keyword and value. The separator is the first space if
        /// there is one, otherwise the first colon. For example, f1:VERSION=2.0 gives feature f1,
        /// the VERSION keyword stored as its Description text, and value 2.0. A token with no
        /// separator or no = after it is returned whole with empty keyword parts. An unrecognised
        /// keyword returns null.
        /// </summary>
        private OptionFileFeature SplitFeatureName(string originalFeatureName)
        {
            OptionFileFeature retV = new OptionFileFeature
            {
                FeatureName = originalFeatureName,
                KeywordName = String.Empty,
                KeywordValue = String.Empty
            };

            // The separator is ' ', or ':' when there is no space
            int indexOfSeparator = originalFeatureName.IndexOf(" ");
            // The space is tried first so that a quoted "v:f1 VERSION=2" splits at the space and
            // keeps v:f1 as the feature name. This matches how FormatFeature writes names that
            // contain a colon.
            if (indexOfSeparator < 0)
            {
                indexOfSeparator = originalFeatureName.IndexOf(":");
            }

            // The search for = starts after the separator, so an = in the feature name before the
            // separator is not used.
            int indexOfEquals = originalFeatureName.IndexOf("=", indexOfSeparator + 1);

            if (indexOfSeparator > -1 && indexOfEquals > -1)
            {
                retV.FeatureName = (originalFeatureName.Substring(0, indexOfSeparator) ?? String.Empty).Trim();
                var keywordString = (originalFeatureName.Substring(indexOfSeparator + 1, indexOfEquals - indexOfSeparator - 1) ?? String.Empty).Trim();

                OptionFileFeatureKeywordName keywordName;
                // Keyword matching ignores case, and the enum's Description text is what gets
                // stored and compared everywhere else.
                if (Enum.TryParse(keywordString, true, out keywordName))
                {
                    retV.KeywordName = keywordName.Description();
                    retV.KeywordValue = (originalFeatureName.Substring(indexOfEquals + 1) ?? String.Empty).Trim();

                    // Keyword Value can begin or end with " sign. In that case we need to remove it
                    if (retV.KeywordValue.StartsWith("\""))
                    {
                        retV.KeywordValue = retV.KeywordValue.Substring(1);
                    }

                    if (retV.KeywordValue.EndsWith("\""))
                    {
                        retV.KeywordValue = retV.KeywordValue.Substring(0, retV.KeywordValue.Length - 1);
                    }
                }
                else
                {
                    _logger.ErrorFormat("Unknown keyword found {0} with feature {1}", keywordString, originalFeatureName);
                    retV = null;
                }
            }

            return retV;
        }

        /// <summary>
        /// Reads "RESERVE count feature TYPE name" with the same word positions and failure rules
        /// as MAX.
        /// </summary>
        private OptReserved ProcessReservedStatement(List<string> lineWords, OptionFile optFile)
        {
            if (lineWords.Count < 5)
                return null;

            try
            {
                OptReserved optRes = new OptReserved(optFile);
                optRes.NumLic = Convert.ToInt32(lineWords[1]);

                var optFileFeature = SplitFeatureName(lineWords[2]);
                if (optFileFeature == null)
                {
                    _logger.ErrorFormat("Failed to parse the feature, the line is skipped: {0}", string.Join(" ", lineWords.ToArray()));
                    return null;
                }

                optRes.FeatureName = optFileFeature.FeatureName;
                optRes.KeywordName = optFileFeature.KeywordName;
                optRes.KeywordValue = optFileFeature.KeywordValue;

                OptionEntityType iEntityType = GetEntityType(lineWords[3]);
                optRes.EntityType = Convert.ToInt32(iEntityType);
                optRes.EntityName = lineWords[4];

                return optRes;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads "EXCLUDE feature TYPE name", which needs at least four words. Any parse failure
        /// returns null, so the line is stored as unrecognized.
        /// </summary>
        private OptExcluded ProcessExcludedStatement(List<string> lineWords, OptionFile optFile)
        {
            if (lineWords.Count < 4)
                return null;

            try
            {
                OptExcluded optEx = new OptExcluded(optFile);

                var optFileFeature = SplitFeatureName(lineWords[1]);
                if (optFileFeature == null)
                {
                    _logger.ErrorFormat("Failed to parse the feature, the line is skipped: {0}", string.Join(" ", lineWords.ToArray()));
                    return null;
                }

                optEx.FeatureName = optFileFeature.FeatureName;
                optEx.KeywordName = optFileFeature.KeywordName;
                optEx.KeywordValue = optFileFeature.KeywordValue;

                OptionEntityType iEntityType = GetEntityType(lineWords[2]);
                optEx.EntityType = Convert.ToInt32(iEntityType);
                string strEntityName = lineWords[3]; //name of user, group or host
                optEx.EntityName = strEntityName;
                return optEx;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads "INCLUDE feature TYPE name" like EXCLUDE, but it also logs the exception when
        /// conversion fails.
        /// </summary>
        private OptIncluded ProcessIncludedStatement(List<string> lineWords, OptionFile optFile)
        {
            if (lineWords.Count < 4)
                return null;

            try
            {
                OptIncluded optEx = new OptIncluded(optFile);

                var optFileFeature = SplitFeatureName(lineWords[1]);
                if (optFileFeature == null)
                {
                    _logger.ErrorFormat("Failed to parse the feature, the line is skipped: {0}", string.Join(" ", lineWords.ToArray()));
                    return null;
                }

                optEx.FeatureName = optFileFeature.FeatureName;
                optEx.KeywordName = optFileFeature.KeywordName;
                optEx.KeywordValue = optFileFeature.KeywordValue;

                OptionEntityType iEntityType = GetEntityType(lineWords[2]);
                optEx.EntityType = Convert.ToInt32(iEntityType);
                string strEntityName = lineWords[3]; //name of user, group or host
                optEx.EntityName = strEntityName;
                return optEx;
            }
            catch (Exception ex)
            {
                _logger.Error("Error processing include statement", ex);
                return null;
            }
        }

        //        GROUP GROUP_NAME username [username ...]
        /// <summary>
        /// Process group statement
        /// </summary>
        /// <param name="lineWords"></param>
        private DAL.Domain.Group ProcessGroupStatement(List<string> lineWords)
        {
            // A group needs a name and at least one member.
            if (lineWords.Count < 3)
            {
                _logger.Error(string.Format("Errornous GROUP statement will not be processed: {0}", string.Join(" ", lineWords)));
                return null;
            }

            try
            {
                DAL.Domain.Group group = new DAL.Domain.Group { CreationSource = BravaTia.Server.Enums.EntityCreationSource.OptionFile };
                group.IsUsersGroup = '1';
                group.GroupName = lineWords[1];
                group.OriginalName = group.GroupName;
                group.IsValid = '1';
                group.Users = new List<User>();

                // The j bound holds the member count, and members start at word 2. For example,
                // "GROUP eng a b" has j = 2 and creates users a and b. Duplicate names were
                // already removed in GetOptionLine.
                for (int j = lineWords.Count - 2, i = 0; i < j; i++)
                {
                    var newUser = new User(lineWords[i + 2], BravaTia.Server.Enums.EntityCreationSource.OptionFile);
                    group.Users.Add(newUser);
                }
                return group;
            }
            catch (Exception ex)
            {
                _logger.Error("Error processing GROUP statement", ex);
                return null;
            }
        }

        /// <summary>
        /// Reads "INCLUDEALL TYPE name". There is no feature word, so only three words are needed.
        /// </summary>
        private OptIncludeAll ProcessIncludeAllStatement(List<string> lineWords, OptionFile optFile)
        {
            if (lineWords.Count < 3)
                return null;

            try
            {
                OptIncludeAll optEx = new OptIncludeAll(optFile);
                OptionEntityType iEntityType = GetEntityType(lineWords[1]);
                optEx.EntityType = Convert.ToInt32(iEntityType);
                string strEntityName = lineWords[2]; //name of user, group or host
                optEx.EntityName = strEntityName;
                return optEx;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads "EXCLUDEALL TYPE name" with the same layout as INCLUDEALL.
        /// </summary>
        private OptExcludeAll ProcessExcludeAllStatement(List<string> lineWords, OptionFile optFile)
        {
            if (lineWords.Count < 3)
                return null;

            try
            {
                OptExcludeAll optEx = new OptExcludeAll(optFile);
                OptionEntityType iEntityType = GetEntityType(lineWords[1]);
                optEx.EntityType = Convert.ToInt32(iEntityType);
                optEx.EntityName = lineWords[2]; //name of user, group or host
                return optEx;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads "EXCLUDE_BORROW feature TYPE name" with the EXCLUDE layout.
        /// </summary>
        private OptExcludeBorrow ProcessExcludeBorrowStatement(List<string> lineWords, OptionFile optFile)
        {
            if (lineWords.Count < 4)
                return null;

            try
            {
                OptExcludeBorrow optEx = new OptExcludeBorrow(optFile);

                var optFileFeature = SplitFeatureName(lineWords[1]);
                if (optFileFeature == null)
                {
                    _logger.ErrorFormat("Failed to parse the feature, the line is skipped: {0}", string.Join(" ", lineWords.ToArray()));
                    return null;
                }

                optEx.FeatureName = optFileFeature.FeatureName;
                optEx.KeywordName = optFileFeature.KeywordName;
                optEx.KeywordValue = optFileFeature.KeywordValue;

                OptionEntityType iEntityType = GetEntityType(lineWords[2]);
                optEx.EntityType = Convert.ToInt32(iEntityType);
                optEx.EntityName = lineWords[3]; //name of user, group or host
                return optEx;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads "INCLUDE_BORROW feature TYPE name" with the INCLUDE layout.
        /// </summary>
        private OptIncludeBorrow ProcessIncludeBorrowStatement(List<string> lineWords, OptionFile optFile)
        {
            if (lineWords.Count < 4)
                return null;

            try
            {
                OptIncludeBorrow optEx = new OptIncludeBorrow(optFile);

                var optFileFeature = SplitFeatureName(lineWords[1]);
                if (optFileFeature == null)
                {
                    _logger.ErrorFormat("Failed to parse the feature, the line is skipped: {0}", string.Join(" ", lineWords.ToArray()));
                    return null;
                }

                optEx.FeatureName = optFileFeature.FeatureName;
                optEx.KeywordName = optFileFeature.KeywordName;
                optEx.KeywordValue = optFileFeature.KeywordValue;

                OptionEntityType iEntityType = GetEntityType(lineWords[2]);
                optEx.EntityType = Convert.ToInt32(iEntityType);
                optEx.EntityName = lineWords[3]; //name of user, group or host
                return optEx;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads "MAX_BORROW_HOURS feature hours". Hours that are not an int make the line
        /// unrecognized.
        /// </summary>
        private OptMaxBorrowHours ProcessMaxBorrowHoursStatement(List<string> lineWords, OptionFile optFile)
        {
            if (lineWords.Count < 3)
                return null;

            try
            {
                OptMaxBorrowHours optMBH = new OptMaxBorrowHours(optFile);

                var optFileFeature = SplitFeatureName(lineWords[1]);
                if (optFileFeature == null)
                {
                    _logger.ErrorFormat("Failed to parse the feature, the line is skipped: {0}", string.Join(" ", lineWords.ToArray()));
                    return null;
                }

                optMBH.FeatureName = optFileFeature.FeatureName;
                optMBH.KeywordName = optFileFeature.KeywordName;
                optMBH.KeywordValue = optFileFeature.KeywordValue;

                optMBH.NHours = Convert.ToInt32(lineWords[2]);
                return optMBH;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads "MAX_OVERDRAFT feature count".
        /// </summary>
        private OptMaxOverdraft ProcessMaxOverdraftStatement(List<string> lineWords, OptionFile optFile)
        {
            if (lineWords.Count < 3)
                return null;

            try
            {
                OptMaxOverdraft optMBH = new OptMaxOverdraft(optFile);

                var optFileFeature = SplitFeatureName(lineWords[1]);
                if (optFileFeature == null)
                {
                    _logger.ErrorFormat("Failed to parse the feature, the line is skipped: {0}", string.Join(" ", lineWords.ToArray()));
                    return null;
                }

                optMBH.FeatureName = optFileFeature.FeatureName;
                optMBH.KeywordName = optFileFeature.KeywordName;
                optMBH.KeywordValue = optFileFeature.KeywordValue;

                optMBH.NLicenses = Convert.ToInt32(lineWords[2]);
                return optMBH;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads "LINGER feature seconds".
        /// </summary>
        private OptLinger ProcessLingerStatement(List<string> lineWords, OptionFile optFile)
        {
            if (lineWords.Count < 3)
                return null;

            try
            {
                OptLinger optMBH = new OptLinger(optFile);

                var optFileFeature = SplitFeatureName(lineWords[1]);
                if (optFileFeature == null)
                {
                    _logger.ErrorFormat("Failed to parse the feature, the line is skipped: {0}", string.Join(" ", lineWords.ToArray()));
                    return null;
                }

                optMBH.FeatureName = optFileFeature.FeatureName;
                optMBH.KeywordName = optFileFeature.KeywordName;
                optMBH.KeywordValue = optFileFeature.KeywordValue;

                optMBH.NSeconds = Convert.ToInt32(lineWords[2]);
                return optMBH;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads "TIMEOUT feature seconds". TIMEOUTALL has no feature and is handled as a policy
        /// instead.
        /// </summary>
        private OptTimeout ProcessTimeoutStatement(List<string> lineWords, OptionFile optFile)
        {
            if (lineWords.Count < 3)
                return null;

            try
            {
                OptTimeout optMBH = new OptTimeout(optFile);

                var optFileFeature = SplitFeatureName(lineWords[1]);
                if (optFileFeature == null)
                {
                    _logger.ErrorFormat("Failed to parse the feature, the line is skipped: {0}", string.Join(" ", lineWords.ToArray()));
                    return null;
                }

                optMBH.FeatureName = optFileFeature.FeatureName;
                optMBH.KeywordName = optFileFeature.KeywordName;
                optMBH.KeywordValue = optFileFeature.KeywordValue;

                optMBH.NSeconds = Convert.ToInt32(lineWords[2]);
                return optMBH;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads "BORROW_LOWWATER feature count".
        /// </summary>
        private OptBorrowLowwater ProcessBorrowLowwaterStatement(List<string> lineWords, OptionFile optFile)
        {
            if (lineWords.Count < 3)
                return null;

            try
            {
                OptBorrowLowwater optMBH = new OptBorrowLowwater(optFile);

                var optFileFeature = SplitFeatureName(lineWords[1]);
                if (optFileFeature == null)
                {
                    _logger.ErrorFormat("Failed to parse the feature, the line is skipped: {0}", string.Join(" ", lineWords.ToArray()));
                    return null;
                }

                optMBH.FeatureName = optFileFeature.FeatureName;
                optMBH.KeywordName = optFileFeature.KeywordName;
                optMBH.KeywordValue = optFileFeature.KeywordValue;

                optMBH.NLicenses = Convert.ToInt32(lineWords[2]);
                return optMBH;
            }
            catch (Exception)
            {
                return null;
            }
        }

        //HOST_GROUP GROUP_NAME host_name [host_name ...]
        private DAL.Domain.Group ProcessHostGroupStatement(List<string> lineWords)
        {
            // A host group needs a name and at least one host.
            if (lineWords.Count < 3)
                return null;

            try
            {
                DAL.Domain.Group group = new DAL.Domain.Group();
                group.CreationSource = BravaTia.Server.Enums.EntityCreationSource.OptionFile;
                    
                group.IsComputersGroup = '1';
                group.GroupName = lineWords[1];
                group.OriginalName = group.GroupName;
                group.IsValid = '1';
                List<Computer> computers = new List<Computer>();
                for (int j = lineWords.Count - 2, i = 0; i < j; i++)
                {
                    string strHostName = lineWords[i + 2];

                    // make sure  'strHostName' is not in 'computers'
                    if (!computers.Exists(lh => lh.Hostname.ToLower() == strHostName.ToLower()))
                    {
                        Computer id = new Computer();
                        id.Hostname = strHostName;
                        computers.Add(id);
                    }
                }
                group.Computers = computers;
                return group;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private OptUnrecognized ProcessUnrecognizedStatement(List<string> lineWords, OptionFile optFile)
        {
            // The stored line is rebuilt from words, so spacing and quoting may differ from the
            // source line.
            string li = BuildLineFromWords(lineWords);
            try
            {
                return new OptUnrecognized(optFile) { Line = li };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a policy record from "NAME value" and returns null when the line has fewer than
        /// two words or names no known policy. GROUPCASEINSENSITIVE and NOLOG store an enum code
        /// looked up from the upper-cased value, and NOLOG also keeps that value as text.
        /// TIMEOUTALL keeps its upper-cased value. DEBUGLOG and REPORTLOG keep every remaining word
        /// in its original case, joined by spaces.
        /// </summary>
        private OptPolicyValues ProcessPolicyStatement(List<string> lineWords, OptionFile optFile)
        {
            OptPolicyValues retVal = null;
            if (lineWords.Count >= 2)
            {
                string PolicyName = lineWords[0].ToUpper();
                string PolicyValue;
                int? enPolicyValue;

                switch (PolicyName)
                {
                    case "GROUPCASEINSENSITIVE":
                        PolicyValue = lineWords[1].ToUpper();

                        OptPolicyRepository optPolicyRepository1 = new OptPolicyRepository(_customerName);
                        enPolicyValue = optPolicyRepository1.GetPolicyEnum(PolicyName, PolicyValue);
                        retVal = new OptPolicyValues { PolicyName = PolicyName, OptFile = optFile, PolicyEnum = enPolicyValue };
                        break;
                    case "TIMEOUTALL":
                        PolicyValue = lineWords[1].ToUpper(); //number
                        retVal = new OptPolicyValues { PolicyName = PolicyName, OptFile = optFile, PolicyString = PolicyValue };
                        break;
                    case "DEBUGLOG":
                        // Joins words 1 through the end, so a log path split into several words is
                        // stored as one string.
                        PolicyValue = string.Join(" ", lineWords.ToArray(), 1, lineWords.Count - 1);
                        retVal = new OptPolicyValues { PolicyName = PolicyName, OptFile = optFile, PolicyString = PolicyValue };
                        break;
                    case "REPORTLOG":
                        PolicyValue = string.Join(" ", lineWords.ToArray(), 1, lineWords.Count - 1);
                        retVal = new OptPolicyValues { PolicyName = PolicyName, OptFile = optFile, PolicyString = PolicyValue };
                        break;
                    case "NOLOG":
                        PolicyValue = lineWords[1].ToUpper();

                        OptPolicyRepository optPolicyRepository2 = new OptPolicyRepository(_customerName);
                        enPolicyValue = optPolicyRepository2.GetPolicyEnum(PolicyName, PolicyValue);
                        retVal = new OptPolicyValues { PolicyName = PolicyName, OptFile = optFile, PolicyEnum = enPolicyValue, PolicyString = PolicyValue };
                        break;
                    default:
                        break;
                }
            }

            return retVal;
        }

        private OptComment ProcessCommentStatement(string strLine, OptionFile optFile)
        {
            try
            {
                // Comment text comes from lines whose first word starts with #. It is shortened to
                // 1000 characters before storing.
                return new OptComment(optFile) { Line = strLine.Truncate(1000) };
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        #region preocess command

        /// <summary>
        /// Process Options File line
        /// </summary>
        private OptionFileHandler.OptionLine GetOptionLine(List<string> linewords, string strCommand, OptionFile optFile)
        {
            // Group lines return an OptionLine with only Group set. Every other line gets an
            // OptionLinePair on the default repository, which the switch below may change.
            OptionFileHandler.OptionLine opLine = new OptionFileHandler.OptionLine();
            OptionFileHandler.OptionLinePair olp = null;
            string cmdStr = "";

            if (strCommand.ToUpper() == "GROUP" || strCommand.ToUpper() == "USER_GROUP" || strCommand.ToUpper() == "HOST_GROUP")
            {

                // Keeps the keyword and group name, then removes repeated member names with exact
                // comparison, keeping the first occurrence of each.
                var a = linewords.GetRange(0, 2);
                var b = linewords.Select(x => x).Skip(2).Distinct().ToList();
                linewords = a.Concat(b).ToList();


            }
            else
            {
                olp = new OptionLinePair();
                opLine.OptionLinePair = olp;
                olp.Repository = _repositoryDefault;
            }


            // Keywords match regardless of case because the command is upper-cased here.
            switch (strCommand.ToUpper())
            {
                case "RESERVE":
                    olp.Command = ProcessReservedStatement(linewords, optFile);
                    break;
                case "INCLUDE":
                    olp.Command = ProcessIncludedStatement(linewords, optFile);
                    olp.Repository = _repositoryIncluded;
                    break;
                case "EXCLUDE":
                    olp.Command = ProcessExcludedStatement(linewords, optFile);
                    olp.Repository = _repositoryExcluded;
                    break;
                case "GROUP":
                case "USER_GROUP":
                    opLine.Group = ProcessGroupStatement(linewords);
                    break;
                case "HOST_GROUP":
                    opLine.Group = ProcessHostGroupStatement(linewords);
                    break;
                case "EXCLUDEALL":
                    olp.Command = ProcessExcludeAllStatement(linewords, optFile);
                    break;
                case "INCLUDEALL":
                    olp.Command = ProcessIncludeAllStatement(linewords, optFile);
                    break;
                case "EXCLUDE_BORROW":
                    olp.Command = ProcessExcludeBorrowStatement(linewords, optFile);
                    break;
                case "INCLUDE_BORROW":
                    olp.Command = ProcessIncludeBorrowStatement(linewords, optFile);
                    break;
                case "BORROW_LOWWATER":
                    olp.Command = ProcessBorrowLowwaterStatement(linewords, optFile);
                    break;
                case "MAX_BORROW_HOURS":
                    olp.Command = ProcessMaxBorrowHoursStatement(linewords, optFile);
                    break;
                case "MAX":
                    olp.Command = ProcessMaxStatement(linewords, optFile);
                    break;
                case "LINGER":
                    olp.Command = ProcessLingerStatement(linewords, optFile);
                    break;
                case "MAX_OVERDRAFT":
                    olp.Command = ProcessMaxOverdraftStatement(linewords, optFile);
                    break;
                case "TIMEOUTALL":
                    olp.Command = ProcessPolicyStatement(linewords, optFile);
                    break;
                case "GROUPCASEINSENSITIVE":
                    olp.Command = ProcessPolicyStatement(linewords, optFile);
                    break;
                case "NOLOG":
                    olp.Command = ProcessPolicyStatement(linewords, optFile);
                    break;
                case "REPORTLOG":
                    olp.Command = ProcessPolicyStatement(linewords, optFile);
                    break;
                case "DEBUGLOG":
                    olp.Command = ProcessPolicyStatement(linewords, optFile);
                    break;
                case "TIMEOUT":
                    olp.Command = ProcessTimeoutStatement(linewords, optFile);
                    break;
                // Matches only when # stands alone as the first word, as in "# text".
                case "#":
                    cmdStr = BuildLineFromWords(linewords);
                    olp.Command = ProcessCommentStatement(cmdStr, optFile);
                    break;
                default:
                    cmdStr = BuildLineFromWords(linewords);
                    // A first word such as #text is also a comment. Any other unknown keyword is
                    // kept as an unrecognized line so that it is not lost.
                    if (strCommand.StartsWith("#"))
                    {
                        olp.Command = ProcessCommentStatement(cmdStr, optFile);
                    }
                    else
                    {
                        olp.Command = ProcessUnrecognizedStatement(linewords, optFile);
                    }
                    break;
            }

            // A builder that returned null is logged, and the line is kept as unrecognized text.
            // The repository is reset because INCLUDE and EXCLUDE had switched to their own
            // repositories, which would not take an unrecognized command.
            if (olp != null && olp.Command == null)
            {
                olp.Repository = _repositoryDefault;

                cmdStr = BuildLineFromWords(linewords);
                _logger.Error("Error in string '" + cmdStr + "'");
                olp.Command = ProcessUnrecognizedStatement(linewords, optFile);
            }

            return opLine;
        }
        #endregion

        /// <summary>
        /// Process missing entities (if user, group or host don't exist in db)
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="enEntityType"></param>
        /// <param name="optFile"></param>
        private int? ProcessMissingEntity(string entityName, OptionEntityType enEntityType, OptionFile optFile)
        {
            // Creates the missing entity where possible and returns its new ID. Users, hosts and
            // internet addresses are added. Groups and host groups must be defined in the file
            // itself, and displays are not created, so those return null and the command is
            // dropped.
            switch (enEntityType)
            {
                case OptionEntityType.USER:
                    _logger.Warn("The user name " + entityName + " doesn't exist, adding it to the users table");
                    return AddUser(entityName);
                case OptionEntityType.GROUP:
                    _logger.ErrorFormat("The GROUP name {0} doesn't exist. GROUP must be defined before restrict an options (Flexlm PDF), skipping the line. ", entityName);
                    return null;
                case OptionEntityType.HOST:
                    _logger.Warn("The host name " + entityName + " doesn't exist, adding it to the groups table");
                    return AddHost(entityName);
                case OptionEntityType.HOST_GROUP:
                    _logger.ErrorFormat("The HOST_GROUP name {0} doesn't exist. HOST_GROUP must be defined before restrict an options (Flexlm PDF), skipping the line", entityName);
                    return null;
                case OptionEntityType.INTERNET:
                    _logger.Warn("The internet IP " + entityName + " doesn't exist, adding it to the internet table");
                    return AddInternetIP(entityName, optFile);
                case OptionEntityType.DISPLAY:
                    _logger.Warn("The display name " + entityName + " doesn't exist, skipping the line");
                    return null;
                default:
                    _logger.Error("Unknown entity type: " + enEntityType.ToString());
                    return null;
            }
        }

        #region Getters
        private OptionEntityType GetEntityType(string strEntityType)
        {
            OptionEntityType iEntityType;
            // Entity keywords match regardless of case, and USER_GROUP is accepted as another word
            // for GROUP.
            switch (strEntityType.ToUpper())
            {
                case "USER":
                    iEntityType = OptionEntityType.USER;
                    break;
                case "USER_GROUP":
                case "GROUP":
                    iEntityType = OptionEntityType.GROUP;
                    break;
                case "HOST":
                    iEntityType = OptionEntityType.HOST;
                    break;
                case "HOST_GROUP":
                    iEntityType = OptionEntityType.HOST_GROUP;
                    break;
                case "INTERNET":
                    iEntityType = OptionEntityType.INTERNET;
                    break;
                case "DISPLAY":
                    iEntityType = OptionEntityType.DISPLAY;
                    break;
                default:
                    _logger.Error(string.Format("Illegal Entity type: {0}", strEntityType));
                    // NONE is returned instead of throwing, so the statement still parses, and
                    // HandleEntityID rejects it later.
                    iEntityType = OptionEntityType.NONE;
                    break;
            }

            return iEntityType;
        }

        private int? GetEntityId(string strEntityName, OptionEntityType enEntityType, OptionFile optFile)
        {
            try
            {
                // Users are looked up in the customer's user cache. Groups and host groups are
                // looked up by name within this option file. Hosts and internet addresses are
                // looked up across the whole customer. DISPLAY and NONE fall to the default case
                // and give null.
                switch (enEntityType)
                {
                    case OptionEntityType.USER:
                        var user = LogicExtensions.GetUserHeaderCache(CustomerMapper.Map[_customerName]).Get(strEntityName);
                        return user == null ? default(int?) : user.ID; 
                    case OptionEntityType.GROUP:
                        OptGroupRepository optGroupRepository = new OptGroupRepository(_customerName);
                        return optGroupRepository.GetGroupIdByNameAndOptionFileID(strEntityName, optFile);
                    case OptionEntityType.HOST:
                        ComputerRepository computerRepository = new ComputerRepository(_customerName);
                        var computer = computerRepository.GetByComputerName(strEntityName);
                        return computer == null ? default(int?) : computer.ID;
                    case OptionEntityType.HOST_GROUP:
                        OptComputerGroupRepository optComputerGroupRepository = new OptComputerGroupRepository(_customerName);
                        return optComputerGroupRepository.GetGroupIdByNameAndOptionFileID(strEntityName, optFile);
                    case OptionEntityType.INTERNET:
                        OptInternetRepository optInternetRepository = new OptInternetRepository(_customerName);
                        return optInternetRepository.GetIDByIP(strEntityName);
                    default:
                        _logger.Error(string.Format("Illegal Entity type: {0}", enEntityType.ToString()));
                        return default(int?);
                }
            }
            catch (Exception ex)
            {
                // Lookup failures are logged and turned into null, which HandleEntityID treats as
                // a missing entity.
                _logger.Error(string.Format("Illegal Entity type: {0}", enEntityType.ToString()), ex);
            }

            return default(int?);
        }
        #endregion

        #region Add & Delete

        /// <summary>
        /// Add new user to table users
        /// </summary>
        /// <param name="strUserName"></param>
        /// <returns></returns>
		private int? AddUser(string strUserName)
        {
            // Returns the ID set on the user by Add, or 0 when adding throws.
            try
            {
                var user = new User(strUserName, EntityCreationSource.OptionFile);
                user.Add(_customerName, true);

                return user.ID;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to add user " + strUserName, ex);
                return 0;
            }
        }

        /// <summary>
        /// Add new host to table computers
        /// </summary>
        /// <param name="computerName"></param>
        /// <returns></returns>
		private int? AddHost(string computerName)
        {
            // Returns the ID set on the new computer by the repository Add, or 0 when adding
            // throws.
            try
            {
                var repo = new ComputerRepository(_customerName);
                Computer computer = new Computer { Hostname = computerName };
                repo.Add(computer, null);
                return computer.ID;

            }
            catch (Exception ex)
            {
                _logger.Error("Failed to add host " + computerName, ex);
                return 0;
            }
        }

        /// <summary>
        /// Add new ip (not on PLM LAN or behind a firewall) 
        /// </summary>
        /// <param name="strIP"></param>
        private int? AddInternetIP(string strIP, OptionFile optFile)
        {
            // Returns the ID set on the new internet entry by the repository Add, or 0 when adding
            // throws.
            try
            {
                OptInternetRepository optInternetRepository = new OptInternetRepository(_customerName);
                OptInternet internet = new OptInternet();
                internet.IP = strIP;
                optInternetRepository.Add(internet);
                return internet.ID;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to add internet ip " + strIP, ex);
                return 0;
            }
        }
        #endregion

        /// <summary>
        /// Pairs a parsed command with the repository that will store it. GetOptionLine sets both,
        /// and Add passes the command to that repository.
        /// </summary>
        public class OptionLinePair
        {
            private IOptCommand _command;
            private IOptRepository _repository;
            public IOptCommand Command
            {
                get
                {
                    return _command;
                }
                set
                {
                    _command = value;
                }
            }
            public IOptRepository Repository
            {
                get
                {
                    return _repository;
                }
                set
                {
                    _repository = value;
                }
            }

            public void Add()
            {
                Repository.Add(Command);
            }
        }

        /// <summary>
        /// A parsed line is either a command (OptionLinePair set, Group null) or a GROUP,
        /// USER_GROUP or HOST_GROUP definition (Group set, OptionLinePair null). The query methods
        /// filter on this split.
        /// </summary>
        public class OptionLine
        {
            public OptionLinePair OptionLinePair { get; set; }
            public DAL.Domain.Group Group { get; set; }
        }

        /// <summary>
        /// Builds a whitelist that maps a feature key (feature, keyword and value, or an INCLUDEALL
        /// marker) to user names. Included users and group members are added, and excluded ones are
        /// removed from the same key. Floating licenses that no keyword-matching INCLUDE covers
        /// become extra keys named after the license, holding the requesting user. The result is
        /// true when a key named after the feature, ignoring case, or the INCLUDEALL key holds the
        /// user, and no EXCLUDEALL-named key holds the user.
        /// </summary>
        public bool IsUserInWhiteListOfFeature(List<OptionLine> lines, string feature, string username, List<License> licenses)
        {
            var optionsFileUsersWhiteList = new Dictionary<OptionFileFeature, HashSet<string>>();

            // Unlike PrepareUserFeaturePoolsFromOptionsFile, feature names here are compared
            // ignoring case. INCLUDEALL and EXCLUDEALL lines join the selected includes and
            // excludes.
            var includesSelected = lines.Where(l => l.OptionLinePair != null && (((l.OptionLinePair.Command is OptIncluded && (l.OptionLinePair.Command as OptIncluded).FeatureName.Equals(feature, StringComparison.OrdinalIgnoreCase))) || l.OptionLinePair.Command is OptIncludeAll)).Select(p => p.OptionLinePair);
            var excludesSelected = lines.Where(l => l.OptionLinePair != null && (((l.OptionLinePair.Command is OptExcluded && (l.OptionLinePair.Command as OptExcluded).FeatureName.Equals(feature, StringComparison.OrdinalIgnoreCase))) || l.OptionLinePair.Command is OptExcludeAll)).Select(p => p.OptionLinePair);

            // Merges GROUP lines with the same name into one member list, as in
            // PrepareUserFeaturePoolsFromOptionsFile.
            var groupedOptFileGroups = lines.Where(l => l.Group != null && l.OptionLinePair == null && l.Group.IsUsersGroup == '1').Select(p => p.Group).GroupBy(g => g.GroupName);
            Dictionary<string, IList<User>> optionsFileUsersGroups = new Dictionary<string, IList<User>>();
            foreach (IGrouping<string, DAL.Domain.Group> group in groupedOptFileGroups)
            {
                optionsFileUsersGroups.Add(group.Key, group.SelectMany(g => g.Users).ToList());
            }

            var floatingLicensesIndicateIncludes = new HashSet<int>();

            // Only the floating-license mark depends on the current license. The whitelist updates
            // use the same commands on every pass.
            foreach (License license in licenses)
            {
                foreach (OptionLinePair include in includesSelected)
                {
                    OptionFileFeature featureKey = null;
                    int includedEntityType;
                    string includedEntityName;
                    if (include.Command is OptIncluded)
                    {
                        var featureCommand = include.Command as OptFeatureCommand;
                        featureKey = new OptionFileFeature(featureCommand.FeatureName, featureCommand.KeywordName, featureCommand.KeywordValue);
                        includedEntityType = (include.Command as OptIncluded).EntityType;
                        includedEntityName = (include.Command as OptIncluded).EntityName;

                        // A floating license counts as covered when at least one INCLUDE keyword
                        // matches it, whoever the include names.
                        if(IsKeywordMatchingLicense(featureCommand, license) && (license.LicenseType == LicenseTypes.FLOATING))
                        {
                            floatingLicensesIndicateIncludes.Add(license.ID);
                        }
                    }
                    else
                    {
                        featureKey = new OptionFileFeature("<INCLUDEALL>", null, null);
                        includedEntityType = (include.Command as OptIncludeAll).EntityType;
                        includedEntityName = (include.Command as OptIncludeAll).EntityName;
                    }

                    // Each key gets its user set on first use.
                    if (!optionsFileUsersWhiteList.ContainsKey(featureKey))
                    {
                        optionsFileUsersWhiteList.Add(featureKey, new HashSet<string>());
                    }

                    if (includedEntityType == (int)OptionFileEntityType.User)
                    {
                        // Add and Remove on these sets compare names case-sensitively, while the
                        // final check below ignores case.
                        optionsFileUsersWhiteList[featureKey].Add(includedEntityName);
                    }
                    else if (includedEntityType == (int)OptionFileEntityType.Group)
                    {
                        var existingGroup = optionsFileUsersGroups.Where(g => g.Key == includedEntityName).SingleOrDefault();
                        if (existingGroup.Value != null && existingGroup.Value.Count > 0)
                        {
                            // Only direct members of the named group are added.
                            existingGroup.Value.ToList().ForEach(u => optionsFileUsersWhiteList[featureKey].Add(u.UserName));
                        }
                    }
                }

                foreach (OptionLinePair exclude in excludesSelected)
                {
                    OptionFileFeature featureKey = null;
                    int exludedEntityType;
                    string exludedEntityName;

                    if (exclude.Command is OptExcluded)
                    {
                        var featureCommand = exclude.Command as OptFeatureCommand;
                        featureKey = new OptionFileFeature(featureCommand.FeatureName, featureCommand.KeywordName, featureCommand.KeywordValue);
                        exludedEntityType = (exclude.Command as OptExcluded).EntityType;
                        exludedEntityName = (exclude.Command as OptExcluded).EntityName;
                    }
                    else
                    {
                        featureKey = new OptionFileFeature("<EXLUDEALL>", null, null);
                        exludedEntityType = (exclude.Command as OptExcludeAll).EntityType;
                        exludedEntityName = (exclude.Command as OptExcludeAll).EntityName;
                    }


                    // An exclude changes only a key that an include already created. An exclude
                    // for a feature with no include leaves the map unchanged.
                    if (optionsFileUsersWhiteList.ContainsKey(featureKey))
                    {
                        if (exludedEntityType == (int)OptionFileEntityType.User)
                        {
                            optionsFileUsersWhiteList[featureKey].Remove(exludedEntityName);
                        }
                        else if (exludedEntityType == (int)OptionFileEntityType.Group)
                        {
                            var existingGroup = optionsFileUsersGroups.Where(g => g.Key == exludedEntityName).SingleOrDefault();
                            if (existingGroup.Value != null && existingGroup.Value.Count > 0)
                            {
                                existingGroup.Value.ToList().ForEach(u => optionsFileUsersWhiteList[featureKey].Remove(u.UserName));
                            }
                        }
                    }
                }
            }

            var licenseComparer = new LicenseNameEqualityComparer();
            // Uncovered floating licenses are reduced to one per name by
            // LicenseNameEqualityComparer.
            var orphanLicensesAsPools = licenses.Where(l => l.LicenseType == LicenseTypes.FLOATING && !floatingLicensesIndicateIncludes.Contains(l.ID)).Distinct(licenseComparer).ToList();

            if(orphanLicensesAsPools != null && orphanLicensesAsPools.Count > 0)
            {
                _logger.DebugFormat("There are {0} floating license pools for feature {1} that are not included in options file. ", orphanLicensesAsPools.Count, feature);

                // Puts the requesting user in each uncovered pool. A pool whose license name
                // equals the feature therefore allows the user, unless an EXCLUDEALL key holds
                // them.
                orphanLicensesAsPools.ForEach(l => optionsFileUsersWhiteList.Add(new OptionFileFeature(l.Name, null, null), new HashSet<string>(){username}));
            }
            else
            {
                _logger.DebugFormat("All floating license pools for feature {0} are included in options file. ", feature);
            }

            // Requires a non-empty map with a key for the feature, or the INCLUDEALL key, that
            // contains the user ignoring case. Separately, no EXCLUDEALL-named key may contain the
            // user.
            return (optionsFileUsersWhiteList != null && optionsFileUsersWhiteList.Count > 0 &&
                optionsFileUsersWhiteList.Any(item=>
                                    (item.Key.FeatureName.Equals(feature, StringComparison.OrdinalIgnoreCase) || item.Key.FeatureName == "<INCLUDEALL>") &&
                                    item.Value.Contains(username, StringComparer.OrdinalIgnoreCase)) &&
                !optionsFileUsersWhiteList.Any(item =>
                                    (item.Key.FeatureName == "<EXCLUDEALL>") &&
                                    item.Value.Contains(username, StringComparer.OrdinalIgnoreCase)));
        }
    }
}
