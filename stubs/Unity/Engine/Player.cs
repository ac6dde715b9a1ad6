// Stand-in for the Unity engine: the player loop (start-up, initialisers, first scene, frames until Application.Quit).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UnityStandIn
{
    /// <summary>The stand-in's player: hand it the command line from Main.</summary>
    public static class Player
    {
        static int s_MainThreadId = -1;
        static MainThreadContext s_Context;

        /// <summary>The command line the player was given.</summary>
        public static string[] Args { get; private set; }
        /// <summary>Raised every frame before the Update pass (input devices and the --script runner hook here).</summary>
        public static event Action BeforeUpdate;
        /// <summary>Raised right after the FixedUpdate pass, where Unity steps physics.</summary>
        public static event Action AfterFixedUpdate;
        /// <summary>Raised with a scene's name after its objects are replaced and before SceneManager.sceneLoaded.</summary>
        public static event Action<string> SceneLoading;
        /// <summary>Name of the first scene.</summary>
        public const string FirstScene = "Boot";

        internal static bool IsMainThread => s_MainThreadId < 0 || Thread.CurrentThread.ManagedThreadId == s_MainThreadId;
        internal static void Post(Action a) { if (s_Context != null) s_Context.Post(_ => a(), null); else a(); }
        internal static void RaiseSceneLoading(string name)
        {
            var h = SceneLoading;
            if (h == null) return;
            foreach (Action<string> d in h.GetInvocationList()) { try { d(name); } catch (Exception e) { UnityEngine.Debug.LogException(e); } }
        }

        static void AdoptThread()
        {
            s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
            s_Context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        public static int Run(string[] args)
        {
            Args = args ?? new string[0];
            AdoptThread();
            bool armWatchdog = Assembly.GetEntryAssembly() == Assembly.GetCallingAssembly();
            var signals = HookSignals();

            var initialisers = CollectInitialisers(LoadScriptAssemblies());
            RunInitialisers(initialisers, RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitialisers(initialisers, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitialisers(initialisers, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitialisers(initialisers, RuntimeInitializeLoadType.BeforeSceneLoad);
            // Unity starts with the scene at build index 0, but this stub always starts with the
            // scene named by FirstScene.
            SceneManager.LoadNow(FirstScene, LoadSceneMode.Single);
            RunInitialisers(initialisers, RuntimeInitializeLoadType.AfterSceneLoad);

            var clock = Stopwatch.StartNew();
            double last = clock.Elapsed.TotalSeconds;
            bool first = true;
            while (true)
            {
                if (Application.s_QuitRequested)
                {
                    if (Application.AskToQuit()) break;
                    Application.s_QuitRequested = false;
                }
                double now = clock.Elapsed.TotalSeconds;
                float frameTarget = FrameSeconds();
                float unscaled = first ? frameTarget : (float)(now - last);
                first = false;
                last = now;
                Frame(unscaled);
                double spare = frameTarget - (clock.Elapsed.TotalSeconds - now);
                if (spare > 0.0005) Thread.Sleep(TimeSpan.FromSeconds(spare));
            }

            Shutdown();
            foreach (var s in signals) s.Dispose();
            int code = Application.s_ExitCode;
            Console.Out.Flush();
            if (armWatchdog)
                new Thread(() => { Thread.Sleep(3000); Environment.Exit(code); }) { IsBackground = true }.Start();
            return code;
        }

        static float FrameSeconds()
        {
            int fps = Application.targetFrameRate;
            return fps > 0 ? 1f / fps : 1f / 60f;
        }

        static void Frame(float unscaled)
        {
            Time.s_FrameCount++;
            Time.s_UnscaledDeltaTime = unscaled;
            Time.s_UnscaledTime += unscaled;
            float dt = Math.Min(unscaled, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_DeltaTime = dt;
            Time.s_Time += dt;

            SceneManager.RunPending();
            Safe(BeforeUpdate);
            Lifecycle.RunStarts();

            float fdt = Time.fixedDeltaTime;
            int steps = 0;
            while (Time.s_FixedTime + fdt <= Time.s_Time && steps < 10)
            {
                steps++;
                Time.s_FixedTime += fdt;
                Time.s_InFixedStep = true;
                try
                {
                    Lifecycle.RunPass(0);
                    Safe(AfterFixedUpdate);
                    Coroutines.Resume(0);
                }
                finally { Time.s_InFixedStep = false; }
            }
            // Unity bounds fixed-step catch-up only through Time.maximumDeltaTime. Here at most
            // ten fixed steps run per frame, and any backlog beyond that is dropped by jumping
            // fixed time to frame time. For example, if a frame adds 0.3 s with a fixed step of
            // 0.02 s, 15 steps are due, but 10 run and the other five never happen.
            if (steps == 10) Time.s_FixedTime = Time.s_Time;

            Lifecycle.RunPass(1);
            Coroutines.Resume(1);
            Invoker.Run();
            s_Context.Drain();
            Lifecycle.RunStarts();
            Lifecycle.RunPass(2);
            Coroutines.Resume(2);
            Lifecycle.ProcessDestroyQueue();
            Lifecycle.Compact();
            PlayerPrefs.FlushIfDue();
        }

        static void Safe(Action a)
        {
            if (a == null) return;
            foreach (Action d in a.GetInvocationList()) { try { d(); } catch (Exception e) { UnityEngine.Debug.LogException(e); } }
        }

        static void Shutdown()
        {
            Lifecycle.Broadcast(m => m.OnApplicationQuit);
            Application.RaiseQuitting();
            s_Context.Drain();
            Lifecycle.DestroyEverything();
            PlayerPrefs.Save();
        }

        static List<IDisposable> HookSignals()
        {
            var list = new List<IDisposable>();
            int count = 0;
            void Handler(PosixSignalContext ctx)
            {
                if (Interlocked.Increment(ref count) > 1) return;
                ctx.Cancel = true;
                Application.Quit(0);
            }
            try
            {
                list.Add(PosixSignalRegistration.Create(PosixSignal.SIGINT, Handler));
                list.Add(PosixSignalRegistration.Create(PosixSignal.SIGTERM, Handler));
            }
            catch (Exception) { }
            return list;
        }

        /// <summary>Every assembly beside the entry assembly that references UnityEngine, plus those already loaded that do.</summary>
        static List<Assembly> LoadScriptAssemblies()
        {
            string engine = typeof(UnityEngine.Object).Assembly.GetName().Name;
            var result = new List<Assembly>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic) continue;
                if (a == typeof(Player).Assembly || Array.Exists(a.GetReferencedAssemblies(), r => r.Name == engine))
                {
                    result.Add(a);
                    seen.Add(a.GetName().Name);
                }
            }
            string dir = AppContext.BaseDirectory;
            foreach (var path in Directory.GetFiles(dir, "*.dll"))
            {
                try
                {
                    string name;
                    bool refs = false;
                    using (var fs = File.OpenRead(path))
                    using (var pe = new PEReader(fs))
                    {
                        if (!pe.HasMetadata) continue;
                        var md = pe.GetMetadataReader();
                        if (!md.IsAssembly) continue;
                        name = md.GetString(md.GetAssemblyDefinition().Name);
                        foreach (var h in md.AssemblyReferences)
                            if (md.GetString(md.GetAssemblyReference(h).Name) == engine) { refs = true; break; }
                    }
                    if (!refs || seen.Contains(name)) continue;
                    Assembly asm;
                    try { asm = Assembly.Load(AssemblyName.GetAssemblyName(path)); }
                    catch (Exception) { asm = Assembly.LoadFrom(path); }
                    seen.Add(name);
                    result.Add(asm);
                }
                catch (Exception) { }
            }
            return result;
        }

        static List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>> CollectInitialisers(List<Assembly> assemblies)
        {
            var list = new List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>>();
            foreach (var a in assemblies)
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (var t in types)
                {
                    if (t.IsGenericTypeDefinition) continue;
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(false);
                        if (attr != null && m.GetParameters().Length == 0 && !m.IsGenericMethodDefinition)
                            list.Add(new KeyValuePair<RuntimeInitializeLoadType, MethodInfo>(attr.loadType, m));
                    }
                }
            }
            return list;
        }
        static void RunInitialisers(List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>> all, RuntimeInitializeLoadType phase)
        {
            foreach (var kv in all)
                if (kv.Key == phase) Lifecycle.Call(null, kv.Value);
        }
    }

    /// <summary>The main thread's SynchronizationContext: posted work runs in the frame, after Update.</summary>
    internal sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>> m_Queue = new ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>>();
        public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Player.IsMainThread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                Post(s => { try { d(s); } catch (Exception e) { error = e; } finally { done.Set(); } }, state);
                done.Wait();
                if (error != null) throw new TargetInvocationException(error);
            }
        }
        public override SynchronizationContext CreateCopy() => this;
        internal void Drain()
        {
            int n = m_Queue.Count;
            while (n-- > 0 && m_Queue.TryDequeue(out var item))
            {
                try { item.Key(item.Value); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }
    }
}
