using System;
using System.Diagnostics;
using System.IO;

namespace SeaOfMarauders.Launcher
{
    /// <summary>
    /// Where the launcher points when something goes wrong. One flat file, cut back
    /// to its last quarter megabyte once it grows past half a megabyte, written into
    /// the launcher's folder.
    /// </summary>
    static class Log
    {
        static string _path;
        static readonly object Gate = new object();

        public static string PathOf => _path;

        /// <summary>
        /// The first folder that can be created and appended to wins; if every candidate fails,
        /// _path stays null and logging is silently off.
        /// </summary>
        public static void Init(string dir)
        {
            // The launcher folder is preferred, but a write protected or read only folder
            // should not be able to take logging out with it. Local application data is that fallback.
            var candidates = new[]
            {
                dir,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sea of Marauders"),
            };
            foreach (var d in candidates)
            {
                try
                {
                    Directory.CreateDirectory(d);
                    var file = Path.Combine(d, "launcher.log");
                    // With a file over 512 KiB, only the last 256 KiB of characters is kept, so
                    // the first retained line can start midway.
                    if (File.Exists(file) && new FileInfo(file).Length > 512L * 1024)
                    {
                        var tail = File.ReadAllText(file);
                        File.WriteAllText(file, tail.Substring(tail.Length - 256 * 1024));
                    }
                    // This append makes a missing file exist and confirms the folder is writable
                    // before it is chosen.
                    File.AppendAllText(file, "");
                    _path = file;
                    return;
                }
                catch { }
            }
        }

        public static void Write(string line)
        {
            // Before Init succeeds, or when it never does, writes are dropped.
            if (_path == null) return;
            // The lock serializes appends from different threads so their lines do not interleave.
            lock (Gate)
            {
                try
                {
                    File.AppendAllText(_path,
                        string.Format("{0:yyyy-MM-ddTHH:mm:ss}Z [{1}] {2}\r\n",
                            DateTime.UtcNow, Process.GetCurrentProcess().Id, line));
                }
                catch { }
            }
        }
    }
}
