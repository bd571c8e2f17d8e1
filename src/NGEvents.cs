using System;

namespace NGApplicationManager
{
    /// <summary>
    /// The one place the application manager's reports go out from; raised on the manager's
    /// thread-pool threads.
    /// </summary>
    public class NGEvents
    {
        /// <summary>
        /// Created once when the type initializes, so every GetManager call returns this same
        /// instance and a handler attached through one caller sees reports started by any other.
        /// </summary>
        private static readonly NGEvents events = new NGEvents();

        public event EventHandler<CheckForUpdatesCompleteEventArgs> CheckForUpdateCompleteEvent;
        public event EventHandler<WebDownloadStatusEventArgs> WebDownloadEvent;
        public event EventHandler<WebDownloadProgressEventArgs> WebDownloadProgressEvent;
        public event EventHandler<InstallUpdateEventArgs> InstallUpdateEvent;
        public event EventHandler<InstallUpdatesProgressEventArgs> InstallUpdatesProgressEvent;

        public static NGEvents GetManager()
        {
            return events;
        }

        internal void RaiseCheckForUpdateComplete(CheckForUpdatesCompleteEventArgs e)
        {
            Raise(this.CheckForUpdateCompleteEvent, e);
        }

        internal void RaiseWebDownload(WebDownloadStatusEventArgs e)
        {
            Raise(this.WebDownloadEvent, e);
        }

        internal void RaiseWebDownloadProgress(WebDownloadProgressEventArgs e)
        {
            Raise(this.WebDownloadProgressEvent, e);
        }

        internal void RaiseInstallUpdate(InstallUpdateEventArgs e)
        {
            Raise(this.InstallUpdateEvent, e);
        }

        internal void RaiseInstallUpdatesProgress(InstallUpdatesProgressEventArgs e)
        {
            Raise(this.InstallUpdatesProgressEvent, e);
        }

        /// <summary>
        /// The event's delegate arrives as a parameter, so it is read once: a handler removed after
        /// that read is still called this time. With no subscribers the field is null and the
        /// report is dropped.
        /// </summary>
        private void Raise<T>(EventHandler<T> handler, T e) where T : EventArgs
        {
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
