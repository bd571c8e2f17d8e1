/*
 * Talks to the update web service for the update checker and the Check for Updates dialog. The
 * service offers updates.xml, the list of application versions and scanner plug-ins, and the
 * package files it names, at UpdateServiceUrl; installed.xml in UpdateFolder lists, in the same
 * form, what is installed. Checks, downloads and installs run on thread-pool threads and report
 * through NGEvents; CancelUpdateProcess stops the work in progress at its next step, after which
 * it reports nothing more.
 */
using NGSolutionGlobals;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace NGApplicationManager
{
    public class ApplicationManager
    {
        private const string UPDATES_FILE = "updates.xml";
        private const string INSTALLED_FILE = "installed.xml";
        private const string REPORT_FILE = "ActivityReport.txt";
        private const string DOWNLOAD_FOLDER = "Downloads";
        private const string APPLICATION_FOLDER = "Application";
        private const string PLUGIN_FOLDER = "PlugIns";

        private static readonly ApplicationManager manager = new ApplicationManager();

        /// <summary>
        /// The update service's base address, from the host program's appSettings.
        /// </summary>
        public string UpdateServiceUrl = ConfigurationManager.AppSettings["UpdateServiceUrl"];
        /// <summary>
        /// Holds installed.xml, the downloads, the installed packages and the activity report.
        /// </summary>
        public string UpdateFolder = ConfigurationManager.AppSettings["UpdateFolder"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NGCheckForUpdates");

        /// <summary>
        /// Counts the cancels; work started before the latest one stops at its next step.
        /// </summary>
        private int cancelCount;

        public static ApplicationManager GetManager()
        {
            return manager;
        }

        public bool InitAppUpdateService()
        {
            Uri address;
            return Uri.TryCreate(this.UpdateServiceUrl, UriKind.Absolute, out address);
        }

        public void CheckForAllUpdatesAsync()
        {
            this.CheckAsync(true, plugIn => true);
        }

        public void CheckForNewAndUpdatedPlugInsAsync()
        {
            this.CheckAsync(false, plugIn => true);
        }

        public void CheckPlugInsUpdatesForScnModelAsync(string model)
        {
            this.CheckAsync(false, plugIn => plugIn.Models.Contains(model));
        }

        /// <summary>
        /// The model "*" stands for any model.
        /// </summary>
        public void CheckPlugInsUpdatesForScnFirmwareAsync(string model, string firmware)
        {
            this.CheckAsync(false, plugIn => (model == "*" || plugIn.Models.Contains(model)) && plugIn.Firmware == firmware);
        }

        /// <summary>
        /// The sizes of the three lists together fit in the free space of UpdateFolder's drive.
        /// </summary>
        public bool IsDiskSpaceAvailableForUpdates(WebUpdates webUpdates)
        {
            long size = webUpdates.ApplicationUpdates.Sum(update => update.Size)
                + webUpdates.PluginUpdates.Sum(plugIn => plugIn.Size)
                + webUpdates.NewPlugins.Sum(plugIn => plugIn.Size);
            string folder = Path.GetFullPath(this.UpdateFolder);
            DriveInfo drive = DriveInfo.GetDrives()
                .Where(d => folder.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => d.RootDirectory.FullName.Length)
                .Last();
            return size <= drive.AvailableFreeSpace;
        }

        public void DownloadAppUpdatesAsync(List<UpdatePackage> updates)
        {
            this.DownloadAsync(updates);
        }

        public void DownloadPlugInsAsync(List<ScannerPlugInVersion> plugIns)
        {
            this.DownloadAsync(plugIns);
        }

        public void InstallAppUpdatesAsync(List<UpdatePackage> updates)
        {
            this.InstallAsync(updates, GlobalEnumerations.WebUpdateFileTypes.UpdateApp, APPLICATION_FOLDER);
        }

        public void InstallPlugInsAsync(List<ScannerPlugInVersion> plugIns)
        {
            this.InstallAsync(plugIns, GlobalEnumerations.WebUpdateFileTypes.UpdatePlugIn, PLUGIN_FOLDER);
        }

        public void CancelUpdateProcess()
        {
            Interlocked.Increment(ref this.cancelCount);
        }

        /// <summary>
        /// Writes the application updates, updated plug-ins and new plug-ins of webUpdates to a
        /// text file in UpdateFolder and opens it with the system's viewer, where there is one.
        /// </summary>
        public void ShowCheckForUpdatesActivityReport(ref WebUpdates webUpdates)
        {
            StringBuilder report = new StringBuilder();
            report.AppendLine("Check for Updates activity report, " + DateTime.Now);
            report.AppendLine();
            report.AppendLine("Application updates:");
            foreach (UpdatePackage update in webUpdates.ApplicationUpdates)
            {
                report.AppendLine("    Application " + update.Version);
            }
            report.AppendLine("Updated plug-ins:");
            AppendPlugIns(report, webUpdates.PluginUpdates);
            report.AppendLine("New plug-ins:");
            AppendPlugIns(report, webUpdates.NewPlugins);
            Directory.CreateDirectory(this.UpdateFolder);
            string path = Path.Combine(this.UpdateFolder, REPORT_FILE);
            File.WriteAllText(path, report.ToString());
            try
            {
                Process.Start(path);
            }
            catch (Exception)
            {
            }
        }

        private static void AppendPlugIns(StringBuilder report, List<ScannerPlugInVersion> plugIns)
        {
            foreach (ScannerPlugInVersion plugIn in plugIns)
            {
                report.AppendLine("    " + plugIn.Family + "-" + plugIn.Name + " " + plugIn.Version);
            }
        }

        /// <summary>
        /// Reads what the service offers and what is installed, and raises
        /// CheckForUpdateCompleteEvent once with the wanted plug-ins sorted into new and updated.
        /// </summary>
        private void CheckAsync(bool withApplication, Func<ScannerPlugInVersion, bool> wanted)
        {
            int run = this.cancelCount;
            ThreadPool.QueueUserWorkItem(delegate
            {
                CheckForUpdatesCompleteEventArgs args = new CheckForUpdatesCompleteEventArgs();
                try
                {
                    UpdateCatalog offered;
                    using (WebResponse response = this.Request(UPDATES_FILE).GetResponse())
                    {
                        offered = UpdateCatalog.Read(response.GetResponseStream());
                    }
                    UpdateCatalog installed = UpdateCatalog.Load(Path.Combine(this.UpdateFolder, INSTALLED_FILE));
                    if (withApplication)
                    {
                        Version current = installed.Applications.Select(update => new Version(update.Version)).DefaultIfEmpty(new Version()).Max();
                        args.ApplicationUpdates.AddRange(offered.Applications.Where(update => new Version(update.Version) > current));
                    }
                    foreach (ScannerPlugInVersion plugIn in offered.PlugIns.Where(wanted))
                    {
                        ScannerPlugInVersion old = installed.PlugIns.Find(p => p.Family == plugIn.Family && p.Name == plugIn.Name);
                        if (old == null)
                        {
                            args.NewPlugins.Add(plugIn);
                        }
                        else if (new Version(plugIn.Version) > new Version(old.Version))
                        {
                            args.PluginUpdates.Add(plugIn);
                        }
                    }
                }
                catch (WebException ex)
                {
                    args = new CheckForUpdatesCompleteEventArgs();
                    args.Status = ex.Status == WebExceptionStatus.Timeout ? GlobalEnumerations.CheckForUpdatesReturnCodes.WebServiceError
                        : ex.Status == WebExceptionStatus.ProtocolError ? GlobalEnumerations.CheckForUpdatesReturnCodes.ScannerNetworkNotFound
                        : GlobalEnumerations.CheckForUpdatesReturnCodes.Error;
                }
                catch (Exception)
                {
                    // The service answered with a list that can't be read.
                    args = new CheckForUpdatesCompleteEventArgs();
                    args.Status = GlobalEnumerations.CheckForUpdatesReturnCodes.ScannerNetworkNotFound;
                }
                if (run == this.cancelCount)
                {
                    NGEvents.GetManager().RaiseCheckForUpdateComplete(args);
                }
            });
        }

        /// <summary>
        /// Fetches each package's file into the download folder, reporting progress over the whole
        /// list, then Complete, or error at the first failure.
        /// </summary>
        private void DownloadAsync(IEnumerable<UpdatePackage> packages)
        {
            int run = this.cancelCount;
            List<UpdatePackage> list = new List<UpdatePackage>(packages);
            ThreadPool.QueueUserWorkItem(delegate
            {
                WebDownloadStatusEventArgs status = new WebDownloadStatusEventArgs();
                try
                {
                    string folder = Path.Combine(this.UpdateFolder, DOWNLOAD_FOLDER);
                    Directory.CreateDirectory(folder);
                    long total = list.Sum(package => package.Size);
                    long downloaded = 0;
                    Stopwatch watch = Stopwatch.StartNew();
                    byte[] buffer = new byte[8192];
                    foreach (UpdatePackage package in list)
                    {
                        using (WebResponse response = this.Request(package.File).GetResponse())
                        using (Stream input = response.GetResponseStream())
                        using (Stream output = File.Create(Path.Combine(folder, package.File)))
                        {
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                if (run != this.cancelCount)
                                {
                                    return;
                                }
                                output.Write(buffer, 0, read);
                                downloaded += read;
                                WebDownloadProgressEventArgs progress = new WebDownloadProgressEventArgs();
                                progress.DownloadedSize = downloaded;
                                progress.TotalSize = total;
                                progress.PercentComplete = (int)(downloaded * 100 / total);
                                progress.SecondsRemaining = watch.Elapsed.TotalSeconds * (total - downloaded) / downloaded;
                                NGEvents.GetManager().RaiseWebDownloadProgress(progress);
                            }
                        }
                    }
                    status.State = GlobalEnumerations.WebDownloadStates.Complete;
                }
                catch (Exception)
                {
                    status.State = GlobalEnumerations.WebDownloadStates.error;
                }
                if (run == this.cancelCount)
                {
                    NGEvents.GetManager().RaiseWebDownload(status);
                }
            });
        }

        /// <summary>
        /// Places each downloaded package into the given folder of UpdateFolder and records its
        /// version in installed.xml, reporting progress after each one, then Complete, or Error at
        /// the first package that is missing or can't be copied.
        /// </summary>
        private void InstallAsync(IEnumerable<UpdatePackage> packages, GlobalEnumerations.WebUpdateFileTypes type, string folderName)
        {
            int run = this.cancelCount;
            List<UpdatePackage> list = new List<UpdatePackage>(packages);
            ThreadPool.QueueUserWorkItem(delegate
            {
                InstallUpdateEventArgs result = new InstallUpdateEventArgs();
                result.InstallType = type;
                try
                {
                    string folder = Path.Combine(this.UpdateFolder, folderName);
                    Directory.CreateDirectory(folder);
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (run != this.cancelCount)
                        {
                            return;
                        }
                        File.Copy(Path.Combine(this.UpdateFolder, DOWNLOAD_FOLDER, list[i].File), Path.Combine(folder, list[i].File), true);
                        this.RecordInstalled(list[i]);
                        InstallUpdatesProgressEventArgs progress = new InstallUpdatesProgressEventArgs();
                        progress.Status = GlobalEnumerations.IOReturnCodes.Success;
                        progress.PercentComplete = (i + 1) * 100 / list.Count;
                        NGEvents.GetManager().RaiseInstallUpdatesProgress(progress);
                    }
                    result.State = GlobalEnumerations.InstallStates.Complete;
                }
                catch (Exception)
                {
                    result.State = GlobalEnumerations.InstallStates.Error;
                }
                if (run == this.cancelCount)
                {
                    NGEvents.GetManager().RaiseInstallUpdate(result);
                }
            });
        }

        /// <summary>
        /// An installed application version replaces the one before; a plug-in replaces the
        /// installed one of its family and name.
        /// </summary>
        private void RecordInstalled(UpdatePackage package)
        {
            string path = Path.Combine(this.UpdateFolder, INSTALLED_FILE);
            UpdateCatalog installed = UpdateCatalog.Load(path);
            ScannerPlugInVersion plugIn = package as ScannerPlugInVersion;
            if (plugIn == null)
            {
                installed.Applications.Clear();
                installed.Applications.Add(package);
            }
            else
            {
                installed.PlugIns.RemoveAll(p => p.Family == plugIn.Family && p.Name == plugIn.Name);
                installed.PlugIns.Add(plugIn);
            }
            installed.Save(path);
        }

        private WebRequest Request(string file)
        {
            return WebRequest.Create(this.UpdateServiceUrl.TrimEnd('/') + "/" + file);
        }
    }
}
