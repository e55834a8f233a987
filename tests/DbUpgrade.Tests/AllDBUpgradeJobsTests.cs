/*
 * Runs the upgrade program as a separate Mono process for each job and checks its exit code, its
 * output and the database it leaves behind. The class fixture supplies one Xvfb display that all
 * tests in the class share. Each test creates its own throwaway database, plus a bin folder that
 * holds only the server config, so no run sees another's tables. Some tests copy the program into
 * a temp folder with a test script set in place of the shipped scripts, and delete that copy in
 * finally. Interactive runs are driven by clicking windows with xdotool.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DbUpgrade.Tests
{
    /// <summary>
    /// The jobs of AllDBUpgrade.exe, each started as the program (mono AllDBUpgrade.exe ...) against its own database on
    /// the loopback MariaDB.
    /// </summary>
    public class AllDBUpgradeJobsTests : IClassFixture<XDisplay>
    {
        readonly XDisplay _display;

        public AllDBUpgradeJobsTests(XDisplay display) { _display = display; }

        [Fact]
        public void Silent_run_on_an_empty_database_creates_the_schema_and_writes_the_version()
        {
            // The config names another engine: -dbtype and -connection win, as the installer passes them.
            using (var db = new TestDatabase())
            using (var bin = new ServerBin("Firebird", "unused"))
            {
                var run = new UpgradeRun(_display, UpgradeRun.ShippedAppFolder, "-bravatiaBin", bin.Path, "-skipUi", "true",
                    "-version", "3.4.1.0", "-dbtype", "MySql", "-connection", db.ConnectionString, "-showLogWindow", "false");

                // The program's output is the assertion message, so a failed run shows its own log
                // in the test result.
                Assert.True(run.Wait() == 0, run.Output);
                Assert.Equal("3.4.1.0", db.Version());
                // More than 100 tables is a rough sign that the full creation script ran, not only
                // the version table.
                Assert.True(Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE()")) > 100);
                // The creation also seeds the two default groups, read back here in name order.
                Assert.Equal(new[] { "BravaTia Groups", "BravaTia_Everyone" }, db.Column("SELECT NAME FROM jalderen_groups ORDER BY NAME"));
            }
        }

        [Fact]
        public void Silent_run_on_a_database_one_version_back_runs_only_the_newer_scripts()
        {
            // The copy of the program with the Ordered script set is removed in finally, even when
            // an assertion fails.
            string app = UpgradeRun.AppFolderWithScripts("Ordered");
            try
            {
                using (var db = new TestDatabase())
                using (var bin = new ServerBin("MySql", db.Name))
                {
                    // Old positional form: <bin> <skipUi> <version>.
                    Assert.Equal(0, new UpgradeRun(_display, app, bin.Path, "true", "3.4.1.0").Wait());
                    // This first run puts the database one version behind the second run's target.
                    Assert.Equal("3.4.1.0", db.Version());

                    var run = new UpgradeRun(_display, app, "-bravatiaBin", bin.Path, "-skipUi", "true", "-version", "3.4.2.0", "-showLogWindow", "false");

                    Assert.True(run.Wait() == 0, run.Output);
                    Assert.Equal("3.4.2.0", db.Version());
                    // The create and 3.4.1 entries come from the first run. The second run adds
                    // only the 3.4.2 entry, so the older scripts did not run again.
                    Assert.Equal(new[] { "create 3.4.0", "upgrade 3.4.1", "upgrade 3.4.2" }, db.Column("SELECT NAME FROM script_log"));
                }
            }
            finally { Directory.Delete(app, true); }
        }

        [Fact]
        public void A_failing_script_stops_the_run_names_the_statement_and_exits_non_zero()
        {
            string app = UpgradeRun.AppFolderWithScripts("Failing");
            try
            {
                using (var db = new TestDatabase())
                using (var bin = new ServerBin("MySql", db.Name))
                {
                    var run = new UpgradeRun(_display, app, "-bravatiaBin", bin.Path, "-skipUi", "true", "-version", "3.4.10.0", "-showLogWindow", "false");

                    Assert.Equal(1, run.Wait());
                    // The statement logged last before the error is the one that failed.
                    string output = run.Output;
                    var lines = output.Split('\n').Select(l => l.Trim()).ToList();
                    // If the error line is missing, FindIndex gives -1, the index -2 throws, and
                    // the test fails.
                    Assert.Equal("INSERT INTO no_such_table VALUES (1)", lines[lines.FindIndex(l => l.Contains("Error occurred during script execution")) - 1]);
                    Assert.Contains("no_such_table' doesn't exist", output);
                    // Standard error ends with the log file name, which the program reports there
                    // on failure.
                    Assert.EndsWith("AllDBUpgrade.log", run.Error.Trim());
                    // The failed script's own changes roll back with it; the version stays at the last script that ran.
                    Assert.Equal("3.4.1.0", db.Version());
                    // The failing script left no entry of its own in the log table.
                    Assert.Equal(new[] { "create 3.4.0", "upgrade 3.4.1" }, db.Column("SELECT NAME FROM script_log"));
                }
            }
            finally { Directory.Delete(app, true); }
        }

        [Theory]
        [InlineData("-help")]
        [InlineData("-?")]
        [InlineData(null)]
        public void Help_or_missing_arguments_print_the_help_text_show_the_failure_box_and_exit_1(string argument)
        {
            // A null argument stands for starting the program with no arguments at all.
            var run = argument == null ? new UpgradeRun(_display, UpgradeRun.ShippedAppFolder) : new UpgradeRun(_display, UpgradeRun.ShippedAppFolder, argument);

            // The box is modal: its OK is clicked (again, should a click come before the box takes input).
            for (int i = 0; i < 10 && !run.Process.HasExited; i++)
            {
                // Click returns quietly once the process has exited. Each attempt waits up to 3 s
                // for the exit, with at most ten attempts.
                _display.Click("OK", run.Process);
                run.Process.WaitForExit(3000);
            }

            Assert.Equal(1, run.Wait());
            Assert.Contains("console parameters:", run.Output);
            Assert.Contains(" bravatiaBin: bin directory of bravatia server", run.Output);
        }

        [Fact]
        public void Interactive_mode_lists_the_configured_databases_and_upgrades_the_selected_one()
        {
            using (var db = new TestDatabase())
            using (var bin = new ServerBin("MySql", db.Name))
            {
                var run = new UpgradeRun(_display, UpgradeRun.ShippedAppFolder, "-bravatiaBin", bin.Path, "-skipUi", "false", "-version", "3.4.1.0");
                // The window title is built from the version and the bin path, and an empty result
                // means no such window appeared.
                Assert.NotEqual("", WaitForWindow("AllDBUpgrade - BravaTia Server 3.4.1.0 (" + bin.Path + ")", run));

                // The configured engine (MySql) is listed first and selected: Upgrade runs it on the background worker.
                _display.Click("Upgrade", run.Process);
                // Polls up to 300 × 200 ms = 60 s. Version returns null while the table is
                // missing, so IsNullOrEmpty covers both the missing table and the missing row.
                for (int i = 0; i < 300 && string.IsNullOrEmpty(db.Version()); i++)
                    Thread.Sleep(200);
                Assert.Equal("3.4.1.0", db.Version());
                Thread.Sleep(500);
                _display.Click("Close", run.Process);

                Assert.True(run.Wait() == 0, run.Output);
                // Besides exit code 0, the success line in the output shows that the upgrade
                // itself reported success.
                Assert.Contains("BravaTia DB Version updated successfully", run.Output);
            }
        }

        string WaitForWindow(string name, UpgradeRun run)
        {
            for (int i = 0; i < 300 && !run.Process.HasExited; i++)
            {
                string window = _display.XDoTool("search --onlyvisible --name \"^" + name.Replace("(", "\\(").Replace(")", "\\)").Replace(".", "\\.") + "$\"");
                if (window != "")
                    return window;
                Thread.Sleep(200);
            }
            return "";
        }
    }
}
