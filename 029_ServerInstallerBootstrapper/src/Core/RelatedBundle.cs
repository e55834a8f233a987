using System;

namespace Server.Installer.Bootstrapper.Core
{
    /// <summary>
    /// Contains details about the Burn bundle.
    /// </summary>
    public class RelatedBundle
    {
        /// <summary>
        /// ProductId from Properties Page in Visual studio.
        /// </summary>
        public string ProductId { get; private set; }

        /// <summary>
        /// Name from Properties Page in Visual studio.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// ProductCode from Properties Page in Visual studio.
        /// </summary>
        public string ProductCode { get; private set; }

        /// <summary>
        /// Version from Properties Page in Visual studio.
        /// </summary>
        public Version Version { get; private set; }

        /// <summary>
        /// The RelatedBundle contructor
        /// </summary>
        /// <param name="productId">Detect if bundle is installed</param>
        /// <param name="name">Product name</param>
        /// <param name="productCode">Product code</param>
        /// <param name="version">The current product version</param>
        public RelatedBundle(string productId, string name, string productCode, Version version)
        {
            // All values are set only here; the private setters keep the bundle fixed after
            // construction.
            ProductId = productId;
            Name = name;
            ProductCode = productCode;
            Version = version;
        }
    }
}
