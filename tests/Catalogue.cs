/*
 * Builds a throwaway update service for the tests: a temp folder holding updates.xml plus one
 * zero-filled package file per listed item, and a separate update folder for installed.xml. The
 * constructor points the global ApplicationManager at both folders. The fluent Application and
 * PlugIn calls append elements and rewrite the list after each call, so the file on disk reflects
 * every call made so far. Test parallelization is turned off for the assembly because each
 * instance overwrites these shared manager settings.
 */
using NGApplicationManager;
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NGCheckForUpdates.Tests
{
    /// <summary>
    /// An update service in a temp folder, reached by file:// address, and an empty update
    /// folder; the manager is pointed at both.
    /// </summary>
    internal class Catalogue
    {
        /// <summary>
        /// Folder served as the update service; the package files and updates.xml live here.
        /// </summary>
        public readonly string Service;
        /// <summary>
        /// This folder is not created until Installed is called, so a check run before that sees no
        /// installed.xml.
        /// </summary>
        public readonly string UpdateFolder;
        /// <summary>
        /// Holds every element appended so far; each Add rewrites updates.xml from all of it.
        /// </summary>
        private readonly StringBuilder entries = new StringBuilder();

        public Catalogue()
        {
            // A fresh GUID folder per instance keeps one test's files out of the next test's
            // catalogue.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            this.Service = Path.Combine(root, "service");
            this.UpdateFolder = Path.Combine(root, "local");
            Directory.CreateDirectory(this.Service);
            // The trailing slash makes file names in the list resolve inside the service folder.
            ApplicationManager.GetManager().UpdateServiceUrl = new Uri(this.Service).AbsoluteUri + "/";
            ApplicationManager.GetManager().UpdateFolder = this.UpdateFolder;
            // Writes an empty "<Updates></Updates>" list, so the service is readable even with no
            // items.
            this.Add("", null, 0);
        }

        public Catalogue Application(string version, int size)
        {
            // For version "2.0" with size 50, this writes app-2.0.pkg holding 50 zero bytes.
            string file = "app-" + version + ".pkg";
            return this.Add("<Application Version='" + version + "' File='" + file + "' Size='" + size + "'/>", file, size);
        }

        public Catalogue PlugIn(string family, string name, string version, string firmware, int size, params string[] models)
        {
            string file = family + "-" + name + "-" + version + ".pkg";
            // Each model becomes its own Model element: "DS-100", "DS-200" give
            // <Model>DS-100</Model><Model>DS-200</Model>, and no models give one empty Model
            // element.
            string element = "<PlugIn Family='" + family + "' Name='" + name + "' Version='" + version + "' Firmware='" + firmware
                + "' File='" + file + "' Size='" + size + "'><Model>" + string.Join("</Model><Model>", models) + "</Model></PlugIn>";
            return this.Add(element, file, size);
        }

        /// <summary>
        /// Writes installed.xml with the given elements.
        /// </summary>
        public void Installed(string elements)
        {
            Directory.CreateDirectory(this.UpdateFolder);
            File.WriteAllText(Path.Combine(this.UpdateFolder, "installed.xml"), "<Updates>" + elements + "</Updates>");
        }

        private Catalogue Add(string element, string file, int size)
        {
            this.entries.Append(element);
            File.WriteAllText(Path.Combine(this.Service, "updates.xml"), "<Updates>" + this.entries + "</Updates>");
            // A null file only rewrites the list, as the constructor's empty entry does.
            if (file != null)
            {
                File.WriteAllBytes(Path.Combine(this.Service, file), new byte[size]);
            }
            return this;
        }

        /// <summary>
        /// Subscribes to an event, starts the work and returns the first report, or null when
        /// none comes within the given time.
        /// </summary>
        public static T Await<T>(Action<EventHandler<T>> subscribe, Action<EventHandler<T>> unsubscribe, Action start, int milliseconds = 10000) where T : EventArgs
        {
            T result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            EventHandler<T> handler = delegate(object sender, T e)
            {
                // Keeps the first report if the event fires again before the wait ends.
                result = result ?? e;
                done.Set();
            };
            subscribe(handler);
            start();
            // A timeout does not throw; the caller gets null instead.
            done.WaitOne(milliseconds);
            unsubscribe(handler);
            return result;
        }
    }
}
