/*
 * Defines a named parameter with an operator and a double level twice: as a plain class, and as a
 * Serializable twin that XmlSerializer writes as name, operator and level attributes.
 */
using BravaTia.Server.Enums;
using BravaTia.Shared.Public.Enums;
using System;
using System.Xml.Serialization;

namespace BravaTia.Server.VO
{
   [Serializable]
   public class ConditionalParameterSerializable
   {
       [XmlAttribute("name")]
       public string Name { get; set; }
       [XmlAttribute("operator")]
       public AlertConditionOperator Operator { get; set; }
       [XmlAttribute("level")]
       public double Level { get; set; }
   }
   public class ConditionalParameter
   {
       public string Name { get; set; }
       public AlertConditionOperator Operator { get; set; }
       public double Level { get; set; }
   }
}
