/*
 * Manages the product-feature mapping table for one customer on top of RepositoryBase.
 * Single-entity add, update, remove and ID lookup go to the base class's internal helpers.
 * GetProductFeature resolves a product, vendor and license type to its feature row.
 * UpdateProductFeatures replaces the whole table in one transaction. The nested ProductVendorKey
 * bundles the same three lookup fields into a value with equality.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using log4net;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Public.Enums;
using NHibernate;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed class ProductFeatureRepository : RepositoryBase<ProductFeature, int?>
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ProductFeatureRepository));

        /// <summary>
        /// The base receives the customer key, a selector that reads ID as the entity key, and an
        /// optional existing session.
        /// </summary>
        public ProductFeatureRepository(string custName, ISession session = null)
            : base(custName, item => item.ID, session)

        {
        }

        public void Add(ProductFeature feature)
        {
            AddInternal(feature);
        }

        public void Update(ProductFeature feature)
        {
            UpdateInternal(feature);
        }

        public void Remove(ProductFeature feature)
        {
            RemoveInternal(feature);
        }

        public ProductFeature GetByID(int featID)
        {
            return GetByIdInternal(featID);
        }

        /// <summary>
        /// Matches all three fields, comparing license types as integers. The optional logger, not
        /// the class logger, receives an info line on a hit and a warning on a miss; without a
        /// logger nothing is logged.
        /// </summary>
        public ProductFeature GetProductFeature(string productName, string vendor, LicenseTypes licenseType,
            ILog logger = null)
        {
            var result = Get(item =>
                item.Product == productName && item.Vendor == vendor && (int)item.LicenseType == (int)licenseType);
            if (result != null)
            {
                if (logger != null)
                    logger.Info(string.Format("Product: {0}, vendor: {1}, license type: {2} has feature name: {3}",
                        productName, vendor, licenseType, result.Feature));
            }
            else
            {
                if (logger != null)
                    logger.Warn(string.Format("Couldn't find feature name for product: {0}, vendor: {1}, license type: {2}",
                        productName, vendor, licenseType));
            }

            return result;
        }

        /// <summary>
        /// Replaces all rows with the given list: a bulk HQL delete, a flush, then one save per
        /// feature, all committed together. An empty list leaves the table empty and returns true.
        /// Any exception is logged and returns false, and the transaction is disposed without
        /// Commit. The session is opened here from CustomerName rather than taken from the
        /// constructor argument.
        /// </summary>
        public bool UpdateProductFeatures(List<ProductFeature> products)
        {
            bool result = false;
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        var delCount = session.CreateQuery("delete ProductFeature").ExecuteUpdate();
                        session.Flush();
                        _logger.Debug(string.Format("{0} rows delete from ProductFeature table", delCount));

                        foreach (var feature in products)
                        {
                            _logger.Debug(string.Format("Adding feature: {0}  product: {1}", feature.Feature, feature.Product));
                            session.Save(feature);
                        }

                        transaction.Commit();
                        result = true;
                    }
                }
            }
            catch (Exception exc)
            {
                result = false;
                _logger.Error("Failed to update product features", exc);
            }

            return result;
        }

        public sealed class ProductVendorKey : IEquatable<ProductVendorKey>
        {
            public string Product { get; }

            public string Vendor { get; }

            public LicenseTypes LicenseType { get; }

            public ProductVendorKey(string product, string vendor, LicenseTypes licenseType)
            {
                Product = product;
                Vendor = vendor;
                LicenseType = licenseType;
            }

            /// <summary>
            /// Compares all three fields with case-sensitive ordinal string equality; a null
            /// argument is never equal.
            /// </summary>
            public bool Equals(ProductVendorKey other)
            {
                return other != null && this.Product == other.Product && this.Vendor == other.Vendor &&
                       this.LicenseType == other.LicenseType;
            }

            public override bool Equals(object other)
            {
                return Equals(other as ProductVendorKey);
            }

            /// <summary>
            /// Uses Product's hash when Product is set, otherwise the bitwise complement of
            /// Vendor's hash, otherwise the complement of LicenseType's hash. Equal keys therefore
            /// always hash alike, and keys sharing a Product share a hash.
            /// </summary>
            public override int GetHashCode() => this.Product != null
                ? this.Product.GetHashCode()
                : (this.Vendor != null ? ~this.Vendor.GetHashCode() : ~this.LicenseType.GetHashCode());

            public override String ToString()
            {
                return String.Format("{0} - {1} - {2}", Product, Vendor, LicenseType);
            }

            public static ProductVendorKey Create(string product, string vendor, LicenseTypes licenseType)
            {
                return new ProductVendorKey(product, vendor, licenseType);
            }
        }
    }
}
