// Stand-in for UnityEngine (player loop): the frame loop, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    /// <summary>
    /// Derives from nothing here. Unity's WaitForSecondsRealtime is a CustomYieldInstruction with
    /// waitTime and keepWaiting, so it waits here only because Step and Ready check for this exact
    /// type.
    /// </summary>
    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        Coroutine waiter;
        object wait;
        int frame;
        float until;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal void Step()
        {
            while (!done)
            {
                if (stack.Count == 0) { done = true; if (waiter != null && !waiter.done && waiter.wait == this) waiter.Step(); return; }
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogError("Coroutine of " + owner?.GetType().Name + ": " + e); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator inner) { stack.Push(inner); continue; }
                wait = y;
                if (y is Coroutine c) c.waiter = this;
                frame = Time.frameCount + (y is WaitForEndOfFrame && !EngineLoop.inEndOfFrame ? 0 : 1);
                if (y is WaitForSeconds ws) until = Time.time + ws.seconds;
                if (y is WaitForSecondsRealtime wr) until = Time.realtimeSinceStartup + wr.seconds;
                return;
            }
        }

        internal bool Ready(bool endOfFrame)
        {
            if (wait is WaitForEndOfFrame) return endOfFrame && Time.frameCount >= frame;
            if (endOfFrame) return false;
            switch (wait)
            {
                case WaitForSeconds _: return Time.frameCount >= frame && Time.time >= until;
                case WaitForSecondsRealtime _: return Time.frameCount >= frame && Time.realtimeSinceStartup >= until;
                case Coroutine c: return c.done;
                // Any other yielded object, such as a CustomYieldInstruction or an AsyncOperation,
                // resumes after one frame. Unity waits until keepWaiting turns false or the
                // operation is done.
                default: return Time.frameCount >= frame;
            }
        }
    }

    /// <summary>Stand-in only: drives frames (Time, Start/Update/LateUpdate/OnGUI, coroutines) and main-thread work.</summary>
    public static class EngineLoop
    {
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static bool inEndOfFrame;

        public static int MainThreadId { get; private set; }
        public static void SetMainThread() => MainThreadId = Thread.CurrentThread.ManagedThreadId;
        public static void Post(Action a) => posted.Enqueue(a);

        public static void Invoke(Action a)
        {
            if (Thread.CurrentThread.ManagedThreadId == MainThreadId) { a(); return; }
            Exception err = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { a(); } catch (Exception e) { err = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (err != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(err).Throw();
        }

        public static void RunFrame(float deltaSeconds)
        {
            if (MainThreadId == 0) SetMainThread();
            Time.unscaledDeltaTime = deltaSeconds;
            // deltaTime is not capped here, so a long stall gives one large step. Unity limits it
            // to Time.maximumDeltaTime, and no FixedUpdate is ever called.
            Time.deltaTime = deltaSeconds * Time.timeScale;
            Time.unscaledTime += deltaSeconds;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            while (posted.TryDequeue(out var a))
                try { a(); } catch (Exception e) { Debug.LogError("Posted action: " + e); }
            var live = Object.Snapshot().OfType<MonoBehaviour>().ToList();
            foreach (var b in live.Where(b => b.isActiveAndEnabled && !b.started)) { b.started = true; Call(b, "Start"); }
            foreach (var b in live.Where(b => b.isActiveAndEnabled && b.started)) Call(b, "Update");
            Resume(false);
            foreach (var b in live.Where(b => b.isActiveAndEnabled && b.started)) Call(b, "LateUpdate");
            // OnGUI runs once per frame here. Unity calls it once per GUI event, at least for
            // layout and repaint.
            foreach (var b in live.Where(b => b.isActiveAndEnabled && b.started)) Call(b, "OnGUI");
            inEndOfFrame = true;
            try { Resume(true); } finally { inEndOfFrame = false; }
        }

        public static void Reset()
        {
            foreach (var o in Object.Snapshot().OfType<GameObject>().Where(g => g.transform.parent == null)) Object.Destroy(o);
            lock (routines) routines.Clear();
            while (posted.TryDequeue(out _)) { }
            RenderTexture.active = null;
            SceneManagement.SceneManager.active = "";
        }

        internal static void Add(Coroutine c) { lock (routines) routines.Add(c); }
        internal static void Stop(MonoBehaviour owner) { lock (routines) foreach (var c in routines) if (c.owner == owner) c.done = true; }

        static void Resume(bool endOfFrame)
        {
            List<Coroutine> list;
            lock (routines) { routines.RemoveAll(c => c.done); list = routines.ToList(); }
            foreach (var c in list)
            {
                if (c.done) continue;
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                if (c.Ready(endOfFrame)) c.Step();
            }
        }

        internal static void Call(Behaviour b, string name)
        {
            MethodInfo m;
            var key = (b.GetType(), name);
            lock (methods)
                if (!methods.TryGetValue(key, out m))
                {
                    for (var t = b.GetType(); t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                        m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    methods[key] = m;
                }
            if (m == null) return;
            try
            {
                var r = m.Invoke(b, null);
                // Any message that returns an IEnumerator is run as a coroutine, Awake, Update and
                // LateUpdate included. Unity does this for Start and some event messages only.
                if (r is IEnumerator e && b is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogError(b.GetType().Name + "." + name + ": " + e.InnerException); }
        }
    }
}
