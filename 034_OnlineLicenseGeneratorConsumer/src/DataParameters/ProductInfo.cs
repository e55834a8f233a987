/*
 * Immutable pair of a product name and a configuration name, both stored exactly as passed.
 */
namespace OnlineLicenseGeneratorConsumer.DataParameters
{
    public class ProductInfo
    {
        public ProductInfo(string product, string configurationName)
        {
            Product = product;
            ConfigurationName = configurationName;
        }

        public string Product { get; }

        public string ConfigurationName { get; }
    }
}
