// Stand-in for the Unity engine: coroutines, yield instructions, AsyncOperation and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntilTime = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) Reset();
                return wait;
            }
        }
        public override void Reset() { m_WaitUntilTime = -1; }
    }

    public class AsyncOperation : YieldInstruction
    {
        bool m_Done;
        Action<AsyncOperation> m_Completed;
        public bool isDone => m_Done;
        public float progress { get; protected internal set; }
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (m_Done) value?.Invoke(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }
        /// <summary>Marks the operation done (progress 1) and raises completed; for the stand-in's own operations.</summary>
        protected internal void Complete()
        {
            if (m_Done) return;
            progress = 1f;
            m_Done = true;
            var c = m_Completed; m_Completed = null;
            if (c != null) { try { c(this); } catch (Exception e) { Debug.LogException(e); } }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal Coroutines.Wait m_Wait;
        internal float m_Until;
        internal int m_Frame;
        internal object m_WaitOn;
        internal Coroutine() { }
    }

    internal static class Coroutines
    {
        internal enum Wait { NextFrame, Seconds, EndOfFrame, FixedUpdate, Coroutine, AsyncOp }
        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.m_Destroyed || (object)owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_Owner = owner, m_Root = routine, m_MethodName = methodName };
            co.m_Stack.Push(routine);
            s_Running.Add(co);
            Advance(co);
            return co;
        }
        static void Finish(Coroutine co) { co.m_Done = true; co.m_Stack.Clear(); }
        static void Advance(Coroutine co)
        {
            while (!co.m_Done)
            {
                if (co.m_Owner.m_Destroyed) { Finish(co); return; }
                var top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, co.m_Owner); Finish(co); return; }
                if (co.m_Done) return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                co.m_Frame = Time.frameCount;
                switch (top.Current)
                {
                    case null: co.m_Wait = Wait.NextFrame; return;
                    case WaitForSeconds w: co.m_Wait = Wait.Seconds; co.m_Until = Time.time + w.m_Seconds; return;
                    case WaitForEndOfFrame _: co.m_Wait = Wait.EndOfFrame; return;
                    case WaitForFixedUpdate _: co.m_Wait = Wait.FixedUpdate; return;
                    case Coroutine c: co.m_Wait = Wait.Coroutine; co.m_WaitOn = c; return;
                    case AsyncOperation op: co.m_Wait = Wait.AsyncOp; co.m_WaitOn = op; return;
                    case IEnumerator nested: co.m_Stack.Push(nested); continue;
                    default: co.m_Wait = Wait.NextFrame; return;
                }
            }
        }
        static bool Ready(Coroutine co, int phase)
        {
            switch (co.m_Wait)
            {
                case Wait.NextFrame: return phase == 1 && co.m_Frame < Time.frameCount;
                case Wait.Seconds: return phase == 1 && co.m_Frame < Time.frameCount && Time.time >= co.m_Until;
                case Wait.EndOfFrame: return phase == 2;
                case Wait.FixedUpdate: return phase == 0;
                case Wait.Coroutine: var c = (Coroutine)co.m_WaitOn; return phase == 1 && (c == null || c.m_Done);
                case Wait.AsyncOp: return phase == 1 && ((AsyncOperation)co.m_WaitOn).isDone;
            }
            return false;
        }
        /// <summary>phase 0: after FixedUpdate; 1: after Update; 2: end of frame.</summary>
        internal static void Resume(int phase)
        {
            if (s_Running.Count == 0) return;
            var snapshot = s_Running.ToArray();
            foreach (var co in snapshot)
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed) { Finish(co); continue; }
                if (Ready(co, phase)) Advance(co);
            }
            s_Running.RemoveAll(c => c.m_Done);
        }
        internal static void Stop(MonoBehaviour owner, Coroutine co) { if (co != null && co.m_Owner == owner) Finish(co); }
        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in s_Running) if (co.m_Owner == owner && !co.m_Done && ReferenceEquals(co.m_Root, routine)) Finish(co);
        }
        internal static void Stop(MonoBehaviour owner, string methodName)
        {
            foreach (var co in s_Running) if (co.m_Owner == owner && !co.m_Done && co.m_MethodName == methodName) Finish(co);
        }
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in s_Running) if (co.m_Owner == owner) Finish(co);
        }
    }

    internal static class Invoker
    {
        sealed class Entry { public MonoBehaviour Owner; public string Method; public float Next, Repeat; public bool Dead; }
        static readonly List<Entry> s_Entries = new List<Entry>();

        internal static void Add(MonoBehaviour owner, string method, float time, float repeat)
        {
            // This stub rejects only a repeat rate of exactly zero, whereas Unity's
            // InvokeRepeating logs this error for any rate at or below 0.00001. Here a tiny
            // positive rate is accepted and repeats, and a negative rate other than -1 is accepted
            // and, because Run repeats only when Repeat is above zero, fires once.
            if (repeat == 0f && repeat != -1f) { Debug.LogError("Invoke repeat rate has to be larger than 0.00001F"); return; }
            s_Entries.Add(new Entry { Owner = owner, Method = method, Next = Time.time + Math.Max(0f, time), Repeat = repeat });
        }
        internal static void Cancel(MonoBehaviour owner, string method)
        {
            foreach (var e in s_Entries) if (e.Owner == owner && (method == null || e.Method == method)) e.Dead = true;
        }
        internal static bool IsInvoking(MonoBehaviour owner, string method)
        {
            foreach (var e in s_Entries) if (!e.Dead && e.Owner == owner && (method == null || e.Method == method)) return true;
            return false;
        }
        internal static void Run()
        {
            if (s_Entries.Count == 0) return;
            float now = Time.time;
            foreach (var e in s_Entries.ToArray())
            {
                if (e.Dead || e.Next > now) continue;
                if (e.Owner.m_Destroyed) { e.Dead = true; continue; }
                if (e.Repeat > 0f) e.Next += e.Repeat; else e.Dead = true;
                var m = Lifecycle.FindMethod(e.Owner.GetType(), e.Method, 0);
                if (m == null) { Debug.LogError("Trying to Invoke method: " + e.Owner.GetType().Name + "." + e.Method + " couldn't be called."); e.Dead = true; continue; }
                Lifecycle.Call(e.Owner, m);
            }
            s_Entries.RemoveAll(x => x.Dead);
        }
    }
}
