/*
 * Turns a bootstrapper error event into the parts of a WPF message box. An optional action prefix
 * and the message text are split out of the error string. The button set and default result come
 * from the low four bits of the UI hint, and the icon comes from the next four bits. Match reports
 * whether the button bits were recognised, so callers can tell whether the hint could be mapped.
 */
using System.Windows;
using System.Text.RegularExpressions;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Server.Installer.Bootstrapper.Utilities
{
    public class CustomMessage
    {
        #region Constants

        /// <summary>
        /// "&lt;!retry!&gt;Disk full" gives action "retry" and message "Disk full"; without the
        /// prefix the action is empty, and the message stops at the first line break because . does
        /// not match newlines.
        /// </summary>
        private const string MessagePattern = @"(\<\!(?<action>.*)\!\>)*(?<message>.*)";

        #endregion

        #region Properties

        public bool Match { get; private set; }

        public MessageBoxButton MessageBoxButtons { get; private set; }

        public MessageBoxResult DefaultResult { get; private set; }

        public MessageBoxImage MessageBoxImage { get; private set; }

        public string Message { get; private set; }

        public string Action { get; private set; }

        #endregion

        #region Constructors

        /// <summary>Initializes a new instance of the CustomMessage class.</summary>
        public CustomMessage(ErrorEventArgs e)
        {
            // Starts as true and is cleared only by the button switch; an unrecognised icon value
            // leaves Match set and the image at None.
            this.Match = true;

            this.MessageBoxButtons = MessageBoxButton.OK;
            this.DefaultResult = MessageBoxResult.None;
            this.MessageBoxImage = MessageBoxImage.None;

            Match match = Regex.Match(e.ErrorMessage, MessagePattern);
            this.Action = match.Groups["action"].Value;
            this.Message = match.Groups["message"].Value;

            // Each recognised button set comes with a default result: Cancel for OK/Cancel and
            // Yes/No/Cancel, No for Yes/No, and None for OK.
            switch (e.UIHint & 0x0F)
            {
                case MB.OK:
                    this.MessageBoxButtons = MessageBoxButton.OK;
                    break;
                case MB.OKCANCEL:
                    this.MessageBoxButtons = MessageBoxButton.OKCancel;
                    this.DefaultResult = MessageBoxResult.Cancel;
                    break;
                case MB.YESNOCANCEL:
                    this.MessageBoxButtons = MessageBoxButton.YesNoCancel;
                    this.DefaultResult = MessageBoxResult.Cancel;
                    break;
                case MB.YESNO:
                    this.MessageBoxButtons = MessageBoxButton.YesNo;
                    this.DefaultResult = MessageBoxResult.No;
                    break;
                default:
                    this.Match = false;
                    break;
            }

            switch (e.UIHint & 0xF0)
            {
                case 0x00:
                    this.MessageBoxImage = MessageBoxImage.None;
                    break;
                case MB.ICONHAND:
                    this.MessageBoxImage = MessageBoxImage.Hand;
                    break;
                case MB.ICONQUESTION:
                    this.MessageBoxImage = MessageBoxImage.Question;
                    break;
                case MB.ICONEXCLAMATION:
                    this.MessageBoxImage = MessageBoxImage.Exclamation;
                    break;
                case MB.ICONASTERISK:
                    this.MessageBoxImage = MessageBoxImage.Asterisk;
                    break;
                default:
                    break;
            }
        }

        #endregion
    }
}
