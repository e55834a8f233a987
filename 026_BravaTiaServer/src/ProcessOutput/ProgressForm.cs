/*
 * Shows the output of a license command that runs on a background task once the form is displayed.
 * Shown creates the cancellation source, sets the wait cursor and starts Run. Run registers the
 * form with the executor, calls ExecuteLicenseOutput and, through Invoke, appends either the
 * output stream text or the result message to the text box. A continuation then restores the
 * cursor. Cancel only sets the token; the executor call never receives it, so cancelling hides the
 * output but does not stop the command.
 */
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BravaTia.Server.ProcessOutput
{
    /// <summary>
    /// Event arguments carrying a piece of output text.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        public string Text;
        public  DataReceivedEventArgs( string text )
        {
            Text = text;
        }
    }

    /// <summary>
    /// Implementation of a basic output form.
    ///
    /// This form presents the license output in a textbox
    /// control and provides the user with a cancel button
    /// to stop waiting for the output.
    /// </summary>
    public class ProgressForm : System.Windows.Forms.Form, IInteractiveControl
    {
        #region Members

        private Button btnOk;
        private Button btnCancel;
        private Button btnSave;
        private SaveFileDialog saveFileDialog1;
        /// <summary>
        /// Form controls.
        /// </summary>
        private System.Windows.Forms.TextBox txtOutput;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        private StringBuilder _outputText = new StringBuilder();
        /// <summary>
        /// Created once in the constructor and exposed through AppendConsoleTextDelegate so that
        /// other code can add lines.
        /// </summary>
        AppendConsoleText _appendConsoleTextDelegate;
        ILicenseManagerCommander _executor;
        CancellationTokenSource _cancelToken;
        #endregion

        #region<CTOR>
        /// <summary>
        /// Constructor.
        /// </summary>
        public ProgressForm( ILicenseManagerCommander executor )
        {
            //
            // Required for Windows Form Designer support.
            //
            InitializeComponent();

            _executor = executor;
            _appendConsoleTextDelegate = new AppendConsoleText(textBox1_AppendConsoleText);
        }
        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            _outputText.Clear();
            _outputText = null;

            if( disposing && components != null )
                components.Dispose();
            base.Dispose( disposing );
        }

        #region Window Designer generated code

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.txtOutput = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOk.Location = new System.Drawing.Point(581, 499);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(88, 26);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "&OK";
            this.btnOk.Click += new System.EventHandler(btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(381, 499);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(88, 26);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.Click += new System.EventHandler(btnCancel_Click);
            // 
            // btnSave
            // 
            this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSave.Location = new System.Drawing.Point(481, 499);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(88, 26);
            this.btnSave.TabIndex = 2;
            this.btnSave.Text = "Save to file...";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.FileOk += new System.ComponentModel.CancelEventHandler(this.saveFileDialog1_FileOk);
            // 
            // txtOutput
            // 
            this.txtOutput.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtOutput.BackColor = System.Drawing.Color.White;
            this.txtOutput.Location = new System.Drawing.Point(7, 12);
            this.txtOutput.MaxLength = 2147483647;
            this.txtOutput.Multiline = true;
            this.txtOutput.Name = "txtOutput";
            this.txtOutput.ReadOnly = true;
            this.txtOutput.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtOutput.Size = new System.Drawing.Size(662, 474);
            this.txtOutput.TabIndex = 4;
            // 
            // ProgressForm
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(676, 537);
            this.Controls.Add(this.txtOutput);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Name = "ProgressForm";
            this.Text = "License Output";
            this.Shown += new System.EventHandler(this.ProgressForm_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Setting DialogResult closes the form when it is shown modally.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// _cancelToken exists only after Shown has run. The button's DialogResult of Cancel also
        /// closes a modal form after this handler runs.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            _cancelToken.Cancel(false);
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            saveFileDialog1.CheckPathExists = true;
            saveFileDialog1.DefaultExt = "txt";
            saveFileDialog1.Filter = "Text Files | *.txt";
            saveFileDialog1.FileName = "licenseOutput.txt";
            saveFileDialog1.ShowDialog();
        }

        /// <summary>
        /// Runs after the user confirms a file name; writes the whole text box, replacing any
        /// existing file, and skips blank names.
        /// </summary>
        private void saveFileDialog1_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            string fileName = saveFileDialog1.FileName;
            if (fileName.Trim() != "")
            {
                System.IO.StreamWriter sw = new System.IO.StreamWriter(fileName);
                sw.Write(txtOutput.Text);
                sw.Close();
            }
        }

#endregion

        #region<Text Writing delegate>
        /// <summary>
        /// Appends directly, without Invoke, so it must be called on the UI thread; each piece of
        /// text is followed by CRLF.
        /// </summary>
        private void textBox1_AppendConsoleText(string text)
        {
            txtOutput.AppendText(string.Format("{0}\r\n", text));
        }
        #endregion
                    
        #region<Run Worker>
        /// <summary>
        /// Runs on a pool thread, so every text box update goes through Invoke.
        /// </summary>
        private void Run()
        {
            _executor.SetInteractiveExecution(this);

            if ( _cancelToken.IsCancellationRequested == false )
            {
                LicenseOutput output = _executor.ExecuteLicenseOutput();
                if (output != null)
                {
                    // Ok results carry their text in OutputStream, other results only in
                    // Result.Message; a null output adds nothing.
                    if (output.Result.Key == OutputStateKey.Ok)
                    {
                        if (output.OutputStream != null)
                        {
                            string text = output.OutputStream.ReadToEnd();
                            // Checked again after the read, which may take a long time, so nothing
                            // is written once cancel has been requested.
                            if (!_cancelToken.IsCancellationRequested)
                            {
                                txtOutput.Invoke(new MethodInvoker(delegate
                                {
                                    txtOutput.AppendText(text);
                                }));
                            }
                        }
                    }
                    else
                    {
                        string text = output.Result.Message;
                        if (!_cancelToken.IsCancellationRequested)
                        {
                            txtOutput.Invoke(new MethodInvoker(delegate
                            {
                                txtOutput.AppendText(text);
                            }));
                        }
                    }
                }
            }
        }
        #endregion

        public AppendConsoleText AppendConsoleTextDelegate
        {
            get { return _appendConsoleTextDelegate; }
        }

        private void SetDefaultCursor()
        {
            // Skipped after cancellation, which leaves the cursor unchanged.
            if (!_cancelToken.IsCancellationRequested )
            {
                txtOutput.Invoke(new MethodInvoker(delegate
                {
                    txtOutput.Cursor = Cursors.Default;
                }));
            }
        }


        private void ProgressForm_Shown(object sender, EventArgs e)
        {
            _cancelToken = new CancellationTokenSource();

            txtOutput.Cursor = Cursors.WaitCursor;

            // If the token is cancelled before the task starts, the task ends as cancelled and
            // NotOnCanceled skips the cursor reset. Otherwise the continuation runs after Run
            // finishes or throws, on a pool thread, which is why SetDefaultCursor uses Invoke.
            Task.Factory.StartNew(() =>
            {
                Run();
            },  _cancelToken.Token).ContinueWith((cont) => { SetDefaultCursor(); }, TaskContinuationOptions.NotOnCanceled);
        }
    }
}
