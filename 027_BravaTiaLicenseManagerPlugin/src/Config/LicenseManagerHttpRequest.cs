/*
 * Sends an HTTP request to Url through HttpRequestExec: a blocking POST in Execute and an
 * asynchronous GET in ExecuteGetAsync. It can echo the response text to an interactive console
 * before returning it.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Execute.Tools;
using BravaTia.Shared.Public;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace BravaTia.LicenseManager.Plugin.Config
{
    public class LicenseManagerHttpRequest : LicenseManagerCommand
    {
        public string Url { get; set; }

        public override StreamReader Execute(ILog logger, IInteractiveControl interactiveExecutionControl = null)
        {
            var stream = HttpRequestExec.PostRequest(this);

            stream = HandleInteractiveControl(interactiveExecutionControl, stream);
            return stream;
        }

        public async Task<(bool isSuccess, StreamReader stream, string message)> ExecuteGetAsync(ILog logger, IInteractiveControl interactiveExecutionControl)
        {
            (bool isSuccess, StreamReader stream, string message) taskResult = await HttpRequestExec.GetRequestAsync(logger, this, 30);
            if (taskResult.isSuccess)
            {
                taskResult.stream = HandleInteractiveControl(interactiveExecutionControl, taskResult.stream);
            }

            return taskResult;
        }

        /// <summary>
        /// Reads the response to the end and shows it on the control's UI thread through a blocking
        /// Invoke. It then returns a new UTF-8 reader over the same text, because the original has
        /// been consumed. The control must be a WinForms Control; otherwise the cast yields null
        /// and Invoke throws.
        /// </summary>
        private StreamReader HandleInteractiveControl(IInteractiveControl interactiveExecutionControl, StreamReader sr)
        {
            if (interactiveExecutionControl != null && sr != null)
            {
                string interactiveConsoleText = sr.ReadToEnd();
                var c = (interactiveExecutionControl as System.Windows.Forms.Control);
                c.Invoke(interactiveExecutionControl.AppendConsoleTextDelegate, interactiveConsoleText);
                sr = new StreamReader(new MemoryStream(UTF8Encoding.UTF8.GetBytes(interactiveConsoleText ?? "")));
            }
            return sr;
        }
    }
}
