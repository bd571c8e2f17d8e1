/*
 * Checks for application and scanner plug-in updates on a one-shot thread-pool timer, then
 * downloads them on a second timer. AutoCheckUpdates subscribes to the application manager's
 * events, starts an async check chosen by UpdateInfo.UpdateType, and blocks on
 * chkUpdateCompleteEvent until OnAutoUpdateCompleteEvent sorts the result into curState and
 * webUpdates. When UpdatesAvailable, AutoUpdateDownload fetches application updates first and
 * plug-ins second, and OnAutoUpdateWebDownloadEvent chains the phases and sets
 * autoDownloadCompleteEvent when they end. Progress goes into notifying properties and
 * AutoUpdateProgressEvent, and outcomes go out through AutoUpdateCheckCompleteEvent and
 * AutoUpdateCompleteEvent, always with a null sender. A check must run before a download, because
 * the download reuses its handlers, wait handle, curState and webUpdates.
 */
using NGSolutionGlobals;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace NGCheckForUpdates
{
    public class AutoCheckForUpdates
    {
        /// <summary>
        /// Collects what the check finds; the completion handler appends with AddRange, so it is
        /// replaced before every check to start from empty lists.
        /// </summary>
        private WebUpdates webUpdates = new WebUpdates();

        /// <summary>
        /// Set to true by both start methods and by the timer callback that begins a check.
        /// </summary>
        public bool CheckForUpdatesInProgress = false;
        /// <summary>
        /// Set by CancelCheckForUpdates; cleared again when a check or download starts.
        /// </summary>
        public bool CheckForUpdatesCanceled = false;
        /// <summary>
        /// Cleared at the start of each check that has UpdateInfo, and set once the check returns
        /// at least one application update.
        /// </summary>
        public bool restartRequired = false;
        /// <summary>
        /// Sum of Size over PluginUpdates and NewPlugins, recomputed after each successful check;
        /// e.g. updates of 300 and 500 plus one new plug-in of 100 give 900.
        /// </summary>
        long pendingPlugInDownloadSize = 0;

        /// <summary>
        /// Once set, the handlers ignore later success and repeated error reports, so only the
        /// first failure decides curState.
        /// </summary>
        bool ErrorOccured;
        /// <summary>
        /// Set when the application download fails; plug-in downloads still go ahead after it.
        /// </summary>
        bool AppDownloadErrorOccured;

        private const string PLUGIN_NOT_FOUND_MSG = " Plug-in not found.";
        /// <summary>
        /// 10 * 60 * 1000 = 600000 ms, so AutoCheckUpdates waits at most ten minutes for the check
        /// result.
        /// </summary>
        private const int UPDATES_CHECK_TIMEOUT = 10 * 60 * 1000;
        /// <summary>
        /// Filled only when the plug-in download phase completes, with NewPlugins followed by
        /// PluginUpdates, and then handed to UpdateInfo.
        /// </summary>
        private List<ScannerPlugInVersion> PendingPluginUpdates;
        /// <summary>
        /// Both timers fire once; keeping them in fields keeps each timer reachable until its
        /// callback has run.
        /// </summary>
        private System.Threading.Timer tm;
        /// <summary>
        /// Runs AutoUpdateDownload, separately from tm, so a download can begin from within the
        /// check's callback thread.
        /// </summary>
        private System.Threading.Timer tm2;

        /// <summary>
        /// Raised once per check result that OnAutoUpdateCompleteEvent handles, carrying counts,
        /// size and curState.
        /// </summary>
        public event AutoUpdateCheckCompleteEventHandler AutoUpdateCheckCompleteEvent;
        /// <summary>
        /// Carries the final state of a run: check errors, timeouts, a download result, or the
        /// current state when nothing was downloadable.
        /// </summary>
        public event AutoUpdateDownloadCompleteEventHandler AutoUpdateCompleteEvent;
        /// <summary>
        /// Raised for each download progress report with both the plug-in and the utility figures.
        /// </summary>
        public event AutoUpdateProgressEventHandler AutoUpdateProgressEvent;
        public delegate void AutoUpdateCheckCompleteEventHandler(object sender, AutoUpdateCheckEventArgs e);
        public delegate void AutoUpdateDownloadCompleteEventHandler(object sender, AutoUpdateCompleteEventArgs e);
        public delegate void AutoUpdateProgressEventHandler(object sender, AutoUpdateProgressEventArgs e);

        /// <summary>
        /// Kept in fields so the exact delegate instances can later be removed with -=;
        /// AutoCheckUpdates creates new ones every run.
        /// </summary>
        EventHandler<NGApplicationManager.CheckForUpdatesCompleteEventArgs> autoUpdateCompleteEventHandler;
        EventHandler<NGApplicationManager.WebDownloadStatusEventArgs> autoUpdateWebDownloadEventHandler;
        EventHandler<NGApplicationManager.WebDownloadProgressEventArgs> autoUpdateWebDownloadProgressEventHandler;

        /// <summary>
        /// Flow state for download.
        /// </summary>
        private enum CheckForUpdatesFlowState
        {
            /// <summary>
            /// Idle state.
            /// </summary>
            Idle,

            /// <summary>
            /// Downloading app updates.
            /// </summary>
            DownloadingAppUpdates,

            /// <summary>
            /// Downloading plug-in updates
            /// </summary>
            DownloadingPlugInUpdates,

            /// <summary>
            /// Installing app updates.
            /// </summary>
            InstallingAppUpdates,

            /// <summary>
            /// InstallingPlug-in updates.
            /// </summary>
            InstallingPlugInUpdates,

            /// <summary>
            /// State is idle and has an updated status after a check for updates.
            /// </summary>
            Complete,
        }

        /// <summary>
        /// Only DownloadingAppUpdates and DownloadingPlugInUpdates are assigned here; the download
        /// error handler reads it to tell an application failure from a plug-in failure.
        /// </summary>
        private CheckForUpdatesFlowState CurrentState;

        /// <summary>
        /// Created unsignaled at each check; set at the end of the check completion handler.
        /// </summary>
        ManualResetEvent chkUpdateCompleteEvent;
        /// <summary>
        /// Created unsignaled at each check; set when the download phase reaches installable or
        /// error.
        /// </summary>
        ManualResetEvent autoDownloadCompleteEvent;
        /// <summary>
        /// Shared result state; every event args object copies it, and AutoUpdateDownload proceeds
        /// only when it is UpdatesAvailable.
        /// </summary>
        GlobalEnumerations.AutoUpdateState curState;

        /// <summary>
        /// Supplies the update type, model, firmware and install mode, and receives the collected
        /// web updates and pending plug-ins; it must be set before a check starts.
        /// </summary>
        private CheckForUpdatesInfo _UpdateInfo;
        public CheckForUpdatesInfo UpdateInfo
        {
            get
            {
                return _UpdateInfo;
            }
            set
            {
                _UpdateInfo = value;
            }
        }
        /// <summary>
        /// Percentages written here are only 0, 100, or the PercentComplete of a progress report.
        /// </summary>
        private int _PlugInPercentageComplete;
        private int _UtilityPercentageComplete;

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public int PlugInPercentageComplete
        {

            get
            {
                return this._PlugInPercentageComplete;
            }
            set
            {
                this._PlugInPercentageComplete = value;
                this.NotifyPropertyChanges("PlugInPercentageComplete");
            }
        }
        public int UtilityPercentageComplete
        {
            get { return this._UtilityPercentageComplete; }
            set
            {
                this._UtilityPercentageComplete = value;
                this.NotifyPropertyChanges("UtilityPercentageComplete");
            }
        }
        /// <summary>
        /// Handlers run on whichever thread assigns a property, which here includes thread-pool
        /// timer callbacks.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanges(string PropertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }
        /// <summary>
        /// Default texts; progress and completion handlers overwrite them during a download.
        /// </summary>
        string _PlugInPercentageCompleteStatus = "Pending plug-in download";
        string _UtilityPercentageCompleteStatus = "Downloading utility update";
        string _PlugInPercentageCompleteProgMsg = "";
        string _UtilityPercentageCompleteProgMsg = "";
        public string PlugInPercentageCompleteStatus
        {
            get
            {
                return this._PlugInPercentageCompleteStatus;
            }
            set
            {
                this._PlugInPercentageCompleteStatus = value;
                this.NotifyPropertyChanges("PlugInPercentageCompleteStatus");
            }
        }

        public string UtilityPercentageCompleteStatus
        {
            get
            {
                return this._UtilityPercentageCompleteStatus;
            }
            set
            {
                this._UtilityPercentageCompleteStatus = value;
                this.NotifyPropertyChanges("UtilityPercentageCompleteStatus");
            }
        }

        public string PlugInPercentageCompleteProgMsg
        {
            get
            {
                return this._PlugInPercentageCompleteProgMsg;
            }
            set
            {
                this._PlugInPercentageCompleteProgMsg = value;
                this.NotifyPropertyChanges("PlugInPercentageCompleteProgMsg");
            }
        }

        public string UtilityPercentageCompleteProgMsg
        {
            get
            {
                return this._UtilityPercentageCompleteProgMsg;
            }
            set
            {
                this._UtilityPercentageCompleteProgMsg = value;
                this.NotifyPropertyChanges("UtilityPercentageCompleteProgMsg");
            }
        }

        private int _NewPluginCount;
        private int _UpdatedPluginCount;
        /// <summary>
        /// New plug-in count during update check.
        /// </summary>
        public int NewPluginCount
        {
            get
            {
                return this._NewPluginCount;
            }
            set
            {
                this._NewPluginCount = value;
                this.NotifyPropertyChanges("NewPluginCount");
            }
        }

        /// <summary>
        /// Updated plug-in count during update check.
        /// </summary>
        public int UpdatedPluginCount
        {
            get
            {
                return this._UpdatedPluginCount;
            }
            set
            {
                this._UpdatedPluginCount = value;
                this.NotifyPropertyChanges("UpdatedPluginCount");
            }
        }

        private bool appUpdateFound;
        /// <summary>
        /// Is app updated available.
        /// </summary>
        public bool AppUpdateFound
        {
            get
            {
                return this.appUpdateFound;
            }
            set
            {
                this.appUpdateFound = value;
                this.NotifyPropertyChanges("AppUpdateFound");
            }
        }

        /// <summary>
        /// Resets the run flags, takes a fresh WebUpdates and schedules AutoCheckUpdates, returning
        /// at once; exceptions here are swallowed.
        /// </summary>
        public void StartAutoCheckForUpdates()
        {
            try
            {
                this.CheckForUpdatesInProgress = true;
                this.CheckForUpdatesCanceled = false;
                this.ErrorOccured = false;
                this.AppDownloadErrorOccured = false;
                this.webUpdates = new WebUpdates();

                // Due in 10 ms with an infinite period, so the callback runs exactly once on a
                // thread-pool thread.
                this.tm = new Timer(new TimerCallback(AutoCheckUpdates), null, 10, Timeout.Infinite);
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Only the first call since the last start acts: it removes all three handlers, asks the
        /// manager to cancel and releases a running download's wait, which then reports curState.
        /// </summary>
        public void CancelCheckForUpdates()
        {
            if (this.CheckForUpdatesCanceled == false)
            {
                this.CheckForUpdatesCanceled = true;
                this.DetachListners();
                if (this.autoDownloadCompleteEvent != null)
                {
                    this.autoDownloadCompleteEvent.Set();
                }
            }
        }
        /// <summary>
        /// Runs on the timer thread and blocks it until the check result arrives or the timeout
        /// passes, then may start the download.
        /// </summary>
        private void AutoCheckUpdates(object sender)
        {
            try
            {
                this.CheckForUpdatesInProgress = true;
                this.CheckForUpdatesCanceled = false;
                this.ErrorOccured = false;
                this.AppDownloadErrorOccured = false;
                this.AppUpdateFound = false;
                // Stays Idle unless the completion handler later assigns a result.
                this.curState = GlobalEnumerations.AutoUpdateState.CheckForAutoUpdatesIdle;
                this.autoUpdateCompleteEventHandler = new EventHandler<NGApplicationManager.CheckForUpdatesCompleteEventArgs>(OnAutoUpdateCompleteEvent);
                this.autoUpdateWebDownloadEventHandler = new EventHandler<NGApplicationManager.WebDownloadStatusEventArgs>(OnAutoUpdateWebDownloadEvent);
                this.autoUpdateWebDownloadProgressEventHandler = new EventHandler<NGApplicationManager.WebDownloadProgressEventArgs>(OnAutoWebDownloadProgressEvent);
                // Subscribed before any async check is started, so a result raised quickly is not
                // missed.
                NGApplicationManager.NGEvents.GetManager().CheckForUpdateCompleteEvent += this.autoUpdateCompleteEventHandler;
                NGApplicationManager.ApplicationManager manager = NGApplicationManager.ApplicationManager.GetManager();
                // New handles per run, so a signal from an earlier run cannot release this run's
                // waits.
                this.chkUpdateCompleteEvent = new ManualResetEvent(false);
                this.autoDownloadCompleteEvent = new ManualResetEvent(false);
                // With no UpdateInfo no check is started, and the wait below can end only by its
                // timeout.
                if (this.UpdateInfo != null)
                {
                    this.restartRequired = false;
                    // If the service cannot be initialised, the error is reported through
                    // AutoUpdateCompleteEvent and the method returns before waiting.
                    if (manager.InitAppUpdateService())
                    {
                        string modelNumber;
                        // Update types without a case here start no check.
                        switch (this.UpdateInfo.UpdateType)
                        {
                            case GlobalEnumerations.CheckForUpdatesType.CheckForUpdatesAll:
                                manager.CheckForAllUpdatesAsync();
                                break;
                            case GlobalEnumerations.CheckForUpdatesType.CheckForUpdatesPlugins:
                                manager.CheckForNewAndUpdatedPlugInsAsync();
                                break;

                            case GlobalEnumerations.CheckForUpdatesType.CheckForUpdatesModel:

                                // A model check needs at least one model on PluginVersion; without
                                // one nothing is started.
                                if (this.UpdateInfo.PluginVersion.Models.Count > 0)
                                {
                                    modelNumber = this.UpdateInfo.Model;
                                    // An empty Model falls back to the first model listed on
                                    // PluginVersion.
                                    if (this.UpdateInfo.Model == "")
                                    {
                                        modelNumber = this.UpdateInfo.PluginVersion.Models[0];
                                    }
                                    manager.CheckPlugInsUpdatesForScnModelAsync(modelNumber);
                                }
                                break;
                            case GlobalEnumerations.CheckForUpdatesType.CheckForUpdatesModelFirmware:
                                // Uses the first model listed together with the firmware of
                                // PluginVersion.
                                if (this.UpdateInfo.PluginVersion.Models.Count > 0)
                                {
                                    string model = this.UpdateInfo.PluginVersion.Models[0];
                                    string firmwareVersion = this.UpdateInfo.PluginVersion.Firmware;
                                    manager.CheckPlugInsUpdatesForScnFirmwareAsync(model, firmwareVersion);
                                }

                                break;
                            case GlobalEnumerations.CheckForUpdatesType.CheckForUpdatesFirmware:

                                // Passes "*" as the model so the firmware check is not limited to
                                // one scanner model.
                                string wildcard = "*";
                                string firmware = this.UpdateInfo.Firmware;
                                manager.CheckPlugInsUpdatesForScnFirmwareAsync(wildcard, firmware);

                                break;
                        }
                    }
                    else
                    {
                        this.ErrorOccured = true;
                        // The handler is removed before reporting, since no check result is
                        // expected on this path.
                        NGApplicationManager.NGEvents.GetManager().CheckForUpdateCompleteEvent -= this.autoUpdateCompleteEventHandler;
                        this.curState = GlobalEnumerations.AutoUpdateState.CheckForUpdatesError;
                        NGSolutionGlobals.AutoUpdateCompleteEventArgs args = new NGSolutionGlobals.AutoUpdateCompleteEventArgs();
                        args.UpdateState = this.curState;
                        if (this.AutoUpdateCompleteEvent != null)
                        {
                            this.AutoUpdateCompleteEvent(null, args);
                        }
                        return;
                    }
                }
                // True once OnAutoUpdateCompleteEvent has set the handle; false after 600000 ms.
                if (this.chkUpdateCompleteEvent.WaitOne(UPDATES_CHECK_TIMEOUT))
                {
                    // Removing the same delegate again is harmless, because -= of a delegate that
                    // is no longer subscribed has no effect.
                    NGApplicationManager.NGEvents.GetManager().CheckForUpdateCompleteEvent -= this.autoUpdateCompleteEventHandler;
                }
                else
                {
                    // The timeout is reported through AutoUpdateCompleteEvent, not the
                    // check-complete event, and no download follows.
                    this.curState = GlobalEnumerations.AutoUpdateState.CheckForUpdatesTimedOut;
                    NGApplicationManager.NGEvents.GetManager().CheckForUpdateCompleteEvent -= this.autoUpdateCompleteEventHandler;
                    NGSolutionGlobals.AutoUpdateCompleteEventArgs args = new NGSolutionGlobals.AutoUpdateCompleteEventArgs();
                    args.UpdateState = this.curState;
                    if (this.AutoUpdateCompleteEvent != null)
                    {
                        this.AutoUpdateCompleteEvent(null, args);
                    }
                    return;
                }


                NGApplicationManager.NGEvents.GetManager().CheckForUpdateCompleteEvent -= this.autoUpdateCompleteEventHandler;

                // Only AutoSilentInstall starts the download here; otherwise a caller may call
                // StartAutoUpdateDownload after the check.
                if (this.UpdateInfo.AutoInstallMode == CheckForUpdatesInfo.CheckForUpdatesMode.AutoSilentInstall)
                {
                    this.StartAutoUpdateDownload();
                }
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Relies on state from the previous check (curState, webUpdates, handler delegates and
        /// autoDownloadCompleteEvent); it resets the flags and schedules AutoUpdateDownload on tm2.
        /// </summary>
        public void StartAutoUpdateDownload()
        {
            try
            {
                this.CheckForUpdatesInProgress = true;
                this.CheckForUpdatesCanceled = false;
                this.ErrorOccured = false;
                this.AppDownloadErrorOccured = false;
                this.tm2 = new Timer(new TimerCallback(AutoUpdateDownload), null, 10, Timeout.Infinite);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Runs on the second timer's thread, starts the first download phase, then blocks until
        /// the download handlers set autoDownloadCompleteEvent.
        /// </summary>
        private void AutoUpdateDownload(object sender)
        {
            try
            {
                NGApplicationManager.ApplicationManager manager = NGApplicationManager.ApplicationManager.GetManager();
                // Any other state, such as NoUpdatesFound or DiskSpaceNotAvailble, is passed on
                // unchanged through AutoUpdateCompleteEvent.
                if (this.curState == GlobalEnumerations.AutoUpdateState.UpdatesAvailable)
                {
                    // A cancel since the check may have set the handle; this download waits anew.
                    this.autoDownloadCompleteEvent.Reset();
                    // Subscribed before downloads start so the first status and progress reports
                    // reach this object.
                    NGApplicationManager.NGEvents.GetManager().WebDownloadEvent += this.autoUpdateWebDownloadEventHandler;
                    NGApplicationManager.NGEvents.GetManager().WebDownloadProgressEvent += this.autoUpdateWebDownloadProgressEventHandler;
                    // For a full check, application updates download first and plug-ins follow
                    // from the status handler; the other types go straight to plug-ins.
                    if (this.UpdateInfo.UpdateType == GlobalEnumerations.CheckForUpdatesType.CheckForUpdatesAll)
                    {
                        this.PlugInPercentageComplete = 0;
                        this.UtilityPercentageComplete = 0;
                        // The plug-in line first shows the total pending size computed by the
                        // check.
                        this.PlugInPercentageCompleteProgMsg = NGCheckForUpdates.CheckForUpdatesData.GetDownloadSize(pendingPlugInDownloadSize);
                        this.UtilityPercentageCompleteProgMsg = "";
                        // CurrentType tells the progress and status handlers which bar a report
                        // belongs to.
                        this.webUpdates.CurrentType = GlobalEnumerations.WebUpdateFileTypes.ApplicationsUpdatesZipFile;

                        #region Application Updates
                        // With no application updates the plug-in phase starts at once.
                        if (this.webUpdates.ApplicationUpdates.Count > 0)
                        {
                            this.CurrentState = CheckForUpdatesFlowState.DownloadingAppUpdates;
                            manager.DownloadAppUpdatesAsync(this.webUpdates.ApplicationUpdates);
                        }
                        else
                        {
                            AutoDownloadPlugInUpdates();
                        }
                        #endregion Application Updates
                    }
                    else
                    {
                        this.PlugInPercentageComplete = 0;
                        this.UtilityPercentageComplete = 0;
                        this.PlugInPercentageCompleteProgMsg = NGCheckForUpdates.CheckForUpdatesData.GetDownloadSize(pendingPlugInDownloadSize);
                        this.UtilityPercentageCompleteProgMsg = "";
                        // Set here as well so progress reports are shown against the plug-in bar.
                        this.webUpdates.CurrentType = GlobalEnumerations.WebUpdateFileTypes.ScannerPlugInPackageFile;
                        AutoDownloadPlugInUpdates();
                    }
                    // WaitOne with no timeout returns only after the handle is set, by the status
                    // handler or AutoDownloadPlugInUpdates.
                    if (this.autoDownloadCompleteEvent.WaitOne() == false)
                    {
                        this.curState = GlobalEnumerations.AutoUpdateState.CheckForUpdatesTimedOut;
                        NGSolutionGlobals.AutoUpdateCompleteEventArgs args = new NGSolutionGlobals.AutoUpdateCompleteEventArgs();
                        args.UpdateState = this.curState;
                        if (this.AutoUpdateCompleteEvent != null)
                        {
                            this.AutoUpdateCompleteEvent(null, args);
                        }
                        NGApplicationManager.NGEvents.GetManager().WebDownloadEvent -= this.autoUpdateWebDownloadEventHandler;
                        NGApplicationManager.NGEvents.GetManager().WebDownloadProgressEvent -= this.autoUpdateWebDownloadProgressEventHandler;
                        return;
                    }
                    else
                    {
                        NGApplicationManager.NGEvents.GetManager().WebDownloadEvent -= this.autoUpdateWebDownloadEventHandler;
                        NGApplicationManager.NGEvents.GetManager().WebDownloadProgressEvent -= this.autoUpdateWebDownloadProgressEventHandler;
                        // Hands the downloaded lists back to the caller's UpdateInfo before
                        // reporting curState, which is UpdatesInstallable or UpdatesDownloadError.
                        this.UpdateInfo.AutoDownloadWebUpdates = this.webUpdates;
                        this.UpdateInfo.AutoDownloadPendingPluginUpdates = this.PendingPluginUpdates;
                        NGSolutionGlobals.AutoUpdateCompleteEventArgs args = new NGSolutionGlobals.AutoUpdateCompleteEventArgs();
                        args.UpdateState = this.curState;
                        if (this.AutoUpdateCompleteEvent != null)
                        {
                            this.AutoUpdateCompleteEvent(null, args);
                        }
                    }



                }
                else
                {
                    NGSolutionGlobals.AutoUpdateCompleteEventArgs args = new NGSolutionGlobals.AutoUpdateCompleteEventArgs();
                    args.UpdateState = this.curState;

                    if (this.AutoUpdateCompleteEvent != null)
                    {
                        this.AutoUpdateCompleteEvent(null, args);
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Turns the manager's check result into curState, counts and sizes, raises
        /// AutoUpdateCheckCompleteEvent and releases AutoCheckUpdates.
        /// </summary>
        private void OnAutoUpdateCompleteEvent(object sender, NGApplicationManager.CheckForUpdatesCompleteEventArgs e)
        {
            // A success status counts only when no error was recorded earlier in this run.
            if (e.Status == GlobalEnumerations.CheckForUpdatesReturnCodes.CheckForUpdatesNoError && !this.ErrorOccured)
            {
                // Model and model-firmware checks look at plug-ins only, and give
                // NoNewPluginsFound when none come back.
                if ((this.UpdateInfo.UpdateType == GlobalEnumerations.CheckForUpdatesType.CheckForUpdatesModelFirmware || this.UpdateInfo.UpdateType == GlobalEnumerations.CheckForUpdatesType.CheckForUpdatesModel)
                    && e.PluginUpdates.Count == 0 && e.NewPlugins.Count == 0)
                {
                    this.curState = GlobalEnumerations.AutoUpdateState.NoNewPluginsFound;
                }
                // Nothing of any kind found gives NoUpdatesFound.
                else if (e.PluginUpdates.Count == 0 && e.NewPlugins.Count == 0 && e.ApplicationUpdates.Count == 0)
                {
                    this.curState = GlobalEnumerations.AutoUpdateState.NoUpdatesFound;
                }
                else
                {
                    // Appends to the lists that StartAutoCheckForUpdates emptied, so the download
                    // reads exactly this result.
                    this.webUpdates.ApplicationUpdates.AddRange(e.ApplicationUpdates);
                    this.webUpdates.PluginUpdates.AddRange(e.PluginUpdates);
                    this.webUpdates.NewPlugins.AddRange(e.NewPlugins);
                    if (this.webUpdates.ApplicationUpdates.Count > 0)
                    {
                        this.restartRequired = true;
                        this.AppUpdateFound = true;
                    }
                    else
                    {
                        this.UtilityPercentageCompleteStatus = "No utility updates found";
                    }
                    // Reset before summing so a repeated result does not add to an earlier total.
                    this.pendingPlugInDownloadSize = 0;
                    foreach (ScannerPlugInVersion pv in this.webUpdates.PluginUpdates)
                    {
                        pendingPlugInDownloadSize = pendingPlugInDownloadSize + pv.Size;
                    }
                    foreach (ScannerPlugInVersion pv in this.webUpdates.NewPlugins)
                    {
                        pendingPlugInDownloadSize = pendingPlugInDownloadSize + pv.Size;
                    }
                    // A full check counts application updates too, so any result reaching here is
                    // checked against free disk space.
                    if (this.UpdateInfo.UpdateType == GlobalEnumerations.CheckForUpdatesType.CheckForUpdatesAll)
                    {
                        this.UpdatedPluginCount = e.PluginUpdates.Count;
                        this.NewPluginCount = e.NewPlugins.Count;
                        NGApplicationManager.ApplicationManager manager = NGApplicationManager.ApplicationManager.GetManager();
                        if (!manager.IsDiskSpaceAvailableForUpdates(this.webUpdates))
                        {
                            this.curState = GlobalEnumerations.AutoUpdateState.DiskSpaceNotAvailble;
                        }
                        else
                        {
                            this.curState = GlobalEnumerations.AutoUpdateState.UpdatesAvailable;
                        }
                    }
                    else
                    {
                        // For plug-in, model and firmware checks only plug-ins matter; e.g. a
                        // plug-in check returning one application update and no plug-ins gives
                        // NoUpdatesFound.
                        if (e.NewPlugins.Count == 0 && e.PluginUpdates.Count == 0)
                        {
                            this.curState = GlobalEnumerations.AutoUpdateState.NoUpdatesFound;
                        }
                        else
                        {
                            this.UpdatedPluginCount = e.PluginUpdates.Count;
                            this.NewPluginCount = e.NewPlugins.Count;
                            NGApplicationManager.ApplicationManager manager = NGApplicationManager.ApplicationManager.GetManager();
                            if (!manager.IsDiskSpaceAvailableForUpdates(this.webUpdates))
                            {
                                this.curState = GlobalEnumerations.AutoUpdateState.DiskSpaceNotAvailble;
                            }
                            else
                            {
                                this.curState = GlobalEnumerations.AutoUpdateState.UpdatesAvailable;
                            }
                        }
                    }
                }
            }
            else if (e.Status == GlobalEnumerations.CheckForUpdatesReturnCodes.CheckForConnectionError)
            {
                this.ErrorOccured = true;
                this.curState = GlobalEnumerations.AutoUpdateState.ConnectionError;
                NGApplicationManager.NGEvents.GetManager().CheckForUpdateCompleteEvent -= this.autoUpdateCompleteEventHandler;
            }
            else if (e.Status == GlobalEnumerations.CheckForUpdatesReturnCodes.CheckForServerConnectionError)
            {
                this.ErrorOccured = true;
                NGApplicationManager.NGEvents.GetManager().CheckForUpdateCompleteEvent -= this.autoUpdateCompleteEventHandler;
                this.curState = GlobalEnumerations.AutoUpdateState.ConnectionError;
            }
            else if (e.Status == GlobalEnumerations.CheckForUpdatesReturnCodes.CheckForConnectionTimedOut)
            {
                // A timeout report changes the state only if no earlier error was recorded.
                if (!this.ErrorOccured)
                {
                    this.ErrorOccured = true;
                    NGApplicationManager.NGEvents.GetManager().CheckForUpdateCompleteEvent -= this.autoUpdateCompleteEventHandler;
                    this.curState = GlobalEnumerations.AutoUpdateState.ServerConnectionTimedOut;
                }
            }
            else
            {
                // Any other status is treated as UpdatesDownloadError, again only for the first
                // error.
                if (!this.ErrorOccured)
                {
                    NGApplicationManager.NGEvents.GetManager().CheckForUpdateCompleteEvent -= this.autoUpdateCompleteEventHandler;
                    this.ErrorOccured = true;
                    this.curState = GlobalEnumerations.AutoUpdateState.UpdatesDownloadError;
                }

            }
            // Built on every path, including errors; counts and size keep
            // their last assigned values.
            NGSolutionGlobals.AutoUpdateCheckEventArgs args = new NGSolutionGlobals.AutoUpdateCheckEventArgs();
            args.NewPluginCount = this.NewPluginCount;
            args.UpdatedPluginCount = this.UpdatedPluginCount;
            args.UtilityUpdateFound = this.appUpdateFound;
            args.PendingPlugInDownloadSize = this.pendingPlugInDownloadSize;
            args.UpdateState = this.curState;
            this.UpdateInfo.AutoDownloadWebUpdates = this.webUpdates;
            // May still hold the previous run's list or null, since it is filled only after a
            // plug-in download completes.
            this.UpdateInfo.AutoDownloadPendingPluginUpdates = this.PendingPluginUpdates;
            if (this.AutoUpdateCheckCompleteEvent != null)
            {
                this.AutoUpdateCheckCompleteEvent(null, args);
            }
            // Set after the event handlers return, so AutoCheckUpdates resumes only once
            // subscribers have seen the result.
            this.chkUpdateCompleteEvent.Set();
        }
        /// <summary>
        /// Chains the download phases: application completion starts plug-ins, plug-in completion
        /// finishes the run, and failures either skip ahead or end it.
        /// </summary>
        private void OnAutoUpdateWebDownloadEvent(object sender, NGApplicationManager.WebDownloadStatusEventArgs e)
        {

            NGApplicationManager.ApplicationManager manager = NGApplicationManager.ApplicationManager.GetManager();
            // A completion report is ignored once an error has been recorded.
            if (e.State == GlobalEnumerations.WebDownloadStates.WebDownloadComplete && !this.ErrorOccured)
            {
                // The application phase just finished; the plug-in list uses the same order as
                // elsewhere, new plug-ins first.
                if (this.webUpdates.CurrentType == GlobalEnumerations.WebUpdateFileTypes.ApplicationsUpdatesZipFile)
                {
                    this.UtilityPercentageComplete = 100;
                    this.UtilityPercentageCompleteStatus = "Utility update download complete";
                    this.UtilityPercentageCompleteProgMsg = "";
                    this.webUpdates.CurrentType = GlobalEnumerations.WebUpdateFileTypes.ScannerPlugInPackageFile;
                    List<ScannerPlugInVersion> pendingPlugins = new List<ScannerPlugInVersion>();
                    pendingPlugins.AddRange(this.webUpdates.NewPlugins);
                    pendingPlugins.AddRange(this.webUpdates.PluginUpdates);
                    if (pendingPlugins.Count > 0)
                    {
                        this.CurrentState = CheckForUpdatesFlowState.DownloadingPlugInUpdates;
                        manager.DownloadPlugInsAsync(pendingPlugins);
                    }
                    else
                    {
                        //when only utility update is there
                        System.Threading.Thread.Sleep(3000);
                        // With no plug-ins to fetch, the run ends here and AutoUpdateDownload is
                        // released.
                        this.curState = GlobalEnumerations.AutoUpdateState.UpdatesInstallable;
                        this.autoDownloadCompleteEvent.Set();
                    }
                }
                else
                {
                    // The plug-in phase just finished; every branch below records the pending
                    // plug-ins and ends as UpdatesInstallable.
                    this.PlugInPercentageComplete = 100;
                    PlugInPercentageCompleteStatus = "Downloading plug-ins complete";
                    PlugInPercentageCompleteProgMsg = "";
                    System.Threading.Thread.Sleep(100);
                    if (this.UpdateInfo.UpdateType == GlobalEnumerations.CheckForUpdatesType.CheckForUpdatesAll)
                    {
                        // A full check whose application download succeeded pauses three seconds
                        // longer before finishing than one without it.
                        if (this.webUpdates.ApplicationUpdates.Count > 0 && !AppDownloadErrorOccured)
                        {
                            System.Threading.Thread.Sleep(3000);
                            this.curState = GlobalEnumerations.AutoUpdateState.UpdatesInstallable;
                            List<ScannerPlugInVersion> pendingPlugins = new List<ScannerPlugInVersion>();
                            pendingPlugins.AddRange(this.webUpdates.NewPlugins);
                            pendingPlugins.AddRange(this.webUpdates.PluginUpdates);
                            this.PendingPluginUpdates = pendingPlugins;
                            this.autoDownloadCompleteEvent.Set();
                        }
                        else
                        {
                            this.webUpdates.CurrentType = GlobalEnumerations.WebUpdateFileTypes.ScannerPlugInPackageFile;
                            List<ScannerPlugInVersion> pendingPlugins = new List<ScannerPlugInVersion>();
                            pendingPlugins.AddRange(this.webUpdates.NewPlugins);
                            pendingPlugins.AddRange(this.webUpdates.PluginUpdates);
                            this.PendingPluginUpdates = pendingPlugins;
                            this.curState = GlobalEnumerations.AutoUpdateState.UpdatesInstallable;
                            this.autoDownloadCompleteEvent.Set();
                        }
                    }
                    else
                    {
                        this.webUpdates.CurrentType = GlobalEnumerations.WebUpdateFileTypes.ScannerPlugInPackageFile;
                        List<ScannerPlugInVersion> pendingPlugins = new List<ScannerPlugInVersion>();
                        pendingPlugins.AddRange(this.webUpdates.NewPlugins);
                        pendingPlugins.AddRange(this.webUpdates.PluginUpdates);
                        this.PendingPluginUpdates = pendingPlugins;

                        this.curState = GlobalEnumerations.AutoUpdateState.UpdatesInstallable;
                        this.autoDownloadCompleteEvent.Set();
                    }
                }
            }
            else if (e.State == GlobalEnumerations.WebDownloadStates.WebDownloadError)
            {
                // A failed application download is recorded and plug-ins are still downloaded, so
                // the run can end as UpdatesInstallable with AppDownloadErrorOccured true.
                if (this.CurrentState == CheckForUpdatesFlowState.DownloadingAppUpdates)
                {
                    this.UtilityPercentageCompleteStatus = "Utility update download error";
                    System.Threading.Thread.Sleep(3000);
                    this.UtilityPercentageCompleteProgMsg = "";
                    this.AppDownloadErrorOccured = true;

                    // Switches CurrentType to plug-ins; when there are none it finishes the run
                    // itself.
                    AutoDownloadPlugInUpdates();
                }
                else
                {

                    // A plug-in download failure ends the run with UpdatesDownloadError, removing
                    // both download handlers first; only the first failure acts.
                    if (!this.ErrorOccured)
                    {
                        NGApplicationManager.NGEvents.GetManager().WebDownloadEvent -= this.autoUpdateWebDownloadEventHandler;
                        NGApplicationManager.NGEvents.GetManager().WebDownloadProgressEvent -= this.autoUpdateWebDownloadProgressEventHandler;
                        this.ErrorOccured = true;
                        this.curState = GlobalEnumerations.AutoUpdateState.UpdatesDownloadError;
                        this.autoDownloadCompleteEvent.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Formats SecondsRemaining as MM:SS, e.g. 125 gives 2 and 5, shown as "02:05 min.
        /// remaining", after the downloaded and total sizes.
        /// </summary>
        private void OnAutoWebDownloadProgressEvent(object sender, NGApplicationManager.WebDownloadProgressEventArgs e)
        {
            int minutes = (int)e.SecondsRemaining / 60;
            int seconds = (int)e.SecondsRemaining % 60;
            string remaining = minutes.ToString("D2") + ":" + seconds.ToString("D2") + " min. remaining";

            string msg = NGCheckForUpdates.CheckForUpdatesData.GetDownloadSize(e.DownloadedSize) + " of " + NGCheckForUpdates.CheckForUpdatesData.GetDownloadSize(e.TotalSize) + " // " + remaining;


            // Only the bar of the current phase changes; the other bar's last values are sent
            // along unchanged.
            if (this.webUpdates.CurrentType == GlobalEnumerations.WebUpdateFileTypes.ScannerPlugInPackageFile)
            {
                this.PlugInPercentageComplete = e.PercentComplete;
                PlugInPercentageCompleteStatus = "Downloading plug-ins";
                PlugInPercentageCompleteProgMsg = msg;

                NGSolutionGlobals.AutoUpdateProgressEventArgs progArgs = new NGSolutionGlobals.AutoUpdateProgressEventArgs();
                progArgs.PlugInPercentageComplete = this.PlugInPercentageComplete;
                progArgs.PlugInPercentageCompleteStatus = this.PlugInPercentageCompleteStatus;
                progArgs.PlugInPercentageCompleteProgMsg = this.PlugInPercentageCompleteProgMsg;
                progArgs.UtilityPercentageComplete = this.UtilityPercentageComplete;
                progArgs.UtilityPercentageCompleteStatus = this.UtilityPercentageCompleteStatus;
                progArgs.UtilityPercentageCompleteProgMsg = this.UtilityPercentageCompleteProgMsg;
                if (this.AutoUpdateProgressEvent != null)
                {
                    this.AutoUpdateProgressEvent(null, progArgs);
                }

            }
            else if (this.webUpdates.CurrentType == GlobalEnumerations.WebUpdateFileTypes.ApplicationsUpdatesZipFile)
            {
                this.UtilityPercentageComplete = e.PercentComplete;
                this.UtilityPercentageCompleteStatus = "Downloading utility update";
                this.UtilityPercentageCompleteProgMsg = msg;
                // While the utility update downloads, the plug-in line is shown as still pending.
                this.PlugInPercentageCompleteStatus = "Pending plug-in download";

                NGSolutionGlobals.AutoUpdateProgressEventArgs progArgs = new NGSolutionGlobals.AutoUpdateProgressEventArgs();
                progArgs.PlugInPercentageComplete = this.PlugInPercentageComplete;
                progArgs.PlugInPercentageCompleteStatus = this.PlugInPercentageCompleteStatus;
                progArgs.PlugInPercentageCompleteProgMsg = this.PlugInPercentageCompleteProgMsg;
                progArgs.UtilityPercentageComplete = this.UtilityPercentageComplete;
                progArgs.UtilityPercentageCompleteStatus = this.UtilityPercentageCompleteStatus;
                progArgs.UtilityPercentageCompleteProgMsg = this.UtilityPercentageCompleteProgMsg;
                if (this.AutoUpdateProgressEvent != null)
                {
                    this.AutoUpdateProgressEvent(null, progArgs);
                }

            }
        }
        /// <summary>
        /// Called from AutoUpdateDownload and after an application download failure; starts the
        /// plug-in phase or, with nothing to fetch, ends the run.
        /// </summary>
        private void AutoDownloadPlugInUpdates()
        {
            NGApplicationManager.ApplicationManager manager = NGApplicationManager.ApplicationManager.GetManager();

            this.webUpdates.CurrentType = GlobalEnumerations.WebUpdateFileTypes.ScannerPlugInPackageFile;

            #region Scanner Plug-in Updates
            // New plug-ins come before updated ones, the same order used for PendingPluginUpdates.
            List<ScannerPlugInVersion> pendingPlugins = new List<ScannerPlugInVersion>();
            pendingPlugins.AddRange(this.webUpdates.NewPlugins);
            pendingPlugins.AddRange(this.webUpdates.PluginUpdates);
            if (pendingPlugins.Count > 0)
            {
                this.CurrentState = CheckForUpdatesFlowState.DownloadingPlugInUpdates;
                manager.DownloadPlugInsAsync(pendingPlugins);
            }
            else
            {
                // Signalling here releases the wait in AutoUpdateDownload without any plug-in
                // download.
                this.curState = GlobalEnumerations.AutoUpdateState.UpdatesInstallable;
                this.autoDownloadCompleteEvent.Set();
            }
            #endregion Scanner Plug-in Updates
        }
        /// <summary>
        /// Removes all three handlers before asking the manager to cancel, so reports for the
        /// cancelled work are not handled here.
        /// </summary>
        private void DetachListners()
        {
            NGApplicationManager.NGEvents.GetManager().CheckForUpdateCompleteEvent -= this.autoUpdateCompleteEventHandler;
            NGApplicationManager.NGEvents.GetManager().WebDownloadEvent -= this.autoUpdateWebDownloadEventHandler;
            NGApplicationManager.NGEvents.GetManager().WebDownloadProgressEvent -= this.autoUpdateWebDownloadProgressEventHandler;
            NGApplicationManager.ApplicationManager.GetManager().CancelUpdateProcess();
        }
    }
}
