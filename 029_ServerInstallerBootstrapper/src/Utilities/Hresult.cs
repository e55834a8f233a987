/*
 * Treats every non-negative status as success, following the HRESULT sign convention.
 */
namespace Server.Installer.Bootstrapper.Utilities
{
    public class Hresult
    {
        public static bool Succeeded(int status)
        {
            return (0 <= status);
        }
    }
}
