/*
 * Caches product features for one customer, keyed by product name, vendor and license type, and
 * loads a missing one from ProductFeatureRepository on first request. A lookup holds an
 * upgradeable read lock and escalates to a write lock only on a miss, then checks again before
 * loading. Features the repository does not find are not stored, so lookups for them reach the
 * repository every time. The class offers no removal or expiry, so stored entries stay for the
 * life of the instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Shared.Public;

namespace BravaTia.Server.DAL.Cache
{
    using Enums = BravaTia.Shared.Public.Enums;
    public class ProductFeatureService
    {
        private string CustomerName { get; }
        private ISessionProducer SessionProducer { get; }
        private ILog Logger { get; }

        private IDictionary<ProductFeatureKey, ProductFeature> ProductFeaturesCache { get; } =
            new Dictionary<ProductFeatureKey, ProductFeature>();

        /// <summary>
        /// Guards the plain Dictionary above, which does not support concurrent writes on its own.
        /// </summary>
        private ReaderWriterLockSlim CacheLock { get; } = new ReaderWriterLockSlim();

        public ProductFeatureService(string customerName, ISessionProducer sessionProducer, ILog logger = null)
        {
            CustomerName = customerName;
            SessionProducer = sessionProducer ?? throw new ArgumentNullException(nameof(sessionProducer));
            Logger = logger;
        }

        public ProductFeature GetProductFeature(string productName, string vendor, Enums.LicenseTypes licenseType)
        {
            if (productName == null)
            {
                throw new ArgumentNullException(nameof(productName));
            }

            if (vendor == null)
            {
                throw new ArgumentNullException(nameof(vendor));
            }

            var key = new ProductFeatureKey(productName, vendor, licenseType);
            return GetProductFeature(key);
        }

        private ProductFeature GetProductFeature(ProductFeatureKey key)
        {
            // Only one thread can hold an upgradeable lock at once, so concurrent lookups here run
            // one after another.
            CacheLock.EnterUpgradeableReadLock();
            try
            {
                if (ProductFeaturesCache.TryGetValue(key, out var productFeature))
                {
                    return productFeature;
                }

                // Escalating waits until any plain read-lock holders have left before the
                // dictionary is changed.
                CacheLock.EnterWriteLock();
                try
                {
                    // Check again
                    if (ProductFeaturesCache.TryGetValue(key, out productFeature))
                    {
                        return productFeature;
                    }

                    // The repository call runs while the write lock is held, so other lookups wait
                    // for it to finish.
                    var repository = new ProductFeatureRepository(CustomerName, null);
                    var newProductFeature = repository.GetProductFeature(key.ProductName, key.Vendor, key.LicenseType, Logger);
                    if (newProductFeature != null)
                    {
                        // Only a non-null result is stored, so a miss stays uncached and is
                        // retried on the next lookup.
                        ProductFeaturesCache.Add(key, newProductFeature);
                    }

                    return newProductFeature;
                }
                finally
                {
                    // The write lock is released before the upgradeable lock, the reverse of the
                    // order of acquisition, as ReaderWriterLockSlim requires.
                    CacheLock.ExitWriteLock();
                }
            }
            finally
            {
                CacheLock.ExitUpgradeableReadLock();
            }
        }

        private struct ProductFeatureKey : IEquatable<ProductFeatureKey>
        {
            public ProductFeatureKey(string productName, string vendor, Enums.LicenseTypes licenseType)
            {
                ProductName = productName;
                Vendor = vendor;
                LicenseType = licenseType;
            }

            public string ProductName { get; }

            public string Vendor { get; }

            public Enums.LicenseTypes LicenseType { get; }

            public override bool Equals(object other)
            {
                if (other is ProductFeatureKey productFeatureKey)
                {
                    return Equals(productFeatureKey);
                }

                return false;
            }

            public bool Equals(ProductFeatureKey other)
            {
                return other.ProductName == ProductName &&
                       other.Vendor == Vendor &&
                       other.LicenseType == LicenseType;
            }

            /// <summary>
            /// LicenseType is left out of the hash, so keys that differ only in license type share
            /// a bucket and Equals tells them apart. A default key has null strings and would throw
            /// here; the public entry point rejects null names.
            /// </summary>
            public override int GetHashCode() => ProductName.GetHashCode() ^ Vendor.GetHashCode();
        }
    }
}
