/*
 * Defines the TokenFlex service payloads. Requests name a vendor and carry product families, token
 * rates, grace times or date ranges, and responses return families, licence servers, vendors and
 * double-consumption rows. TokenFlexProductFamily is the one class with behaviour: it converts
 * between the wire family and the TFlexFamily domain entity in both directions, turning booleans
 * into CharBool characters and back. FromDomain skips NHibernate collections that are not loaded,
 * and the double-consumption response exposes its rows for export through IExportable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using NHibernate;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain.TokenFlex;
using BravaTia.Server.Logic.Export;
using SeltaNo.Shared;
using BravaTia.Server.VO;
using BravaTia.Server.VO.TokenFlex;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts.TokenFlex
{
    public class ResetTokenFlexTreeRequest : BaseRequest
    {
        public string Vendor { get; set; }
    }

    [DataContract]
    public class TokenFlexComputationRequest : BaseRequest
    {
        [DataMember]
        public string Vendor { get; set; }
        [DataMember]
        public SlimDateTime StartDate { get; set; }
        [DataMember]
        public string WhoAMI { get; set; }
    }

    /// <summary>
    /// Each entry pairs a family's old ID with its new one, so a caller holding old IDs can map
    /// them.
    /// </summary>
    public class UpdateTokenRatesResponse : BaseResponse
    {
        public IList<UpdatedFamilyID> FamiliesIDs { get; set; }
    }

    public class UpdatedFamilyID
    {
        public int OldID { get; set; }
        public int NewID { get; set; }
    }

    [DataContract]
    public class TokenFlexDoubleConsumptionRequest : BaseRequest
    {
        [DataMember] public string Vendor { get; set; }
        [DataMember] public IList<int> LicenseServersIDs { get; set; }
        [DataMember] public IList<int> UserIDs { get; set; }
        [DataMember] public SlimDateTime StartDate { get; set; }
        /// <summary>
        /// Excluded from serialization, so it holds only what is set in process beside the
        /// serialized SlimDateTime StartDate; the same applies to EndDateInvariant.
        /// </summary>
        [IgnoreDataMember] public DateTime StartDateInvariant { get; set; }

        [DataMember] public SlimDateTime EndDate { get; set; }
        [IgnoreDataMember] public DateTime EndDateInvariant { get; set; }

        [DataMember] public int ReccurencePercentage { get; set; }
    }

    public class TokenFlexDoubleConsumptionResponse : BaseResponse, IExportable<TokenFlexDoubleConsumption>
    {
        public IList<TokenFlexDoubleConsumption> DoubleConsumptions { get; set; }
        public int TotalCount { get; set; }

        /// <summary>
        /// This explicit interface implementation is reachable only through IExportable. It returns
        /// a new List copy of the rows, or null when DoubleConsumptions is null.
        /// </summary>
        List<TokenFlexDoubleConsumption> IExportable<TokenFlexDoubleConsumption>.Export() => this.DoubleConsumptions?.ToList();
    }

    [DataContract]
    public class TokenFlexProductFamily
    {
        [DataMember]
        public int? ID { get; set; }
        [DataMember]
        public string FamilyName { get; set; }
        [DataMember]
        public string Vendor { get; set; }
        [DataMember]
        public int TokenRate { get; set; }
        [DataMember]
        public bool IsDefault { get; set; }
        [DataMember]
        public bool IsUnassigned { get; set; }
        [DataMember]
        public bool IsPending { get; set; }
        [DataMember]
        public IList<TokenFlexProductFamilyFeature> Features { get; set; }

        /// <summary>
        /// Builds a new TFlexFamily from this object, passing the three flags through
        /// CharBool.AsChar; a null Features list stays null.
        /// </summary>
        public TFlexFamily AsDomain()
        {
            TFlexFamily result = new TFlexFamily()
            {
                ID = this.ID,
                FamilyName = this.FamilyName,
                IsDefault = CharBool.AsChar(IsDefault),
                IsPending = CharBool.AsChar(IsPending),
                IsUnassigned = CharBool.AsChar(IsUnassigned),
                TokenRate = this.TokenRate,
                Vendor = this.Vendor
            };

            // The lambda captures result, which is already constructed, so every copied feature
            // gets Family pointing at the same new instance before ToList runs.
            result.Features = this.Features?.Select(f => new TFlexFamilyFeature()
            {
                ID = f.ID,
                FeatureName = f.FeatureName,
                IsPending = CharBool.AsChar(f.IsPending),
                Family = result
            }).ToList();

            return result;
        }

        /// <summary>
        /// Overwrites this instance from the entity and returns it, so new
        /// TokenFlexProductFamily().FromDomain(entity) works as one expression. domainFamily.ID
        /// must be set, because .Value on a null ID throws InvalidOperationException.
        /// </summary>
        public TokenFlexProductFamily FromDomain(TFlexFamily domainFamily)
        {
            ID = domainFamily.ID.Value;
            FamilyName = domainFamily.FamilyName;
            Vendor = domainFamily.Vendor;
            TokenRate = domainFamily.TokenRate;
            // IsOne reads each stored flag character back as a bool.
            IsDefault = domainFamily.IsDefault.IsOne();
            IsUnassigned = domainFamily.IsUnassigned.IsOne();
            IsPending = domainFamily.IsPending.IsOne();

            // Features are copied only when NHibernate has already loaded the collection, because
            // touching an unloaded lazy collection would query the database or fail outside an
            // open session. When this step is skipped, Features keeps whatever this instance held
            // before.
            if (NHibernateUtil.IsInitialized(domainFamily.Features))
            {
                // Each feature's ID must be non-null for .Value, and the link back to the family
                // is not copied because the wire feature has no Family member.
                Features = domainFamily.Features?.Select(ff => new TokenFlexProductFamilyFeature()
                {
                    ID = ff.ID.Value,
                    FeatureName = ff.FeatureName,
                    IsPending = ff.IsPending.IsOne()
                  
                }).ToList();
            }

            return this;
        }
    }

    [DataContract]
    public class TokenFlexProductFamilyFeature
    {
        [DataMember]
        public int? ID { get; set; }
        [DataMember]
        public string FeatureName { get; set; }
        [DataMember]
        public bool IsPending { get; set; }
    }

    public class TokenFlexStructureRequest : BaseRequest
    {
        public string Vendor { get; set; }
        public bool ExcludeFamiliesFeatures { get; set; }
    }

    [DataContract]
    public class TokenFlexStructureResponse : BaseResponse
    {
        [DataMember]
        public IList<TokenFlexLicenseServer> LicenseServers { get; set; }
        [DataMember]
        public IList<TokenFlexProductFamily> ProductFamilies { get; set; }
    }

    public class TokenFlexVendorsResponse : BaseResponse
    {
        public IList<TokenFlexVendor> TokenFlexVendors { get; set; }
    }

    public class TokenFlexVendor
    {
        public string VendorName { get; set; }
        public string Description { get; set; }
        public bool IsInitialized { get; set; }
        /// <summary>
        /// An int with no unit given here; UpdateTokenFlexTokensSettingsRequest and
        /// UpdateTokenFlexStructureRequest send the same field.
        /// </summary>
        public int GraceTime { get; set; }
        public string DefaultFamiliesURL { get; set; }
    }

    public class UpdateTokenFlexProductFamilyResponse : BaseResponse
    {
        public TokenFlexProductFamily UpdatedFamily { get; set; }
    }

    public class UpdateTokenFlexStructureRequest : BaseRequest
    {
        /// <summary>
        /// One request carries the whole edit: families to add, families to change, the integer IDs
        /// of families to delete, and the vendor's grace time.
        /// </summary>
        public string Vendor { get; set; }
        public int GraceTime { get; set; }
        public IList<TokenFlexProductFamily> AddedProductFamilies { get; set; }
        public IList<TokenFlexProductFamily> UpdatedProductFamilies { get; set; }
        public IList<int> DeletedProductFamilies { get; set; }
    }

    public class ExportTokenFlexProductsFamiliesRequest : BaseRequest
    {
        public string Vendor { get; set; }
    }

    public class UpdateTokenFlexProductFamilyRequest : BaseRequest
    {
        public string Vendor { get; set; }
        public TokenFlexProductFamily ProductFamily { get; set; }
    }

    public class DeleteTokenFlexProductFamilyRequest : BaseRequest
    {
        public string Vendor { get; set; }
        public int ProductFamilyID { get; set; }
    }

    public class GetVendorDistinctFamiliesRequest : BaseRequest
    {
        public string Vendor { get; set; }
    }

    public class UpdateTokenFlexTokensSettingsRequest : BaseRequest
    {
        public string Vendor { get; set; }
        public int GraceTime { get; set; }
    }

    public class UpdateTokenRatesRequest : BaseRequest
    {
        public string Vendor { get; set; }
        /// <summary>
        /// Each entry sets one family's TokenRate, matched by FamilyID.
        /// </summary>
        public IList<ProductFamilyTokenRate> ProductFamilesTokenRates { get; set; }
    }

    public class ProductFamilyTokenRate
    {
        public int FamilyID { get; set; }
        public int TokenRate { get; set; }
    }

    public class UpdateTokenFlexProductsDefaultFamiliesRequest : BaseRequest
    {
        public string Vendor { get; set; }
        /// <summary>
        /// Holds the whole file body as a single string.
        /// </summary>
        public string FileContent { get; set; }
        public bool IsOnlineUpdate { get; set; }
    }

    public class TokenFlexLicenseServersResponse : BaseResponse
    {
        public IList<TokenFlexLicenseServer> LicenseServers { get; set; }
    }

    public class TokenFlexLicenseServersRequest : BaseRequest
    {
        public string Vendor { get; set; }
    }
}
