using System.ComponentModel;

using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Altium
{
    /// <summary>
    /// Config control with no fields of its own. Its private constructor means only code inside
    /// this class can create it.
    /// </summary>
    public class AltiumTypeConfigControl : LicenseServerTypeConfigControl
    {
        private AltiumTypeConfigControl(LicenseServerTypeAltium type) : base(type)
        {
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }

        /// <summary>
        /// Holds designer components and is released in Dispose.
        /// </summary>
        private IContainer components;
        #endregion
    }
}
