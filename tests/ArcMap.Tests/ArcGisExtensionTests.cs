/*
 * Drives an ArcMap process started with the extension loaded, using the shared Desktop fixture,
 * and checks both the XML messages the extension posts to the agent window and how it reacts to
 * the agent's messages. Each test starts a Host with command-line options that shape the document,
 * licence or edit state. It then sends GET_CONFIGURATION or SHUTDOWN text built by the helpers at
 * the end, or closes the window. Replies are read in arrival order with Host.Next, whose read
 * position only moves forward, so a second Next for the same type returns a later message.
 * Registry values changed by one test are restored in finally blocks because every test shares the
 * fixture and its registry.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using QuadeVex.BravaTia.Shared.Enums;
using Xunit;

namespace ArcMap.Tests
{
    /// <summary>
    /// The ArcGIS extension (049 over 050) in the stand-in ArcMap, talking to the agent's ULM_AGENT window
    /// through WinAPIs, as on a user's desktop.
    /// </summary>
    public class ArcGisExtensionTests : IClassFixture<Desktop>
    {
        /// <summary>
        /// Shared by every test in the class; it holds the display, the registry folder and the
        /// list of every received message.
        /// </summary>
        private readonly Desktop _desktop;

        public ArcGisExtensionTests(Desktop desktop)
        {
            _desktop = desktop;
        }

        [Fact]
        public void Startup_FirstLicenseMessageReportsTheProductAndTheCheckedOutExtensions()
        {
            // Each option string reaches ArcMap quoted as its own argument; the two --extension
            // values come back in the message under longer names, as asserted below.
            using (Host arcmap = _desktop.Start("--product", "ArcEditor", "--extension", "SpatialAnalyst", "--extension", "Network"))
            {
                // Next returns null on timeout instead of throwing, hence the explicit null check
                // with the process output and extension log as the failure text.
                XmlDocument license = arcmap.Next(MessageTypes.LICENSE, 15000);

                Assert.True(license != null, "no LICENSE message\n" + arcmap.Output + _desktop.ExtensionLog);
                // Assert.Equal on arrays needs this exact order: the product first, then the
                // extensions in the order they were given.
                Assert.Equal(new[] { "ArcEditor", "Spatial Analyst", "Network Analyst" }, Params(license, "product"));
                Assert.Equal("ArcMap", ((XmlElement)license.SelectSingleNode("/ULM/SENDER")).GetAttribute("process_name"));
                // Exactly one idletime PARAM must be present; its value depends on activity, so it
                // is not checked here.
                Assert.Single(Params(license, "idletime"));
            }
        }

        // On Windows an absent key reads as "": the extension then starts without its log.
        [Fact]
        public void Startup_WithoutALoggerConfiguration()
        {
            // The registry is shared by the whole class, so the value must be put back in finally;
            // the restored path is the one Desktop wrote when it was built.
            _desktop.SetMachineValue(@"SOFTWARE\QuadeVex\BravaTia", "logger_config_path", "");
            try
            {
                using (Host arcmap = _desktop.Start())
                {
                    Assert.True(arcmap.Next(MessageTypes.LICENSE, 15000) != null, "no LICENSE message\n" + arcmap.Output);
                }
            }
            finally
            {
                _desktop.SetMachineValue(@"SOFTWARE\QuadeVex\BravaTia", "logger_config_path", Path.Combine(_desktop.Folder, "log4net.xml"));
            }
        }

        [Fact]
        public void GetConfiguration_ChangesTheCycleTimeAndTheRates()
        {
            using (Host arcmap = _desktop.Start())
            {
                // Rates below any counter: the application counts as busy, so no idle time is reported.
                Assert.True(arcmap.Send(Configuration(300, -1, -1)));
                // Next returns the time the Desktop stored each message, which lets the test
                // measure the gap between two LICENSE messages.
                DateTime first, second;
                XmlDocument busy = arcmap.Next(MessageTypes.LICENSE, 3000, out first);
                XmlDocument busyAgain = arcmap.Next(MessageTypes.LICENSE, 3000, out second);

                Assert.True(busy != null && busyAgain != null, "no LICENSE messages at the new cycle time\n" + _desktop.ExtensionLog);
                // The wide range allows for scheduling delay around the new cycle time of 300
                // while still catching a cycle that did not change.
                Assert.InRange((second - first).TotalMilliseconds, 100, 2000);
                Assert.Equal("0", Params(busy, "idletime").Single());
                Assert.Equal("0", Params(busyAgain, "idletime").Single());

                // High rates: nobody uses this display, so the idle time shows.
                Assert.True(arcmap.Send(Configuration(300, 100, 100)));
                // LICENSE messages sent before the new rates took effect can still report zero, so
                // up to 20 messages are read until one reports a positive idle time.
                XmlDocument idle = null;
                for (int i = 0; i < 20 && idle == null; i++)
                {
                    XmlDocument license = arcmap.Next(MessageTypes.LICENSE, 3000);
                    // Single throws if the message lacks idletime or repeats it; a missing
                    // message, null on timeout, is skipped.
                    if (license != null && double.Parse(Params(license, "idletime").Single()) > 0)
                    {
                        idle = license;
                    }
                }
                Assert.NotNull(idle);
            }
        }

        [Fact]
        public void Shutdown_SavesTheNewDirtyDocumentToTheTempFolderAndShutsArcMapDown()
        {
            // This is only a name: nothing is created here, yet GetFiles below needs the folder to
            // exist after the shutdown. The random suffix keeps tests apart.
            string projects = NewFolderName("projects");
            // --dirty marks the new document as modified, so the shutdown has something to save.
            using (Host arcmap = _desktop.Start("--layer", "Roads=" + Path.Combine(_desktop.Folder, "city.gdb"), "--dirty"))
            {
                Assert.True(arcmap.Send(Shutdown(false, projects)));

                Assert.True(arcmap.WaitForExit(15000), "ArcMap still runs\n" + _desktop.ExtensionLog);
                // Assert.Single returns the only file and fails on zero files or on several.
                string saved = Assert.Single(Directory.GetFiles(projects));
                // The saved name starts with ArcMap, the process id and a dash; for example
                // ArcMap4242- for process 4242.
                Assert.StartsWith("ArcMap" + arcmap.Id + "-", Path.GetFileName(saved));
                Assert.Contains("Roads", File.ReadAllText(saved));
                // Next first scans the messages already stored, so a message sent before the exit
                // is found without waiting.
                XmlDocument close = arcmap.Next(MessageTypes.CLOSE_VIA_EXTENSION, 5000);
                Assert.NotNull(close);
                // Backslashes in the reported path are turned into forward slashes before
                // comparing it with the path GetFiles returned.
                Assert.Equal(saved, Params(close, "docpath").Single().Replace('\\', '/'));
                Assert.Equal(ShutdownReasons.APPLICATION_CLOSING, Reason(close));
            }
        }

        /// <summary>
        /// Each case gives the override permission, the read-only flag and whether a copy in the
        /// projects folder is expected instead of an updated original.
        /// </summary>
        [Theory]
        [InlineData(true, false, false)]   // may override, writable: saved over the original
        [InlineData(false, false, true)]   // may not override: a copy in the temp folder
        [InlineData(true, true, true)]     // read-only: a copy in the temp folder
        public void Shutdown_SavesAnExistingDocumentInPlaceOrAsACopy(bool overrideExisting, bool readOnly, bool copy)
        {
            string folder = NewFolderName("documents");
            Directory.CreateDirectory(folder);
            string original = Path.Combine(folder, "City.mxd");
            // Builds and saves the original in the test process with only Roads, so the Parcels
            // layer added later shows which file received the session's changes.
            MxDocument document = new MxDocument();
            document.FocusMap.AddLayer(new FeatureLayer("Roads", Workspace.Open(Path.Combine(folder, "city.gdb"))));
            document.Save(original, true);
            if (readOnly)
            {
                File.SetAttributes(original, FileAttributes.ReadOnly);
            }
            string projects = NewFolderName("projects");

            // Opens the saved document, adds Parcels and marks it dirty, so whichever file is
            // written contains Parcels.
            using (Host arcmap = _desktop.Start("--document", original, "--layer", "Parcels=" + Path.Combine(folder, "city.gdb"), "--dirty"))
            {
                Assert.True(arcmap.Send(Shutdown(overrideExisting, projects)), arcmap.Output);

                Assert.True(arcmap.WaitForExit(15000), "ArcMap still runs\n" + _desktop.ExtensionLog);
                string copied = Path.Combine(projects, "City.mxd");
                // Exactly one file holds Parcels. The original holds it when saved in place;
                // otherwise the copy does. For example, case (false, false, true) expects the
                // original untouched and City.mxd in the projects folder.
                Assert.Equal(!copy, File.ReadAllText(original).Contains("Parcels"));
                Assert.Equal(copy, File.Exists(copied) && File.ReadAllText(copied).Contains("Parcels"));
                XmlDocument close = arcmap.Next(MessageTypes.CLOSE_VIA_EXTENSION, 5000);
                Assert.Equal(copy ? copied : original, Params(close, "docpath").Single().Replace('\\', '/'));
            }
        }

        /// <summary>
        /// Each case gives the reason ArcMap must keep running and the option that causes it. Null
        /// means no editing; instead the seat preference is set to Fixed in the registry.
        /// </summary>
        [Theory]
        [InlineData("edit session", "--edit")]
        [InlineData("edits outside the Editor in a grouped layer's workspace", "--edit-workspace")]
        [InlineData("single-use seat", null)]
        public void Shutdown_IsSkippedWhileEditingAndForASingleUseSeat(string reason, string editOption)
        {
            string projects = NewFolderName("projects");
            // Parcels (another geodatabase), then the group Transport: Elevation (raster), Roads (the layer edited, if any).
            string[] document = { "--layer", "Parcels=" + Path.Combine(_desktop.Folder, "cadastre.gdb"), "--group", "Transport",
                "--raster", "Elevation=" + _desktop.Folder, "--layer", "Roads=" + Path.Combine(_desktop.Folder, "city.gdb"), "--dirty" };
            if (editOption == null)
            {
                // Written to the shared registry and deleted in finally, so later tests see no
                // seat preference.
                _desktop.SetMachineValue(@"SOFTWARE\ESRI\License", "SEAT_PREFERENCE", "Fixed");
            }
            try
            {
                // The edit option is appended with Roads as its argument, marking that layer as
                // the one being edited.
                using (Host arcmap = _desktop.Start(editOption == null ? document : document.Concat(new[] { editOption, "Roads" }).ToArray()))
                {
                    Assert.True(arcmap.Send(Shutdown(true, projects)));

                    // ArcMap must still be running after two seconds; the reason string names the
                    // case in the failure message.
                    Assert.False(arcmap.WaitForExit(2000), reason);
                    // The projects folder must not even be created, which shows nothing was saved.
                    Assert.False(Directory.Exists(projects), reason);
                }
            }
            finally
            {
                _desktop.SetMachineValue(@"SOFTWARE\ESRI\License", "SEAT_PREFERENCE", null);
            }
        }

        [Fact]
        public void Dispose_SendsCloseViaExtension()
        {
            using (Host arcmap = _desktop.Start())
            {
                // Writes "close" to the process's standard input, as a user closing the window,
                // instead of sending a SHUTDOWN message.
                arcmap.Close();

                Assert.True(arcmap.WaitForExit(15000));
                XmlDocument close = arcmap.Next(MessageTypes.CLOSE_VIA_EXTENSION, 5000);
                Assert.True(close != null, "no CLOSE_VIA_EXTENSION message\n" + _desktop.ExtensionLog);
                // A close the agent did not request reports UNKNOWN, unlike the
                // APPLICATION_CLOSING sent after SHUTDOWN.
                Assert.Equal(ShutdownReasons.UNKNOWN, Reason(close));
                Assert.EndsWith("ArcMap.exe", Params(close, "executablepath").Single());
                // closingtime counts milliseconds since 1970 in UTC. It must fall within the last
                // minute, with one second of slack above now.
                double closingTime = double.Parse(Params(close, "closingtime").Single());
                Assert.InRange(closingTime, (DateTime.UtcNow.AddMinutes(-1) - new DateTime(1970, 1, 1)).TotalMilliseconds, (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds + 1000);
            }
        }

        private string NewFolderName(string name)
        {
            // Appends the first 8 hex digits of a new GUID, for example projects-1a2b3c4d; nothing
            // is created on disk.
            return Path.Combine(_desktop.Folder, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        }

        private static string[] Params(XmlDocument message, string type)
        {
            // Returns the inner text of every PARAM with that type attribute, in document order,
            // or an empty array if there is none.
            return message.SelectNodes("/ULM/MESSAGE/PARAM[@type='" + type + "']").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        private static ShutdownReasons Reason(XmlDocument message)
        {
            // Parsing ignores case; it throws if there is not exactly one reason PARAM or if its
            // text names no ShutdownReasons member.
            return (ShutdownReasons)Enum.Parse(typeof(ShutdownReasons), Params(message, "reason").Single(), true);
        }

        private static string Configuration(int cycleTime, int cpuRate, int ioRate)
        {
            // Builds the message the agent would send; for example Configuration(300, -1, -1)
            // gives cycletime 300, cpurate -1 and iorate -1.
            return "<ULM><MESSAGE type=\"GET_CONFIGURATION\"><PARAM type=\"cycletime\">" + cycleTime + "</PARAM><PARAM type=\"cpurate\">" + cpuRate +
                "</PARAM><PARAM type=\"iorate\">" + ioRate + "</PARAM></MESSAGE></ULM>";
        }

        private static string Shutdown(bool overrideExistingProject, string tempProjectsLocation)
        {
            // A bool concatenates as True or False; the folder path is inserted as it is.
            return "<ULM><MESSAGE type=\"SHUTDOWN\"><PARAM type=\"overrideexistingproject\">" + overrideExistingProject +
                "</PARAM><PARAM type=\"tempprojectslocation\">" + tempProjectsLocation + "</PARAM></MESSAGE></ULM>";
        }
    }
}
