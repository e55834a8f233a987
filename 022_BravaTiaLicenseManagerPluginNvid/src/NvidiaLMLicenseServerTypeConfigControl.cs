/*
 * An empty configuration control for the Nvidia server type. It holds only layout settings and
 * disposes its components container when it is disposed.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.LicenseManager.Plugin.Nvidia
{
    public class NvidiaLMLicenseServerTypeConfigControl : UserControl
    {
        IContainer components;

        public NvidiaLMLicenseServerTypeConfigControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// components is disposed only during explicit disposal; UserControl then releases its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Name = "NvidiaLMLicenseServerTypeConfigControl";
            this.ResumeLayout(false);

        }

        #endregion
    }
}
