/*
 * Drives the shared ApplicationManager through checks, downloads and installs against a test
 * Catalogue, then asserts on the NGEvents reports that each operation raises. Each test builds a
 * new Catalogue of offered packages. The helpers CheckAll, Download and Install start an operation
 * and return the event arguments of its final report. Because the manager and NGEvents are
 * singletons, every handler is detached after its wait, so one test's handlers never see another
 * test's reports.
 */
using NGApplicationManager;
using NGSolutionGlobals;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace NGCheckForUpdates.Tests
{
    public class ApplicationManagerTests
    {
        private static ApplicationManager Manager
        {
            get { return ApplicationManager.GetManager(); }
        }

        private static NGEvents Events
        {
            get { return NGEvents.GetManager(); }
        }

        private static CheckForUpdatesCompleteEventArgs CheckAll()
        {
            // The check reports only through CheckForUpdateCompleteEvent, so Await is given a way
            // to attach and detach its handler as well as the action that starts the check.
            return Catalogue.Await<CheckForUpdatesCompleteEventArgs>(h => Events.CheckForUpdateCompleteEvent += h, h => Events.CheckForUpdateCompleteEvent -= h, Manager.CheckForAllUpdatesAsync);
        }

        /// <summary>
        /// Download progress is raised on the same pool thread as the final status and before it,
        /// so percents already holds every PercentComplete, in order, by the time Await returns.
        /// </summary>
        private static GlobalEnumerations.WebDownloadStates Download(Action start, List<int> percents)
        {
            EventHandler<WebDownloadProgressEventArgs> progress = (sender, e) => percents.Add(e.PercentComplete);
            Events.WebDownloadProgressEvent += progress;
            WebDownloadStatusEventArgs result = Catalogue.Await<WebDownloadStatusEventArgs>(h => Events.WebDownloadEvent += h, h => Events.WebDownloadEvent -= h, start);
            Events.WebDownloadProgressEvent -= progress;
            return result.State;
        }

        private static InstallUpdateEventArgs Install(Action start)
        {
            return Catalogue.Await<InstallUpdateEventArgs>(h => Events.InstallUpdateEvent += h, h => Events.InstallUpdateEvent -= h, start);
        }

        /// <summary>
        /// The two packages total 50000 bytes. One read fills at most 8192 bytes, so the first
        /// report is at most 8192*100/50000 = 16 percent, and the last read brings the total to
        /// 100.
        /// </summary>
        [Fact]
        public void DownloadReportsProgressToCompleteAndStopsAtAMissingFile()
        {
            Catalogue catalogue = new Catalogue()
                .PlugIn("DocScan", "Simplex", "1.0", "3.1", 20000, "DS-100")
                .PlugIn("DocScan", "Duplex", "1.0", "3.2", 30000, "DS-200");
            List<ScannerPlugInVersion> plugIns = CheckAll().NewPlugins;
            List<int> percents = new List<int>();

            Assert.Equal(GlobalEnumerations.WebDownloadStates.Complete, Download(() => Manager.DownloadPlugInsAsync(plugIns), percents));
            Assert.Equal(100, percents[percents.Count - 1]);
            Assert.True(percents[0] < 100);
            Assert.Equal(20000, new FileInfo(Path.Combine(catalogue.UpdateFolder, "Downloads", "DocScan-Simplex-1.0.pkg")).Length);
            Assert.Equal(30000, new FileInfo(Path.Combine(catalogue.UpdateFolder, "Downloads", "DocScan-Duplex-1.0.pkg")).Length);

            // With the second package gone from the service, its request fails and DownloadAsync
            // reports error. The same percents list keeps growing, but nothing checks it after
            // this.
            File.Delete(Path.Combine(catalogue.Service, "DocScan-Duplex-1.0.pkg"));
            Assert.Equal(GlobalEnumerations.WebDownloadStates.error, Download(() => Manager.DownloadPlugInsAsync(plugIns), percents));
        }

        /// <summary>
        /// Each install holds one package, so each raises exactly one progress report of
        /// (0+1)*100/1 = 100, giving {100, 100}.
        /// </summary>
        [Fact]
        public void InstalledUpdatesAreNoLongerOffered()
        {
            new Catalogue().Application("2.0", 50).PlugIn("DocScan", "Simplex", "1.1", "3.1", 10, "DS-100");
            CheckForUpdatesCompleteEventArgs found = CheckAll();
            Download(() => Manager.DownloadAppUpdatesAsync(found.ApplicationUpdates), new List<int>());
            Download(() => Manager.DownloadPlugInsAsync(found.NewPlugins), new List<int>());
            List<int> percents = new List<int>();
            EventHandler<InstallUpdatesProgressEventArgs> progress = (sender, e) => percents.Add(e.PercentComplete);
            Events.InstallUpdatesProgressEvent += progress;

            InstallUpdateEventArgs app = Install(() => Manager.InstallAppUpdatesAsync(found.ApplicationUpdates));
            InstallUpdateEventArgs plugIns = Install(() => Manager.InstallPlugInsAsync(found.NewPlugins));
            Events.InstallUpdatesProgressEvent -= progress;

            Assert.Equal(GlobalEnumerations.InstallStates.Complete, app.State);
            Assert.Equal(GlobalEnumerations.WebUpdateFileTypes.UpdateApp, app.InstallType);
            Assert.Equal(GlobalEnumerations.InstallStates.Complete, plugIns.State);
            Assert.Equal(GlobalEnumerations.WebUpdateFileTypes.UpdatePlugIn, plugIns.InstallType);
            Assert.Equal(new[] { 100, 100 }, percents);
            // The installs recorded application 2.0 and Simplex 1.1 in installed.xml. The offered
            // versions are therefore no higher than the installed ones, and the plug-in is found
            // by family and name, so it counts as neither new nor updated.
            CheckForUpdatesCompleteEventArgs again = CheckAll();
            Assert.Empty(again.ApplicationUpdates);
            Assert.Empty(again.NewPlugins);
            Assert.Empty(again.PluginUpdates);
        }

        /// <summary>
        /// Nothing was downloaded, so File.Copy throws and the install reports Error. InstallType
        /// is set before the try, so it still reads UpdatePlugIn. The empty list skips the loop and
        /// reports Complete.
        /// </summary>
        [Fact]
        public void InstallOfAPackageNeverDownloadedFailsAndAnEmptyListCompletes()
        {
            new Catalogue().PlugIn("DocScan", "Simplex", "1.1", "3.1", 10, "DS-100");
            CheckForUpdatesCompleteEventArgs found = CheckAll();

            InstallUpdateEventArgs failed = Install(() => Manager.InstallPlugInsAsync(found.NewPlugins));
            InstallUpdateEventArgs empty = Install(() => Manager.InstallAppUpdatesAsync(found.ApplicationUpdates));

            Assert.Equal(GlobalEnumerations.InstallStates.Error, failed.State);
            Assert.Equal(GlobalEnumerations.WebUpdateFileTypes.UpdatePlugIn, failed.InstallType);
            Assert.Equal(GlobalEnumerations.InstallStates.Complete, empty.State);
            Assert.Equal(GlobalEnumerations.WebUpdateFileTypes.UpdateApp, empty.InstallType);
        }

        /// <summary>
        /// The root element is not Updates, so deserializing throws, and the general catch maps
        /// that to ScannerNetworkNotFound.
        /// </summary>
        [Fact]
        public void UnreadableListGivesScannerNetworkNotFound()
        {
            Catalogue catalogue = new Catalogue();
            File.WriteAllText(Path.Combine(catalogue.Service, "updates.xml"), "<html>Service unavailable</html>");

            Assert.Equal(GlobalEnumerations.CheckForUpdatesReturnCodes.ScannerNetworkNotFound, CheckAll().Status);
        }

        /// <summary>
        /// Simplex is installed at 1.0 and offered at 1.1, so it is an update. PhotoScan is not
        /// installed, so it is new. The report starts with the current time, hence Contains, and
        /// AppendLine writes Environment.NewLine, hence the Replace.
        /// </summary>
        [Fact]
        public void ActivityReportListsEachUpdateWithItsVersion()
        {
            Catalogue catalogue = new Catalogue()
                .Application("2.0", 50)
                .PlugIn("DocScan", "Simplex", "1.1", "3.1", 10, "DS-100")
                .PlugIn("PhotoScan", "Film", "1.0", "1.0", 10, "PS-10");
            catalogue.Installed("<PlugIn Family='DocScan' Name='Simplex' Version='1.0'/>");
            CheckForUpdatesCompleteEventArgs found = CheckAll();
            WebUpdates webUpdates = new WebUpdates();
            webUpdates.ApplicationUpdates.AddRange(found.ApplicationUpdates);
            webUpdates.PluginUpdates.AddRange(found.PluginUpdates);
            webUpdates.NewPlugins.AddRange(found.NewPlugins);

            Manager.ShowCheckForUpdatesActivityReport(ref webUpdates);

            string report = File.ReadAllText(Path.Combine(catalogue.UpdateFolder, "ActivityReport.txt"));
            Assert.Contains("Application updates:\n    Application 2.0\nUpdated plug-ins:\n    DocScan-Simplex 1.1\nNew plug-ins:\n    PhotoScan-Film 1.0\n", report.Replace("\r\n", "\n"));
        }

        /// <summary>
        /// The listener takes port 0, so the system picks a free port. It never answers, so the
        /// check is still waiting when the cancel arrives 500 ms later. Stopping the listener
        /// closes that port. However the request then ends, the worker's run no longer equals
        /// cancelCount, so no report is raised. The wait is bounded by 3000, and a null result
        /// means no report arrived.
        /// </summary>
        [Fact]
        public void CanceledCheckReportsNothing()
        {
            new Catalogue();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Manager.UpdateServiceUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";

            CheckForUpdatesCompleteEventArgs result = Catalogue.Await<CheckForUpdatesCompleteEventArgs>(h => Events.CheckForUpdateCompleteEvent += h, h => Events.CheckForUpdateCompleteEvent -= h, () =>
            {
                Manager.CheckForAllUpdatesAsync();
                Thread.Sleep(500);
                Manager.CancelUpdateProcess();
                listener.Stop();
            }, 3000);

            Assert.Null(result);
        }
    }
}
