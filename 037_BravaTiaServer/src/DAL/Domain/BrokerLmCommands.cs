/*
 * Persisted command queued for a license manager host. Its payload lives in CommandData as one or
 * more COMMAND_DATA XML elements joined by DATA_SEPARATOR. Callers build the payload with
 * CreateSingleCommandData or CreateMultipleCommandData. They read it back with GetData for a
 * single element or GetCommandDataNodes for all of them. New commands start with status NEW and
 * the current UTC time. Parse failures are logged and return an empty result instead of throwing.
 */
using log4net;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BravaTia.Server.DAL.Domain
{
    public class BrokerLmCommands
    {
        #region CLASS MEMBERS

        #region Enums

        #endregion

        #region Private Members

        #endregion

        #region Static Members
        /// <summary>
        /// Marker placed between serialized COMMAND_DATA elements. Both readers split on it without
        /// regard to XML, so it must not appear inside attribute text.
        /// </summary>
        public static readonly String DATA_SEPARATOR = "#@#@#@#";
        private static readonly ILog _logger =
            LogManager.GetLogger(typeof(BrokerLmCommands));

        #endregion

        #endregion CLASS MEMBERS

        #region CONSTRUCTORS
        public BrokerLmCommands()
        {
            ExecutionResult = BrokerCommandExecutionStatus.NEW;
            RequestTime = DateTime.UtcNow;
        }


        #endregion

        #region PROPERTIES
        #region Private

        #endregion Private

        #region Public

        public virtual int ID { get; set; }

        public virtual LMHost ParentHost { get; set; }

        public virtual BrokerCommands Command { get; set; }

        /// <summary>
        /// Because the setter is protected, outside subclasses the value comes only from the two
        /// Create methods below, which keeps it in the XML form the readers parse.
        /// </summary>
        public virtual string CommandData { get; protected set; }

        public virtual DateTime RequestTime { get; set; }

        public virtual string Vendor { get; set; }

        public virtual BrokerCommandExecutionStatus ExecutionResult { get; set; }

 

        #endregion Public

        #endregion PROPERTIES
        #region METHODS

        #region Private Methods


        #endregion    

        #region Protected Methods

        #endregion

        #region Public Methods


        public override string ToString()
        {
            // The null-conditional operators let a command without ParentHost print a blank host
            // and port instead of throwing.
            return string.Format("Command ID: {0}, Type: [{1}], Command Data: [{2}]  on Host: [{3}], Port: {4} Request time: {5} Vendor: [{6}], Execution Result: {7}",
                ID, Command,
                CommandData, ParentHost?.Hostname, ParentHost?.Port, RequestTime, Vendor, ExecutionResult);
        }

        public virtual String GetData()
        {
            var returnValue = "";

            try
            {
                // Exactly one segment is required. A payload built by CreateMultipleCommandData
                // with two or more elements is logged as an error and yields an empty string.
                var commandSplits = CommandData.Split(new[] { DATA_SEPARATOR }, StringSplitOptions.None);

                if (commandSplits.Length != 1)
                {
                    _logger.ErrorFormat("COMMAND_DATA element has more than one command. Can't parse CommandData. [{0}]", CommandData);
                }
                else
                {

                    // A null CommandData, malformed XML or a missing data attribute throws here or
                    // on the next line. The catch below then logs the error and an empty string is
                    // returned.
                    var node = XElement.Parse(CommandData);

                    returnValue = node.Attribute("data").Value;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting commandData for: " + CommandData, ex);
            }
            return returnValue;
        }

        public virtual List<XElement> GetCommandDataNodes()
        {
            var returnValue = new List<XElement>();

            try
            {

                // A null payload gives an empty list without logging.
                if (CommandData != null)
                {
                    var commands = CommandData.Split(new[] {DATA_SEPARATOR}, StringSplitOptions.None);

                    if (commands.Length > 0)
                    {
                        // Segments are parsed in order. If one fails, the catch keeps the elements
                        // already added and drops the failing segment and every later one.
                        foreach (var command in commands)
                        {
                            var node = XElement.Parse(command);
                            returnValue.Add(node);
                        }
                    }
                    else
                    {
                        _logger.ErrorFormat("COMMAND_DATA element has no value. Can't parse CommandData. [{0}]",
                            CommandData);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error getting commandData for: {CommandData}", ex);
            }

            return returnValue;
        }

        public virtual void CreateSingleCommandData(string data
            , string userName = "", string workstation = "", string display = ""
            , CheckoutPolicy policy = default(CheckoutPolicy))
        {
            // Null data is stored as an empty attribute, and the other optional arguments default
            // to empty strings. For example, data "F1" alone gives one COMMAND_DATA element whose
            // data attribute is F1 and whose userName, workstation and display attributes are
            // empty.
            var commandData = new XElement("COMMAND_DATA"
                , new XAttribute("data", data ?? "")
                , new XAttribute("userName", userName)
                , new XAttribute("workstation", workstation)
                , new XAttribute("display", display)
                , new XAttribute("checkoutPolicy", policy));

            CommandData = commandData.ToString();

        }

        public virtual void CreateMultipleCommandData(List<LMRemoveCommandData> commandsData)
        {
            var commandDataList = new List<XElement>();

            foreach (var commandDataObj in commandsData)
            {
                var commandData = new XElement("COMMAND_DATA"
                    , new XAttribute("data", commandDataObj.Data)
                    , new XAttribute("userName", commandDataObj.UserName)
                    , new XAttribute("workstation", commandDataObj.Workstation)
                    , new XAttribute("display", commandDataObj.Display)
                    , new XAttribute("checkoutPolicy", commandDataObj.Policy));
                commandDataList.Add(commandData);
            }
            // Two entries give the first element's XML, then #@#@#@#, then the second element's
            // XML. GetCommandDataNodes splits this back apart, while GetData rejects it.
            CommandData = String.Join(DATA_SEPARATOR, commandDataList.Select(d => d.ToString()));
        }

        #endregion Public Methods

        #endregion METHODS
    }
}
