/*
 * Fills a details list with one row per credential, in the order given, and keeps that order so
 * that a row's index picks its credential when Upgrade is clicked. The upgrade runs in the
 * BackgroundWorker's DoWork, and its progress text lands in the status label. RunWorkerCompleted
 * then either reports the result and re-enables Upgrade, or closes the dialog.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace BravaTia
{
    /// <summary>
    /// Lists every configured database (the configured one first) and upgrades the selected one on
    /// a background worker. A failed upgrade closes the dialog with Abort, and the caller opens the log.
    /// </summary>
    public class AllDBUpgradeProcess : Form
    {
        private readonly static ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly List<AbstConnectionCredentials> _credentials;
        /// <summary>
        /// Only one row can be selected, since StartUpgrade takes just the first selected index.
        /// </summary>
        private readonly ListView _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        private readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = 24 };
        private readonly Button _upgrade = new Button { Text = "Upgrade", Dock = DockStyle.Bottom };
        private readonly Button _close = new Button { Text = "Close", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
        private readonly BackgroundWorker _worker = new BackgroundWorker { WorkerReportsProgress = true };

        public AllDBUpgradeProcess(List<AbstConnectionCredentials> credentials, string seltaNoLocation)
        {
            _credentials = credentials;
            Text = string.Format("AllDBUpgrade - BravaTia Server {0} ({1})", Program.seltaNoVersion, seltaNoLocation);
            Width = 640;
            Height = 300;
            foreach (var column in new[] { "Database type", "Server", "Port", "Database", "User" })
                _list.Columns.Add(column, 120);
            foreach (var cred in credentials)
            {
                // Each credential type keeps its database in a different field; an unmatched type
                // leaves null here.
                string dbName = cred switch
                {
                    FirebirdconnecionCredentials c => c.FBPath, OracleConnectionCredentials c => c.DBInstance, MySqlConnectionCredentials c => c.DBName,
                    SqlServerConnectionCredentials c => c.DBName, SqlServerWinConnectionCredentials c => c.DBName, _ => null
                };
                // The type column strips the class suffix: FirebirdconnecionCredentials becomes
                // Firebird through the second Replace, and SqlServerWinConnectionCredentials
                // becomes SqlServerWin through the first.
                _list.Items.Add(new ListViewItem(new[] { cred.GetType().Name.Replace("ConnectionCredentials", "").Replace("connecionCredentials", ""), cred.Server, cred.Port, dbName, cred.UserName }));
            }
            if (_list.Items.Count > 0)
                _list.Items[0].Selected = true;
            // _list is added first so that its Fill takes only the space left by the bottom-docked
            // controls added after it.
            Controls.Add(_list);
            Controls.Add(_status);
            Controls.Add(_upgrade);
            Controls.Add(_close);
            AcceptButton = _upgrade;
            CancelButton = _close;
            _upgrade.Click += (s, e) => StartUpgrade();
            // This runs off the UI thread. The worker is handed to RunUpgrade so it can report
            // progress, and RunUpgrade's bool result comes back in e.Result.
            _worker.DoWork += (s, e) => e.Result = new DBUpgradeProcess().RunUpgrade(CreateDBServer((AbstConnectionCredentials)e.Argument), _worker);
            // Progress events arrive on the UI thread, with the message text as UserState.
            _worker.ProgressChanged += (s, e) => _status.Text = (string)e.UserState;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        private void StartUpgrade()
        {
            // There is nothing to upgrade without a selection, and RunWorkerAsync throws while the
            // worker is still busy.
            if (_list.SelectedIndices.Count == 0 || _worker.IsBusy)
                return;
            _upgrade.Enabled = false;
            _status.Text = "Upgrading " + _list.SelectedItems[0].Text + " database...";
            _worker.RunWorkerAsync(_credentials[_list.SelectedIndices[0]]);
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                _logger.Error("Upgrade failed. Stopping upgrade process:", e.Error);
            // The Error check must come first, because reading e.Result after an exception throws.
            // A false result also aborts.
            if (e.Error != null || !(bool)e.Result)
            {
                DialogResult = DialogResult.Abort;
                return;
            }
            _status.Text = Program.NoUpgradeNeeded ? "The DB is up-to-date, no upgrade is needed" : "BravaTia DB upgraded to version " + Program.UpdatedVersion;
            _upgrade.Enabled = true;
        }

        /// <summary>
        /// Maps the credential to its server class. Any other type throws, and the worker hands
        /// that to the completion handler as e.Error.
        /// </summary>
        private static IDBServer CreateDBServer(AbstConnectionCredentials credentials)
        {
            if (credentials is FirebirdconnecionCredentials)
                return new FirebirdServerDB(credentials);
            if (credentials is MySqlConnectionCredentials)
                return new MySqlServerDB(credentials);
            if (credentials is SqlServerConnectionCredentials || credentials is SqlServerWinConnectionCredentials)
                return new SqlServerDB(credentials);
            throw new ArgumentException("Invalid  type", "type");
        }
    }
}
