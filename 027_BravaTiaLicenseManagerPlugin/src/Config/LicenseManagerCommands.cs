/*
 * Defines a runnable command that returns its output as a StreamReader, optionally streaming it to
 * an interactive control, and an ordered list of such commands; the commander runs the first
 * entry.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Execute.Tools;
using BravaTia.Shared.Public;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace BravaTia.LicenseManager.Plugin.Config
{
    public abstract class LicenseManagerCommand
    {
        public abstract StreamReader Execute(ILog logger, IInteractiveControl interactiveExecutionControl = null );
    }

    public class LicenseManagerCommands
    {
        public LicenseManagerCommands()
        {
            Commands = new List<LicenseManagerCommand>();
        }

        public IList<LicenseManagerCommand> Commands { set; get; }
    }
}
