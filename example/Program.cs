/*
 * Checks the update service for one update type, as the scanner application does in the
 * background, and prints what AutoCheckForUpdates found:
 *   Example AllUpdates | PlugInUpdates | PlugInUpdatesForScnModel MODEL
 *         | PlugInUpdatesForScnModelAndFw MODEL FIRMWARE | PlugInUpdatesForScnFirmware FIRMWARE
 */
using NGCheckForUpdates;
using NGSolutionGlobals;
using System;
using System.Threading;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CheckForUpdatesInfo info = new CheckForUpdatesInfo();
            // Enum.Parse is case-sensitive and also accepts the alias names, such as
            // CheckForUpdatesAll, and numeric strings; an unknown name throws ArgumentException,
            // and a missing argument throws IndexOutOfRangeException.
            info.UpdateType = (GlobalEnumerations.CheckForUpdatesType)Enum.Parse(typeof(GlobalEnumerations.CheckForUpdatesType), args[0]);
            // Replaces the default AutoSilentInstall mode that CheckForUpdatesInfo starts with.
            info.AutoInstallMode = CheckForUpdatesInfo.CheckForUpdatesMode.Download;
            // AllUpdates and PlugInUpdates need no further argument and match no case. The model
            // case fills both Model and PluginVersion.Models, the model-and-firmware case fills
            // only PluginVersion, and the firmware case fills only Firmware.
            switch (info.UpdateType)
            {
                case GlobalEnumerations.CheckForUpdatesType.PlugInUpdatesForScnModel:
                    info.Model = args[1];
                    info.PluginVersion.Models.Add(args[1]);
                    break;
                case GlobalEnumerations.CheckForUpdatesType.PlugInUpdatesForScnModelAndFw:
                    info.PluginVersion.Models.Add(args[1]);
                    info.PluginVersion.Firmware = args[2];
                    break;
                case GlobalEnumerations.CheckForUpdatesType.PlugInUpdatesForScnFirmware:
                    info.Firmware = args[1];
                    break;
            }

            // Main blocks on this at the end until one of the two handlers sets it, so the process
            // stays alive for the report.
            ManualResetEvent done = new ManualResetEvent(false);
            AutoCheckForUpdates checker = new AutoCheckForUpdates();
            checker.UpdateInfo = info;
            checker.AutoUpdateCheckCompleteEvent += delegate(object sender, AutoUpdateCheckEventArgs e)
            {
                Console.WriteLine("State: " + e.UpdateState);
                Console.WriteLine("Application update found: " + e.UtilityUpdateFound);
                Console.WriteLine("Updated plug-ins: " + e.UpdatedPluginCount + ", new plug-ins: " + e.NewPluginCount);
                Console.WriteLine("Pending plug-in download: " + e.PendingPlugInDownloadSize + " bytes");
                // The lists come from info, the object handed to the checker, not from the event
                // arguments.
                foreach (UpdatePackage update in info.AutoDownloadWebUpdates.ApplicationUpdates)
                {
                    Console.WriteLine("  Application " + update.Version);
                }
                foreach (ScannerPlugInVersion plugIn in info.AutoDownloadWebUpdates.PluginUpdates)
                {
                    Console.WriteLine("  Updated plug-in " + plugIn.Family + "-" + plugIn.Name + " " + plugIn.Version);
                }
                foreach (ScannerPlugInVersion plugIn in info.AutoDownloadWebUpdates.NewPlugins)
                {
                    Console.WriteLine("  New plug-in " + plugIn.Family + "-" + plugIn.Name + " " + plugIn.Version);
                }
                done.Set();
            };
            // Whichever of the two events comes first releases Main.
            checker.AutoUpdateCompleteEvent += delegate(object sender, AutoUpdateCompleteEventArgs e)
            {
                Console.WriteLine("State: " + e.UpdateState);
                done.Set();
            };
            checker.StartAutoCheckForUpdates();
            // There is no timeout: if neither event is raised, Main waits forever.
            done.WaitOne();
        }
    }
}
