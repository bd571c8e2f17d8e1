using System.Collections.Generic;

namespace NGSolutionGlobals
{
    /// <summary>
    /// What to check for and how, handed from AutoCheckForUpdates to CheckForUpdatesData together
    /// with what the check found and downloaded.
    /// </summary>
    public class CheckForUpdatesInfo
    {
        public enum CheckForUpdatesMode
        {
            AutoSilentInstall,
            Download,
            DownloadAndInstall,
        }

        public GlobalEnumerations.CheckForUpdatesType UpdateType;
        public string Model = "";
        public string Firmware;
        public ScannerPlugInVersion PluginVersion = new ScannerPlugInVersion();
        public CheckForUpdatesMode AutoInstallMode = CheckForUpdatesMode.AutoSilentInstall;
        public WebUpdates AutoDownloadWebUpdates;
        public List<ScannerPlugInVersion> AutoDownloadPendingPluginUpdates;
    }
}
