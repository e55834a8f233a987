/*
 * Holds the result of a request as a string or a memory stream, plus the export file name and
 * format.
 */
using System.IO;

namespace BravaTia.Shared.VO
{
	public class ResponseToRequest
	{
        /// <summary>
        /// Defaults: empty response text, file name "export" and format "xml"; ResponseStream
        /// starts null.
        /// </summary>
        public ResponseToRequest()
        {
            _responseString = "";
            _outputFileName = "export";
            Format = "xml";
        }

        private string _responseString;
        private string _outputFileName;
        
        public string ResponseString 
        { 
	        get {
                return  _responseString;
	            }
	        set
	        {
                _responseString = value;
	        }
        }

        public MemoryStream ResponseStream { get; set; }

	    public string OutputFileName
	    {
            get { return _outputFileName; }
            set { _outputFileName = value; }
	    }

        public string Format { get; set; }
	}	
}
