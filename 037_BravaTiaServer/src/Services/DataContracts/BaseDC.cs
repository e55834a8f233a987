/*
 * Defines the common envelope for service requests and responses. Requests carry session, paging
 * and locale context plus a token, and responses carry the token, an Error and optional export
 * text. UserLocalSettings rewrites a client time format into .NET custom format specifiers, and
 * its time zone setter resolves the name into a TimeZoneInfo as a side effect. The remaining
 * classes are login and authentication payloads built on these bases.
 */
using BravaTia.Shared.Public;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace BravaTia.Server.Services.DataContracts
{
    [DataContract]
    public class BaseRequest
    {
        [DataMember(Order = 0)]
        public RequestBaseInfo BaseInfo { get; set; }

        [DataMember(Order = 1)]
        public string SaasToken { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so the data contract serializer leaves it out of the
        /// message and it only holds a value set in process.
        /// </summary>
        public BravaTia.Shared.Enums.MessageTypes MessageType { get; set; }

        /// <summary>
        /// Gives requests built in code a ready BaseInfo; the data contract serializer does not run
        /// this constructor, so a deserialized request has only the BaseInfo the message carried.
        /// </summary>
        public BaseRequest()
        {
            this.BaseInfo = new RequestBaseInfo();
        }
    }

    [DataContract]
    public class BaseResponse
    {
        private Error _responseInfo;

        [DataMember]
        public string SaasToken { get; set; }

        [DataMember]
        public Error Error
        {
            get { return _responseInfo; }
            set { _responseInfo = value; }
        }

        [DataMember]
        public string ExportString { get; set; }

        [DataMember]
        public BravaTia.Server.Enums.ExportContentType ExportContentType { get; set; }
    }


    [DataContract]
    public class KeyValueStringPair
    {
        [DataMember]
        public string Key { get; set; }
        [DataMember]
        public string Value { get; set; }
    }

    [DataContract]
    public class Error
    {
        [DataMember(Order = 0)]
        public int Code { set; get; }
        [DataMember(Order = 1)]
        public String Message { set; get; }
        [DataMember(Order = 2)]
        public List<KeyValueStringPair> Parameters { get; set; }
    }

    [DataContract]
    public class UserLocalSettings
    {
        private string _timeFormat;

        [DataMember]
        public string TimeFormat
        {
            get => _timeFormat;
            set
            {
                // Rewrites lower-case specifiers, since in .NET "mm" is minutes and "MM" is month,
                // and "hh" is 12-hour and "HH" is 24-hour. For example "dd/mm/yyyy hh:mm" becomes
                // "dd/MM/yyyy HH:mm", and the trailing minutes "mm" are left alone because no
                // slash or dash sits beside them.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _timeFormat = value;
                    _timeFormat = _timeFormat.Replace("mm/", "MM/");
                    _timeFormat = _timeFormat.Replace("-mm", "-MM");
                    _timeFormat = _timeFormat.Replace("hh", "HH");
                    return;
                }
                // Null, empty or whitespace input falls back to the short time pattern of a
                // culture-independent DateTimeFormatInfo.
                _timeFormat = new System.Globalization.DateTimeFormatInfo().ShortTimePattern;
            }
        }

        private string _timezoneStd;

        [DataMember]
        public string TimezoneStandardName
        {
            get => _timezoneStd;

            set
            {
                // The raw name is kept as given even when it cannot be resolved, so
                // TimezoneStandardName and TimeZoneData can disagree.
                _timezoneStd = value;

                if (!String.IsNullOrWhiteSpace(_timezoneStd))
                {
                    try
                    {
                        _tz = TimeZoneInfo.FindSystemTimeZoneById(_timezoneStd);
                    }
                    catch
                    {
                        // Any lookup failure, such as an unknown ID, leaves the zone as UTC
                        // instead of throwing out of the setter.
                        _tz = TimeZoneInfo.Utc;
                    }
                }
                else
                {
                    _tz = TimeZoneInfo.Utc;
                }
            }
        }
        [DataMember]
        public string DecimalSeparator { get; set; }
        [DataMember]
        public string ThousandsSeparator { get; set; }

        /// <summary>
        /// Only the TimezoneStandardName setter fills this field, and it is not serialized, so it
        /// stays null until that setter has run.
        /// </summary>
        private TimeZoneInfo _tz;
        public TimeZoneInfo TimeZoneData
        {
            get { return _tz; }
        }
    }


    public class LoginFormSettingsRequest : BaseRequest
    {
        public string OldSessionID { get; set; }
    }

    public class LoginFormSettingsResponse : BaseResponse
    {
        public bool UserAuthenticationRequired { get; set; }
        public string SessionID { get; set; }
        public string UserName { get; set; }
        public int UserID { get; set; }
        public bool EnableGuestAccount { get; set; }
        public bool UseDefaultTimeZone { get; set; }
        public string DefaultTimeZone { get; set; }
        public bool ShowWinAuth { get; set; }
    }

    [DataContract]
    public class UserAuthenticationResponse : BaseResponse
    {
        [DataMember] public string SessionID { get; set; }
        [DataMember] public int UserID { get; set; }
        [DataMember] public string UserName { get; set; }
    }
}
