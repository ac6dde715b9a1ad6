// Stand-in for the Unity engine: Application (command line, paths, Quit, frame rate, log events).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WindowsServer = 46, LinuxServer = 47, OSXServer = 48 }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }
    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7, Danish = 8, Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15, Greek = 16, Hebrew = 17, Hugarian = 18, Hungarian = 18, Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23, Latvian = 24, Lithuanian = 25, Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29, Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33, Spanish = 34, Swedish = 35, Thai = 36, Turkish = 37, Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41, Hindi = 42, Unknown = 43
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        internal static volatile bool s_QuitRequested;
        internal static int s_ExitCode;

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action unloading;
        public static event Action<bool> focusChanged;

        [ThreadStatic] static bool s_InLogCallback;
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            if (s_InLogCallback) return;
            s_InLogCallback = true;
            try
            {
                try { logMessageReceivedThreaded?.Invoke(condition, stackTrace, type); } catch (Exception) { }
                if (UnityStandIn.Player.IsMainThread) { try { logMessageReceived?.Invoke(condition, stackTrace, type); } catch (Exception) { } }
                else UnityStandIn.Player.Post(() => logMessageReceived?.Invoke(condition, stackTrace, type));
            }
            finally { s_InLogCallback = false; }
        }
        internal static bool AskToQuit()
        {
            var h = wantsToQuit;
            if (h == null) return true;
            foreach (Func<bool> f in h.GetInvocationList()) { try { if (!f()) return false; } catch (Exception e) { Debug.LogException(e); } }
            return true;
        }
        internal static void RaiseQuitting()
        {
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            try { unloading?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }

        static string[] CommandLine()
        {
            var a = UnityStandIn.Player.Args;
            return a ?? Environment.GetCommandLineArgs();
        }
        public static bool isBatchMode => Array.Exists(CommandLine(), s => string.Equals(s, "-batchmode", StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Always false in this stub, while Unity gives true when the code runs inside the Editor.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => true;
        /// <summary>
        /// Always true here, while Unity reports whether the player window actually has focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool isMobilePlatform => false;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// A fixed answer in this stub, while Unity reports the device's real network state,
        /// including NotReachable.
        /// </summary>
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        /// <summary>
        /// Always English here, while Unity gives the operating system's language.
        /// </summary>
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? (isBatchMode ? RuntimePlatform.WindowsServer : RuntimePlatform.WindowsPlayer) :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? (isBatchMode ? RuntimePlatform.OSXServer : RuntimePlatform.OSXPlayer) :
            (isBatchMode ? RuntimePlatform.LinuxServer : RuntimePlatform.LinuxPlayer);
        /// <summary>
        /// A fixed value in this stub, while Unity gives the version set in the project's Player
        /// settings.
        /// </summary>
        public static string version => "1.0";

        public static string dataPath => Path.Combine(Paths.GameFolder, "Assets").Replace('\\', '/');
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets").Replace('\\', '/');
        public static string persistentDataPath
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                string p = !string.IsNullOrEmpty(env) ? env : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "SeeFight3D");
                try { Directory.CreateDirectory(p); } catch (Exception) { }
                return p.Replace('\\', '/');
            }
        }
        public static string temporaryCachePath
        {
            get { var p = Path.Combine(Path.GetTempPath(), "unity3d", "SeeFight3D"); try { Directory.CreateDirectory(p); } catch (Exception) { } return p.Replace('\\', '/'); }
        }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) { s_ExitCode = exitCode; s_QuitRequested = true; }
        public static void Unload() => Quit(0);
        /// <summary>
        /// Only logs the URL here, while Unity opens it with the system's handler, such as the
        /// browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
        /// <summary>
        /// Accepts any name in this stub, while Unity checks the scene against those in the build.
        /// </summary>
        public static bool CanStreamedLevelBeLoaded(string levelName) => true;
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0;
        internal static void RaiseFocus(bool focus) { try { focusChanged?.Invoke(focus); } catch (Exception e) { Debug.LogException(e); } }
    }

    /// <summary>Finds the repository root (the folder holding 002_SeeFight3D/Resources or /src).</summary>
    internal static class Paths
    {
        static string s_Root;
        internal static string Root
        {
            get
            {
                if (s_Root != null) return s_Root;
                foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                    for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                    {
                        var g = Path.Combine(d.FullName, "002_SeeFight3D");
                        if (Directory.Exists(Path.Combine(g, "Resources")) || Directory.Exists(Path.Combine(g, "src"))) return s_Root = d.FullName;
                    }
                return s_Root = Directory.GetCurrentDirectory();
            }
        }
        internal static string GameFolder => Path.Combine(Root, "002_SeeFight3D");
        internal static string ResourcesFolder => Path.Combine(GameFolder, "Resources");
    }
}
