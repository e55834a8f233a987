/*
 * Shows the server address and port prefilled from Settings.Default. On OK it writes them to the
 * executable's own configuration file and also into the in-memory settings object, so values read
 * later in the same run already see them. Cancel closes the form with DialogResult.Cancel and
 * writes nothing.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;
using QuadeVex.ULM.Client.Properties;

namespace QuadeVex.ULM.Client
{
    /// <summary>
    /// First-run settings of the agent: the ULM server's address and port. Its settings are
    /// application settings, so OK writes them into the agent's exe.config (and marks the
    /// settings as changed, so the form is not shown again) and into the loaded Settings.
    /// </summary>
    public class ConfigurationForm : Form
    {
        private TextBox txtServer = new TextBox();
        private NumericUpDown numPort = new NumericUpDown();

        public ConfigurationForm()
        {
            Text = "BravaTia Agent Configuration";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(330, 105);
            AddRow("Server address:", txtServer, 12);
            AddRow("Server port:", numPort, 42);
            // This must come before the Value assignment below: NumericUpDown's default Maximum is
            // 100, and assigning a port such as 7015 would throw ArgumentOutOfRangeException.
            numPort.Maximum = 65535;
            txtServer.Text = Settings.Default.server_ip;
            numPort.Value = Settings.Default.server_port;

            Button btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.Location = new Point(160, 72);
            btnOK.Click += new EventHandler(btnOK_Click);
            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.Location = new Point(245, 72);
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// The label sits 3 px lower than the field to line up with its text. Fields start at x 120
        /// and end at 315, inside the 330 px client area.
        /// </summary>
        private void AddRow(string caption, Control field, int top)
        {
            Label label = new Label();
            label.Text = caption;
            label.Location = new Point(12, top + 3);
            label.AutoSize = true;
            field.Location = new Point(120, top);
            field.Width = 195;
            Controls.Add(label);
            Controls.Add(field);
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // ConfigurationUserLevel.None opens the configuration file of the running executable
            // rather than a per-user file.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The section is named after the settings class, for example
            // "applicationSettings/QuadeVex.ULM.Client.Properties.Settings".
            ClientSettingsSection section = (ClientSettingsSection)config.GetSection("applicationSettings/" + typeof(Settings).FullName);
            Save(section, "server_ip", txtServer.Text.Trim());
            // The decimal Value has no fractional digits here, so it is written as plain digits
            // such as "7015".
            Save(section, "server_port", numPort.Value.ToString());
            Save(section, "user_changed_settings", "True");
            config.Save();
            // Only the file was changed so far, so the two values are also set on the loaded
            // settings object for the rest of this run.
            Settings.Default["server_ip"] = txtServer.Text.Trim();
            Settings.Default["server_port"] = (int)numPort.Value;
            // The ShowDialog caller receives OK; Cancel never reaches this handler.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Updates the named setting in place when it exists. Otherwise it adds a string-serialized
        /// setting with an empty value element, so that InnerText can then be set.
        /// </summary>
        private static void Save(ClientSettingsSection section, string name, string value)
        {
            SettingElement setting = section.Settings.Get(name);
            if (setting == null)
            {
                setting = new SettingElement(name, SettingsSerializeAs.String);
                setting.Value.ValueXml = new System.Xml.XmlDocument().CreateElement("value");
                section.Settings.Add(setting);
            }
            setting.Value.ValueXml.InnerText = value;
        }
    }
}
