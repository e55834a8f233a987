using System;
using System.IO;
using System.Windows.Forms;

namespace BravaTia.Server
{
    static class Program
    {
        /// <summary>
        /// NorviTro.exe [showRestartForm] [startService] [server config]: the flags are "true" or "false" (default
        /// true); the server config defaults to SeltaNo.exe.config beside the tool, which is installed in the
        /// server's folder.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            UserPasswordForm upf = new UserPasswordForm(false);
            if (upf.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            string configFile = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SeltaNo.exe.config");
            Application.Run(new ConfigurationForm(upf.Analyzer, upf.UserSessionID, configFile, args.Length < 1 || bool.Parse(args[0]), args.Length < 2 || bool.Parse(args[1])));
        }
    }
}
