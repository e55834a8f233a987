/*
 * Starts the agent: the configuration form runs first until the user has changed settings, then
 * the tray agent runs in its own message loop.
 */
using System;
using System.Windows.Forms;

namespace QuadeVex.BravaTia.Client
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Each Application.Run blocks until its form or context ends, so the agent starts only
            // after the configuration form closes.
            if (!Properties.Settings.Default.user_changed_settings) {
                Application.Run(new ConfigurationForm());
            }

            Application.Run(new AgentApplicationContext());
        }
    }
}
