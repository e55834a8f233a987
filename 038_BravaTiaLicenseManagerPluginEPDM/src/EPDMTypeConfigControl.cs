/*
 * Lets a user enter the SQL server, database, user and password for an EPDM server, test them and
 * store them as config items. InitUI fills the boxes from stored items, and SaveData rebuilds the
 * connection string from the boxes and stores it with the four raw values, so the string
 * EPDMCommander uses matches the boxes at save time.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data;

namespace BravaTia.LicenseManager.Plugin.EPDM
{
    public partial class EPDMTypeConfigControl : LicenseServerTypeConfigControl
    {
        /// <summary>
        /// Last string built by SetSqlConnectionString; both places that read it rebuild it first.
        /// </summary>
        internal string sqlConnectionStr;


        public EPDMTypeConfigControl(LicenseServerType typeConfig)
            : base(typeConfig)
        {
            InitializeComponent();
        }


        /// <summary>
        /// The stored connection string is not loaded; SaveData rebuilds it from these four fields.
        /// </summary>
        public override void InitUI()
        {
            string serverName = this._typeConfig.ConfigItems["epdm_severName"];
            string dbName = this._typeConfig.ConfigItems["epdm_dbName"];
            string userName = this._typeConfig.ConfigItems["epdm_userName"];
            string pass = this._typeConfig.ConfigItems["epdm_password"];

            txtServerName.Text = serverName;
            txtDBname.Text = dbName;
            txtUser.Text = userName;
            txtPass.Text = pass;

        }

        public override void SaveData()
        {
            SetSqlConnectionString();
            this._typeConfig.ConfigItems["epdm_sqlConnectionString"] = this.sqlConnectionStr;
            this._typeConfig.ConfigItems["epdm_userName"] = this.txtUser.Text;
            this._typeConfig.ConfigItems["epdm_dbName"] = this.txtDBname.Text;
            this._typeConfig.ConfigItems["epdm_severName"] = this.txtServerName.Text;
            this._typeConfig.ConfigItems["epdm_password"] = this.txtPass.Text;
        }

        private void btnTestConnection_Click(object sender, EventArgs e)
        {
            CheckMSSqlAuthConnection();
        }

        /// <summary>
        /// Builds the string from the current boxes, opens a connection and reports the result in a
        /// message box; the connection is closed only if Open succeeded.
        /// </summary>
        private void CheckMSSqlAuthConnection()
        {
            SqlConnection connection = null;
            SetSqlConnectionString();

            try
            {
                connection = new SqlConnection(this.sqlConnectionStr);

                connection.Open();
                MessageBox.Show("Connection Successfull");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Connection failed, Reason: " + ex.Message, "Connection failed");
            }
            finally
            {
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Uses SQL Server authentication through UserID and Password; the builder quotes values as
        /// needed, so special characters in the boxes keep the string well formed.
        /// </summary>
        private void SetSqlConnectionString()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = txtServerName.Text;
            builder.InitialCatalog = txtDBname.Text;
            builder.UserID = txtUser.Text;
            builder.Password = txtPass.Text;
            this.sqlConnectionStr = builder.ConnectionString;
        }

        private void txtSQLConnection_TextChanged(object sender, EventArgs e)
        {

        }

        private void label14_Click(object sender, EventArgs e)
        {

        }



    }
}
