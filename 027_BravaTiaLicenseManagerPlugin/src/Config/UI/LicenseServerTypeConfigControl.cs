/*
 * Base Windows Forms panel for editing one server type's settings. Subclasses override the empty
 * InitUI and SaveData hooks, and GetConfigValues calls SaveData before returning the type's
 * ConfigItems.
 */
using log4net;
using BravaTia.Shared.Public;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BravaTia.LicenseManager.Plugin.Config.UI
{
    public partial class LicenseServerTypeConfigControl : UserControl
    {
        protected LicenseServerType _typeConfig = null;
        protected ILog _logger = null;

        /// <summary>
        /// This constructor skips InitializeComponent and leaves _typeConfig null, so SelectFile
        /// and GetConfigValues need the other constructor.
        /// </summary>
        public LicenseServerTypeConfigControl()
        {
            this.BackColor = System.Drawing.Color.White;
            _logger = log4net.LogManager.GetLogger(this.GetType());
        }

        public LicenseServerTypeConfigControl(LicenseServerType typeConfig)
        {
            _logger = log4net.LogManager.GetLogger(this.GetType());
            InitializeComponent();
            this.BackColor = System.Drawing.Color.White;
            _typeConfig = typeConfig;
        }

        public virtual void InitUI()
        {

        }

        public virtual void SaveData()
        {

        }

        protected LicenseServerType GetConfig()
        {
            return _typeConfig;
        }

        public Dictionary<string, string> GetConfigValues()
        {
            SaveData();
            return _typeConfig.ConfigItems;
        }

        /// <summary>
        /// Opens the dialog in the directory of any path already in the box, with an empty file
        /// name; the box changes only when the user confirms with OK.
        /// </summary>
        protected void SelectFile(TextBox txtBox)
        {
            if (txtBox.Text.Trim() != "")
            {
                openFileDialog1.InitialDirectory = System.IO.Path.GetDirectoryName(txtBox.Text.Trim());
            }
            openFileDialog1.FileName = "";
            openFileDialog1.Title = "Select executable";
            if (openFileDialog1.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
            {
                txtBox.Text = openFileDialog1.FileName;
            }
        }
    }
}
