/*
 * Defines a Windows Forms configuration control for the HASP server type. It holds only a designer
 * components container and disposes it together with the control.
 */
using System.ComponentModel;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using System.Diagnostics.CodeAnalysis;

namespace BravaTia.LicenseManager.Plugin.HASP
{
    public class HASPTypeConfigControl : LicenseServerTypeConfigControl
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Private, so instances can only be created from inside this class.
        /// </summary>
        private HASPTypeConfigControl(LicenseServerTypeHASP type)
            :base(type)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // components stays null until InitializeComponent runs, so it is disposed only when it
            // exists; base disposal runs in either case.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }
        #endregion
    }
}
