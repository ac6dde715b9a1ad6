// Stand-in for the publisher's patch host: signs a folder with the development key kept here and serves it on 127.0.0.1.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace SeaOfMarauders.PatchHost
{
    /// <summary>
    /// dotnet run --project stubs/PatchHost -- [--dir FOLDER] [--port 8780] [--out SITE] [--key KEY.xml]
    /// FOLDER is laid out as PatchSite says; without it only the content placeholder is published,
    /// and the game manifest has no files and no version.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string Opt(string flag, string def)
            {
                int i = Array.IndexOf(args, flag);
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : def;
            }
            int port = int.Parse(Opt("--port", "8780"));
            string dir = Opt("--dir", null);
            string site = Path.GetFullPath(Opt("--out", Path.Combine(Path.GetTempPath(), "patchhost-" + port)));
            string keyFile = Opt("--key", Path.Combine(AppContext.BaseDirectory, "dev_key.xml"));
            if (dir != null && !Directory.Exists(dir)) { Console.Error.WriteLine("no such folder: " + dir); return 2; }

            using (var key = RSA.Create())
            {
                key.FromXmlString(File.ReadAllText(keyFile));
                PatchSite.Publish(dir == null ? null : Path.GetFullPath(dir), site, key);
            }
            using var http = PatchSite.Serve(site, port, Console.WriteLine);
            Console.WriteLine("patch host: http://127.0.0.1:" + port + "/ serving " + site
                + (dir != null ? " (published from " + Path.GetFullPath(dir) + ")" : ""));
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
