/*
 * Evaluates an alert rule for one customer. It parses each condition's parameters, sends the
 * condition to a checker chosen by its type, and folds the true/false answers into one result.
 * Each checker queries a repository built from the customer name, or the customer's statistics
 * cache, and builds an HTML description with General builders: a criterion heading from
 * GetConditionBasicDescriptionByType, then a table or paragraphs listing what triggered. Some
 * checkers also produce per-user messages or a list of involved servers, and CheckAlertRule merges
 * these into one response. Most numeric tests go through Evaluate, which compares a measured value
 * with a threshold taken from the condition's ConditionalParams.
 */
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.VO;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared;
using SeltaNo.Shared.Html;
using System;
using System.Collections.Generic;
using System.Linq;
using AlertRule = BravaTia.Server.DAL.Domain.AlertRule;
using AlertRuleCondition = BravaTia.Server.DAL.Domain.AlertRuleCondition;
using LicenseProcurement = BravaTia.Server.DAL.Domain.LicenseProcurement;
using User = BravaTia.Server.DAL.Domain.User;

namespace BravaTia.Server.Logic.Alerts
{
    /// <summary>
    /// Stateless static helper: its only field is the logger, so concurrent calls share nothing but
    /// logging.
    /// </summary>
    public class AlertsConditionsHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof (AlertsConditionsHelper));

        /// <summary>
        /// Entry point for one rule. Conditions are checked in their list order, and each answer is
        /// folded left to right into res.Result using the previous condition's LogicalOperator.
        /// There is no operator precedence. For A true with Or, B true with And, and C false, the
        /// fold is true, then true, then false, so the result is false even though "A or (B and C)"
        /// would be true. Descriptions, user messages and servers from every non-null answer are
        /// merged into the response.
        /// </summary>
        public static CheckAlertRuleResponse CheckAlertRule(AlertRule rule, string custName)
        {
            _logger.InfoFormat("Checking rule '{0}'", rule.Name);

            CheckAlertRuleResponse res = new CheckAlertRuleResponse();
            General htmlTable = new General();

            // When Conditions is null, nothing is folded: res.Result keeps its starting value,
            // Description becomes the empty builder output, and the failure branch below is logged
            // if that value has no HasValue.
            if (rule.Conditions != null)
            {
                // Holds the operator that joins the next condition to the running result. It
                // starts as And, but the first answer is taken as is because res.Result has no
                // value yet. After that it is replaced by the operator of the last condition that
                // produced an answer.
                LogicalOperator? operator1 = LogicalOperator.And;
                foreach (AlertRuleCondition condition in rule.Conditions)
                {
                    // Runs before the check because every checker reads
                    // condition.AlertRuleConditionParameters rather than ParametersString.
                    condition.DeserializeParametersString();
                    var conditionResult = CheckCondition(condition, custName);
                    // A null answer comes back when the check threw. It is skipped completely: it
                    // adds nothing to the description, does not touch the result, and does not
                    // advance operator1, so the next answer is joined with the operator of the
                    // last condition that did answer.
                    if (conditionResult != null)
                    {
                        // Checkers that found nothing often return an empty builder string; the
                        // Trim test keeps those from adding blank lines to the combined
                        // description.
                        if (conditionResult.Description != null && conditionResult.Description.Trim().Length > 0)
                        {
                            htmlTable.AppendTextLine(conditionResult.Description);
                        }
                        // The response lists are created only when some answer carries a list, so
                        // they stay null when no condition supplies one. A non-null but empty
                        // list, which the usage-by-period checker returns whenever it gets
                        // checkout data, still creates an empty response list.
                        if (conditionResult.AffectingUsersMessages != null)
                        {
                            if (res.AffectingUsersAndMessages == null)
                            {
                                res.AffectingUsersAndMessages = new List<AlertAffectingUsersMessage>();
                            }
                            res.AffectingUsersAndMessages.AddRange(conditionResult.AffectingUsersMessages);
                        }
                        if (conditionResult.InvolvedServers != null)
                        {
                            if (res.InvolvedServers == null)
                            {
                                res.InvolvedServers = new List<LicenseServerDC>();
                            }
                            res.InvolvedServers.AddRange(conditionResult.InvolvedServers);
                        }
                        // Snapshot of the running result before this condition is folded in;
                        // HasValue false means this is the first answer to count.
                        bool? returnResult = res.Result;
                        if (!returnResult.HasValue)
                        {
                            res.Result = conditionResult.Result;
                        }
                        else switch (operator1)
                        {
                            case LogicalOperator.And:
                                // And: a true answer keeps the running value, a false one forces
                                // false. For example, a running true plus a false answer gives
                                // false.
                                res.Result = conditionResult.Result ? returnResult : false;
                                break;
                            case LogicalOperator.Or:
                                // Or: a true answer forces true, a false one keeps the running
                                // value. For example, a running false plus a true answer gives
                                // true.
                                res.Result = conditionResult.Result ? true : returnResult;
                                break;
                        }

                        // Saved for the next iteration, so a condition's own operator affects how
                        // the following condition is joined, never itself. The last condition's
                        // operator is read but has no effect.
                        operator1 = condition.LogicalOperator;
                    }
                }
            }

            // Concatenated HTML of all non-blank condition descriptions, in condition order.
            res.Description = htmlTable.GetBuilder().ToString();

            bool? result = res.Result;
            // A result without a value means no condition produced an answer (no conditions, or
            // every check threw). That case is logged as an error rather than as "not met".
            if (result.HasValue)
            {
                result = res.Result;
                if (result.Value)
                {
                    _logger.InfoFormat("The conditions of rule '{0}' are met", rule.Name);
                }
                else
                {
                    _logger.InfoFormat("Some of '{0}' rule's conditions are not met", rule.Name);
                }
            }
            else
            {
                _logger.ErrorFormat("Failed to meet conditions of rule '{0}'", rule.Name);
            }
            return res;
        }

        /// <summary>
        /// Logs the condition, dispatches on its Type and returns the checker's answer. Any
        /// exception inside the try is logged with the condition's type, order, parameters and rule
        /// name, and the method then returns null; CheckAlertRule treats that null as "skip this
        /// condition".
        /// </summary>
        private static CheckAlertConditionResponse CheckCondition(AlertRuleCondition condition, string custName)
        {
            CheckAlertConditionResponse result = null;

            try
            {
                _logger.InfoFormat("Rule: '{3}' = > Checking condition type: {0}, order: {1}, parameters: {2}",
                    condition.Type.ToString(), condition.Order, condition.ParametersString, condition.Rule.Name);

                // Each case maps one AlertRuleConditionType to its checker. Every checker receives
                // the customer name so that it queries that customer's repositories or cache.
                switch (condition.Type)
                {
                    case AlertRuleConditionType.FeatureUsageByPercentage:
                        result = CheckFeatureThresholdCondition(condition, custName);
                        break;
                    case AlertRuleConditionType.FeatureUsageByPeriod:
                        result = CheckFeatureUsageByPeriodCondition(condition, custName);
                        break;
                    case AlertRuleConditionType.LicenseDuplicateUsage:
                        result = CheckDuplicateLicensesConditions(condition, custName);
                        break;
                    case AlertRuleConditionType.FeatureExpirationDate:
                        result = CheckFeatureExpirationDateCondition(condition, custName);
                        break;
                    case AlertRuleConditionType.NotConnectedLicenseManagers:
                        result = CheckServersListFailedToContact(condition, custName);
                        break;
                    case AlertRuleConditionType.UsersWithoutDefaultGroup:
                        result = CheckUsersDefaultGroup(condition, custName);
                        break;
                    case AlertRuleConditionType.UsersWithoutDefaultProject:
                        result = CheckUsersDefaultProject(condition, custName);
                        break;
                    case AlertRuleConditionType.MaxDenialsByPeriod:
                        result = CheckMaxDenialsByPeriod(condition, custName);
                        break;
                    default:
                        _logger.ErrorFormat("Unknown Alert Rule Condition Type: {0}", condition.Type);
                        break;
                }
                _logger.InfoFormat("The condition is {0}met", result.Result ? "" : "not ");
            }
            catch (Exception e)
            {
                // The exception is logged together with the condition details, and result is
                // returned as it stood when the exception occurred.
                _logger.Error(
                    string.Format(
                        "Failed checking condition type: {0}, order: {1}, parameters: {2} in rule: {3}",
                        condition.Type.ToString(), condition.Order, condition.ParametersString, condition.Rule.Name), e);
            }
            return result;
        }

        /// <summary>
        /// Counts all denials in a recent time window and triggers when the count is strictly above
        /// a threshold. ConditionalParams[0].Level is the threshold and [1].Level is the window in
        /// minutes, matching the order used in the MaxDenialsByPeriod description text. Both
        /// entries must exist; the operator stored with the condition is not used here.
        /// </summary>
        private static CheckAlertConditionResponse CheckMaxDenialsByPeriod(AlertRuleCondition condition, string custName)
        {
            CheckAlertConditionResponse conditionResult = new CheckAlertConditionResponse();

            AlertRuleConditionParameters conditionParams = condition.AlertRuleConditionParameters;
            // Without parameters, the response is returned untouched, with no description and
            // Result not set to true.
            if (conditionParams != null && conditionParams.ConditionalParams != null)
            {
                General htmlTable = new General();
                htmlTable.AppendParagraphBoldText("Condition Criterion => ");
                htmlTable.AppendTextLine(GetConditionBasicDescriptionByType(AlertRuleConditionType.MaxDenialsByPeriod, conditionParams));

                // Window length in minutes. With a Level of 60, the request asks for denials since
                // UtcNow minus 60 minutes.
                var period = conditionParams.ConditionalParams[1].Level;

                DenialsRequest req = new DenialsRequest
                {
                    StartTimeUTC = DateTime.UtcNow.AddMinutes(-period)
                };

                DenialRepository dr = new DenialRepository(custName);

                long totalDenials = dr.GetTotalDenials(req);
                // The comparison is always GreaterThan. With a threshold of 10, a total of 11
                // triggers and a total of exactly 10 does not.
                if (Evaluate(AlertConditionOperator.GreaterThan, totalDenials, conditionParams.ConditionalParams[0].Level))
                {
                    conditionResult.Result = true;

                    htmlTable.AppendParagraphBoldText(string.Format("Condition Trigger:  Total of {0} denials occurred", totalDenials));
                }

                // The criterion text is kept even when the condition did not trigger, so the rule
                // description still lists it.
                conditionResult.Description = htmlTable.GetBuilder().ToString();
            }

            return conditionResult;
        }

        /// <summary>
        /// Finds current, non-borrowed license checkouts whose session length in minutes passes the
        /// condition's operator and level. It lists them in an HTML table and drafts one reminder
        /// message per matching checkout, addressed to the checkout's user.
        /// </summary>
        private static CheckAlertConditionResponse CheckFeatureUsageByPeriodCondition(AlertRuleCondition condition,
            string custName)
        {
            CheckAlertConditionResponse conditionResult = new CheckAlertConditionResponse();

            General htmlTable = new General();

            AlertRuleConditionParameters cond = condition.AlertRuleConditionParameters;

            // Features and ConditionalParams must both be present; otherwise the response is
            // returned without a description.
            if (cond != null && cond.Features != null && cond.ConditionalParams != null)
            {
                htmlTable.AppendParagraphBoldText("Condition Criterion => ");
                htmlTable.AppendTextLine(GetConditionBasicDescriptionByType(AlertRuleConditionType.FeatureUsageByPeriod, cond));

                LicenseInUseRepository repo = new LicenseInUseRepository(custName);

                CurrentlyConsumedLicensesRequest req = new CurrentlyConsumedLicensesRequest();
                req.Features = new List<FeatureVendorServer>();
                // The copies carry only Feature, Version, LicenseType and AdditionalKey. Server
                // and Vendor from the stored condition are left unset on the request items.
                foreach (FeatureVendorServer item in cond.Features)
                {
                    // Creating a copy of the original feature and using this copy to check the usage time period.
                    req.Features.Add(new FeatureVendorServer
                    {
                        Feature = item.Feature,
                        Version = item.Version,
                        LicenseType = item.LicenseType,
                        AdditionalKey = item.AdditionalKey
                    });
                }

                // The two null arguments are passed straight to the repository; only the feature
                // list narrows the query here.
                var checkedOutResult = repo.GetActiveProductsPerPage(null, req, null);

                // The triggered-licenses heading is written whenever checkout data is returned,
                // even if no row ends up matching.
                if (checkedOutResult != null)
                {
                    htmlTable.AppendParagraphBoldText("Condition Triggered Licenses:");
                    // Created before any match is found, so the response carries an empty list
                    // when nothing triggers.
                    conditionResult.AffectingUsersMessages = new List<AlertAffectingUsersMessage>();
                    using (var tableRows = htmlTable.AddTable(true))
                    {
                        foreach (CurrentlyConsumedLicense checkOutItem in checkedOutResult)
                        {
                            // Only checkouts with Borrowed equal to 0 are timed; any other value
                            // skips the checkout.
                            if (checkOutItem.Borrowed == 0)
                            {
                                // Whole minutes since the license manager's start time, using
                                // Math.Round's default round-half-to-even. A session of 90.5
                                // minutes becomes 90 and one of 91.5 becomes 92. With GreaterThan
                                // and Level 60, a rounded 90 triggers.
                                double sessionTime = Math.Round(((DateTime.UtcNow) - checkOutItem.LmStartTimeUTC).TotalMinutes);

                                if (Evaluate(cond.ConditionalParams[0].Operator, sessionTime,
                                    cond.ConditionalParams[0].Level))
                                {
                                    // Result doubles as a "header written" flag. The first
                                    // matching checkout writes the table head, opens the body and
                                    // sets Result, so later matches only add rows. EndBody below
                                    // is called only in that case, which keeps head and body
                                    // markers paired.
                                    if (!conditionResult.Result)
                                    {
                                        tableRows.StartHead();
                                        using (var tableHeaderRow = tableRows.AddHeaderRow())
                                        {
                                            tableHeaderRow.AddCell("Server");
                                            tableHeaderRow.AddCell("Vendor");
                                            tableHeaderRow.AddCell("Feature");
                                            tableHeaderRow.AddCell("Version");
                                            tableHeaderRow.AddCell("License Type");
                                            tableHeaderRow.AddCell("Additional Key");
                                            tableHeaderRow.AddCell("Usage Time (minutes)");
                                            tableHeaderRow.AddCell("Checkout User");
                                        }
                                        tableRows.EndHead();

                                        tableRows.StartBody();
                                        conditionResult.Result = true;
                                    }

                                    using (var tableRow = tableRows.AddRow())
                                    {
                                        tableRow.AddCell(checkOutItem.ServerName);
                                        tableRow.AddCell(checkOutItem.Vendor);
                                        tableRow.AddCell(checkOutItem.FeatureName);
                                        tableRow.AddCell(checkOutItem.Version);
                                        tableRow.AddCell(checkOutItem.LicenseType.ToString());
                                        tableRow.AddCell(checkOutItem.AdditionalKey);
                                        tableRow.AddCell(sessionTime.ToString());
                                        tableRow.AddCell(checkOutItem.UserName);
                                    }

                                    // A separate builder per matching checkout, so a user holding
                                    // several long sessions gets one message per session, not one
                                    // combined message.
                                    General general = new General();

                                    general.AppendParagraphText("Hi " + checkOutItem.UserName + ",");
                                    general.AppendParagraphText("This is reminder that you still have a concurrent software license checked out after ");
                                    general.AppendBoldText(sessionTime.ToString());
                                    general.AppendText(" minutes");
                                    general.AppendLineBreak();
                                    general.AppendParagraphText("License details:");
                                    general.AppendParagraphText("Feature: ");
                                    general.AppendBoldText(checkOutItem.FeatureName);
                                    general.AppendParagraphText("Version: ");
                                    general.AppendBoldText(checkOutItem.Version);
                                    general.AppendParagraphText("License Type: ");
                                    general.AppendBoldText(checkOutItem.LicenseType.ToString());
                                    general.AppendParagraphText("Additional Key: ");
                                    general.AppendBoldText(checkOutItem.AdditionalKey);
                                    general.AppendParagraphText("Server: ");
                                    general.AppendBoldText(checkOutItem.ServerName);
                                    general.AppendParagraphText(
                                        "Vendor: ");
                                    general.AppendBoldText(checkOutItem.Vendor);
                                    general.AppendLineBreak();
                                    general.AppendParagraphText(
                                        "When you are done with the license, please remember to release it so others can make use of it.");
                                    general.AppendLineBreak();
                                    general.AppendParagraphText("Thanks and best regards.");

                                    // Tagged with the condition type so the merged list in
                                    // CheckAlertRule still shows which kind of condition produced
                                    // each message.
                                    var item = new AlertAffectingUsersMessage
                                    {
                                        ConditionType = condition.Type,
                                        UserName = checkOutItem.UserName,
                                        Message = general.GetBuilder().ToString()
                                    };

                                    conditionResult.AffectingUsersMessages.Add(item);
                                }
                            }
                        }
                        // Closes the body only if it was opened by a match; with no match, the
                        // table holds no head or body.
                        if (conditionResult.Result) tableRows.EndBody();
                    }
                    // Set only inside the non-null branch; if the repository returns null,
                    // Description stays unset and Result stays false.
                    conditionResult.Description = htmlTable.GetBuilder().ToString();
                }
            }
            return conditionResult;
        }

        /// <summary>
        /// Checks whether a given rule contain users without default group and returns true if thats
        /// the cause as well, a string containing all users without default group will be returned
        /// as well.
        /// </summary>
        private static CheckAlertConditionResponse CheckUsersDefaultGroup(AlertRuleCondition condition, string custName)
        {
            // Reports users without a default group. The check takes no parameters, and any match
            // makes the condition true. The description is built even on failure because it is
            // assigned after the catch.
            CheckAlertConditionResponse conditionResult = new CheckAlertConditionResponse();
            General htmlTable = new General();

            try
            {
                htmlTable.AppendParagraphBoldText("Condition Criterion => ");
                // Null parameters are safe here because the UsersWithoutDefaultGroup case of
                // GetConditionBasicDescriptionByType reads only the type.
                htmlTable.AppendTextLine(GetConditionBasicDescriptionByType(AlertRuleConditionType.UsersWithoutDefaultGroup, null));

                UserRepository usersRepository = new UserRepository(custName);
                IList<User> usersNoDefaultGroup = usersRepository.GetUsersWithoutDefaultGroup();

                if (usersNoDefaultGroup != null && usersNoDefaultGroup.Count > 0)
                {
                    conditionResult.Result = true;
                    // A list of exactly 100 users is treated as a partial list, per the note
                    // below. The real total then comes from a separate count query and is shown in
                    // the heading. With 99 users, the plain heading is used and no count query
                    // runs.
                    if (usersNoDefaultGroup.Count == 100)
                    {
                        // Big number of users without default group (db takes too long finding all users without default group).
                        long numOfUsersNoGroup = usersRepository.CountUsersWithoutDefaultGroup();
                        htmlTable.AppendParagraphBoldText(string.Format("There are {0} users without default group. Here is a partial list:", numOfUsersNoGroup));
                    }
                    else // less than 100 users
                    {
                        htmlTable.AppendParagraphBoldText("List of users without default group:");
                    }
                    htmlTable.AppendLineBreak();
                    using (var tableRows = htmlTable.AddTable(true))
                    {
                        tableRows.StartHead();
                        using (var tableHeaderRow = tableRows.AddHeaderRow())
                        {
                            tableHeaderRow.AddCell("Username");
                            tableHeaderRow.AddCell("First name");
                            tableHeaderRow.AddCell("Last name");
                        }
                        tableRows.EndHead();
                        tableRows.StartBody();

                        foreach (User user in usersNoDefaultGroup)
                        {
                            using (var tableRow = tableRows.AddRow())
                            {
                                tableRow.AddCell(user.UserName);
                                tableRow.AddCell(user.FirstName);
                                tableRow.AddCell(user.LastName);
                            }
                        }
                        tableRows.EndBody();
                    }
                }
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed. Whatever was appended before the exception
                // stays in the description, and Result keeps any true already set.
                _logger.Error("Failed to get all users with default group id 0 or null", e);
            }

            // Assigned after the catch, so even a failed query returns at least the criterion
            // text.
            conditionResult.Description = htmlTable.GetBuilder().ToString();
            return conditionResult;
        }

        /// <summary>
        /// Checks whether a given rule contain users without Default Project, if thats the cause,
        /// a string of users will be returned as well.
        /// </summary>
        private static CheckAlertConditionResponse CheckUsersDefaultProject(AlertRuleCondition condition, string custName)
        {
            // Same flow as the default-group check, using the default-project queries and texts;
            // the 100-user partial-list rule applies in the same way.
            CheckAlertConditionResponse conditionResult = new CheckAlertConditionResponse();
            General htmlTable = new General();
            try
            {
                htmlTable.AppendParagraphBoldText("Condition Criterion => ");
                htmlTable.AppendTextLine(GetConditionBasicDescriptionByType(AlertRuleConditionType.UsersWithoutDefaultProject, null));

                UserRepository usersRepository = new UserRepository(custName);
                IList<User> usersNoDefaultProject = usersRepository.GetUsersWithoutDefaultProject();

                if (usersNoDefaultProject != null && usersNoDefaultProject.Count > 0)
                {
                    conditionResult.Result = true;
                    // As above, exactly 100 returned users triggers the separate count for the
                    // heading.
                    if (usersNoDefaultProject.Count == 100)
                    {
                        // Big number of users without default project (db takes too long finding all users without default project).
                        long numOfUsersNoGroup = usersRepository.CountUsersWithoutDefaultProject();
                        htmlTable.AppendParagraphBoldText(string.Format("There are {0} users without default project. Here is a partial list:", numOfUsersNoGroup));
                    }
                    else
                    {
                        htmlTable.AppendParagraphBoldText("List of users without default project:");
                    }
                    htmlTable.AppendLineBreak();
                    using (var tableRows = htmlTable.AddTable(true))
                    {
                        tableRows.StartHead();
                        using (var tableHeaderRow = tableRows.AddHeaderRow())
                        {
                            tableHeaderRow.AddCell("Username");
                            tableHeaderRow.AddCell("First name");
                            tableHeaderRow.AddCell("Last name");
                        }
                        tableRows.EndHead();
                        tableRows.StartBody();

                        foreach (User user in usersNoDefaultProject)
                        {
                            using (var tableRow = tableRows.AddRow())
                            {
                                tableRow.AddCell(user.UserName);
                                tableRow.AddCell(user.FirstName);
                                tableRow.AddCell(user.LastName);
                            }
                        }
                        tableRows.EndBody();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to get all users with default project is null", e);
            }

            // Assigned outside the try, so a failed query still returns the text built so far.
            conditionResult.Description = htmlTable.GetBuilder().ToString();
            return conditionResult;
        }

        /// <summary>
        /// Checks whether a given rule's server list including servers that can't be contacted,
        /// if thats the cause, a string of these servers will be returned as well.
        /// </summary>
        private static CheckAlertConditionResponse CheckServersListFailedToContact(AlertRuleCondition condition, string custName)
        {
            // Asks the server repository which of the condition's servers are not connected, lists
            // them with their status descriptions, and returns them as InvolvedServers with their
            // license-manager host IDs.
            CheckAlertConditionResponse conditionResult = new CheckAlertConditionResponse();
            General htmlTable = new General();
            try
            {
                htmlTable.AppendParagraphBoldText("Condition Criterion => ");
                htmlTable.AppendTextLine(GetConditionBasicDescriptionByType(AlertRuleConditionType.NotConnectedLicenseManagers, null));

                LicenseServerRepository licServerRepo = new LicenseServerRepository(custName);
                // The null-conditional operator passes null for Servers when the condition has no
                // parameters; the repository receives that null as is.
                IList<LicenseServer> notConnectedServers = licServerRepo.CheckNotConnectedServers(condition.AlertRuleConditionParameters?.Servers);

                if (notConnectedServers != null && notConnectedServers.Count > 0)
                {
                    conditionResult.Result = true;
                    htmlTable.AppendParagraphBoldText("List of servers failed to connect:");
                    using (var tableRows = htmlTable.AddTable(true))
                    {
                        tableRows.StartHead();
                        using (var tableHeaderRow = tableRows.AddHeaderRow())
                        {
                            tableHeaderRow.AddCell("Server name");
                            tableHeaderRow.AddCell("Status Description");
                        }
                        tableRows.EndHead();
                        tableRows.StartBody();

                        foreach (LicenseServer failedServer in notConnectedServers)
                        {
                            _logger.Info(
                                $"Failed to contact server: {failedServer.Description}. Status: {failedServer.Status}. Status description: {failedServer.StatusDescription}");

                            using (var tableRow = tableRows.AddRow())
                            {
                                tableRow.AddCell(failedServer.Description);
                                tableRow.AddCell(failedServer.StatusDescription);
                            }
                        }
                        tableRows.EndBody();

                        // Maps each unreachable server to a data contract carrying its ID, its
                        // description and the IDs of all its LMHosts, which CheckAlertRule appends
                        // to the response's server list.
                        conditionResult.InvolvedServers = notConnectedServers.Select(s => new
                            LicenseServerDC
                        {
                            ID = s.ID,
                            Description = s.Description,
                            LMHostsIDs = s.LMHosts.Select(lm => lm.ID).ToList()
                        }).ToList();
                    }
                }
                // Unlike the two user checks, the description is assigned inside the try, so an
                // exception anywhere leaves Description unset.
                conditionResult.Description = htmlTable.GetBuilder().ToString();
            }
            catch (Exception e)
            {
                _logger.Error("Failed to get server list that BravaTia failed to contact", e);
            }

            return conditionResult;
        }

        /// <summary>
        /// Checks whether a given rule's license procurements (expiration dates) matches the given alert's conditions.
        /// </summary>
        private static CheckAlertConditionResponse CheckFeatureExpirationDateCondition(AlertRuleCondition condition, string custName)
        {
            CheckAlertConditionResponse conditionResult = new CheckAlertConditionResponse();
            AlertRuleConditionParameters conditionParams = condition.AlertRuleConditionParameters;

            // Requires parameters with a non-null Features list; otherwise the response returns
            // with no description and Result not set.
            if (conditionParams?.Features != null)
            {
                General htmlTable = new General();
                htmlTable.AppendParagraphBoldText("Condition Criterion => ");
                htmlTable.AppendTextLine(GetConditionBasicDescriptionByType(AlertRuleConditionType.FeatureExpirationDate, conditionParams));
                htmlTable.AppendParagraphBoldText("Condition Triggered Licenses");
                htmlTable.AppendLineBreak();

                var features = conditionParams.Features;
                
                // Features is known to be non-null here, so IsNullOrEmpty is true only for an
                // empty list. An empty list switches the query to the first server, the first
                // vendor, the license types and the additional key. A non-empty list sets all four
                // filters to null and lets the features drive the query.
                string server1 = features.IsNullOrEmpty() && !conditionParams.Servers.IsNullOrEmpty()
                    ? conditionParams.Servers[0]
                    : null;
                string vendor1 = features.IsNullOrEmpty() && !conditionParams.Vendors.IsNullOrEmpty()
                    ? conditionParams.Vendors[0]
                    : null;
                List<LicenseTypes> licenseTypes1 = features.IsNullOrEmpty() ? conditionParams.LicenseTypes : null;
                string additionalKey1 = features.IsNullOrEmpty() ? conditionParams.AdditionalKey : null;

                LicenseProcurementRepository repo = new LicenseProcurementRepository(custName);
                // The operator and level go to the repository, which does the day comparison
                // instead of Evaluate. The level is cast to int, which truncates toward zero, so a
                // stored 30.9 is sent as 30.
                var licenseProcurements = repo.GetExpirationByDays(false, server1, vendor1, features, licenseTypes1, additionalKey1,
                    conditionParams.ConditionalParams[0].Operator, (int) conditionParams.ConditionalParams[0].Level);

                if (!licenseProcurements.IsNullOrEmpty())
                {
                    using (var tableRows = htmlTable.AddTable(true))
                    {
                        tableRows.StartHead();
                        using (var tableHeaderRow = tableRows.AddHeaderRow())
                        {
                            tableHeaderRow.AddCell("Feature");
                            tableHeaderRow.AddCell("Version");
                            tableHeaderRow.AddCell("Vendor");
                            tableHeaderRow.AddCell("Server");
                            tableHeaderRow.AddCell("License Type");
                            tableHeaderRow.AddCell("Additional Key");
                            tableHeaderRow.AddCell("Days to Expiration");
                        }
                        tableRows.EndHead();
                        tableRows.StartBody();

                        foreach (LicenseProcurement license in licenseProcurements)
                        {
                            using (var tableRow = tableRows.AddRow())
                            {
                                tableRow.AddCell(license.ParentLicense.Name);
                                tableRow.AddCell(license.ParentLicense.Version);
                                tableRow.AddCell(license.ParentLicense.Vendor);
                                tableRow.AddCell(license.ParentLicense.ParentServer.Description);
                                tableRow.AddCell(license.ParentLicense.LicenseType.ToString());
                                tableRow.AddCell(license.ParentLicense.AdditionalKey);

                                // Days come from the difference between the expiration and the
                                // local DateTime.Today; TimeSpan.Days drops the fractional part.
                                // An expiration 3 days and 18 hours ahead shows 3. A missing date,
                                // or one equal to the permanent-license constant, shows
                                // "Unlimited".
                                tableRow.AddCell(!license.ExpirationDate.HasValue ||
                                                 license.ExpirationDate == Tools.PERMANENT_LICENSE_EXPIRATION_DATE
                                    ? "Unlimited"
                                    : (license.ExpirationDate.Value - DateTime.Today).Days.ToString());
                            }
                        }
                        tableRows.EndBody();
                    }
                    // Any returned procurement makes the condition true. The per-row filtering has
                    // already been done by the repository query.
                    conditionResult.Result = true;
                }
                conditionResult.Description = htmlTable.GetBuilder().ToString();
            }
            return conditionResult;
        }

        private static CheckAlertConditionResponse CheckFeatureThresholdCondition(AlertRuleCondition condition,
            string custName)
        {
            // Checks feature usage against a level in one of two modes. Any tests each statistic
            // row on its own and lists every row that passes. All sums used and total licenses
            // across every feature and row, derives one usage percent and tests that figure once.
            CheckAlertConditionResponse conditionResult = new CheckAlertConditionResponse();
            AlertRuleConditionParameters conditionParams = condition.AlertRuleConditionParameters;
            if (conditionParams != null && conditionParams.Features != null)
            {
                General htmlTable = new General();
                LicenseRepository repo = new LicenseRepository(custName);

                htmlTable.AppendParagraphBoldText("Condition Criterion => ");
                htmlTable.AppendTextLine(GetConditionBasicDescriptionByType(AlertRuleConditionType.FeatureUsageByPercentage, conditionParams));
                htmlTable.AppendBoldText("Condition Triggered Licenses: ");
                // In All mode, "All" is appended after the heading because no per-license table
                // follows.
                if (conditionParams.ConditionMatch == AlertRuleConditionMatch.All)
                {
                    htmlTable.AppendBoldText("All");
                }
                htmlTable.AppendLineBreak();

                // usage is reused per row in Any mode and holds the final aggregate in All mode;
                // the two totals are used only in All mode.
                double usage = 0;
                long totalQuantity = 0;
                long totalUsed = 0;
                // A table is always opened, but head, body and rows are written only in Any mode,
                // so in All mode it stays empty.
                using (var tableRows = htmlTable.AddTable(conditionParams.ConditionMatch == AlertRuleConditionMatch.Any))
                {
                    if (conditionParams.ConditionMatch == AlertRuleConditionMatch.Any)
                    {
                        tableRows.StartHead();
                        using (var tableHeaderRow = tableRows.AddHeaderRow())
                        {
                            tableHeaderRow.AddCell("Feature");
                            tableHeaderRow.AddCell("Version");
                            tableHeaderRow.AddCell("Vendor");
                            tableHeaderRow.AddCell("Server");
                            tableHeaderRow.AddCell("License Type");
                            tableHeaderRow.AddCell("Additional Key");
                            tableHeaderRow.AddCell("Total");
                            tableHeaderRow.AddCell("In Use");
                            tableHeaderRow.AddCell("Usage Percent");
                        }
                        tableRows.EndHead();

                        tableRows.StartBody();
                    }
                    foreach (FeatureVendorServer featureVendorServer in conditionParams.Features)
                    {
                        // Each stored feature filter can yield several statistic rows. The null
                        // argument is passed in the fifth position on every call.
                        var statistics = repo.GetSelectedStatisticsResponse(featureVendorServer.Feature,
                                                                            featureVendorServer.Version,
                                                                            featureVendorServer.Server,
                                                                            featureVendorServer.Vendor,
                                                                            null,
                                                                            featureVendorServer.LicenseType,
                                                                            featureVendorServer.AdditionalKey);

                        foreach (SelectedStatisticsResponse statistic in statistics)
                        {
                            // Rows that are null, or whose Quantity is zero, negative or null, are
                            // logged as not computable and left out of both modes. In All mode
                            // they add nothing to either total.
                            if (statistic != null && statistic.Quantity > 0)
                            {
                                if (conditionParams.ConditionMatch == AlertRuleConditionMatch.Any)
                                {
                                    // In Any mode, the repository's Usage value is compared as is
                                    // against the level, with no rescaling.
                                    usage = (double) statistic.Usage.Value;
                                    if (Evaluate(conditionParams.ConditionalParams[0].Operator, usage,
                                        conditionParams.ConditionalParams[0].Level))
                                    {
                                        conditionResult.Result = true;
                                        // The cells for feature, version, vendor, server, type and
                                        // key come from the stored filter, not from the statistic
                                        // row. Several rows returned for one filter therefore show
                                        // identical identifying cells and differ only in the
                                        // counts.
                                        using (var tableRow = tableRows.AddRow())
                                        {
                                            tableRow.AddCell(featureVendorServer.Feature);
                                            tableRow.AddCell(featureVendorServer.Version);
                                            tableRow.AddCell(featureVendorServer.Vendor);
                                            tableRow.AddCell(featureVendorServer.Server);
                                            tableRow.AddCell(featureVendorServer.LicenseType.ToString());
                                            tableRow.AddCell(featureVendorServer.AdditionalKey);
                                            tableRow.AddCell(statistic.Quantity.ToString());
                                            tableRow.AddCell(statistic.UsedLicenses.ToString());
                                            tableRow.AddCell(usage.ToString());
                                        }
                                    }
                                }
                                else
                                {
                                    // All mode: used licenses are summed across every row of every
                                    // feature before a single percent is taken.
                                    totalUsed += statistic.UsedLicenses.Value;
                                    if (totalQuantity != -99 && statistic.Quantity != -99)
                                    {
                                        totalQuantity += statistic.Quantity.Value;
                                    }
                                    else
                                    {
                                        totalQuantity = -99;
                                    }
                                }
                            }
                            else
                            {
                                _logger.Info(
                                    $"Can't compute statistics for feature: {featureVendorServer.Feature}({featureVendorServer.LicenseType.ToString()}) version: {featureVendorServer.Version} of vendor: {featureVendorServer.Vendor} in server: {featureVendorServer.Server}");
                            }
                        }
                    }
                    if (conditionParams.ConditionMatch == AlertRuleConditionMatch.Any)
                    {
                        tableRows.EndBody();
                    }
                }
                if (conditionParams.ConditionMatch == AlertRuleConditionMatch.All)
                {
                    if (totalQuantity == -99)
                    {
                        usage = 0;
                    }
                    else
                    {
                        // Percent of used over total, rounded to two decimals, or 0 when the total
                        // is 0. For example, 3 used of 10 plus 2 used of 5 gives 5 / 15 * 100 =
                        // 33.33, which passes GreaterThanOrEquals 30.
                        usage = Math.Round(totalQuantity != 0 ? ((double) totalUsed / totalQuantity) * 100 : 0, 2);
                    }

                    if (Evaluate(conditionParams.ConditionalParams[0].Operator, usage,
                        conditionParams.ConditionalParams[0].Level))
                    {
                        conditionResult.Result = true;
                        htmlTable.AppendParagraphBoldText(string.Format("Condition Triggered Result: Usage Percent: {0}", usage));
                    }
                }

                conditionResult.Description = htmlTable.GetBuilder().ToString();
            }
            return conditionResult;
        }

        /// <summary>
        /// Applies a comparison operator to a measured value (left) and a threshold (right). The
        /// Equals and NotEqual cases compare the doubles exactly, which suits the rounded values
        /// passed in by the callers.
        /// </summary>
        private static bool Evaluate(AlertConditionOperator operator1, double leftValue, double rightValue)
        {
            bool res = false;
            switch (operator1)
            {
                case AlertConditionOperator.GreaterThan:
                    res = leftValue > rightValue;
                    break;
                case AlertConditionOperator.GreaterThanOrEquals:
                    res = leftValue >= rightValue;
                    break;
                case AlertConditionOperator.LessThan:
                    res = leftValue < rightValue;
                    break;
                case AlertConditionOperator.LessThanOrEquals:
                    res = leftValue <= rightValue;
                    break;
                case AlertConditionOperator.Equals:
                    res = leftValue == rightValue;
                    break;
                case AlertConditionOperator.NotEqual:
                    res = leftValue != rightValue;
                    break;
                // An unrecognised operator is logged and makes the comparison false, so the
                // condition never triggers.
                default:
                    _logger.Error(string.Format("Unknown operator: {0}. Condition can not be evaluated", operator1));
                    break;
            }
            return res;
        }

        /// <summary>
        /// Finds users holding duplicate license checkouts and, when BooleanCondition is set, a
        /// second set that mixes borrowed and checked-out licenses. Each hit becomes an HTML
        /// paragraph in the description and also a message for that user. Usage percentages are
        /// looked up in the customer's cached license-server statistics.
        /// </summary>
        private static CheckAlertConditionResponse CheckDuplicateLicensesConditions(AlertRuleCondition condition, string custName)
        {
            CheckAlertConditionResponse conditionResult = new CheckAlertConditionResponse();

            General htmlTable = new General();

            double usage = 0;
            // A snapshot of the per-server, per-feature usage from the customer's statistics
            // cache, read once and used for every warning below.
            var featuresUsage = CustomerMapper.Map[custName].CustomerFeaturesStatisticsCache.GetLicenseServerStatus();

            LicenseInUseRepository repo = new LicenseInUseRepository(custName);
            var features = condition.AlertRuleConditionParameters.Features;
            // As with the expiration check, the server and vendor filters apply only when the
            // feature list is null or empty; otherwise they are null and the features decide.
            var servers =
                features.IsNullOrEmpty() ? condition.AlertRuleConditionParameters.Servers : null;
            var vendors =
                features.IsNullOrEmpty() ? condition.AlertRuleConditionParameters.Vendors : null;
            var matchCriteria = condition.AlertRuleConditionParameters.ConditionMatch;
            var matchCriteria2 = condition.AlertRuleConditionParameters.ConditionMatch2;
            var treatLikeWarnings = condition.AlertRuleConditionParameters.BooleanCondition;


            // Wording for the headings only: Different reads "related", Same reads "same", any
            // other value reads "same or related". The second phrase likewise maps to "multiple",
            // "single" or "single or multiple". The repository receives the raw match values, not
            // these phrases.
            var matching = matchCriteria == AlertRuleConditionMatch.Different ? "related" : (matchCriteria == AlertRuleConditionMatch.Same ? "same" : "same or related");
            var matching2 = matchCriteria2 == AlertRuleConditionMatch.Different ? "multiple" : (matchCriteria2 == AlertRuleConditionMatch.Same ? "single" : "single or multiple");

            // The final false selects the first kind of report; the same call with true, below,
            // gives the borrowed-and-checked-out set.
            var duplicates = repo.GetDuplicateUsageWarning(servers, vendors, features, matchCriteria, matchCriteria2, false);


            // The criterion text is added only when something is found, so with no hits in either
            // pass the description stays empty and CheckAlertRule skips it.
            if (duplicates.Count > 0)
            {
                conditionResult.Result = true;
                htmlTable.AppendParagraphBoldText("Condition Criterion => ");
                htmlTable.AppendTextLine(GetConditionBasicDescriptionByType(AlertRuleConditionType.LicenseDuplicateUsage, condition.AlertRuleConditionParameters));
                htmlTable.AppendLineBreak();
                htmlTable.AppendParagraphBoldText("List of users who use " + matching + " licenses on " +
                                                   matching2 + " workstation(s):");
                htmlTable.AppendLineBreak();

                if (conditionResult.AffectingUsersMessages == null)
                {
                    conditionResult.AffectingUsersMessages = new List<AlertAffectingUsersMessage>();
                }

                foreach (var warnings in duplicates)
                {
                    foreach (var stat in featuresUsage)
                    {
                        // Server and feature names are matched case-insensitively through ToLower,
                        // and the first matching statistic wins.
                        if (stat.Server.ToLower() == warnings.ServerName.ToLower() && stat.FeatureName.ToLower() == warnings.FeatureName.ToLower())
                        {
                            // A fraction, not a percent: 12 in use of 50 total gives 0.24.
                            usage = ((double)stat.NumOfLicensesInUse / stat.TotalNumOfLicenses);
                            break;
                        }
                    }

                    // The "0%" format multiplies by 100 and rounds, so 0.456 prints as "46%". The
                    // resulting HTML text goes into both the description and the user's message.
                    var reply = String.Format("Duplicate licenses of <b>{2}</b> on server <b>{5}</b>({1} seats with usage percentage of {3}) are checked out by <b>{0}</b> on the workstations : <b>{4}</b> ", warnings.UserName, warnings.NumOfSeats, warnings.FeatureName, usage.ToString("0%"), warnings.HostsNames, warnings.ServerName);
                    htmlTable.AppendParagraphText(reply);

                    var item = new AlertAffectingUsersMessage
                    {
                        ConditionType = condition.Type,
                        UserName = warnings.UserName,
                        Message = reply
                    };

                    conditionResult.AffectingUsersMessages.Add(item);
                }
            }

            // The second pass runs only when the condition's boolean flag is set, and it appends
            // to the same description and message list.
            if (treatLikeWarnings)
            {
                duplicates = repo.GetDuplicateUsageWarning(servers, vendors, features, matchCriteria, matchCriteria2, true);
                if (duplicates.Count > 0)
                {
                    // Adds the criterion heading only if the first pass found nothing, so the
                    // heading appears once per description.
                    if (!conditionResult.Result)
                    {
                        conditionResult.Result = true;
                        htmlTable.AppendParagraphBoldText("Condition Criterion => ");
                        htmlTable.AppendTextLine(GetConditionBasicDescriptionByType(AlertRuleConditionType.LicenseDuplicateUsage, condition.AlertRuleConditionParameters));
                    }
                    htmlTable.AppendLineBreak();
                    htmlTable.AppendParagraphBoldText("List of users who borrowed and checked out " + matching +
                                                      " license on " + matching2 + " workstation(s) in parallel:");
                    if (conditionResult.AffectingUsersMessages == null)
                    {
                        conditionResult.AffectingUsersMessages = new List<AlertAffectingUsersMessage>();
                    }

                    foreach (var warnings in duplicates)
                    {
                        foreach (var stat in featuresUsage)
                        {
                            if (stat.Server.ToLower() == warnings.ServerName.ToLower() && stat.FeatureName.ToLower() == warnings.FeatureName.ToLower())
                            {
                                usage = ((double)stat.NumOfLicensesInUse / stat.TotalNumOfLicenses);
                                break;
                            }
                        }
                        // Borrowed is compared with the character '1'. Any other value is reported
                        // as "checked out".
                        var reply = string.Format("A license of <b>{2}</b> on server <b>{5}</b>({1} seats with usage percentage of {3}) is {6} by <b>{0}</b> on the workstations : <b>{4}</b> ",
                            warnings.UserName, warnings.NumOfSeats, warnings.FeatureName, usage.ToString("0%"), warnings.HostsNames, warnings.ServerName, warnings.Borrowed == '1' ? "borrowed" : "checked out");
                        htmlTable.AppendParagraphText(reply);

                        var item = new AlertAffectingUsersMessage
                        {
                            ConditionType = condition.Type,
                            UserName = warnings.UserName,
                            Message = reply
                        };

                        conditionResult.AffectingUsersMessages.Add(item);
                    }
                }
            }

            // Empty when neither pass found duplicates, because every append above is inside a
            // found branch.
            conditionResult.Description = htmlTable.GetBuilder().ToString();
            return conditionResult;

        }

        /// <summary>
        /// Builds the criterion text shown under "Condition Criterion =&gt;": first the parameters'
        /// own ToString, then one type-specific line. The usage, expiration and session types read
        /// ConditionalParams[0]; the denial type reads [0] as the count and [1] as the minutes.
        /// Only the group, project, server and duplicate types can be called with null parameters.
        /// </summary>
        public static string GetConditionBasicDescriptionByType(AlertRuleConditionType type, AlertRuleConditionParameters conditionParams)
        {
            General htmlTable = new General();
            // With null parameters, this first paragraph is empty rather than failing.
            htmlTable.AppendParagraphText(conditionParams?.ToString() ?? string.Empty);
            switch (type)
            {
                case AlertRuleConditionType.FeatureUsageByPercentage:
                    htmlTable.AppendParagraphText(string.Format("Condition: Feature usage percentage {0} {1}, Match [Any|All] Features : {2}", conditionParams.ConditionalParams[0].Operator.Description(), conditionParams.ConditionalParams[0].Level, conditionParams.ConditionMatch));
                    break;
                case AlertRuleConditionType.LicenseDuplicateUsage:
                    htmlTable.AppendParagraphText("Condition: Duplicate license usage");
                    break;
                case AlertRuleConditionType.FeatureExpirationDate:
                    htmlTable.AppendParagraphText(string.Format("Condition: Feature expiration days {0} {1}", conditionParams.ConditionalParams[0].Operator.Description(), conditionParams.ConditionalParams[0].Level));
                    break;
                case AlertRuleConditionType.NotConnectedLicenseManagers:
                    htmlTable.AppendParagraphText("Condition: License servers not responding");
                    break;
                case AlertRuleConditionType.UsersWithoutDefaultGroup:
                    htmlTable.AppendParagraphText("Condition: Users not assigned to a default group");
                    break;
                case AlertRuleConditionType.UsersWithoutDefaultProject:
                    htmlTable.AppendParagraphText("Condition: Users not assigned to a default project");
                    break;
                case AlertRuleConditionType.FeatureUsageByPeriod:
                    htmlTable.AppendParagraphText(string.Format("Condition: Usage session duration (in minutes) {0} {1}", conditionParams.ConditionalParams[0].Operator.Description(), conditionParams.ConditionalParams[0].Level));
                    break;
                case AlertRuleConditionType.MaxDenialsByPeriod:
                    // The text shows the threshold first and the period second, the same order
                    // CheckMaxDenialsByPeriod reads them in.
                    htmlTable.AppendParagraphText(string.Format("Condition: Total number of {0} denials in period of {1} minutes", conditionParams.ConditionalParams[0].Level, conditionParams.ConditionalParams[1].Level));
                    break;
            }

            return htmlTable.GetBuilder().ToString();
        }
    }
}
