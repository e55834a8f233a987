
/*
 * Feature kinds with fixed values: feature 0, package 1, component 2.
 */
namespace BravaTia.Server.Services.DataContracts
{
    public enum FeatureKind
    {
        Feature = 0,
        Package = 1,
        Component = 2
    }
}
