namespace NGSolutionGlobals
{
    /// <summary>
    /// The enumerations shared by the update checker, the Check for Updates dialog and the
    /// application manager. Where AutoCheckForUpdates and CheckForUpdatesData name the same value
    /// differently, the second name is an alias of the first.
    /// </summary>
    public class GlobalEnumerations
    {
        public enum AutoUpdateState
        {
            CheckForAutoUpdatesIdle,
            CheckForUpdatesError,
            CheckForUpdatesTimedOut,
            UpdatesAvailable,
            NoNewPluginsFound,
            NoUpdatesFound,
            DiskSpaceNotAvailble,
            ConnectionError,
            ServerConnectionTimedOut,
            UpdatesDownloadError,
            UpdatesInstallable,
        }

        public enum CheckForUpdatesScreenState
        {
            Intro,
            Searching,
            ScannerNetworkFound,
            ScannerNetworkNotFound,
            ScannerNetworkNotEnoughSpace,
            ScannerNetworkNoUpdates,
            ScannerNetworkPlugInNotFound,
            Downloading,
            Downloading_Paused,
            Installing,
            Install_InstallComplete,
        }

        public enum CheckForUpdatesType
        {
            AllUpdates,
            PlugInUpdates,
            PlugInUpdatesForScnModel,
            PlugInUpdatesForScnModelAndFw,
            PlugInUpdatesForScnFirmware,
            CheckForUpdatesAll = AllUpdates,
            CheckForUpdatesPlugins = PlugInUpdates,
            CheckForUpdatesModel = PlugInUpdatesForScnModel,
            CheckForUpdatesModelFirmware = PlugInUpdatesForScnModelAndFw,
            CheckForUpdatesFirmware = PlugInUpdatesForScnFirmware,
        }

        /// <summary>
        /// Success: the lists were read. Error: the service could not be reached.
        /// ScannerNetworkNotFound: it answered with an error or an unreadable list.
        /// WebServiceError: it timed out.
        /// </summary>
        public enum CheckForUpdatesReturnCodes
        {
            Success,
            Error,
            ScannerNetworkNotFound,
            WebServiceError,
            CheckForUpdatesNoError = Success,
            CheckForConnectionError = Error,
            CheckForServerConnectionError = ScannerNetworkNotFound,
            CheckForConnectionTimedOut = WebServiceError,
        }

        public enum WebDownloadStates
        {
            Complete,
            error,
            WebDownloadComplete = Complete,
            WebDownloadError = error,
        }

        public enum WebUpdateFileTypes
        {
            UpdateApp,
            UpdatePlugIn,
            ApplicationsUpdatesZipFile = UpdateApp,
            ScannerPlugInPackageFile = UpdatePlugIn,
        }

        public enum InstallStates
        {
            Complete,
            Error,
        }

        public enum IOReturnCodes
        {
            Success,
        }
    }
}
