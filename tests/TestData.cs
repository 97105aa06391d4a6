using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Ionic.Zip;
using WZStats_freecode;

namespace WZStats.Tests
{
    /// <summary>
    /// Small stat sets in the program's own formats (002_WZStats/filelist.csv and stats_metadata.csv),
    /// written as archives, folders or single text files.
    /// </summary>
    static class TestData
    {
        public static readonly string ProgramDir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string FileList = Path.Combine(ProgramDir, "filelist.csv");
        public static readonly string Metadata = Path.Combine(ProgramDir, "stats_metadata.csv");

        // R-D needs R-B and R-C, both need R-A: R-A is reached by two paths.
        public const string Research = "R-A,100,0\r\nR-B,50,1\r\nR-C,30,1\r\nR-D,10,2\r\n";
        public const string Prresearch = "R-B,R-A\r\nR-C,R-A\r\nR-D,R-B\r\nR-D,R-C\r\n";
        public const string Names = "R-A _(\"Alpha\")\r\nR-B _(\"Beta\")\r\nR-C _(\"Charlie\")\r\nR-D _(\"Delta\")\r\n";

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wzstats-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes a zip archive from pairs of entry name and text.
        /// </summary>
        public static string Zip(string path, params string[] entries)
        {
            using (ZipFile zip = new ZipFile())
            {
                for (int i = 0; i < entries.Length; i += 2) zip.AddEntry(entries[i], entries[i + 1]);
                zip.Save(path);
            }
            return path;
        }

        public static string StandardArchive(string path)
        {
            return Zip(path, "stats/research.txt", Research, "stats/prresearch.txt", Prresearch,
                "stats/resultstructure.txt", "R-D,S-X\r\n", "stats/resultcomponent.txt", "R-C,C-Y\r\n",
                "messages/names.txt", Names);
        }

        /// <summary>
        /// The entry's text, or null when the archive has no such entry.
        /// </summary>
        public static string Entry(string zipPath, string entryName)
        {
            using (ZipFile zip = ZipFile.Read(zipPath))
            {
                if (!zip.ContainsEntry(entryName)) return null;
                using (StreamReader reader = new StreamReader(zip[entryName].OpenReader())) return reader.ReadToEnd();
            }
        }

        public static Stats NewStats(string fileList = null)
        {
            return new Stats(fileList ?? FileList, Metadata, new NoLoadingPanel());
        }

        public static Stats Open(string path, string fileList = null)
        {
            Stats stats = NewStats(fileList);
            stats.Load(path, Stats.LoadMode.OpenProject);
            return stats;
        }

        /// <summary>
        /// A copy of the program's file list, edited.
        /// </summary>
        public static string FileListEdited(string dir, Func<string, string> edit)
        {
            string path = Path.Combine(dir, "filelist.csv");
            File.WriteAllText(path, edit(File.ReadAllText(FileList)));
            return path;
        }

        static readonly BlockingCollection<Action> uiWork = StartUiThread();

        static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread thread = new Thread(delegate () { foreach (Action action in work.GetConsumingEnumerable()) action(); });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            return work;
        }

        /// <summary>
        /// Queues the action on the tests' one STA thread, as the program has one window thread (Windows
        /// Forms under Mono marshals to the first thread that used it), and returns what waits for it.
        /// </summary>
        public static Action QueueOnUiThread(Action action)
        {
            Exception failure = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            uiWork.Add(delegate () { try { action(); } catch (Exception e) { failure = e; } done.Set(); });
            return delegate ()
            {
                if (!done.Wait(60000)) throw new TimeoutException("The UI thread did not finish");
                if (failure != null) throw new Exception("UI thread failed", failure);
            };
        }

        public static void OnUiThread(Action action)
        {
            QueueOnUiThread(action)();
        }
    }

    /// <summary>
    /// The loading panel of a program without a window: Stats calls it around each calculation.
    /// </summary>
    class NoLoadingPanel : VirtualForm
    {
        public void ShowLoadingPanel(string message = "") { }
        public void HideLoadingPanel(string message = "") { }
    }
}
