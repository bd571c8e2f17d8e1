using System;

namespace NGSolutionGlobals
{
    /// <summary>
    /// The result of a check, as AutoCheckForUpdates reports it.
    /// </summary>
    public class AutoUpdateCheckEventArgs : EventArgs
    {
        public int NewPluginCount;
        public int UpdatedPluginCount;
        public bool UtilityUpdateFound;
        public long PendingPlugInDownloadSize;
        public GlobalEnumerations.AutoUpdateState UpdateState;
    }

    /// <summary>
    /// The final state of an automatic check and download.
    /// </summary>
    public class AutoUpdateCompleteEventArgs : EventArgs
    {
        public GlobalEnumerations.AutoUpdateState UpdateState;
    }

    /// <summary>
    /// The plug-in and utility progress figures of an automatic download.
    /// </summary>
    public class AutoUpdateProgressEventArgs : EventArgs
    {
        public int PlugInPercentageComplete;
        public string PlugInPercentageCompleteStatus;
        public string PlugInPercentageCompleteProgMsg;
        public int UtilityPercentageComplete;
        public string UtilityPercentageCompleteStatus;
        public string UtilityPercentageCompleteProgMsg;
    }
}
