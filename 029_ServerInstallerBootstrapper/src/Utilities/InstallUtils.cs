/*
 * Searches all Windows Installer components on the machine for one that belongs to a product whose
 * name contains the given text, ignoring case, and whose path ends with the given relative path.
 * It returns that component's full path.
 */
using System;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;

namespace Server.Installer.Bootstrapper.Utilities
{
    public static class InstallUtils
    {
        public static bool TryGetComponentAbsolutePath(string productName, string relativePath, out string absolutePath)
        {
            absolutePath = null;
            var component = ComponentInstallation.AllComponents
                .Where(c=> null != c.Product && c.Product.ProductName.IndexOf(productName, StringComparison.InvariantCultureIgnoreCase) >= 0)
                .FirstOrDefault
                (
                   c => c.Path.EndsWith(relativePath)
                );
            if (component == null)
            {
                return false;
            }

            absolutePath = component.Path;
            return true;
        }
    }
}
