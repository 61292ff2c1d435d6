/*
 * Checks the lane directory helpers against the real vault root under the common application data
 * folder, each test instance using a lane name with its own random suffix. Each test first creates
 * the lane structure. It then writes configuration, installs adapter bytes or drops files, and
 * asserts on paths and contents read back through the same helper class. Dispose removes the lane
 * folder after every test, and the redirect test also deletes the redirect file it writes, in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using Ixdara.Vault.Common;
using Ixdara.Vault.Common.Internal;
using Xunit;

namespace Ixdara.Vault.POSInterface.Tests
{
    public class LaneServicesTests : IDisposable
    {
        private const string POS = "POS1";
        /// <summary>
        /// Eight hex characters of a new GUID give each test instance its own lane folder, so tests
        /// do not see each other's files.
        /// </summary>
        private readonly string lane_ = "TEST-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string vaultRoot_ = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Vault");

        /// <summary>
        /// xUnit calls Dispose after each test on its own instance; the existence check covers
        /// tests that never created the lane folder.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(Path.Combine(vaultRoot_, lane_)))
            {
                Directory.Delete(Path.Combine(vaultRoot_, lane_), true);
            }
        }

        [Fact]
        public void ConfigurationsAreWrittenAndReadBack()
        {
            SessionConfiguration config = new SessionConfiguration();
            config.SetPINPadAddress("127.0.0.1:4000");
            config.SetWindowPOS(10, 20);
            config.SetWindowSize(true);
            // Timeouts are stored as whole milliseconds: five seconds shows up as "5000" under
            // Acknowledgement.FailureTimeout below.
            config.SetAcknowledgements(true, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5));
            config.SetSerialPrinter("COM1", 9600, Parity.None, 8, StopBits.One, true, null);
            // The printer assertions below are made after this second call, which passes a
            // control-code object instead of null.
            config.SetSerialPrinter("COM2", 9600, Parity.None, 8, StopBits.One, true, new VaultPrinterControlCodes());
            SessionConfiguration windowsPrinter = new SessionConfiguration();
            // A null printer name is stored as an empty string, as the Printer.PrinterName
            // assertion shows.
            windowsPrinter.SetWindowsPrinter(null, 3, 4);
            LaneServices.CreateLaneDirectoryStructure(lane_);

            // Dynamic and static configuration are written separately, and each is read back and
            // compared item by item against the object that was written.
            LaneServices.WriteDynamicConfiguration(config, lane_, POS);
            LaneServices.WriteStaticConfiguration(windowsPrinter, lane_, POS);

            Assert.True(LaneServices.HasDynamicConfiguration(lane_, POS));
            Assert.Equal(config.Items, LaneServices.ReadDynamicConfiguration(lane_, POS).Items);
            Assert.Equal(windowsPrinter.Items, LaneServices.ReadStaticConfiguration(lane_, POS).Items);
            Assert.Equal("1B64041D5600", config.Items["Printer.EndPrintJobCommand"]);
            Assert.Equal("RequestToSend", config.Items["Printer.Handshaking"]);
            Assert.Equal("5000", config.Items["Acknowledgement.FailureTimeout"]);
            Assert.Equal("", windowsPrinter.Items["Printer.PrinterName"]);
            // After clearing, the Has checks return false for both kinds; only the dynamic one is
            // checked before clearing.
            LaneServices.ClearDynamicConfiguration(lane_, POS);
            LaneServices.ClearStaticConfiguration(lane_, POS);
            Assert.False(LaneServices.HasDynamicConfiguration(lane_, POS));
            Assert.False(LaneServices.HasStaticConfiguration(lane_, POS));
        }

        [Fact]
        public void TheLatestInstalledAdapterIsFound()
        {
            LaneServices.CreateLaneDirectoryStructure(lane_);
            // With nothing installed, asking for the latest adapter throws FileNotFoundException
            // rather than returning null.
            Assert.Throws<FileNotFoundException>(() => LaneServices.GetLatestAdapterPath(lane_));

            // Each install goes into a Versions folder named from its timestamp as
            // yyyyMMdd-HHmmss; the test expects the later timestamp's folder and bytes back as the
            // latest.
            LaneServices.InstallAdapter(lane_, new byte[] { 1 }, new DateTime(2015, 2, 18));
            LaneServices.InstallAdapter(lane_, new byte[] { 2 }, new DateTime(2016, 3, 4, 5, 6, 7));

            string path = LaneServices.GetLatestAdapterPath(lane_);
            Assert.Equal(Path.Combine(vaultRoot_, lane_, "Adapter", "Versions", "20160304-050607", "Zalledex.Vault.Adapter.exe"), path);
            Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(path));
            Assert.Equal(new DateTime(2016, 3, 4, 5, 6, 7), LaneServices.GetLatestAdapterTimestamp(lane_));
            // Creating the structure also makes Configuration, Data and Logs folders under the
            // lane root.
            foreach (string folder in new[] { "Configuration", "Data", "Logs" })
            {
                Assert.True(Directory.Exists(Path.Combine(vaultRoot_, lane_, folder)));
            }
            // Contains rather than equality, because other lanes may already exist under the
            // shared root.
            Assert.Contains(lane_, LaneServices.GetAllLaneIDs());
        }

        [Fact]
        public void BothVersionsOfConfigurationAndJournalFilesAreDeleted()
        {
            LaneServices.CreateLaneDirectoryStructure(lane_);
            List<string> files = new List<string>();
            // Each POS has a First and a Latest file name for both configuration and journal; all
            // four are created so the deletion of both versions can be checked.
            foreach (DataFileVersion version in new[] { DataFileVersion.First, DataFileVersion.Latest })
            {
                files.Add(Path.Combine(LaneServices.GetLaneConfigDirectory(lane_), LaneServices.GetLaneConfigName(POS, version) + ".dat"));
                files.Add(Path.Combine(LaneServices.GetLaneDataDirectory(lane_), LaneServices.GetLaneJournalName(POS, version) + ".dat"));
            }
            // A journal for a second POS in the same lane must survive, which shows that deletion
            // is limited to the POS given.
            string otherPOS = Path.Combine(LaneServices.GetLaneDataDirectory(lane_), LaneServices.GetLaneJournalName("POS2") + ".dat");
            foreach (string file in files)
            {
                File.WriteAllText(file, "data");
            }
            File.WriteAllText(otherPOS, "data");

            LaneServices.DeleteConfiguration(lane_, POS);
            LaneServices.DeleteJournal(lane_, POS);

            Assert.All(files, file => Assert.False(File.Exists(file)));
            Assert.True(File.Exists(otherPOS));
        }

        [Fact]
        public void TheRedirectFileMovesTheRoot()
        {
            string redirected = Path.Combine(Path.GetTempPath(), "vault-" + lane_);
            // A redirect.xml in the root, whose element holds another path, moves the lane folders
            // there; adapters are still expected under the original root's Temp folder.
            string redirectFile = Path.Combine(vaultRoot_, "redirect.xml");
            Directory.CreateDirectory(vaultRoot_);
            File.WriteAllText(redirectFile, "<redirect>" + redirected + "</redirect>");
            try
            {
                LaneServices.CreateLaneDirectoryStructure(lane_);
                LaneServices.InstallAdapter(lane_, new byte[] { 3 }, new DateTime(2015, 2, 18));

                Assert.Equal(Path.Combine(redirected, lane_), LaneServices.GetLaneRoot(lane_));
                // Equality works here because the redirected root is a fresh temp folder holding
                // only this lane.
                Assert.Equal(new List<string> { lane_ }, LaneServices.GetAllLaneIDs());
                Assert.Equal(Path.Combine(vaultRoot_, lane_, "Temp", "Adapter", "Versions", "20150218-000000", "Zalledex.Vault.Adapter.exe"),
                    LaneServices.GetLatestAdapterPath(lane_));
                LaneServices.DeleteAllLanes();
                Assert.False(Directory.Exists(redirected));
            }
            finally
            {
                // The redirect file is removed even when an assertion fails, since it would
                // otherwise move the root for later tests.
                File.Delete(redirectFile);
            }
        }
    }
}
