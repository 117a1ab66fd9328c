using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using EvreZa;
using MAOtoConfiguration;
using Xunit;

// The engine keeps its workers in static registries and its databases in one folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MAOtoCopy.Tests
{
    static class Helpers
    {
        public static string temp()
        {
            // A new folder per call, so tests never share files.
            string dir = Path.Combine(Path.GetTempPath(), "maotocopy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static Configuration configuration(string folder_to_save, string folder_to_copy)
        {
            Configuration c = new Configuration();
            // "t" and 32 hex digits; the unique id lets each test select only its own rows.
            c.id = "t" + Guid.NewGuid().ToString("N");
            c.folder_to_save = folder_to_save;
            c.folder_to_copy = folder_to_copy;
            return c;
        }

        public static History history(string action, string filename, int filetype)
        {
            History h = new History();
            h.action = action;
            h.filename = filename;
            h.filetype = filetype;
            h.date = DateTime.Now;
            return h;
        }

        /// <summary>
        /// Polls every 100 ms and gives false after about 15 s, so the caller's Assert fails
        /// instead of hanging.
        /// </summary>
        public static bool waitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > 15) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
