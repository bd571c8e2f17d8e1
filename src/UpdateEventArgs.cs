using NGSolutionGlobals;
using System;
using System.Collections.Generic;

namespace NGApplicationManager
{
    /// <summary>
    /// The end of a check: Status, and with Success what it found.
    /// </summary>
    public class CheckForUpdatesCompleteEventArgs : EventArgs
    {
        public GlobalEnumerations.CheckForUpdatesReturnCodes Status;
        public List<UpdatePackage> ApplicationUpdates = new List<UpdatePackage>();
        public List<ScannerPlugInVersion> PluginUpdates = new List<ScannerPlugInVersion>();
        public List<ScannerPlugInVersion> NewPlugins = new List<ScannerPlugInVersion>();
    }

    public class WebDownloadStatusEventArgs : EventArgs
    {
        public GlobalEnumerations.WebDownloadStates State;
    }

    /// <summary>
    /// Progress over the whole list being downloaded; sizes in bytes.
    /// </summary>
    public class WebDownloadProgressEventArgs : EventArgs
    {
        public int PercentComplete;
        public long DownloadedSize;
        public long TotalSize;
        public double SecondsRemaining;
    }

    public class InstallUpdateEventArgs : EventArgs
    {
        public GlobalEnumerations.InstallStates State;
        public GlobalEnumerations.WebUpdateFileTypes InstallType;
    }

    public class InstallUpdatesProgressEventArgs : EventArgs
    {
        public GlobalEnumerations.IOReturnCodes Status;
        public int PercentComplete;
    }
}
