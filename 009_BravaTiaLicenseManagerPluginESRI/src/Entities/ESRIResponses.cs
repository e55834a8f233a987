using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using BravaTia.LicenseManager.Plugin.Execute.Tools;

namespace BravaTia.LicenseManager.Plugin.ESRI.Entities
{
    /// <summary>
    /// Response of portals/self/purchases: one purchase per listing, with its provision.
    /// </summary>
    [DataContract]
    public class ESRILicensesResponse
    {
        [DataMember(Name = "purchases")]
        public IList<Purchase> Purchases { get; set; }
    }

    [DataContract]
    public class Purchase
    {
        [DataMember(Name = "listing")]
        public Listing Listing { get; set; }

        [DataMember(Name = "provision")]
        public Provision Provision { get; set; }
    }

    [DataContract]
    public class Listing
    {
        [DataMember(Name = "itemId")]
        public string ItemId { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }
    }

    /// <summary>
    /// One page of content/listings/{itemId}/userEntitlements; nextStart is -1 on the last page.
    /// ProvisionId is set by the commander.
    /// </summary>
    [DataContract]
    public class ESRIUsageResponse
    {
        [DataMember(Name = "provisionId")]
        public string ProvisionId { get; set; }

        [DataMember(Name = "nextStart")]
        public int NextStart { get; set; }

        [DataMember(Name = "userEntitlements")]
        public IList<UserEntitlement> UserEntitlements { get; set; }
    }

    [DataContract]
    public class UserEntitlement
    {
        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "entitlements")]
        public List<string> Entitlements { get; set; }
    }

    /// <summary>
    /// Response of content/listings/{itemId}/users/{username}/sessions; ProvisionId and
    /// Entitlements are set by the commander.
    /// </summary>
    [DataContract]
    public class ESRISessionResponse
    {
        [DataMember(Name = "provisionId")]
        public string ProvisionId { get; set; }

        [DataMember(Name = "entitlements")]
        public List<string> Entitlements { get; set; }

        [DataMember(Name = "sessions")]
        public List<ESRISession> Sessions { get; set; }
    }

    [DataContract]
    public class ESRISession
    {
        /// <summary>
        /// Epoch milliseconds.
        /// </summary>
        [DataMember(Name = "created")]
        public long Created { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "sessionName")]
        public string SessionName { get; set; }

        [DataMember(Name = "sessionId")]
        public string SessionId { get; set; }
    }

    /// <summary>
    /// Root of the sessions JSON the commander assembles by hand.
    /// </summary>
    [DataContract]
    public class ESRIAllSessions
    {
        [DataMember(Name = "Sessions")]
        public IList<ESRISessionResponse> Sessions { get; set; }
    }

    /// <summary>
    /// Response of generateToken. A refused login comes back as an error instead of a token, and
    /// reading Token then throws the portal's message.
    /// </summary>
    [DataContract]
    public class TokenResponse
    {
        [DataMember(Name = "token")]
        private string _token;

        [DataMember(Name = "error")]
        public ESRIError Error { get; set; }

        public string Token => _token ?? throw new Exception(Error?.Message + " " + string.Join(" ", Error?.Details ?? new List<string>()));
    }

    [DataContract]
    public class ESRIError
    {
        [DataMember(Name = "code")]
        public int Code { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "details")]
        public List<string> Details { get; set; }
    }

    /// <summary>
    /// The commander's output: purchases, usages and sessions JSON joined by ResponseSeparator.
    /// </summary>
    public class LicenseOutputResponse
    {
        public const string ResponseSeparator = "\r\n#ESRI#\r\n";

        public ESRILicensesResponse LicensesResponse { get; private set; }
        public ESRILicensesUsages UsageResponse { get; private set; }
        public ESRIAllSessions SessionsResponse { get; private set; }

        public void Deserialize(StreamReader stream)
        {
            var parts = stream.ReadToEnd().Split(new[] { ResponseSeparator }, StringSplitOptions.None);
            LicensesResponse = JSONHelper.Deserialise<ESRILicensesResponse>(parts[0]);
            UsageResponse = JSONHelper.Deserialise<ESRILicensesUsages>(parts[1]);
            SessionsResponse = JSONHelper.Deserialise<ESRIAllSessions>(parts[2]);
        }
    }
}
