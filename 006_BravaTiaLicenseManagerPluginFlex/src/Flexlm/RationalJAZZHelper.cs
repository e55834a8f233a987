/*
 * Splits a Rational JAZZ statement into a RationalJAZZStruct with one regular expression,
 * returning null when the statement does not match.
 */
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    public class RationalJAZZHelper
    {
        public static RationalJAZZStruct ReadRationalStructure(string rationalJazzStatement)
        {
            RationalJAZZStruct rationalStruct = null;
            // Requires the #u#, #s# and #p# markers in that order; the #jazzrole# pair is
            // optional, and when it is absent Role is an empty string.
            string regexStr = "(?<feature>.*)#u#(?<user>.*)#u##s#(?<server>.*)#s##p#(?<product>.*)#p#((#jazzrole#)(?<jazzRole>.*)(#jazzrole#))?";

            Regex rx = new Regex(regexStr);
            Match m = rx.Match(rationalJazzStatement);
            if (m.Success)
            {
                rationalStruct = new RationalJAZZStruct()
                {
                    Feature = m.Groups["feature"].Value,
                    User = m.Groups["user"].Value,
                    Server = m.Groups["server"].Value,
                    Product = m.Groups["product"].Value,
                    Role = m.Groups["jazzRole"].Value
                };
            }

            return rationalStruct;
        }
    }
}
