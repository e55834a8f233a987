using System;
using System.Windows.Forms;

using QuadeVex.ULM.Client.Properties;

namespace QuadeVex.ULM.Client
{
    //--------------------------------------------------------------------
    static class Program
    {
        //-----------------------------------------------------
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {            
            // Enabling XP visual styles like buttons
            Application.EnableVisualStyles();
            // Must run before any window is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);

            //Only allow settings change if this is the first time
            if (!Settings.Default.user_changed_settings)
            {
                // Shown only while user_changed_settings is false. Application.Run returns when
                // this form closes, and the agent then starts on a second message loop.
                Application.Run(new ConfigurationForm());
            }

            // Running the AgentApplicationContext which does not open new window on run
            Application.Run(new AgentApplicationContext());
        }
        //-----------------------------------------------------
    }
    //--------------------------------------------------------------------
}
