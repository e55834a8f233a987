/*
 * Pairs a success flag with a response text. Both come from the constructor, can be overwritten
 * through the properties and are not checked against each other.
 */
using System;

namespace QuadeVex.BravaTia.Server.VO
{
    public class KillLicenseResponse
    {
        private Boolean _success;
        private String _response;

        public KillLicenseResponse(Boolean success, String response)
        {
            _success = success;
            _response = response;
        }

        public Boolean Success 
        {
            get { return _success; }
            set { _success = value; }
        }

        public String Response
        {
            get { return _response; }
            set { _response = value; }
        }
    }
}
