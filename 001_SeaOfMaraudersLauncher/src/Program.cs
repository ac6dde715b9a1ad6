/*
 * Starts the launcher: it stores the command line, reads the assembly version, opens the log in
 * the launcher's folder and runs the main window as a WPF application. Has and Opt read flags from
 * the stored arguments. PatchUrl and GameDir use those flags to pick the manifest URL and game
 * folder, and otherwise fall back to launcher.json, the embedded patch.json or a Game folder
 * beside the executable.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace SeaOfMarauders.Launcher
{
    /// <summary>
    /// Entry point of the launcher. Reads the command line, sets up logging and
    /// runs the main window, reporting any unexpected error to the user.
    /// </summary>
    public static class App
    {
        public static string[] Args { get; private set; } = new string[0];
        public static string Version { get; private set; } = "0.0.0";

        /// <summary>Folder the launcher executable lives in.</summary>
        public static string Dir { get; private set; }

        [STAThread]
        public static int Main(string[] args)
        {
            Args = args;
            Version = typeof(App).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? "0.0.0";
            Dir = Path.GetDirectoryName(SelfUpdate.ExePath);
            // Init must run before any Write, because Write discards its lines until Init has
            // found a writable folder.
            Log.Init(Dir);
            Log.Write("launcher " + Version + " started: "
                + string.Join(" ", Array.ConvertAll(args, SelfUpdate.Quote)));

            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // Any exception that escapes on the UI thread is logged and shown together with the
            // log's path. Marking it handled stops the default crash, and Shutdown(2) makes Run
            // return exit code 2.
            app.DispatcherUnhandledException += (s, e) =>
            {
                Log.Write("unhandled: " + e.Exception);
                MessageBox.Show(
                    "The launcher hit an unexpected error:\n\n" + e.Exception.GetBaseException().Message
                    + "\n\nDetails: " + Log.PathOf,
                    "Sea of Marauders", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
                app.Shutdown(2);
            };

            var window = new MainWindow();
            return app.Run(window);
        }

        public static bool Has(string flag)
        {
            // Needs an exact, case-sensitive match of the whole argument, in any position.
            foreach (var a in Args) if (a == flag) return true;
            return false;
        }

        public static string Opt(string flag)
        {
            // Returns the argument after the first occurrence of the flag, so "--game-dir
            // D:\Games" gives "D:\Games". It returns null if the flag is absent or is the last
            // argument.
            var i = Array.IndexOf(Args, flag);
            return i >= 0 && i + 1 < Args.Length ? Args[i + 1] : null;
        }

        /// <summary>Manifest URL: --patch-url, then launcher.json, then the release default.</summary>
        public static string PatchUrl()
        {
            var overrideUrl = Opt("--patch-url");
            if (!string.IsNullOrEmpty(overrideUrl)) return overrideUrl;
            try
            {
                var users = Path.Combine(Dir, "launcher.json");
                if (File.Exists(users))
                {
                    // An empty url falls through to the embedded default. Any exception raised
                    // while reading or parsing is logged and also falls through.
                    var cfg = Json.Parse<PatchConfig>(File.ReadAllText(users));
                    if (!string.IsNullOrEmpty(cfg?.Url)) return cfg.Url;
                }
            }
            catch (Exception ex) { Log.Write("launcher.json unreadable: " + ex.Message); }
            return Json.Parse<PatchConfig>(Resource("patch.json")).Url;
        }

        /// <summary>Game folder: --game-dir, else a Game folder next to the launcher.</summary>
        public static string GameDir()
        {
            var d = Opt("--game-dir");
            // A relative --game-dir is resolved against the current directory, not the launcher's
            // folder.
            return d == null ? Path.Combine(Dir, "Game") : Path.GetFullPath(d);
        }

        public static string Resource(string name)
        {
            using (var s = typeof(App).Assembly.GetManifestResourceStream(name))
            using (var r = new StreamReader(s, System.Text.Encoding.UTF8))
                return r.ReadToEnd();
        }

        public static Stream ResourceStream(string name)
            => typeof(App).Assembly.GetManifestResourceStream(name);
    }
}
