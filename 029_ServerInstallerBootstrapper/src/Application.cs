/*
 * Runs the installer UI inside the WiX Burn engine. If the process isn't elevated, Run relaunches
 * it through the runas verb and quits the unelevated copy. The elevated copy builds the model, the
 * root view model and the root view, puts the view in the main window and starts detection. For
 * full or passive display it then shows the window, and it pumps the dispatcher until Exit shuts
 * it down. An exception is logged, and its HRESULT becomes the exit code given to Engine.Quit.
 */
using Server.Installer.Bootstrapper.ViewModels;
using Server.Installer.Bootstrapper.Views;
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows.Threading;
using System.Windows.Controls;

namespace Server.Installer.Bootstrapper
{
    public class Application : BootstrapperApplication
    {
        #region Properties

        /// <summary>
        /// Captured on the thread that runs Run; Exit shuts this dispatcher down to end the message
        /// loop.
        /// </summary>
        public Dispatcher Dispatcher { get; private set; }
        public MainWindow MainWindow { get; private set; }

        #endregion Properties

        #region BootstrapperApplication overrides

        protected override void Run()
        {
            int exitCode = 0;
            try
            {
                this.EnsureElevated();
                // EnsureElevated has already asked the engine to quit when unelevated, so only the
                // elevated copy gets past here.
                if (this.Engine.NumericVariables["WixBundleElevated"] != 1)
                {
                    return;
                }

                this.Dispatcher = Dispatcher.CurrentDispatcher;

                Model model = this.CreateModel();
                Control rootView = this.CreateRootView(model);

                this.MainWindow = new MainWindow();
                this.MainWindow.AddRootView(rootView);
                this.MainWindow.DataContext = rootView.DataContext;

                this.Engine.Detect();

                // In quiet or no-UI modes the window stays hidden, but the dispatcher still runs,
                // so the process lives until Exit is called.
                if (this.Command.Display == Display.Full || this.Command.Display == Display.Passive)
                {
                    this.MainWindow.Show();
                }

                Dispatcher.Run();
            }
            catch (Exception ex)
            {
                this.Engine.Log(LogLevel.Error, $"Server.Installer.Bootstrapper: the installation exited with error: " + ex.ToString());
                // The engine gets this HRESULT instead of 0, so it sees a failure.
                exitCode = System.Runtime.InteropServices.Marshal.GetHRForException(ex);
            }

            // The engine is told exit code 0 on success, or the error code of a logged failure.
            this.Engine.Quit(exitCode);
        }
        #endregion BootstrapperApplication overrides

        public void Exit()
        {
            Dispatcher.InvokeShutdown();
        }

        #region Helper methods

        private Control CreateRootView(Model model)
        {
            return new RootView { DataContext = this.CreateRootViewModel(model) };
        }

        private Model CreateModel()
        {
            Model model = new Model { Application = this };
            model.Initialize();
            return model;
        }

        private RootViewModel CreateRootViewModel(Model model)
        {
            RootViewModel rootViewModel = new RootViewModel { Model = model };
            rootViewModel.Initialize();
            return rootViewModel;
        }

        private void EnsureElevated()
        {
            if (this.Engine.NumericVariables["WixBundleElevated"] == 1)
            {
                return;
            }

            try
            {
                // The elevated copy receives the same command line, each argument quoted and joined with spaces.
                var args = string.Join(" ", Array.ConvertAll(this.Command.GetCommandLineArgs(), QuoteArgument));

                // Relaunches the same executable; shell execute with the runas verb brings up the
                // elevation prompt.
                var startInfo = new System.Diagnostics.ProcessStartInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
                startInfo.WorkingDirectory = Environment.CurrentDirectory;
                startInfo.Arguments = args;

                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                this.Engine.Log(LogLevel.Error, "Couldn't elevate bootstrapper. " + ex.Message);
            }
            finally
            {
                // Runs whether or not the relaunch started, so the unelevated copy always asks to
                // exit with 0.
                this.Engine.Quit(0);
            }
        }

        private static string QuoteArgument(string arg)
        {
            // A non-empty argument without spaces, tabs or quotes passes unchanged; an empty one
            // becomes two quote characters.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return arg;
            }

            var sb = new System.Text.StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Backslashes only matter before a quote, where the run is doubled and one more
                // escapes the quote: a\"b becomes "a\\\"b".
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }

            // Trailing backslashes are doubled because the closing quote follows them: a b\
            // becomes "a b\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        #endregion Helper methods
    }
}
