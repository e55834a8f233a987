extern alias tool;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using BravaTia.Shared.Public;
using Xunit;
using ConfigurationForm = tool::BravaTia.Server.ConfigurationForm;
using ToolServer = tool::BravaTia.Server.VO.LicenseServerConfiguration;

namespace ConfigTool.Tests
{
    /// <summary>
    /// An Xvfb display of the tests' own, set as DISPLAY before Windows Forms first starts in this process: Apply's
    /// checks answer with message boxes.
    /// </summary>
    public sealed class OwnDisplay : IDisposable
    {
        readonly Process _xvfb;

        public OwnDisplay()
        {
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24 -nolisten tcp")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            _xvfb.ErrorDataReceived += (s, e) => { };
            _xvfb.BeginErrorReadLine();
            Environment.SetEnvironmentVariable("DISPLAY", TestDisplay.WaitUntilOpen(":" + _xvfb.StandardOutput.ReadLine().Trim()));
            // No message loop runs on the test threads: forms must not put their synchronization context there (an
            // await would then wait for that loop).
            WindowsFormsSynchronizationContext.AutoInstall = false;
        }

        public void Dispose()
        {
            try { _xvfb.Kill(); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>One display for all classes that show forms: Windows Forms keeps the first display of the process.</summary>
    [CollectionDefinition("display")]
    public class DisplayCollection : ICollectionFixture<OwnDisplay> { }

    /// <summary>The checks Apply runs on the licence servers before it sends SaveConfig (ValidateConfigServerList).</summary>
    [Collection("display")]
    public class ApplyChecksTests
    {
        /// <summary>
        /// Runs the form's check on the list and answers every message box it shows; returns whether Apply may send,
        /// and the text of the box.
        /// </summary>
        static (bool, string) Check(params ToolServer[] servers)
        {
            // The check reads only the list, so the form is not built (that needs a server reply and plug-ins).
            var form = (ConfigurationForm)FormatterServices.GetUninitializedObject(typeof(ConfigurationForm));
            GC.SuppressFinalize(form);
            var shown = new List<string>();
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    shown.Add(string.Join("|", box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                        .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box))));
                    box.Close();
                }
            };
            timer.Start();
            try
            {
                var ok = (bool)typeof(ConfigurationForm).GetMethod("ValidateConfigServerList", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { servers.ToList() });
                return (ok, string.Join("\n", shown));
            }
            finally
            {
                timer.Dispose();
            }
        }

        static ToolServer Server(string description, string type, params (string host, int port)[] hosts) => new ToolServer
        {
            ID = -1, Description = description, LicenseManagerType = type, Enabled = '1', IsTriad = '0', IsModified = true,
            LMHosts = hosts.Select(h => new LMHostBase { Hostname = h.host, Port = h.port }).ToList()
        };

        [Fact]
        public void Distinct_servers_pass()
        {
            var (ok, shown) = Check(Server("main", "FLEXlm", ("lic1", 27000)), Server("backup", "FLEXlm", ("lic1", 27001)));

            Assert.True(ok);
            Assert.Equal("", shown);
        }

        [Fact]
        public void Same_host_and_port_on_two_servers_is_refused()
        {
            var (ok, shown) = Check(Server("main", "FLEXlm", ("lic1", 27000)), Server("backup", "RLM", ("lic1", 27000)));

            Assert.False(ok);
            Assert.Contains("Duplicate hostname and port", shown);
            Assert.Contains("27000@lic1", shown);
        }

        [Fact]
        public void Description_must_be_unique_and_hosts_given()
        {
            var (ok, shown) = Check(Server("main", "FLEXlm", ("lic1", 27000)), Server("main", "FLEXlm", ("lic2", 27000)));
            Assert.False(ok);
            Assert.Contains("Server Description must be unique.", shown);

            (ok, shown) = Check(Server("main", "FLEXlm"));
            Assert.False(ok);
            Assert.Contains("must have hostname and port definition", shown);
        }

        [Fact]
        public void Only_one_App_Manager_even_when_unchanged()
        {
            var first = Server("apps", "BravaTia App Manager", ("h1", 1));
            first.IsModified = false;

            var (ok, shown) = Check(first, Server("apps2", "BravaTia App Manager", ("h2", 2)));

            Assert.False(ok);
            Assert.Contains("Only one Applications Manager Server", shown);
        }
    }
}
