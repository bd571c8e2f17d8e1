/*
 * Runs a check-for-updates wizard whose state is bound to a WPF view. It asks ApplicationManager
 * to search for, download and install utility and plug-in updates, and it turns the asynchronous
 * results raised through NGEvents into progress numbers, status strings and Visibility flags. The
 * constructor picks one of three modes from CheckForUpdatesInfo: a plain flow that waits for
 * CheckUpdates, a download mode that starts downloading at once, and a download-and-install mode
 * that installs on a timer. In the plain flow control passes from CheckUpdates to
 * StartCheckForUpdates to OnCheckForUpdateCompleteEvent, then StartDownload to OnWebDownloadEvent,
 * then the install methods to OnInstallUpdateEvent. The handlers share webUpdates (with its
 * CurrentType), CurrentState, ErrorOccured and the pause/resume flags, and these tell each handler
 * which leg of the flow an event belongs to.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.ComponentModel;
using NGApplicationManager;
using NGSolutionGlobals;

namespace NGCheckForUpdates
{
    public class CheckForUpdatesData : INotifyPropertyChanged
    {
        /// <summary>
        /// Appended to a model name, or used on its own, to build PlugInNotFoundDesc. The leading
        /// space separates it from the model name.
        /// </summary>
        private const string PLUGIN_NOT_FOUND_MSG = " Plug-in not found.";
        /// <summary>
        /// Byte threshold for GetDownloadSize: sizes from 1024 up to just under 1 MB are shown in
        /// whole kilobytes.
        /// </summary>
        private const int KB_LIMIT = 1024;
        /// <summary>
        /// 1024 * 1024 bytes. Sizes at or above this are shown in megabytes with one decimal.
        /// </summary>
        private const int MB_LIMIT = 1048576;

        /// <summary>
        /// Set once by the constructor. Its AutoInstallMode picks the constructor's mode, and its
        /// UpdateType steers nearly every branch below. The setter raises no change notification,
        /// unlike the bound properties.
        /// </summary>
        CheckForUpdatesInfo _UpdateInfo = null;
        /// <summary>
        /// Plain property with no notification, so the view will not refresh if this is replaced
        /// after binding.
        /// </summary>
        public CheckForUpdatesInfo UpdateInfo
        {
            get { return _UpdateInfo; }
            set { _UpdateInfo = value; }
        }

        /// <summary>
        /// Download progress of the plug-in leg, 0 to 100. OnWebDownloadProgressEvent copies it
        /// from the event, and OnWebDownloadEvent forces it to 100 on completion.
        /// </summary>
        int _PlugInPercentageComplete = 0;
        public int PlugInPercentageComplete
        {
            get { return _PlugInPercentageComplete; }
            // The string passed must match the property name exactly, or bound controls will not
            // refresh. Every setter in this class follows the same rule.
            set { _PlugInPercentageComplete = value; NotifyPropertyChanges("PlugInPercentageComplete"); }
        }


        /// <summary>
        /// Download progress of the utility leg. StartDownload resets it to 0, and app download
        /// completion sets it to 100.
        /// </summary>
        int _UtilityPercentageComplete = 0;
        public int UtilityPercentageComplete
        {
            get { return _UtilityPercentageComplete; }
            set { _UtilityPercentageComplete = value; NotifyPropertyChanges("UtilityPercentageComplete"); }
        }

        /// <summary>
        /// Install progress of the plug-in leg, routed here only while webUpdates.CurrentType is
        /// UpdatePlugIn.
        /// </summary>
        int _InstallPlugInPercentageComplete = 0;
        public int InstallPlugInPercentageComplete
        {
            get { return _InstallPlugInPercentageComplete; }
            set { _InstallPlugInPercentageComplete = value; NotifyPropertyChanges("InstallPlugInPercentageComplete"); }
        }

        /// <summary>
        /// Install progress of the utility leg, routed here only while webUpdates.CurrentType is
        /// UpdateApp.
        /// </summary>
        int _InstallUtilityPercentageComplete = 0;
        public int InstallUtilityPercentageComplete
        {
            get { return _InstallUtilityPercentageComplete; }
            set { _InstallUtilityPercentageComplete = value; NotifyPropertyChanges("InstallUtilityPercentageComplete"); }
        }

        /// <summary>
        /// Text shown before any plug-in download progress arrives. The utility progress handler
        /// puts this same text back while the app leg is downloading.
        /// </summary>
        string _PlugInPercentageCompleteStatus = "Pending plug-in download";
        public string PlugInPercentageCompleteStatus
        {
            get { return _PlugInPercentageCompleteStatus; }
            set { _PlugInPercentageCompleteStatus = value; NotifyPropertyChanges("PlugInPercentageCompleteStatus"); }
        }


        /// <summary>
        /// Status text for the utility download. It becomes a completion or error message when
        /// OnWebDownloadEvent reports that leg's outcome.
        /// </summary>
        string _UtilityPercentageCompleteStatus = "Downloading Utility Update";
        public string UtilityPercentageCompleteStatus
        {
            get { return _UtilityPercentageCompleteStatus; }
            set { _UtilityPercentageCompleteStatus = value; NotifyPropertyChanges("UtilityPercentageCompleteStatus"); }
        }

        /// <summary>
        /// The utility install progress handler puts this text back so the plug-in row reads as
        /// waiting while the app installs.
        /// </summary>
        string _InstallPlugInPercentageCompleteStatus = "Pending plug-in install";
        public string InstallPlugInPercentageCompleteStatus
        {
            get { return _InstallPlugInPercentageCompleteStatus; }
            set { _InstallPlugInPercentageCompleteStatus = value; NotifyPropertyChanges("InstallPlugInPercentageCompleteStatus"); }
        }

        /// <summary>
        /// Set to a completion text or an error text by OnInstallUpdateEvent once the app install
        /// ends.
        /// </summary>
        string _InstallUtilityPercentageCompleteStatus = "Installing Utility Update";
        public string InstallUtilityPercentageCompleteStatus
        {
            get { return _InstallUtilityPercentageCompleteStatus; }
            set { _InstallUtilityPercentageCompleteStatus = value; NotifyPropertyChanges("InstallUtilityPercentageCompleteStatus"); }
        }

        /// <summary>
        /// Before download it holds the total pending size, for example "2.4MB". During download it
        /// holds "downloaded of total // mm:ss min. remaining". It is emptied on completion.
        /// </summary>
        string _PlugInPercentageCompleteProgMsg = "";
        public string PlugInPercentageCompleteProgMsg
        {
            get { return _PlugInPercentageCompleteProgMsg; }
            set { _PlugInPercentageCompleteProgMsg = value; NotifyPropertyChanges("PlugInPercentageCompleteProgMsg"); }
        }

        /// <summary>
        /// Same format as the plug-in message, but for the utility download. It is cleared when
        /// that download completes or fails.
        /// </summary>
        string _UtilityPercentageCompleteProgMsg = "";
        public string UtilityPercentageCompleteProgMsg
        {
            get { return _UtilityPercentageCompleteProgMsg; }
            set { _UtilityPercentageCompleteProgMsg = value; NotifyPropertyChanges("UtilityPercentageCompleteProgMsg"); }
        }

        string _InstallPlugInPercentageCompleteProgMsg = "";
        public string InstallPlugInPercentageCompleteProgMsg
        {
            get { return _InstallPlugInPercentageCompleteProgMsg; }
            set { _InstallPlugInPercentageCompleteProgMsg = value; NotifyPropertyChanges("InstallPlugInPercentageCompleteProgMsg"); }
        }

        string _InstallUtilityPercentageCompleteProgMsg = "";
        public string InstallUtilityPercentageCompleteProgMsg
        {
            get { return _InstallUtilityPercentageCompleteProgMsg; }
            set { _InstallUtilityPercentageCompleteProgMsg = value; NotifyPropertyChanges("InstallUtilityPercentageCompleteProgMsg"); }
        }

        string _VersionUpdatedTo = string.Empty;
        public string VersionUpdatedTo
        {
            get { return _VersionUpdatedTo; }
            set { _VersionUpdatedTo = value; NotifyPropertyChanges("VersionUpdatedTo"); } 
        }

        /// <summary>
        /// Number of new plug-ins found. It is set from the search result or from the lists given
        /// for auto download.
        /// </summary>
        int _NewPluginCount = 0;
        public int NewPluginCount
        {
            get { return _NewPluginCount; }
            set { _NewPluginCount = value; NotifyPropertyChanges("NewPluginCount"); }
        }

        /// <summary>
        /// In the search-complete path this is updated plus new plug-ins: 3 updated and 2 new give
        /// 5. InitAutoDownload sets it to the updated count only.
        /// </summary>
        int _UpdatedPluginCount = 0;
        public int UpdatedPluginCount
        {
            get { return _UpdatedPluginCount; }
            set { _UpdatedPluginCount = value; NotifyPropertyChanges("UpdatedPluginCount"); }
        }
        /// <summary>
        /// Has no initializer, so it starts as Visible, the zero value of the Visibility enum,
        /// until a check or SetScreenState changes it.
        /// </summary>
        Visibility _UtilityUpdateFound;
        public Visibility UtilityUpdateFound
        {
            get { return _UtilityUpdateFound; }
            set { _UtilityUpdateFound = value; NotifyPropertyChanges("UtilityUpdateFound"); }
        }

        /// <summary>
        /// Has no initializer, so it starts Visible. After a search it shows when any plug-in, new
        /// or updated, is pending. In the auto paths it shows only for updated ones.
        /// </summary>
        Visibility _PlugInUpdateFound;
        public Visibility PlugInUpdateFound
        {
            get { return _PlugInUpdateFound; }
            set { _PlugInUpdateFound = value; NotifyPropertyChanges("PlugInUpdateFound"); }
        }

        /// <summary>
        /// Starts Visible, the default enum value. It is made Hidden whenever the NewPlugins list
        /// is empty.
        /// </summary>
        Visibility _NewPlugInUpdateFound;
        public Visibility NewPlugInUpdateFound
        {
            get { return _NewPlugInUpdateFound; }
            set { _NewPlugInUpdateFound = value; NotifyPropertyChanges("NewPlugInUpdateFound"); }
        }

        /// <summary>
        /// Rows use Hidden rather than Collapsed in the update paths, so a hidden row still keeps
        /// its layout space. Whole screens use Collapsed.
        /// </summary>
        Visibility _PlugInProgressDisp = Visibility.Collapsed;
        public Visibility PlugInProgressDisp
        {
            get { return _PlugInProgressDisp; }
            set { _PlugInProgressDisp = value; NotifyPropertyChanges("PlugInProgressDisp"); }
        }

        /// <summary>
        /// Hidden for every update type other than AllUpdates, because those flows never touch the
        /// utility.
        /// </summary>
        Visibility _UtilityProgressDisp = Visibility.Collapsed;
        public Visibility UtilityProgressDisp
        {
            get { return _UtilityProgressDisp; }
            set { _UtilityProgressDisp = value; NotifyPropertyChanges("UtilityProgressDisp"); }
        }

        /// <summary>
        /// Every SetScreenState case collapses this, even Intro, which shows StartScreen instead.
        /// </summary>
        Visibility _IntroScreen = Visibility.Collapsed;
        public Visibility IntroScreen
        {
            get { return _IntroScreen; }
            set { _IntroScreen = value; NotifyPropertyChanges("IntroScreen"); }
        }

        /// <summary>
        /// Visible for the Intro, search, search-result and error states. It is collapsed once
        /// downloading or installing begins.
        /// </summary>
        Visibility _StartScreen = Visibility.Collapsed;
        public Visibility StartScreen
        {
            get { return _StartScreen; }
            set { _StartScreen = value; NotifyPropertyChanges("StartScreen"); }
        }

        /// <summary>
        /// Visible only in the Downloading and Downloading_Paused states.
        /// </summary>
        Visibility _DownloadScreen = Visibility.Collapsed;
        public Visibility DownloadScreen
        {
            get { return _DownloadScreen; }
            set { _DownloadScreen = value; NotifyPropertyChanges("DownloadScreen"); }
        }

        /// <summary>
        /// Visible from Installing through Install_InstallComplete.
        /// </summary>
        Visibility _InstallScreen = Visibility.Collapsed;
        public Visibility InstallScreen
        {
            get { return _InstallScreen; }
            set { _InstallScreen = value; NotifyPropertyChanges("InstallScreen"); }
        }

        /// <summary>
        /// Shows while the search runs (Intro and Searching states) and is collapsed when any
        /// search result state is set.
        /// </summary>
        Visibility _NetworkSearch = Visibility.Collapsed;
        public Visibility NetworkSearch
        {
            get { return _NetworkSearch; }
            set { _NetworkSearch = value; NotifyPropertyChanges("NetworkSearch"); }
        }

        /// <summary>
        /// Visible both when updates were found and when they were found but disk space is short,
        /// so the space message appears beside the results.
        /// </summary>
        Visibility _NetworkFound = Visibility.Collapsed;
        public Visibility NetworkFound
        {
            get { return _NetworkFound; }
            set { _NetworkFound = value; NotifyPropertyChanges("NetworkFound"); }
        }

        /// <summary>
        /// Shown only by the ScannerNetworkNotFound state. That state is set when the update
        /// service fails to start or the search reports the network missing.
        /// </summary>
        Visibility _NetworkNotFound = Visibility.Collapsed;
        public Visibility NetworkNotFound
        {
            get { return _NetworkNotFound; }
            set { _NetworkNotFound = value; NotifyPropertyChanges("NetworkNotFound"); }
        }

        /// <summary>
        /// Shown only by the ScannerNetworkNoUpdates state.
        /// </summary>
        Visibility _NoUpdates = Visibility.Collapsed;
        public Visibility NoUpdates
        {
            get { return _NoUpdates; }
            set { _NoUpdates = value; NotifyPropertyChanges("NoUpdates"); }
        }

        /// <summary>
        /// Close is offered only on the terminal search states (not found, not enough space, no
        /// updates, plug-in not found). Finish takes its place after install.
        /// </summary>
        Visibility _CloseButton = Visibility.Collapsed;
        public Visibility CloseButton
        {
            get { return _CloseButton; }
            set { _CloseButton = value; NotifyPropertyChanges("CloseButton"); }
        }

        /// <summary>
        /// Visible in every state SetScreenState handles. Whether it can be clicked is controlled
        /// separately by IsEnabledCancelButton.
        /// </summary>
        Visibility _CancelButton = Visibility.Collapsed;
        public Visibility CancelButton
        {
            get { return _CancelButton; }
            set { _CancelButton = value; NotifyPropertyChanges("CancelButton"); }
        }

        /// <summary>
        /// Visible while searching, downloading and installing. It is collapsed on the error and
        /// result-only states.
        /// </summary>
        Visibility _ContinueButton = Visibility.Collapsed;
        public Visibility ContinueButton
        {
            get { return _ContinueButton; }
            set { _ContinueButton = value; NotifyPropertyChanges("ContinueButton"); }
        }

        /// <summary>
        /// Starts true, but SetScreenState disables it for search, download and install. Only
        /// ScannerNetworkFound enables it again.
        /// </summary>
        bool _ContinueButtonEnable = true;
        public bool ContinueButtonEnable
        {
            get { return _ContinueButtonEnable; }
            set { _ContinueButtonEnable = value; NotifyPropertyChanges("ContinueButtonEnable"); }
        }

        /// <summary>
        /// Shown only with the install-complete state. ShowActivityReport serves it.
        /// </summary>
        Visibility _ActivityReportButton = Visibility.Collapsed;
        public Visibility ActivityReportButton
        {
            get { return _ActivityReportButton; }
            set { _ActivityReportButton = value; NotifyPropertyChanges("ActivityReportButton"); }
        }

        /// <summary>
        /// Shown only when the flow reaches Install_InstallComplete.
        /// </summary>
        Visibility _FinishButton = Visibility.Collapsed;
        public Visibility FinishButton
        {
            get { return _FinishButton; }
            set { _FinishButton = value; NotifyPropertyChanges("FinishButton"); }
        }

        /// <summary>
        /// SetScreenState collapses this in most states. The search and auto-download paths set it
        /// Visible when application updates exist, and ScannerNetworkFound leaves that value in
        /// place.
        /// </summary>
        Visibility _RebootWarningPanel = Visibility.Collapsed;
        public Visibility RebootWarningPanel
        {
            get { return _RebootWarningPanel; }
            set { _RebootWarningPanel = value; NotifyPropertyChanges("RebootWarningPanel"); }
        }

        /// <summary>
        /// Set Visible only by ScannerNetworkNotEnoughSpace and collapsed only by
        /// ScannerNetworkFound. The other states leave it as it was.
        /// </summary>
        Visibility _NotEnoughDiskSpaceMsg = Visibility.Collapsed;
        public Visibility NotEnoughDiskSpaceMsg
        {
            get { return _NotEnoughDiskSpaceMsg; }
            set { _NotEnoughDiskSpaceMsg = value; NotifyPropertyChanges("NotEnoughDiskSpaceMsg"); }
        }

        /// <summary>
        /// No initializer, so it starts Visible. It is hidden when disk space is short and shown
        /// again when updates are found.
        /// </summary>
        Visibility _ContinueMsg;
        public Visibility ContinueMsg
        {
            get { return _ContinueMsg; }
            set { _ContinueMsg = value; NotifyPropertyChanges("ContinueMsg"); }
        }

        /// <summary>
        /// CheckUpdates collapses this at the start of each run, because no SetScreenState case
        /// other than ScannerNetworkPlugInNotFound touches it.
        /// </summary>
        Visibility _PlugInNotFound = Visibility.Collapsed;
        public Visibility PlugInNotFound
        {
            get { return _PlugInNotFound; }
            set { _PlugInNotFound = value; NotifyPropertyChanges("PlugInNotFound"); }
        }

        /// <summary>
        /// Built by SetScreenState for ScannerNetworkPlugInNotFound, with wording that depends on
        /// the update type.
        /// </summary>
        string _PlugInNotFoundDesc = null;
        public string PlugInNotFoundDesc
        {
            get { return _PlugInNotFoundDesc; }
            set { _PlugInNotFoundDesc = value; NotifyPropertyChanges("PlugInNotFoundDesc"); }
        }

        /// <summary>
        /// Set Visible by the Installing state and collapsed by Install_InstallComplete.
        /// </summary>
        Visibility _InstallInProgress = Visibility.Collapsed;
        public Visibility InstallInProgress
        {
            get { return _InstallInProgress; }
            set { _InstallInProgress = value; NotifyPropertyChanges("InstallInProgress"); }
        }

        /// <summary>
        /// Set Visible only on install completion. No state in SetScreenState collapses it again.
        /// </summary>
        Visibility _InstallComplete = Visibility.Collapsed;
        public Visibility InstallComplete
        {
            get { return _InstallComplete; }
            set { _InstallComplete = value; NotifyPropertyChanges("InstallComplete"); }
        }

        /// <summary>
        /// Reset to true by CheckUpdates. Each terminal state (network not found, no space, no
        /// updates, plug-in not found, install complete) disables it.
        /// </summary>
        bool _IsEnabledCancelButton = true;
        public bool IsEnabledCancelButton
        {
            get { return _IsEnabledCancelButton; }
            set { _IsEnabledCancelButton = value; NotifyPropertyChanges("IsEnabledCancelButton"); }
        }
        #region Events
        /// <summary>
        /// The view's binding channel. NotifyPropertyChanges raises it from every notifying setter.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler ExitCheckForUpdates;
        /// <summary>
        /// Raised once, guarded by ErrorOccured, when the search returns WebServiceError.
        /// </summary>
        public event EventHandler CheckForUpdatesError;
        /// <summary>
        /// Raised once for any search status the handler does not recognise, and for a failed
        /// plug-in download.
        /// </summary>
        public event EventHandler CheckForUpdatesWebServiceError;
        /// <summary>
        /// Raised once when an install progress or install state event reports failure outside the
        /// app-install leg.
        /// </summary>
        public event EventHandler CheckForUpdatesInstallError;

        /// <summary>
        /// Checks for subscribers before raising, so the class works with no view attached.
        /// </summary>
        public void NotifyPropertyChanges(string PropertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        /// <summary>
        /// A separate event with the same argument type as PropertyChanged, raised through
        /// NotifyScreenChanged.
        /// </summary>
        public event PropertyChangedEventHandler ScreenChanged;

        public void NotifyScreenChanged(string PropertyName)
        {
            if (ScreenChanged != null)
            {
                ScreenChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        #endregion
        /// <summary>
        /// Holds the application, updated and new plug-in lists plus CurrentType. CurrentType tells
        /// the download and install handlers whether an event belongs to the utility leg or the
        /// plug-in leg. CheckUpdates replaces it with an empty instance, and the auto modes replace
        /// it with UpdateInfo's lists.
        /// </summary>
        WebUpdates webUpdates = new WebUpdates();
        /// <summary>
        /// Tracks which leg is running, so the error handlers can tell a tolerated utility failure
        /// from a plug-in failure that ends the flow.
        /// </summary>
        private enum CheckForUpdatesFlowState
        {
            Idle = 0,
            DownloadingAppUpdates,
            DownloadingPlugInUpdates,
            InstallingAppUpdates,
            InstallingPlugInUpdates,
            Complete
        }

        /// <summary>
        /// Sum of Size over PluginUpdates and NewPlugins. For example, sizes 2,000,000 and 500,000
        /// give 2,500,000, which GetDownloadSize shows as "2.4MB" before download starts.
        /// </summary>
        private long pendingPlugInDownloadSize;
        /// <summary>
        /// Defaults to Idle. The download and install starters set it before each asynchronous
        /// call, so a failure event sees the leg it belongs to.
        /// </summary>
        private CheckForUpdatesFlowState CurrentState;
        /// <summary>
        /// The handlers are kept in fields so the same delegate objects are added to and removed
        /// from the NGEvents singleton. Which of them are created depends on the constructor's
        /// mode.
        /// </summary>
        private EventHandler<CheckForUpdatesCompleteEventArgs> chkUpdateCompleteEventHandler;
        private EventHandler<WebDownloadStatusEventArgs> chkUpdateWebDownloadEventHandler;
        private EventHandler<WebDownloadProgressEventArgs> chkUpdateWebDownloadProgressEventHandler;
        private EventHandler<InstallUpdateEventArgs> chkUpdateInstallEventHandler;
        private EventHandler<InstallUpdatesProgressEventArgs> chkUpdateInstallProgressEventHandler;

        /// <summary>
        /// The mode comes from UpdateInfo.AutoInstallMode. A null updateInfo falls into the plain
        /// interactive branch.
        /// </summary>
        public CheckForUpdatesData(CheckForUpdatesInfo updateInfo)
        {
            UpdateInfo = updateInfo;
            // Download-and-install mode: there is no search and no download. The lists come from
            // UpdateInfo, and installation is scheduled on a timer.
            if (_UpdateInfo != null && _UpdateInfo.AutoInstallMode == CheckForUpdatesInfo.CheckForUpdatesMode.DownloadAndInstall)
            {
                CurrentState = CheckForUpdatesFlowState.Idle;
                SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.Installing);

                // Only install handlers are created here, because this mode never searches or
                // downloads.
                chkUpdateInstallEventHandler = new EventHandler<InstallUpdateEventArgs>(OnInstallUpdateEvent);
                chkUpdateInstallProgressEventHandler = new EventHandler<InstallUpdatesProgressEventArgs>(OnInstallUpdatesProgressEvent);
                System.Threading.Thread.Sleep(10);
                // InstallPlugInUpdates installs this list, so it must be set before the timer
                // fires AutoInstallUpdates.
                PendingPluginUpdates = UpdateInfo.AutoDownloadPendingPluginUpdates;
                webUpdates = UpdateInfo.AutoDownloadWebUpdates;
                // Sets visibilities, counts and the pending size from the given lists. A disk
                // space shortfall shows the not-enough-space screen.
                InitAutoDownload();                
                // One-shot timer: it fires after 500 ms, and Timeout.Infinite as the period stops
                // it repeating. Storing it in tm keeps a reference so it is not garbage-collected
                // before it fires.
                tm = new Timer(new TimerCallback(AutoInstallUpdates), null, 500, Timeout.Infinite);                
            }
            else if (_UpdateInfo != null && _UpdateInfo.AutoInstallMode == CheckForUpdatesInfo.CheckForUpdatesMode.Download)
            {
                CurrentState = CheckForUpdatesFlowState.Idle;
                chkUpdateWebDownloadEventHandler = new EventHandler<WebDownloadStatusEventArgs>(OnWebDownloadEvent);
                chkUpdateWebDownloadProgressEventHandler = new EventHandler<WebDownloadProgressEventArgs>(OnWebDownloadProgressEvent);
                chkUpdateInstallEventHandler = new EventHandler<InstallUpdateEventArgs>(OnInstallUpdateEvent);
                chkUpdateInstallProgressEventHandler = new EventHandler<InstallUpdatesProgressEventArgs>(OnInstallUpdatesProgressEvent);
                System.Threading.Thread.Sleep(10);
                PendingPluginUpdates = UpdateInfo.AutoDownloadPendingPluginUpdates;
                webUpdates = UpdateInfo.AutoDownloadWebUpdates;
                InitAutoDownload();
                
                // Starts the download on the constructing thread. Completion events then chain
                // into install as in the interactive flow.
                StartDownload();
                
            }
            else
            {
                // Interactive mode: it shows the Intro screen, which SetScreenState treats the
                // same as Searching, and creates all five handlers. Nothing runs until
                // CheckUpdates is called.
                CurrentState = CheckForUpdatesFlowState.Idle;
                SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.Intro);
                chkUpdateCompleteEventHandler = new EventHandler<CheckForUpdatesCompleteEventArgs>(OnCheckForUpdateCompleteEvent);
                chkUpdateWebDownloadEventHandler = new EventHandler<WebDownloadStatusEventArgs>(OnWebDownloadEvent);
                chkUpdateWebDownloadProgressEventHandler = new EventHandler<WebDownloadProgressEventArgs>(OnWebDownloadProgressEvent);
                chkUpdateInstallEventHandler = new EventHandler<InstallUpdateEventArgs>(OnInstallUpdateEvent);
                chkUpdateInstallProgressEventHandler = new EventHandler<InstallUpdatesProgressEventArgs>(OnInstallUpdatesProgressEvent);
            }
        }
        
        /// <summary>
        /// Starts one interactive search and can be called again after a cancel or error. It resets
        /// every per-run flag first, so stale errors or pause requests from a previous run do not
        /// block this one.
        /// </summary>
        public void CheckUpdates()
        {
            try
            {
                CheckForUpdatesInProgress = true;
                CheckForUpdatesCanceled = false;
                PlugInNotFound = Visibility.Collapsed;
                ResumeAppInstall = false;
                ResumePlugInInstall = false;
                IsEnabledCancelButton = true;
                ErrorOccured = false;
                AppDownloadErrorOccured = false;
                RebootWarningPanel = Visibility.Collapsed;
                PauseInstall = false;
                // A fresh, empty set is needed because OnCheckForUpdateCompleteEvent appends
                // results with AddRange. Reusing the old instance would add each run's results to
                // the last.
                webUpdates = new WebUpdates();
                SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.Searching);
                System.Threading.Thread.Sleep(10);
                // Runs the search on a thread-pool thread after 10 ms, once, so this method
                // returns at once and the Searching screen can be shown.
                tm = new System.Threading.Timer(new TimerCallback(StartCheckForUpdates), null, 10, Timeout.Infinite);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Timer callback: sender is the timer's null state. It subscribes the completion handler
        /// before starting the asynchronous search, so the result event cannot come before the
        /// handler is attached.
        /// </summary>
        private void StartCheckForUpdates(object sender)
        {
            if (UpdateInfo != null)
            {
                // Cleared here and set again only if the result includes application updates.
                restartRequired = false;
                ApplicationManager appMan = ApplicationManager.GetManager();
                // If the update service cannot start, no search is made. The run is marked as
                // failed and the network-not-found screen is shown.
                if (appMan.InitAppUpdateService())
                {
                    NGEvents.GetManager().CheckForUpdateCompleteEvent += chkUpdateCompleteEventHandler;
                    switch (UpdateInfo.UpdateType)
                    {
                        // Only AllUpdates asks for utility updates. Every plug-in-only variant
                        // hides the utility rows with Hidden.
                        case GlobalEnumerations.CheckForUpdatesType.AllUpdates:
                            appMan.CheckForAllUpdatesAsync();
                            break;
                        case GlobalEnumerations.CheckForUpdatesType.PlugInUpdates:
                            UtilityUpdateFound = Visibility.Hidden;
                            UtilityProgressDisp = Visibility.Hidden;
                            appMan.CheckForNewAndUpdatedPlugInsAsync();
                            break;
                        case GlobalEnumerations.CheckForUpdatesType.PlugInUpdatesForScnModel:
                            UtilityUpdateFound = Visibility.Hidden;
                            UtilityProgressDisp = Visibility.Hidden;
                            // With no models in PluginVersion no search starts, so no completion
                            // event arrives and the screen stays on Searching.
                            if(UpdateInfo.PluginVersion.Models.Count > 0)
                            {
                                string model = UpdateInfo.Model;
                                // An empty Model falls back to the first listed model. The same
                                // rule builds the not-found text in SetScreenState.
                                if (UpdateInfo.Model == "")
                                {
                                    model = UpdateInfo.PluginVersion.Models[0];
                                }

                                appMan.CheckPlugInsUpdatesForScnModelAsync(model);
                            }
                            break;
                        case GlobalEnumerations.CheckForUpdatesType.PlugInUpdatesForScnModelAndFw:
                            UtilityUpdateFound = Visibility.Hidden;
                            UtilityProgressDisp = Visibility.Hidden;

                            if(UpdateInfo.PluginVersion.Models.Count > 0)
                            {
                                // This variant always uses the first listed model and
                                // PluginVersion.Firmware, and ignores UpdateInfo.Model.
                                string model = UpdateInfo.PluginVersion.Models[0];
                                string fw = UpdateInfo.PluginVersion.Firmware;
                                appMan.CheckPlugInsUpdatesForScnFirmwareAsync(model, fw);
                            }
                            break;
                        case GlobalEnumerations.CheckForUpdatesType.PlugInUpdatesForScnFirmware:
                            UtilityUpdateFound = Visibility.Hidden;
                            UtilityProgressDisp = Visibility.Hidden;
                            // Searches by UpdateInfo.Firmware alone, passing "*" in place of a
                            // model.
                            appMan.CheckPlugInsUpdatesForScnFirmwareAsync("*", UpdateInfo.Firmware);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // Marking the error makes any later completion event for this run be ignored.
                    ErrorOccured = true;
                    SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkNotFound);
                }
            }
        }

        /// <summary>
        /// Used by the two auto modes in place of a search result. It derives the same row
        /// visibilities, counts, pending size and disk check from the lists already in webUpdates.
        /// </summary>
        private void InitAutoDownload()
        {
            // Application updates mean a restart follows install, so the warning is shown and
            // restartRequired is set.
            if (webUpdates.ApplicationUpdates.Count > 0)
            {
                RebootWarningPanel = Visibility.Visible;
                restartRequired = true;
            }
            // Reset before summing so the value reflects only the current lists.
            pendingPlugInDownloadSize = 0;
            foreach (ScannerPlugInVersion plugin in webUpdates.PluginUpdates)
            {
                pendingPlugInDownloadSize = pendingPlugInDownloadSize + plugin.Size;
            }

            foreach (ScannerPlugInVersion plugin in webUpdates.NewPlugins)
            {
                pendingPlugInDownloadSize = pendingPlugInDownloadSize + plugin.Size;
            }
            // AllUpdates shows the utility rows when app updates exist. The other types hide them
            // and stop early when there are no plug-ins.
            if (UpdateInfo.UpdateType == GlobalEnumerations.CheckForUpdatesType.AllUpdates)
            {
                if (webUpdates.ApplicationUpdates.Count > 0)
                {
                    UtilityUpdateFound = Visibility.Visible;
                    UtilityProgressDisp = Visibility.Visible;
                }
                else
                {
                    UtilityUpdateFound = Visibility.Hidden;
                    UtilityProgressDisp = Visibility.Hidden;
                }

                // The plug-in progress row is hidden only when both plug-in lists are empty.
                if ((webUpdates.NewPlugins.Count == 0) && (webUpdates.PluginUpdates.Count == 0))
                {
                    PlugInProgressDisp = Visibility.Hidden;
                }
                else
                {
                    PlugInProgressDisp = Visibility.Visible;
                }

                if (webUpdates.PluginUpdates.Count == 0)
                {
                    PlugInUpdateFound = Visibility.Hidden;
                }
                else
                {
                    PlugInUpdateFound = Visibility.Visible;
                }

                if (webUpdates.NewPlugins.Count == 0)
                {
                    NewPlugInUpdateFound = Visibility.Hidden;
                }
                else
                {
                    NewPlugInUpdateFound = Visibility.Visible;
                }

                // Unlike the search-complete path, only updated plug-ins are counted here. New
                // ones go to NewPluginCount.
                UpdatedPluginCount = webUpdates.PluginUpdates.Count;
                NewPluginCount = webUpdates.NewPlugins.Count;

                ApplicationManager appMan = ApplicationManager.GetManager();
                // On a shortfall the not-enough-space screen is shown and the rest of this method
                // is skipped.
                if (!appMan.IsDiskSpaceAvailableForUpdates(webUpdates))
                {
                    SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkNotEnoughSpace);
                    return;
                }
            }
            else
            {
                UtilityUpdateFound = Visibility.Hidden;
                UtilityProgressDisp = Visibility.Hidden;
                // A plug-in-only run with nothing to install ends on the no-updates screen.
                if ((webUpdates.NewPlugins.Count == 0) && (webUpdates.PluginUpdates.Count == 0))
                {
                    SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkNoUpdates);
                    return;
                }


                if (webUpdates.PluginUpdates.Count == 0)
                {
                    PlugInUpdateFound = Visibility.Hidden;
                }
                else
                {
                    PlugInUpdateFound = Visibility.Visible;
                }

                if (webUpdates.NewPlugins.Count == 0)
                {
                    NewPlugInUpdateFound = Visibility.Hidden;
                }
                else
                {
                    NewPlugInUpdateFound = Visibility.Visible;
                }

                // Shown without a check here, because the early return above guarantees at least
                // one plug-in.
                PlugInProgressDisp = Visibility.Visible;
                
                UpdatedPluginCount = webUpdates.PluginUpdates.Count;
                NewPluginCount = webUpdates.NewPlugins.Count;

                ApplicationManager appMan = ApplicationManager.GetManager();
                // A shortfall here changes only the screen. The constructor still goes on to start
                // the download or the install timer.
                if (!appMan.IsDiskSpaceAvailableForUpdates(webUpdates))
                {
                    SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkNotEnoughSpace);
                }                
            }
        }
        /// <summary>
        /// Handles the search result on whatever thread NGEvents raises it. If ErrorOccured is
        /// already true, a Success status fails the first test and drops to the final else, whose
        /// guard is false, so the late result is ignored.
        /// </summary>
        private void OnCheckForUpdateCompleteEvent(object sender, CheckForUpdatesCompleteEventArgs e)
        {
            if (e.Status == GlobalEnumerations.CheckForUpdatesReturnCodes.Success && ErrorOccured == false)
            {
                // Model-specific searches that find nothing report plug-in not found instead of
                // the general no-updates screen, and return early.
                if (UpdateInfo.UpdateType == GlobalEnumerations.CheckForUpdatesType.PlugInUpdatesForScnModelAndFw ||
                    UpdateInfo.UpdateType == GlobalEnumerations.CheckForUpdatesType.PlugInUpdatesForScnModel)
                {
                    if (e.PluginUpdates.Count == 0 && e.NewPlugins.Count == 0)
                    {
                        SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkPlugInNotFound);
                        return;
                    }
                }
                // All three lists empty: show no-updates and keep webUpdates empty.
                if ((e.PluginUpdates.Count == 0) && (e.NewPlugins.Count == 0) && (e.ApplicationUpdates.Count == 0))
                {
                    SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkNoUpdates);
                }
                else
                {
                    // Results are appended to the set emptied by CheckUpdates. StartDownload and
                    // the install methods read these lists later.
                    webUpdates.ApplicationUpdates.AddRange(e.ApplicationUpdates);
                    webUpdates.PluginUpdates.AddRange(e.PluginUpdates);
                    webUpdates.NewPlugins.AddRange(e.NewPlugins);
                    // ScannerNetworkFound does not reset RebootWarningPanel, so the warning set
                    // here stays visible on the results screen.
                    if (webUpdates.ApplicationUpdates.Count > 0)
                    {
                        RebootWarningPanel = Visibility.Visible;
                        restartRequired = true;
                    }
                    // Pending download size is recomputed from the merged lists. For example, one
                    // 1,500,000-byte update and no new plug-ins gives 1,500,000, shown as "1.4MB".
                    pendingPlugInDownloadSize = 0;
                    foreach (ScannerPlugInVersion plugin in webUpdates.PluginUpdates)
                    {
                        pendingPlugInDownloadSize = pendingPlugInDownloadSize + plugin.Size;
                    }

                    foreach (ScannerPlugInVersion plugin in webUpdates.NewPlugins)
                    {
                        pendingPlugInDownloadSize = pendingPlugInDownloadSize + plugin.Size;
                    }



                    if (UpdateInfo.UpdateType == GlobalEnumerations.CheckForUpdatesType.AllUpdates)
                    {
                        if (e.ApplicationUpdates.Count > 0)
                        {
                            UtilityUpdateFound = Visibility.Visible;
                            UtilityProgressDisp = Visibility.Visible;
                        }
                        else
                        {
                            UtilityUpdateFound = Visibility.Hidden;
                            UtilityProgressDisp = Visibility.Hidden;
                        }

                        if ((e.NewPlugins.Count == 0) && (e.PluginUpdates.Count == 0))
                        {
                            PlugInProgressDisp = Visibility.Hidden;
                        }
                        else
                        {
                            PlugInProgressDisp = Visibility.Visible;
                        }

                        // Here the updated-plug-in row shows when either plug-in list is
                        // non-empty, so a run with only new plug-ins still shows it.
                        if (e.PluginUpdates.Count == 0 && e.NewPlugins.Count == 0)
                        {
                            PlugInUpdateFound = Visibility.Hidden;
                        }
                        else
                        {
                            PlugInUpdateFound = Visibility.Visible;
                        }

                        if (e.NewPlugins.Count == 0)
                        {
                            NewPlugInUpdateFound = Visibility.Hidden;
                        }
                        else
                        {
                            NewPlugInUpdateFound = Visibility.Visible;
                        }

                        // Updated plus new. For example, 4 updated and 1 new give
                        // UpdatedPluginCount 5 and NewPluginCount 1.
                        UpdatedPluginCount = e.PluginUpdates.Count + e.NewPlugins.Count;
                        NewPluginCount = e.NewPlugins.Count;

                        ApplicationManager appMan = ApplicationManager.GetManager();
                        // The disk check decides between the not-enough-space screen and the
                        // normal found screen with Continue enabled.
                        if (!appMan.IsDiskSpaceAvailableForUpdates(webUpdates))
                        {
                            SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkNotEnoughSpace);
                        }
                        else
                        {
                            SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkFound);
                        }
                    }
                    else
                    {
                        UtilityUpdateFound = Visibility.Hidden;
                        UtilityProgressDisp = Visibility.Hidden;
                        // A plug-in-only run that found only application updates still ends as
                        // no-updates, because those updates are outside its scope.
                        if ((e.NewPlugins.Count == 0) && (e.PluginUpdates.Count == 0))
                        {
                            SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkNoUpdates);
                        }
                        else
                        {
                            if (e.PluginUpdates.Count == 0 && e.NewPlugins.Count == 0)
                            {
                                PlugInUpdateFound = Visibility.Hidden;
                            }
                            else
                            {
                                PlugInUpdateFound = Visibility.Visible;
                            }

                            if (e.NewPlugins.Count == 0)
                            {
                                NewPlugInUpdateFound = Visibility.Hidden;
                            }
                            else
                            {
                                NewPlugInUpdateFound = Visibility.Visible;
                            }

                            // Always Visible here, because this branch is reached only when at
                            // least one plug-in list is non-empty.
                            PlugInProgressDisp = Visibility.Visible;
                    
                            UpdatedPluginCount = e.PluginUpdates.Count + e.NewPlugins.Count;
                            NewPluginCount = e.NewPlugins.Count;


                            ApplicationManager appMan = ApplicationManager.GetManager();
                            if (!appMan.IsDiskSpaceAvailableForUpdates(webUpdates))
                            {
                                SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkNotEnoughSpace);
                            }
                            else
                            {
                                SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkFound);
                            }
                        }
                    }
                }
                // Detaching after a handled success stops a later completion event from re-running
                // this logic. The early plug-in-not-found return leaves the handler attached.
                NGEvents.GetManager().CheckForUpdateCompleteEvent -= chkUpdateCompleteEventHandler;
            }
            else if (e.Status == GlobalEnumerations.CheckForUpdatesReturnCodes.Error)
            {
                ErrorOccured = true;
                NGEvents.GetManager().CheckForUpdateCompleteEvent -= chkUpdateCompleteEventHandler;
            }
            else if (e.Status == GlobalEnumerations.CheckForUpdatesReturnCodes.ScannerNetworkNotFound)
            {
                ErrorOccured = true;
                NGEvents.GetManager().CheckForUpdateCompleteEvent -= chkUpdateCompleteEventHandler;
                SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkNotFound);
            }
            else if (e.Status == GlobalEnumerations.CheckForUpdatesReturnCodes.WebServiceError)
            {
                if (ErrorOccured == false)
                {
                    ErrorOccured = true;
                    NGEvents.GetManager().CheckForUpdateCompleteEvent -= chkUpdateCompleteEventHandler;
                    CheckForUpdatesError(null, new EventArgs());
                }
               
            }
            else
            {
                if (ErrorOccured == false)
                {
                    NGEvents.GetManager().CheckForUpdateCompleteEvent -= chkUpdateCompleteEventHandler;
                    ErrorOccured = true;
                    CheckForUpdatesWebServiceError(null, new EventArgs());
                }
                
            }
            
        }

        /// <summary>
        /// Starts the plug-in download leg with new plug-ins first, then updated ones. CurrentType
        /// is switched before the call so progress events feed the plug-in bar. With nothing
        /// pending it goes straight to install-complete.
        /// </summary>
        public void DownloadPlugInUpdates()
        {
            ApplicationManager appMan = ApplicationManager.GetManager();
            webUpdates.CurrentType = GlobalEnumerations.WebUpdateFileTypes.UpdatePlugIn;
            List<ScannerPlugInVersion> pendingPlugins = new List<ScannerPlugInVersion>();
            pendingPlugins.AddRange(webUpdates.NewPlugins);
            pendingPlugins.AddRange(webUpdates.PluginUpdates);
            
            if (pendingPlugins.Count > 0)
            {
                // Set before the asynchronous call so a download error is treated as a plug-in
                // failure and not as the tolerated utility failure.
                CurrentState = CheckForUpdatesFlowState.DownloadingPlugInUpdates;
                appMan.DownloadPlugInsAsync(pendingPlugins);
            }            
            else
            {
                SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.Install_InstallComplete);
            }
        }

        /// <summary>
        /// Subscribes the download handlers and starts the first leg. With AllUpdates and
        /// application updates that leg is the utility download, and OnWebDownloadEvent chains the
        /// plug-in download after it. Otherwise only plug-ins are downloaded.
        /// </summary>
        public void StartDownload()
        {
            try
            {
                ApplicationManager appMan = ApplicationManager.GetManager();
                NGEvents.GetManager().WebDownloadEvent += chkUpdateWebDownloadEventHandler;
                NGEvents.GetManager().WebDownloadProgressEvent += chkUpdateWebDownloadProgressEventHandler;
                // Cleared so that download completion goes straight on to install unless a cancel
                // sets it again.
                PauseInstall = false;
                if (UpdateInfo.UpdateType == GlobalEnumerations.CheckForUpdatesType.AllUpdates)
                {                    
                    SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.Downloading);
                    PlugInPercentageComplete = 0;
                    UtilityPercentageComplete = 0;
                    UtilityProgressDisp = Visibility.Visible;
                    // Shows the total plug-in size before any progress event replaces the message.
                    PlugInPercentageCompleteProgMsg = GetDownloadSize(pendingPlugInDownloadSize);
                    UtilityPercentageCompleteProgMsg = "";
                    // Set before the branch so utility progress events go to the utility bar.
                    // DownloadPlugInUpdates switches it back if there is no utility update.
                    webUpdates.CurrentType = GlobalEnumerations.WebUpdateFileTypes.UpdateApp;

                    if (webUpdates.ApplicationUpdates.Count > 0)
                    {
                        CurrentState = CheckForUpdatesFlowState.DownloadingAppUpdates;
                        appMan.DownloadAppUpdatesAsync(webUpdates.ApplicationUpdates);
                    }
                    else
                    {
                        UtilityUpdateFound = Visibility.Hidden;
                        UtilityProgressDisp = Visibility.Hidden;
                        DownloadPlugInUpdates();
                    }
                }
                else
                {
                    SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.Downloading);
                    PlugInPercentageComplete = 0;
                    UtilityPercentageComplete = 0;
                    PlugInPercentageCompleteProgMsg = GetDownloadSize(pendingPlugInDownloadSize);
                    UtilityPercentageCompleteProgMsg = "";
                    UtilityProgressDisp = Visibility.Hidden;
                    webUpdates.CurrentType = GlobalEnumerations.WebUpdateFileTypes.UpdatePlugIn;
                    DownloadPlugInUpdates();
                }
                
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs an install that OnWebDownloadEvent put off because PauseInstall was set when a
        /// download finished. A pending app install takes priority; plug-ins then follow through
        /// the install-complete chain. Both flags are cleared so each postponed install runs once.
        /// </summary>
        public void ProcessPendingInstalls()
        {
            if (ResumeAppInstall)
            {
                InstallAppUpdates();
            }
            else if (ResumePlugInInstall)
            {
                InstallPlugInUpdates();
            }
            ResumeAppInstall = false;
            ResumePlugInInstall = false;
        }
        /// <summary>
        /// Installs the utility updates. The install handlers attached here also serve the plug-in
        /// install that InstallAllPlugIns starts afterwards, since that method does not subscribe
        /// again.
        /// </summary>
        public void InstallAppUpdates()
        {
            // Marks the app leg so an install error falls back to installing plug-ins and does not
            // end the flow.
            CurrentState = CheckForUpdatesFlowState.InstallingAppUpdates;
            ApplicationManager appMan = ApplicationManager.GetManager();
            // Routes install progress events to the utility bar.
            webUpdates.CurrentType = GlobalEnumerations.WebUpdateFileTypes.UpdateApp;
            NGEvents.GetManager().InstallUpdateEvent += chkUpdateInstallEventHandler;
            NGEvents.GetManager().InstallUpdatesProgressEvent += chkUpdateInstallProgressEventHandler;        
            
            appMan.InstallAppUpdatesAsync(webUpdates.ApplicationUpdates);

            // The Installing screen is set after the asynchronous call has started.
            SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.Installing);          
        }

        /// <summary>
        /// Installs PendingPluginUpdates, which OnWebDownloadEvent or the constructor must have
        /// set. It leaves CurrentType as it is, so progress routing depends on the value an earlier
        /// step left.
        /// </summary>
        public void InstallPlugInUpdates()
        {
            CurrentState = CheckForUpdatesFlowState.InstallingPlugInUpdates;
            ApplicationManager appMan = ApplicationManager.GetManager();
            NGEvents.GetManager().InstallUpdateEvent += chkUpdateInstallEventHandler;
            NGEvents.GetManager().InstallUpdatesProgressEvent += chkUpdateInstallProgressEventHandler;                      
            appMan.InstallPlugInsAsync(PendingPluginUpdates);
            SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.Installing);
        }
        /// <summary>
        /// Holds whichever one-shot timer was created last, so it stays reachable until it fires.
        /// </summary>
        private Timer tm;


        /// <summary>
        /// When true, a finished download records a pending install in place of starting it, and
        /// ProcessPendingInstalls runs it later. CancelCheckForUpdates sets it, and CheckUpdates
        /// and StartDownload clear it.
        /// </summary>
        public bool PauseInstall = false;
        private bool ResumeAppInstall = false;
        private bool ResumePlugInInstall = false; 

        
        /// <summary>
        /// First error wins. Each error handler checks it so the error events fire at most once per
        /// run, and the success paths ignore results after a failure.
        /// </summary>
        private bool ErrorOccured = false;
        /// <summary>
        /// Set when the utility download fails. The plug-in completion path then skips installing
        /// the app and installs plug-ins only.
        /// </summary>
        private bool AppDownloadErrorOccured = false;

        /// <summary>
        /// True from CheckUpdates until the install-complete state clears it.
        /// </summary>
        public bool CheckForUpdatesInProgress = false;
        public bool CheckForUpdatesCanceled = false;
        /// <summary>
        /// The list InstallPlugInUpdates installs. It is built from new then updated plug-ins when
        /// the plug-in download finishes, or taken from UpdateInfo in the auto modes.
        /// </summary>
        List<ScannerPlugInVersion> PendingPluginUpdates;

        /// <summary>
        /// Set when application updates are part of the run.
        /// </summary>
        public bool restartRequired = false;

        /// <summary>
        /// Handles download completion and failure. The leg that finished is taken from
        /// webUpdates.CurrentType, not from the event, so CurrentType must be switched before each
        /// leg starts.
        /// </summary>
        private void OnWebDownloadEvent(object sender, WebDownloadStatusEventArgs e)
        {            
            ApplicationManager appMan = ApplicationManager.GetManager();
            if (e.State == GlobalEnumerations.WebDownloadStates.Complete && ErrorOccured == false)
            {

                // Utility leg finished: mark it complete, switch to the plug-in leg and start its
                // download. The download handlers stay attached for it.
                if (webUpdates.CurrentType == GlobalEnumerations.WebUpdateFileTypes.UpdateApp)
                {
                    UtilityPercentageComplete = 100;
                    UtilityPercentageCompleteStatus = "Utility update download complete";
                    UtilityPercentageCompleteProgMsg = "";
                    webUpdates.CurrentType = GlobalEnumerations.WebUpdateFileTypes.UpdatePlugIn;
                    List<ScannerPlugInVersion> pendingPlugins = new List<ScannerPlugInVersion>();
                    pendingPlugins.AddRange(webUpdates.NewPlugins);
                    pendingPlugins.AddRange(webUpdates.PluginUpdates);                  

                    if (pendingPlugins.Count > 0)
                    {
                        CurrentState = CheckForUpdatesFlowState.DownloadingPlugInUpdates;
                        appMan.DownloadPlugInsAsync(pendingPlugins);
                    }
                    else
                    {
                        // With no plug-ins, the app install follows the wait at once, unless a
                        // pause asks for it to be postponed.
                        System.Threading.Thread.Sleep(3000);//Before install of App Udaptews we are waiting for 3 second's to in order to make sure  app is fully downloaded                                       
                        if (!PauseInstall)
                        {
                            InstallAppUpdates();
                        }
                        else
                        {
                            ResumeAppInstall = true;
                        }
                    }
                    
                }
                else
                {
                    // Plug-in leg finished: fill the bar and reset both install bars before
                    // installing starts.
                    PlugInPercentageComplete = 100;
                    PlugInPercentageCompleteStatus = "Downloading plug-ins complete";
                    PlugInPercentageCompleteProgMsg = "";
                    InstallPlugInPercentageComplete = 0;
                    InstallUtilityPercentageComplete = 0;
                    System.Threading.Thread.Sleep(100);
                    if (UpdateInfo.UpdateType == GlobalEnumerations.CheckForUpdatesType.AllUpdates)
                    {                        
                        // With application updates that downloaded cleanly, the app installs
                        // first. The plug-ins follow from OnInstallUpdateEvent through
                        // InstallAllPlugIns, which builds its own list.
                        if (webUpdates.ApplicationUpdates.Count > 0 && !AppDownloadErrorOccured)
                        {
                            System.Threading.Thread.Sleep(3000);//Before install of App Udaptews we are waiting for 3 second's to in order to make sure  app is fully downloaded                            
                            if (!PauseInstall)
                            {
                                InstallAppUpdates();
                            }
                            else
                            {
                                ResumeAppInstall = true;
                            }
                        }
                        else
                        {
                            // No usable utility download: hide its row and install the plug-ins
                            // alone.
                            UtilityProgressDisp = Visibility.Hidden;
                            webUpdates.CurrentType = GlobalEnumerations.WebUpdateFileTypes.UpdatePlugIn;
                            List<ScannerPlugInVersion> pendingPlugins = new List<ScannerPlugInVersion>();
                            pendingPlugins.AddRange(webUpdates.NewPlugins);
                            pendingPlugins.AddRange(webUpdates.PluginUpdates);
                            // InstallPlugInUpdates reads this field, so it is set before any
                            // install or deferral.
                            PendingPluginUpdates = pendingPlugins;

                            if (pendingPlugins.Count > 0)
                            {
                                System.Threading.Thread.Sleep(3000);
                                if (!PauseInstall)
                                {
                                    InstallPlugInUpdates();
                                }
                                else
                                {
                                    ResumePlugInInstall = true;
                                }
                            }
                            else
                            {
                                // Nothing left to install ends the flow on the install-complete
                                // screen.
                                SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.Install_InstallComplete);
                            }
                        }
                    }
                    else
                    {
                        // Plug-in-only runs install the downloaded plug-ins directly, with the
                        // same new-then-updated order.
                        UtilityProgressDisp = Visibility.Hidden;
                        webUpdates.CurrentType = GlobalEnumerations.WebUpdateFileTypes.UpdatePlugIn;
                        List<ScannerPlugInVersion> pendingPlugins = new List<ScannerPlugInVersion>();
                        pendingPlugins.AddRange(webUpdates.NewPlugins);
                        pendingPlugins.AddRange(webUpdates.PluginUpdates);
                        PendingPluginUpdates = pendingPlugins;
                        if (pendingPlugins.Count > 0)
                        {
                            if (!PauseInstall)
                            {
                                System.Threading.Thread.Sleep(3000);
                                InstallPlugInUpdates();
                            }
                            else
                            {
                                ResumePlugInInstall = true;
                            }
                        }
                        else
                        {
                            SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.Install_InstallComplete);
                        }
                    }
                    // Download handlers are detached only after the plug-in leg. The utility leg
                    // keeps them attached for the plug-in download that follows.
                    NGEvents.GetManager().WebDownloadEvent -= chkUpdateWebDownloadEventHandler;
                    NGEvents.GetManager().WebDownloadProgressEvent -= chkUpdateWebDownloadProgressEventHandler;
                }
            }
            else if (e.State == GlobalEnumerations.WebDownloadStates.error)
            {
                // A failed utility download is tolerated: record it, show the error, and still
                // download the plug-ins.
                if (CurrentState == CheckForUpdatesFlowState.DownloadingAppUpdates)
                {
                    UtilityPercentageCompleteStatus = "Utility update download error";
                    System.Threading.Thread.Sleep(3000);
                    UtilityPercentageCompleteProgMsg = "";
                    AppDownloadErrorOccured = true;
                    DownloadPlugInUpdates();
                }
                else
                {
                    // A failed plug-in download ends the run. Handlers are detached and
                    // CheckForUpdatesWebServiceError is raised once.
                    if (ErrorOccured == false)
                    {
                        NGEvents.GetManager().WebDownloadEvent -= chkUpdateWebDownloadEventHandler;
                        NGEvents.GetManager().WebDownloadProgressEvent -= chkUpdateWebDownloadProgressEventHandler;
                        ErrorOccured = true;
                        CheckForUpdatesWebServiceError(null, new EventArgs());
                    }
                    
                }
            }
        }

        /// <summary>
        /// Formats a byte count for display. 2,500,000 gives "2.4MB" (culture-formatted, one
        /// decimal). 1536 gives "1KB", because the cast truncates 1.5. 500 gives "500 Bytes" and 1
        /// gives "1 Byte". Anything under 2 that is not exactly 1, including zero and negatives,
        /// gives "0 Bytes".
        /// </summary>
        public static string GetDownloadSize(decimal dlSize)
        {
            string retVal = "";
            decimal MBSize = 0;
            int kbSize = 0;

            if (dlSize >= MB_LIMIT)
            {                
                MBSize = dlSize / MB_LIMIT;
                retVal = MBSize.ToString("N1") + "MB";
            }
            else if (dlSize >= KB_LIMIT)
            {
                // The cast truncates, so 2047 bytes show as "1KB".
                kbSize = (int)(dlSize / KB_LIMIT);
                retVal = kbSize.ToString() + "KB";
            }
            else if (dlSize >= 2)
            {
                retVal = dlSize.ToString() + " Bytes";
            }
            else if (dlSize == 1)
            {
                retVal = dlSize.ToString() + " Byte";
            }
            else
            {
                retVal = "0 Bytes";
            }

            return retVal;
        }

        /// <summary>
        /// Builds the "downloaded of total // mm:ss" message and routes it to whichever bar
        /// CurrentType names. Events that arrive while CurrentType is neither type change nothing.
        /// </summary>
        private void OnWebDownloadProgressEvent(object sender, WebDownloadProgressEventArgs e)
        {

            // Fractional seconds are truncated by the cast. 125 seconds gives minutes 2 and
            // seconds 5, shown as "02:05". "D2" is a minimum width, so 6000 seconds shows as
            // "100:00".
            Int32 minutes = (int)e.SecondsRemaining / 60;
            Int32 seconds = (int)e.SecondsRemaining % 60;
            string ts = minutes.ToString("D2") + ":" + seconds.ToString("D2") + " min. remaining";

            string DownloadedFileSize=GetDownloadSize(e.DownloadedSize);
            string totalFileSize=GetDownloadSize(e.TotalSize);
            // For example "1.2MB of 3.4MB // 02:05 min. remaining".
            string DownloadProgress = DownloadedFileSize+ " of " + totalFileSize + " // " + ts;

            if (webUpdates.CurrentType == GlobalEnumerations.WebUpdateFileTypes.UpdatePlugIn)
            {
                PlugInPercentageComplete = e.PercentComplete;
                PlugInPercentageCompleteStatus = "Downloading Plug-Ins";
                PlugInPercentageCompleteProgMsg = DownloadProgress;

                
            }
            else if (webUpdates.CurrentType == GlobalEnumerations.WebUpdateFileTypes.UpdateApp)
            {
                UtilityPercentageComplete = e.PercentComplete;
                UtilityPercentageCompleteStatus = "Downloading Utility Update";
                UtilityPercentageCompleteProgMsg = DownloadProgress;
                // While the utility downloads, the plug-in row is reset to read as waiting.
                PlugInPercentageCompleteStatus = "Pending plug-in download";
            }        

        }



        /// <summary>
        /// Routes install progress by CurrentType. Any non-success status detaches both install
        /// handlers and raises CheckForUpdatesInstallError once, whichever leg was running.
        /// </summary>
        private void OnInstallUpdatesProgressEvent(object sender, InstallUpdatesProgressEventArgs e)
        {
            if (e.Status == GlobalEnumerations.IOReturnCodes.Success)
            {
                if (webUpdates.CurrentType == GlobalEnumerations.WebUpdateFileTypes.UpdatePlugIn)
                {
                    InstallPlugInPercentageComplete = e.PercentComplete;
                    InstallPlugInPercentageCompleteStatus = "Installing Plug-Ins";
                }
                else if (webUpdates.CurrentType == GlobalEnumerations.WebUpdateFileTypes.UpdateApp)
                {
                    InstallUtilityPercentageComplete = e.PercentComplete;
                    InstallUtilityPercentageCompleteStatus = "Installing Utility Update";
                    // While the utility installs, the plug-in install row is reset to read as
                    // waiting.
                    InstallPlugInPercentageCompleteStatus = "Pending plug-in install";
                }
            }
            else
            {
                NGEvents.GetManager().InstallUpdateEvent -= chkUpdateInstallEventHandler;
                NGEvents.GetManager().InstallUpdatesProgressEvent -= chkUpdateInstallProgressEventHandler;
                if (ErrorOccured == false)
                {
                    ErrorOccured = true;
                    CheckForUpdatesInstallError(null, new EventArgs());
                }
                
            }
        }

        /// <summary>
        /// Continues to plug-ins after the app install, whether it succeeded or failed. It builds
        /// its list from webUpdates (new, then updated) and not from PendingPluginUpdates, and it
        /// relies on the install handlers InstallAppUpdates attached.
        /// </summary>
        private void InstallAllPlugIns()
        {            
            ApplicationManager appMan = ApplicationManager.GetManager();
            webUpdates.CurrentType = GlobalEnumerations.WebUpdateFileTypes.UpdatePlugIn;
            List<ScannerPlugInVersion> pendingPlugins = new List<ScannerPlugInVersion>();
            pendingPlugins.AddRange(webUpdates.NewPlugins);
            pendingPlugins.AddRange(webUpdates.PluginUpdates);
            
            if (pendingPlugins.Count > 0)
            {                
                // The state moves off InstallingAppUpdates here, so a plug-in install error is now
                // treated as fatal.
                CurrentState = CheckForUpdatesFlowState.InstallingPlugInUpdates;
                appMan.InstallPlugInsAsync(pendingPlugins);
            }
            else
            {                
                SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.Install_InstallComplete);
                // With no plug-ins the run completes here. The install handlers are not detached
                // on this path.
                CurrentState = CheckForUpdatesFlowState.Complete;
            }
        }
        /// <summary>
        /// Handles install completion and failure. The finished leg comes from e.InstallType. The
        /// two completion tests are separate ifs, but an event carries one type, so only one branch
        /// runs.
        /// </summary>
        private void OnInstallUpdateEvent(object sender, InstallUpdateEventArgs e)
        {
            ApplicationManager appMan = ApplicationManager.GetManager();
            if (e.State == GlobalEnumerations.InstallStates.Complete && ErrorOccured == false)
            {
                // Plug-in install done: the flow is complete, so the screen finishes and the
                // install handlers are detached.
                if (e.InstallType == GlobalEnumerations.WebUpdateFileTypes.UpdatePlugIn)
                {                    
                    InstallPlugInPercentageComplete = 100;
                    InstallPlugInPercentageCompleteStatus = "Plug-in install complete";
                    SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.Install_InstallComplete);                   
                    System.Threading.Thread.Sleep(10);                                        
                    NGEvents.GetManager().InstallUpdateEvent -= chkUpdateInstallEventHandler;
                    NGEvents.GetManager().InstallUpdatesProgressEvent -= chkUpdateInstallProgressEventHandler;
                    CurrentState = CheckForUpdatesFlowState.Complete;                    
                }
                // Utility install done: after a 3-second wait on the raising thread, the plug-ins
                // are installed through InstallAllPlugIns.
                if (e.InstallType == GlobalEnumerations.WebUpdateFileTypes.UpdateApp)
                {
                    InstallUtilityPercentageComplete = 100;
                    InstallUtilityPercentageCompleteStatus = "Utility update install complete";
                    System.Threading.Thread.Sleep(3000);
                    InstallAllPlugIns();                   
                }
            }
            else if (e.State == GlobalEnumerations.InstallStates.Error)
            {                                
                // A utility install failure is tolerated: after showing the error, plug-in install
                // goes ahead anyway.
                if (CurrentState == CheckForUpdatesFlowState.InstallingAppUpdates)
                {
                    InstallUtilityPercentageCompleteStatus = "Utility update install error";
                    System.Threading.Thread.Sleep(3000);
                    InstallAllPlugIns();
                }
                else if (ErrorOccured == false)
                {
                    NGEvents.GetManager().InstallUpdateEvent -= chkUpdateInstallEventHandler;
                    NGEvents.GetManager().InstallUpdatesProgressEvent -= chkUpdateInstallProgressEventHandler;
                    ErrorOccured = true;
                    CheckForUpdatesInstallError(null, new EventArgs());
                }                            

            }
        }

        /// <summary>
        /// Removes all five handlers whether or not each was attached, then asks ApplicationManager
        /// to cancel whatever update operation is running.
        /// </summary>
        private void DetachListners()
        {
            NGEvents.GetManager().CheckForUpdateCompleteEvent -= chkUpdateCompleteEventHandler;
            NGEvents.GetManager().WebDownloadEvent -= chkUpdateWebDownloadEventHandler;
            NGEvents.GetManager().WebDownloadProgressEvent -= chkUpdateWebDownloadProgressEventHandler;
            NGEvents.GetManager().InstallUpdateEvent -= chkUpdateInstallEventHandler;
            NGEvents.GetManager().InstallUpdatesProgressEvent -= chkUpdateInstallProgressEventHandler;
            ApplicationManager.GetManager().CancelUpdateProcess();
        }
        /// <summary>
        /// Repeat calls do nothing until CheckUpdates clears CheckForUpdatesCanceled. PauseInstall
        /// is set so a download completion already being handled postpones its install in place of
        /// starting it.
        /// </summary>
        public void CancelCheckForUpdates()
        {
            if (!CheckForUpdatesCanceled)
            {
                CheckForUpdatesCanceled = true;
                DetachListners();
                PauseInstall = true;
            }
        }

        public void Test()
        {
        }

        /// <summary>
        /// Passes webUpdates by ref, so the call may replace this instance's update set.
        /// </summary>
        public void ShowActivityReport()
        {
            ApplicationManager appMan = ApplicationManager.GetManager();
            appMan.ShowCheckForUpdatesActivityReport(ref webUpdates);            
        }
        /// <summary>
        /// Last state passed to SetScreenState, including values the switch does not handle.
        /// </summary>
        GlobalEnumerations.CheckForUpdatesScreenState _CurrentScreenState;
        public GlobalEnumerations.CheckForUpdatesScreenState GetScreenState()
        {
            return _CurrentScreenState;
        }
        /// <summary>
        /// Each case sets the visibility and enable flags for one screen. Flags a case leaves out
        /// keep their earlier value, so values such as RebootWarningPanel or NotEnoughDiskSpaceMsg
        /// can carry over from a previous state. Each setter raises PropertyChanged on the calling
        /// thread.
        /// </summary>
        public void SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState CurrentScreenState)
        {
            switch (CurrentScreenState)
            {
                // Intro and Searching share one layout: the start screen with the search
                // indicator, and Continue visible but disabled.
                case GlobalEnumerations.CheckForUpdatesScreenState.Intro:
                case GlobalEnumerations.CheckForUpdatesScreenState.Searching:
                    IntroScreen = Visibility.Collapsed;
                    StartScreen = Visibility.Visible;
                    DownloadScreen = Visibility.Collapsed;
                    InstallScreen = Visibility.Collapsed;
                    UtilityUpdateFound = Visibility.Collapsed;
                    NetworkSearch = Visibility.Visible;
                    ContinueButton = Visibility.Visible;
                    CancelButton = Visibility.Visible;
                    CloseButton = Visibility.Collapsed;
                    FinishButton = Visibility.Collapsed;
                    ActivityReportButton = Visibility.Collapsed;
                    ContinueButtonEnable = false;
                    NetworkFound = Visibility.Collapsed;
                    RebootWarningPanel = Visibility.Collapsed;
                    NoUpdates = Visibility.Collapsed;
                    NetworkNotFound = Visibility.Collapsed;
                    break;
                // Results found: Continue becomes clickable and RebootWarningPanel is left as the
                // caller set it.
                case GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkFound:
                    IntroScreen = Visibility.Collapsed;
                    StartScreen = Visibility.Visible;
                    DownloadScreen = Visibility.Collapsed;
                    InstallScreen = Visibility.Collapsed;
                    NetworkSearch = Visibility.Collapsed;
                    ContinueButton = Visibility.Visible;
                    CancelButton = Visibility.Visible;
                    CloseButton = Visibility.Collapsed;
                    FinishButton = Visibility.Collapsed;
                    ActivityReportButton = Visibility.Collapsed;
                    ContinueButtonEnable = true;
                    NetworkFound = Visibility.Visible;
                    NoUpdates = Visibility.Collapsed;
                    NetworkNotFound = Visibility.Collapsed;
                    NotEnoughDiskSpaceMsg = Visibility.Collapsed;
                    ContinueMsg = Visibility.Visible;
                    break;
                // Terminal error state: Continue is removed, Close is offered and Cancel is
                // disabled.
                case GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkNotFound:
                    IntroScreen = Visibility.Collapsed;
                    StartScreen = Visibility.Visible;
                    DownloadScreen = Visibility.Collapsed;
                    InstallScreen = Visibility.Collapsed;
                    ContinueButton = Visibility.Collapsed;
                    CancelButton = Visibility.Visible;
                    CloseButton = Visibility.Visible;
                    FinishButton = Visibility.Collapsed;
                    ActivityReportButton = Visibility.Collapsed;
                    NetworkSearch = Visibility.Collapsed;
                    RebootWarningPanel = Visibility.Collapsed;
                    NetworkFound = Visibility.Collapsed;
                    NoUpdates = Visibility.Collapsed;
                    NetworkNotFound = Visibility.Visible;
                    IsEnabledCancelButton = false;
                    break;
                // Results stay visible beside the space message. Continue is removed and the
                // continue text is hidden.
                case GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkNotEnoughSpace:
                    IntroScreen = Visibility.Collapsed;
                    StartScreen = Visibility.Visible;
                    DownloadScreen = Visibility.Collapsed;
                    InstallScreen = Visibility.Collapsed;
                    ContinueButton = Visibility.Collapsed;
                    CancelButton = Visibility.Visible;
                    CloseButton = Visibility.Visible;
                    FinishButton = Visibility.Collapsed;
                    ActivityReportButton = Visibility.Collapsed;
                    NetworkSearch = Visibility.Collapsed;
                    NetworkFound = Visibility.Visible;
                    NoUpdates = Visibility.Collapsed;
                    RebootWarningPanel = Visibility.Collapsed;
                    NetworkNotFound = Visibility.Collapsed;
                    NotEnoughDiskSpaceMsg = Visibility.Visible;
                    ContinueMsg = Visibility.Collapsed;
                    IsEnabledCancelButton = false;
                    break;
                // Terminal state with nothing to install: Close replaces Continue.
                case GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkNoUpdates:
                    IntroScreen = Visibility.Collapsed;
                    StartScreen = Visibility.Visible;
                    DownloadScreen = Visibility.Collapsed;
                    InstallScreen = Visibility.Collapsed;
                    NetworkSearch = Visibility.Collapsed;
                    NetworkFound = Visibility.Collapsed;
                    NoUpdates = Visibility.Visible;                    
                    NetworkNotFound = Visibility.Collapsed;
                    ContinueButton = Visibility.Collapsed;
                    CancelButton = Visibility.Visible;
                    CloseButton = Visibility.Visible;
                    FinishButton = Visibility.Collapsed;
                    ActivityReportButton = Visibility.Collapsed;
                    RebootWarningPanel = Visibility.Collapsed;
                    ContinueButtonEnable = false;
                    IsEnabledCancelButton = false;
                    break;
                // Shown by the model-specific searches when nothing was found. The description
                // depends on the update type.
                case GlobalEnumerations.CheckForUpdatesScreenState.ScannerNetworkPlugInNotFound:
                    IntroScreen = Visibility.Collapsed;
                    StartScreen = Visibility.Visible;
                    DownloadScreen = Visibility.Collapsed;
                    InstallScreen = Visibility.Collapsed;
                    NetworkSearch = Visibility.Collapsed;
                    NetworkFound = Visibility.Collapsed;
                    NoUpdates = Visibility.Collapsed;
                    PlugInNotFound = Visibility.Visible;
                    NetworkNotFound = Visibility.Collapsed;
                    ContinueButton = Visibility.Collapsed;
                    CancelButton = Visibility.Visible;
                    CloseButton = Visibility.Visible;
                    FinishButton = Visibility.Collapsed;
                    ActivityReportButton = Visibility.Collapsed;
                    RebootWarningPanel = Visibility.Collapsed;
                    ContinueButtonEnable = false;
                    IsEnabledCancelButton = false;
                    if (UpdateInfo.UpdateType == GlobalEnumerations.CheckForUpdatesType.PlugInUpdatesForScnModel)
                    {
                        string model="";
                        // Same fallback as the search: an empty Model uses the first listed model.
                        // Model "M1" gives "M1 Plug-in not found."
                        if (UpdateInfo.Model == "")
                        {
                            model= UpdateInfo.PluginVersion.Models[0];   
                        }
                        else 
                        {
                        	model=UpdateInfo.Model;	
                        }
                        PlugInNotFoundDesc = model + PLUGIN_NOT_FOUND_MSG;
                    }
                    else if (UpdateInfo.UpdateType == GlobalEnumerations.CheckForUpdatesType.PlugInUpdatesForScnModelAndFw)
                    {
                        // For example Family "F", Name "N" and Firmware "2.0" give "F-N plug-in
                        // revision for firmware 2.0 not found".
                        PlugInNotFoundDesc = UpdateInfo.PluginVersion.Family + "-" + UpdateInfo.PluginVersion.Name + " plug-in revision for firmware " + UpdateInfo.PluginVersion.Firmware + " not found";
                    }
                    else
                    {
                        // No model to name, so only the constant remains, including its leading
                        // space.
                        PlugInNotFoundDesc = PLUGIN_NOT_FOUND_MSG;
                    }

                    break;
                case GlobalEnumerations.CheckForUpdatesScreenState.Downloading:
                    IntroScreen = Visibility.Collapsed;
                    StartScreen = Visibility.Collapsed;
                    DownloadScreen = Visibility.Visible;
                    InstallScreen = Visibility.Collapsed;
                    ContinueButton = Visibility.Visible;
                    CancelButton = Visibility.Visible;
                    CloseButton = Visibility.Collapsed;
                    FinishButton = Visibility.Collapsed;
                    ActivityReportButton = Visibility.Collapsed;
                    RebootWarningPanel = Visibility.Collapsed;
                    ContinueButtonEnable = false;
                    break;
                // Same layout as Downloading.
                case GlobalEnumerations.CheckForUpdatesScreenState.Downloading_Paused:
                    IntroScreen = Visibility.Collapsed;
                    StartScreen = Visibility.Collapsed;
                    DownloadScreen = Visibility.Visible;
                    InstallScreen = Visibility.Collapsed;
                    ContinueButton = Visibility.Visible;
                    CancelButton = Visibility.Visible;
                    CloseButton = Visibility.Collapsed;
                    FinishButton = Visibility.Collapsed;
                    ActivityReportButton = Visibility.Collapsed;
                    RebootWarningPanel = Visibility.Collapsed;
                    ContinueButtonEnable = false;
                    break;
                // Continue stays visible but disabled. InstallComplete is not reset here, so a
                // later run can still show it.
                case GlobalEnumerations.CheckForUpdatesScreenState.Installing:
                    IntroScreen = Visibility.Collapsed;
                    StartScreen = Visibility.Collapsed;
                    DownloadScreen = Visibility.Collapsed;
                    InstallScreen = Visibility.Visible;
                    ContinueButton = Visibility.Visible;
                    CancelButton = Visibility.Visible;
                    CloseButton = Visibility.Collapsed;
                    FinishButton = Visibility.Collapsed;
                    ActivityReportButton = Visibility.Collapsed;
                    RebootWarningPanel = Visibility.Collapsed;
                    ContinueButtonEnable = false;
                    InstallInProgress = Visibility.Visible;                    
                    break;
                // Terminal success: Finish and the activity report are offered, Cancel is disabled
                // and CheckForUpdatesInProgress is cleared.
                case GlobalEnumerations.CheckForUpdatesScreenState.Install_InstallComplete:                    
                    IntroScreen = Visibility.Collapsed;
                    StartScreen = Visibility.Collapsed;
                    DownloadScreen = Visibility.Collapsed;
                    InstallScreen = Visibility.Visible;
                    ContinueButton = Visibility.Collapsed;
                    CancelButton = Visibility.Visible;
                    CloseButton = Visibility.Collapsed;
                    IsEnabledCancelButton = false;
                    FinishButton = Visibility.Visible;
                    ActivityReportButton = Visibility.Visible;
                    RebootWarningPanel = Visibility.Collapsed;
                    CheckForUpdatesInProgress = false;
                    InstallInProgress = Visibility.Collapsed;
                    InstallComplete = Visibility.Visible;   
                    break;
                default:
                    break;
            }
            // Recorded after the setters, so GetScreenState reports the new state only once its
            // flags are applied.
            _CurrentScreenState = CurrentScreenState;
        }

        /// <summary>
        /// Timer callback for the download-and-install mode. It sets the row visibilities from the
        /// list counts, shows Installing, and starts the install chain that fits the update type.
        /// </summary>
        private void AutoInstallUpdates(object sender) 
        {
            int AppCount = webUpdates.ApplicationUpdates.Count;
            int PlugInCount = webUpdates.PluginUpdates.Count;
            int NewPlugInCount = webUpdates.NewPlugins.Count;

            // The utility rows show only when there are application updates. The non-AllUpdates
            // cases hide them again below.
            if (AppCount > 0)
            {
                UtilityUpdateFound = Visibility.Visible;
                UtilityProgressDisp = Visibility.Visible;
            }
            else
            {
                UtilityUpdateFound = Visibility.Hidden;
                UtilityProgressDisp = Visibility.Hidden;
            }

            if ((NewPlugInCount == 0) && (PlugInCount == 0))
            {
                PlugInProgressDisp = Visibility.Hidden;
            }
            else
            {
                PlugInProgressDisp = Visibility.Visible;
            }

            if (PlugInCount == 0)
            {
                PlugInUpdateFound = Visibility.Hidden;
            }
            else
            {
                PlugInUpdateFound = Visibility.Visible;
            }

            if (NewPlugInCount == 0)
            {
                NewPlugInUpdateFound = Visibility.Hidden;
            }
            else
            {
                NewPlugInUpdateFound = Visibility.Visible;
            }

            // The Installing screen is set before the install starts, so progress events land on a
            // visible screen.
            SetScreenState(GlobalEnumerations.CheckForUpdatesScreenState.Installing);

            switch (UpdateInfo.UpdateType)
            {
                // AllUpdates installs the utility first. OnInstallUpdateEvent then installs
                // plug-ins through InstallAllPlugIns.
                case GlobalEnumerations.CheckForUpdatesType.AllUpdates:
                    InstallAppUpdates();
                    break;
                // Every plug-in-only type installs PendingPluginUpdates, which the constructor
                // took from UpdateInfo.
                case GlobalEnumerations.CheckForUpdatesType.PlugInUpdates:
                    UtilityUpdateFound = Visibility.Hidden;
                    UtilityProgressDisp = Visibility.Hidden;
                    InstallPlugInUpdates();
                    break;
                case GlobalEnumerations.CheckForUpdatesType.PlugInUpdatesForScnModel:
                    UtilityUpdateFound = Visibility.Hidden;
                    UtilityProgressDisp = Visibility.Hidden;
                    InstallPlugInUpdates();
                    break;                
                case GlobalEnumerations.CheckForUpdatesType.PlugInUpdatesForScnModelAndFw:
                    UtilityUpdateFound = Visibility.Hidden;
                    UtilityProgressDisp = Visibility.Hidden;
                    InstallPlugInUpdates();
                    break;
                case GlobalEnumerations.CheckForUpdatesType.PlugInUpdatesForScnFirmware:
                    UtilityUpdateFound = Visibility.Hidden;
                    UtilityProgressDisp = Visibility.Hidden;
                    InstallPlugInUpdates();
                    break;
                default:
                    break;
            }


        }
    }
}
