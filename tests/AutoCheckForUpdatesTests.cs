using NGApplicationManager;
using NGSolutionGlobals;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace NGCheckForUpdates.Tests
{
    public class AutoCheckForUpdatesTests
    {
        /// <summary>
        /// Runs one check synchronously: it hooks the completion event, starts the check, blocks
        /// for up to ten seconds and returns the first report, or null if none came in time. A
        /// checker passed in is reused, so state carried between checks can be observed.
        /// </summary>
        private static AutoUpdateCheckEventArgs Check(CheckForUpdatesInfo info, AutoCheckForUpdates checker = null)
        {
            checker = checker ?? new AutoCheckForUpdates();
            AutoUpdateCheckEventArgs result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // Overwrites whatever mode the caller set, so every check through this helper uses
            // Download mode.
            info.AutoInstallMode = CheckForUpdatesInfo.CheckForUpdatesMode.Download;
            checker.UpdateInfo = info;
            AutoCheckForUpdates.AutoUpdateCheckCompleteEventHandler handler = (sender, e) => { result = e; done.Set(); };
            checker.AutoUpdateCheckCompleteEvent += handler;
            checker.StartAutoCheckForUpdates();
            done.WaitOne(10000);
            // Unhooking keeps a reused checker from writing into this call's result on a later
            // check.
            checker.AutoUpdateCheckCompleteEvent -= handler;
            return result;
        }

        private static string[] NewPlugInNames(CheckForUpdatesInfo info)
        {
            // Names keep the order in which the checker listed the new plug-ins, and the
            // assertions compare that order exactly.
            return info.AutoDownloadWebUpdates.NewPlugins.Select(p => p.Name).ToArray();
        }

        [Fact]
        public void FullCheckCountsUpdatesAndPendingPlugInSize()
        {
            // The installed list holds the application at 1.0 and Simplex at 1.0. Simplex 1.1 is
            // therefore one updated plug-in, while Duplex and Film are two new ones. The expected
            // pending size is 300 + 500 + 100 = 900; the 50-byte application package is not
            // counted in it.
            new Catalogue()
                .Application("2.0", 50)
                .PlugIn("DocScan", "Simplex", "1.1", "3.1", 300, "DS-100")
                .PlugIn("DocScan", "Duplex", "1.0", "3.1", 500, "DS-200")
                .PlugIn("PhotoScan", "Film", "1.0", "1.0", 100, "PS-10")
                .Installed("<Application Version='1.0'/><PlugIn Family='DocScan' Name='Simplex' Version='1.0'/>");
            CheckForUpdatesInfo info = new CheckForUpdatesInfo();
            info.UpdateType = GlobalEnumerations.CheckForUpdatesType.CheckForUpdatesAll;

            AutoUpdateCheckEventArgs result = Check(info);

            Assert.Equal(GlobalEnumerations.AutoUpdateState.UpdatesAvailable, result.UpdateState);
            Assert.Equal(1, result.UpdatedPluginCount);
            Assert.Equal(2, result.NewPluginCount);
            Assert.Equal(900, result.PendingPlugInDownloadSize);
            Assert.True(result.UtilityUpdateFound);
            Assert.Equal("2.0", info.AutoDownloadWebUpdates.ApplicationUpdates.Single().Version);
        }

        [Fact]
        public void ModelAndFirmwareChecksGiveOnlyMatchingPlugIns()
        {
            // Simplex serves both DS-100 and DS-200 at firmware 3.1, Duplex serves only DS-200 at
            // 3.2, and Flatbed serves only PS-20 at 3.1, so each filter below picks a different
            // subset.
            new Catalogue()
                .Application("2.0", 50)
                .PlugIn("DocScan", "Simplex", "1.0", "3.1", 10, "DS-100", "DS-200")
                .PlugIn("DocScan", "Duplex", "1.0", "3.2", 10, "DS-200")
                .PlugIn("PhotoScan", "Flatbed", "1.0", "3.1", 10, "PS-20");

            CheckForUpdatesInfo model = new CheckForUpdatesInfo();
            model.UpdateType = GlobalEnumerations.CheckForUpdatesType.CheckForUpdatesModel;
            // A model check matches against PluginVersion.Models and is expected to list no
            // application updates.
            model.PluginVersion.Models.Add("DS-100");
            Assert.Equal(GlobalEnumerations.AutoUpdateState.UpdatesAvailable, Check(model).UpdateState);
            Assert.Equal(new[] { "Simplex" }, NewPlugInNames(model));
            Assert.Empty(model.AutoDownloadWebUpdates.ApplicationUpdates);

            CheckForUpdatesInfo modelFirmware = new CheckForUpdatesInfo();
            modelFirmware.UpdateType = GlobalEnumerations.CheckForUpdatesType.CheckForUpdatesModelFirmware;
            // DS-200 alone would match Simplex and Duplex; firmware 3.2 leaves only Duplex.
            modelFirmware.PluginVersion.Models.Add("DS-200");
            modelFirmware.PluginVersion.Firmware = "3.2";
            Check(modelFirmware);
            Assert.Equal(new[] { "Duplex" }, NewPlugInNames(modelFirmware));

            CheckForUpdatesInfo firmware = new CheckForUpdatesInfo();
            firmware.UpdateType = GlobalEnumerations.CheckForUpdatesType.CheckForUpdatesFirmware;
            // A firmware-only check ignores models: Simplex and Flatbed share 3.1 and come back in
            // catalogue order, and Duplex at 3.2 is left out.
            firmware.Firmware = "3.1";
            Assert.Equal(2, Check(firmware).NewPluginCount);
            Assert.Equal(new[] { "Simplex", "Flatbed" }, NewPlugInNames(firmware));
        }

        [Fact]
        public void ModelCheckWithNoMatchingPlugInReportsNoNewPluginsFoundAtOnce()
        {
            new Catalogue().PlugIn("DocScan", "Simplex", "1.0", "3.1", 10, "DS-100");
            CheckForUpdatesInfo info = new CheckForUpdatesInfo();
            info.UpdateType = GlobalEnumerations.CheckForUpdatesType.CheckForUpdatesModel;
            info.Model = "XX-1";
            info.PluginVersion.Models.Add("XX-1");

            // No plug-in lists XX-1, so the expected state is NoNewPluginsFound rather than
            // NoUpdatesFound.
            Assert.Equal(GlobalEnumerations.AutoUpdateState.NoNewPluginsFound, Check(info).UpdateState);
        }

        [Fact]
        public void NothingNewGivesNoUpdatesFound()
        {
            Catalogue catalogue = new Catalogue().Application("2.0", 50).PlugIn("DocScan", "Simplex", "1.1", "3.1", 10, "DS-100");
            // Installed versions equal the listed ones, so a check with the default type is
            // expected to find nothing.
            catalogue.Installed("<Application Version='2.0'/><PlugIn Family='DocScan' Name='Simplex' Version='1.1'/>");
            CheckForUpdatesInfo info = new CheckForUpdatesInfo();

            Assert.Equal(GlobalEnumerations.AutoUpdateState.NoUpdatesFound, Check(info).UpdateState);
        }

        [Fact]
        public void AppUpdateFoundNotifiesWhenFoundAndWhenResetByTheNextCheck()
        {
            // No installed.xml exists yet, so the listed application 2.0 counts as an update on
            // the first check.
            Catalogue catalogue = new Catalogue().Application("2.0", 50);
            AutoCheckForUpdates checker = new AutoCheckForUpdates();
            List<bool> seen = new List<bool>();
            checker.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "AppUpdateFound")
                {
                    seen.Add(checker.AppUpdateFound);
                }
            };

            Check(new CheckForUpdatesInfo(), checker);
            catalogue.Installed("<Application Version='2.0'/>");
            Check(new CheckForUpdatesInfo(), checker);

            // The first check is expected to reset the flag to false and then set it true. The
            // second check resets it again and, with 2.0 now installed, never sets it back.
            Assert.Equal(new[] { false, true, false }, seen);
        }

        [Fact]
        public void UpdatesLargerThanTheFreeSpaceGiveDiskSpaceNotAvailble()
        {
            Catalogue catalogue = new Catalogue().PlugIn("DocScan", "Simplex", "1.0", "3.1", 100, "DS-100");
            string updates = Path.Combine(catalogue.Service, "updates.xml");
            // Only the size written in the list changes; the package on disk stays 100 bytes.
            // long.MaxValue / 2 is 4611686018427387903 bytes, far beyond the free space of any
            // disk.
            File.WriteAllText(updates, File.ReadAllText(updates).Replace("Size='100'", "Size='" + long.MaxValue / 2 + "'"));

            Assert.Equal(GlobalEnumerations.AutoUpdateState.DiskSpaceNotAvailble, Check(new CheckForUpdatesInfo()).UpdateState);
        }

        [Fact]
        public void UnreadableListOrClosedPortGivesConnectionError()
        {
            Catalogue catalogue = new Catalogue();
            // Overwriting the list after the constructor leaves text that is not XML.
            File.WriteAllText(Path.Combine(catalogue.Service, "updates.xml"), "not a list");
            Assert.Equal(GlobalEnumerations.AutoUpdateState.ConnectionError, Check(new CheckForUpdatesInfo()).UpdateState);

            // Binding to port 0 lets the system pick a free port. Stopping the listener right away
            // leaves a port that nothing is expected to accept connections on.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ApplicationManager.GetManager().UpdateServiceUrl = "http://127.0.0.1:" + port + "/";

            Assert.Equal(GlobalEnumerations.AutoUpdateState.ConnectionError, Check(new CheckForUpdatesInfo()).UpdateState);
        }

        [Fact]
        public void ServiceThatCannotStartGivesCheckForUpdatesError()
        {
            // The catalogue is built here only to set the update folder; the service address is
            // then replaced by a bare string with no scheme.
            new Catalogue();
            ApplicationManager.GetManager().UpdateServiceUrl = "updates";
            AutoCheckForUpdates checker = new AutoCheckForUpdates();
            checker.UpdateInfo = new CheckForUpdatesInfo();
            AutoUpdateCompleteEventArgs result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // A check that cannot start is expected to report through AutoUpdateCompleteEvent
            // rather than AutoUpdateCheckCompleteEvent, so this test hooks that event directly
            // instead of using Check.
            checker.AutoUpdateCompleteEvent += (sender, e) => { result = e; done.Set(); };

            checker.StartAutoCheckForUpdates();

            // Asserting on the wait makes a missing report fail here instead of as a null
            // dereference below.
            Assert.True(done.WaitOne(10000));
            Assert.Equal(GlobalEnumerations.AutoUpdateState.CheckForUpdatesError, result.UpdateState);
        }
    }
}
