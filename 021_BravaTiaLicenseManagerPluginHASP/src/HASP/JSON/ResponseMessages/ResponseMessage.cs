/*
 * Base class giving list responses three string helpers, used in order: strip a comment header,
 * strip the outer wrapper, then locate the trailing footer object.
 */
using System;
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.ResponseMessages
{
    public class ResponseMessage
    {
        public virtual void Analyze()
        {

        }

        public string RemoveHeader(string inputString)
        {
            string outputString = inputString;

            int start = inputString.IndexOf("/*");
            int end = inputString.IndexOf("*/");

            if( start >= 0 && end > start)
                outputString = inputString.Remove(start, end + 2 - start);

            return outputString;
        }

        public string GetFooterString(string inputString, out int startFooterIndex)
        {
            startFooterIndex = inputString.LastIndexOf("{");
            int lastIndex = inputString.LastIndexOf("}");

            return inputString.Substring(startFooterIndex, lastIndex - startFooterIndex + 1);
        }

        public string RemoveDataWrapper(string inputString)
        {
            string data = inputString.Trim();
            // The first group is greedy, so the kept data starts after the last ':[' that still
            // lets the text end with ']}'. Singleline lets '.' cross newlines. Input that does not
            // match is returned trimmed but otherwise unchanged.
            Regex regex = new Regex("^({.*:\\[)(?<mydata>.*)(\\]}$)", RegexOptions.Singleline);
            Match match = null;

            match = regex.Match(data);
            if (match.Success)
            {
                data = match.Groups["mydata"].Value;
            }

            return data;   
        }
    }
}
