/*
 * Holds one condition of an alert rule, keeping its parameters both as an object and as XML text
 * in ParametersString. DeserializeParametersString turns the text into the object and
 * SerializeParametersString does the reverse. PrepareForResponse deserializes and then rebuilds
 * Description from the parameters, while CopyFrom copies fields from a service data contract and
 * then serializes. Neither conversion throws: each catches any exception and logs it with the
 * condition's description and rule name.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Server.VO;
using BravaTia.Shared.XML;

namespace BravaTia.Server.DAL.Domain
{
    public class AlertRuleCondition
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(AlertRuleCondition));

        #region [ Properties ]
        public virtual int ID { get; set; }
        public virtual AlertRuleConditionType Type { get; set; }
        public virtual LogicalOperator? LogicalOperator { get; set; }
        public virtual int Order { get; set; }

        /// <summary>
        /// Backing field for the parameters object; both conversion methods read and write it
        /// directly rather than through the property.
        /// </summary>
        private AlertRuleConditionParameters _alertRuleConditionParameters;
        public virtual AlertRuleConditionParameters AlertRuleConditionParameters
        {
            get { return _alertRuleConditionParameters; }
            set { _alertRuleConditionParameters = value; }
        }
        public virtual string Description { get; set; }
        public virtual AlertRule Rule { get; set; }
        /// <summary>
        /// XML text form of the parameters, produced by SerializeParametersString and read by
        /// DeserializeParametersString.
        /// </summary>
        public virtual string ParametersString { get; set; }
        #endregion [ Properties ]

        #region [ Methods ]
        public virtual void DeserializeParametersString()
        {
            try
            {
                // A null, empty or whitespace-only string leaves the current parameters object as
                // it is rather than clearing it.
                if (ParametersString != null && ParametersString.Trim().Length > 0)
                {
                    var ser = new XmlSerializer(typeof(AlertRuleConditionParametersSerializable));
                    using (TextReader textReader = new StringReader(ParametersString))
                    {
                        // The as cast yields null if the deserialized object is of another type,
                        // and that null is handed to the constructor.
                        _alertRuleConditionParameters = new AlertRuleConditionParameters(ser.Deserialize(textReader) as AlertRuleConditionParametersSerializable);
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the parameters object keeps its earlier value; the message gains the
                // description and rule name only when each is present.
                string msg = "Failed to deserialize the parameters string";

                if (!string.IsNullOrEmpty(Description))
                {
                    msg = msg + ", condition description: " + Description;
                }

                // Rule may be null here, so the null-conditional keeps the error path itself from
                // throwing.
                if (Rule?.Name != null)
                {
                    msg = msg + ", in Rule: " + Rule.Name;
                }
                _logger.Error(msg, ex);
            }
        }

        public virtual void SerializeParametersString()
        {
            // With no parameters object, ParametersString keeps whatever text it already had.
            if (_alertRuleConditionParameters != null)
            {
                try
                {
                    var ns = new XmlSerializerNamespaces();
                    // Mapping the empty prefix to the empty namespace stops the serializer from
                    // adding its default xmlns attributes to the root element.
                    ns.Add("", "");

                    var ser = new XmlSerializer(typeof(AlertRuleConditionParametersSerializable));
                    using (StringWriter writer = new StringWriter())
                    {
                        using (XmlTextWriter xwriter = new XmlTextWriterFormattedNoDeclaration(writer))
                        {
                            ser.Serialize(xwriter, new AlertRuleConditionParametersSerializable(_alertRuleConditionParameters), ns);
                            ParametersString = writer.ToString();
                        }

                        writer.Close();
                    }
                }
                catch (Exception ex)
                {
                    string msg = "Failed to serialize the parameters string";

                    if (!string.IsNullOrEmpty(Description))
                    {
                        msg = msg + ", condition description: " + Description;
                    }

                    if (Rule?.Name != null)
                    {
                        msg = msg + ", in Rule: " + Rule.Name;
                    }

                    _logger.Error(msg, ex);
                }
            }
        }

        /// <summary>
        /// Description is rebuilt whenever a parameters object exists, which includes an object
        /// left from before if the string was empty or failed to parse.
        /// </summary>
        public virtual void PrepareForResponse()
        {
            DeserializeParametersString();

            if (_alertRuleConditionParameters != null)
            {
                Description = AlertsConditionsHelper.GetConditionBasicDescriptionByType(Type, _alertRuleConditionParameters);
            }
        }

        private void PrepareFromRequest()
        {
            SerializeParametersString();
        }

        /// <summary>
        /// Only ID, Type, LogicalOperator, Order and the parameters are taken from the contract;
        /// Description and Rule stay as they were, and ParametersString is rebuilt from the new
        /// parameters.
        /// </summary>
        public virtual void CopyFrom(Services.DataContracts.AlertRuleCondition condition)
        {
            ID = condition.ID;
            Type = condition.Type;
            LogicalOperator = condition.LogicalOperator;
            Order = condition.Order;
            AlertRuleConditionParameters = condition.AlertRuleConditionParameters;

            // Runs after the copy so the XML text matches the parameters just assigned; if those
            // are null the old text remains.
            PrepareFromRequest();
        }
        #endregion [ Methods ]
    }
}
