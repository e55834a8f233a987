/*
 * Names the installer's screens: welcome, destination, conditions, installation and activation, or
 * none.
 */
#region Usings

using System.Windows.Controls;

#endregion

namespace Server.Installer.Bootstrapper.Views.Controls
{
    public enum InstallerMode
    {
        None,
        Welcome,
        Destination,
        Conditions,
        Installation,
        Activation
    }
}
