/*
 * Unit tests that call the upgrade program's classes in-process. VersionComparer orders script
 * names and reads versions from them, and the private static Program.Parse is invoked through
 * reflection. Parse also sets the static Program.seltaNoVersion, and GetCorrectCreationScript
 * reads it, so each test sets or reads that field right after the call it checks. Because that
 * state is shared, the test parallelization turned off in this assembly keeps these tests from
 * disturbing each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BravaTia;
using Xunit;

namespace DbUpgrade.Tests
{
    /// <summary>How 041 orders the script files by the version in their names and picks the creation script.</summary>
    public class VersionOrderingTests
    {
        [Fact]
        public void Scripts_sort_by_the_version_in_their_names_not_by_text()
        {
            // Sorting as text would put 3.4.10 before 3.4.2 and 3.4.9, since '1' comes before '2'
            // and '9'.
            var scripts = new List<string>
            {
                "BravaTia_upgrade_3.4.2_3.4.10.m_upgrade", "BravaTia_create_3.4.1.m", "BravaTia_upgrade_3.4.1_3.4.2.m_upgrade",
                "BravaTia_upgrade_3.1.0.29_3.1.0.30.m_upgrade", "BravaTia_upgrade_3.4.2_3.4.9.m_upgrade"
            };

            scripts.Sort(new VersionComparer('m'));

            Assert.Equal(new[]
            {
                "BravaTia_upgrade_3.1.0.29_3.1.0.30.m_upgrade", "BravaTia_create_3.4.1.m", "BravaTia_upgrade_3.4.1_3.4.2.m_upgrade",
                "BravaTia_upgrade_3.4.2_3.4.9.m_upgrade", "BravaTia_upgrade_3.4.2_3.4.10.m_upgrade"
            }, scripts);
        }

        [Theory]
        [InlineData("BravaTia_create_3.4.1.m", 'm', "3.4.1.0")]
        [InlineData("BravaTia_create_3.4.1.7.m", 'm', "3.4.1.0")]      // from 3.4 on the revision is a hotfix: zeroed
        [InlineData("BravaTia_create_3.1.0.30.f", 'f', "3.1.0.30")]
        [InlineData("BravaTia_create_3.5.m", 'm', "3.5.0.0")]           // major and minor only
        [InlineData("BravaTia_upgrade_3.4.0_3.4.1.m_upgrade", 'm', "3.4.1.0")] // upgrade scripts: the fourth field
        [InlineData("BravaTia_upgrade_3.4.1.s_upgrade", 's', "3.4.1.0")]       // ... unless that field is the word upgrade
        public void The_target_version_is_read_from_the_name(string script, char engine, string version)
        {
            // The engine letter passed to the comparer is the one that stands before the script's
            // ending.
            Assert.Equal(new Version(version), new VersionComparer(engine).GetTargetVersion(script));
        }

        [Fact]
        public void The_creation_script_is_the_newest_not_above_the_target_version()
        {
            // The choice depends on this static target version, so it must be set before the call.
            Program.seltaNoVersion = new Version(3, 4, 1, 0);
            var scripts = new List<string> { "B_create_3.3.0.0.m", "B_create_3.4.0.m", "B_create_3.4.1.m", "B_create_3.4.2.m" };

            Assert.Equal("B_create_3.4.1.m", new VersionComparer('m').GetCorrectCreationScript(scripts));
        }
    }

    /// <summary>Program.Parse: the named arguments and the two older positional forms.</summary>
    public class ArgumentParsingTests
    {
        /// <summary>
        /// The program name is prepended as the first element, so Parse sees a whole command line.
        /// It returns a parameters object, or null when no form fits.
        /// </summary>
        static object Parse(params string[] arguments)
        {
            var parse = typeof(Program).GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static);
            var args = new List<string> { "AllDBUpgrade.exe" };
            args.AddRange(arguments);
            return parse.Invoke(null, new object[] { args.ToArray(), log4net.LogManager.GetLogger(typeof(ArgumentParsingTests)) });
        }

        /// <summary>
        /// Properties are read by name, since the parameters type is reached only through
        /// reflection.
        /// </summary>
        static T Get<T>(object parameters, string name) => (T)parameters.GetType().GetProperty(name).GetValue(parameters);

        [Fact]
        public void Named_arguments_are_read_in_any_case_and_the_revision_from_3_4_on_is_zeroed()
        {
            // The option names appear in mixed case, for example -BravatiaBin and -skipui.
            var p = Parse("-BravatiaBin", "/opt/server/bin", "-skipui", "true", "-version", "3.4.2.7", "-connection", "Server=h;Database=d",
                "-dbtype", "MySql", "-showLogWindow", "false");

            Assert.Equal("/opt/server/bin", Get<string>(p, "BinLocation"));
            // The server config path is derived by combining the bin folder with the config file
            // name.
            Assert.Equal(Path.Combine("/opt/server/bin", "SeltaNo.exe.config"), Get<string>(p, "ServerFileConfiguration"));
            Assert.True(Get<bool>(p, "SkipUi"));
            Assert.Equal("3.4.2.7", Get<string>(p, "Version"));
            Assert.Equal("Server=h;Database=d", Get<string>(p, "ConnectionString"));
            Assert.Equal("MySql", Get<string>(p, "DatabaseType"));
            Assert.False(Get<bool>(p, "ShowLogWindows"));
            Assert.Equal(new Version(3, 4, 2, 0), Program.seltaNoVersion);

            p = Parse("-bravatiaBin", "/opt/server/bin", "-skipUi", "false", "-version", "3.1.0.30");
            Assert.False(Get<bool>(p, "SkipUi"));
            // Without -showLogWindow, ShowLogWindows defaults to true. Below 3.4, the revision 30
            // is kept.
            Assert.True(Get<bool>(p, "ShowLogWindows"));
            Assert.Equal(new Version(3, 1, 0, 30), Program.seltaNoVersion);

            Parse("-bravatiaBin", "/opt/server/bin", "-skipUi", "true", "-version", "3.5");
            // A two-field version is padded with zeros: 3.5 becomes 3.5.0.0.
            Assert.Equal(new Version(3, 5, 0, 0), Program.seltaNoVersion);
        }

        [Fact]
        public void Positional_bin_skipUi_and_version_is_the_form_from_3_1_0_26()
        {
            // "True" with a capital letter is accepted as the skipUi value.
            var p = Parse("/opt/server/bin", "True", "3.4.1.5");

            Assert.Equal("/opt/server/bin", Get<string>(p, "BinLocation"));
            Assert.True(Get<bool>(p, "SkipUi"));
            Assert.Equal("3.4.1.5", Get<string>(p, "Version"));
            Assert.Equal(new Version(3, 4, 1, 0), Program.seltaNoVersion);
        }

        [Fact]
        public void Positional_bin_and_skipUi_takes_the_version_of_SeltaNo_exe_in_bin()
        {
            string bin = Path.Combine(Path.GetTempPath(), "dbupgrade-parse-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(bin);
            try
            {
                // Any assembly stands for the server's exe here: its product version is what counts.
                File.Copy(typeof(Program).Assembly.Location, Path.Combine(bin, "SeltaNo.exe"));
                var p = Parse(bin, "false");

                Assert.False(Get<bool>(p, "SkipUi"));
                // The expected value is the informational version of the copied program assembly,
                // parsed into a Version.
                Assert.Equal(new Version(typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion),
                    Program.seltaNoVersion);
            }
            finally { Directory.Delete(bin, true); }
        }

        [Theory]
        [InlineData("-help")]
        [InlineData("-?", "x")]
        [InlineData("-bravatiaBin", "/opt/server/bin", "-skipUi", "maybe")]   // no valid skipUi: neither form fits
        [InlineData("/opt/server/bin", "true", "3.4.1.0", "extra")]
        public void Help_and_arguments_of_no_known_form_give_nothing(params string[] arguments)
        {
            // Null comes back for -help, for -? even when another argument follows, for an invalid
            // skipUi value, and for a fourth positional argument.
            Assert.Null(Parse(arguments));
        }
    }
}
