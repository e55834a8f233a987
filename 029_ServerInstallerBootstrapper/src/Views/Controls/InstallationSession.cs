/*
 * Names the kind of setup session, including an initial install with an already active license.
 */
#region Usings

using System.Windows;
using Server.Installer.Bootstrapper.Core;

#endregion

namespace Server.Installer.Bootstrapper.Views.Controls
{
    public enum InstallationSession
    {
        None,
        Initial,
        InitialActiveLicense,
        Upgrade,
        Maintenance
    }
}
