// Stand-in for the Unity engine (not a rebuild): the frame loop. Unity has no public call to step
// frames, so this small host API is what the start (example/) and the tests use: Step, RunSeconds,
// RunUntil, Post (deliver a callback from another thread on the frame loop) and Reset.
// Time is simulated with a fixed step, so minutes of game time run at once.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        public const float FrameTime = 0.02f;
        static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static readonly AutoResetEvent postedSignal = new AutoResetEvent(false);
        static readonly List<KeyValuePair<float, Object>> toDestroy = new List<KeyValuePair<float, Object>>();
        static readonly List<KeyValuePair<float, Action>> timers = new List<KeyValuePair<float, Action>>();
        static readonly object logLock = new object();
        static readonly List<string> log = new List<string>();

        /// Called every frame after Update, with the frame's delta time (tweens use it).
        public static event Action<float> FrameUpdate;

        /// Raised by Reset so each stand-in drops its own state.
        public static event Action Resetting;

        public static int FrameCount { get; private set; }
        /// Counts Resets: a reply to a request sent before the last Reset is dropped.
        public static int Run { get; private set; }

        internal static void Track(GameObject go) { objects.Add(go); }
        internal static IEnumerable<GameObject> AllObjects() { return objects.Where(o => !o.destroyed).ToArray(); }
        public static IEnumerable<GameObject> Objects { get { return AllObjects(); } }

        /// Runs an action on the frame loop (from any thread), as BestHTTP delivers its callbacks.
        public static void Post(Action action) { posted.Enqueue(action); postedSignal.Set(); }
        /// Runs an action on the frame loop after the given game time.
        public static void After(float seconds, Action action) { timers.Add(new KeyValuePair<float, Action>(Time.time + seconds, action)); }

        /// Every line the app logged since the last Reset.
        public static string[] Log { get { lock (logLock) return log.ToArray(); } }
        internal static void AddLog(string line) { lock (logLock) log.Add(line); }
        public static bool Logged(string part) { return Log.Any(l => l.Contains(part)); }

        /// An exception in a callback is logged and stops only that callback, as in Unity.
        internal static void Guard(Action a)
        {
            try { a(); }
            catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void DestroyLater(Object obj, float delay) { toDestroy.Add(new KeyValuePair<float, Object>(Time.time + delay, obj)); }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                if (go.activeInHierarchy) go.PropagateActive(false);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c);
                go.destroyed = true;
                go.transform.SetParentRaw(null);
                objects.Remove(go);
            }
            else if (obj is Component comp)
            {
                if (comp is Transform) { DestroyNow(comp.gameObject); return; }
                if (comp is Behaviour b && comp.gameObject.activeInHierarchy) b.ActiveChanged(false);
                DestroyComponent(comp);
                comp.gameObject.components.Remove(comp);
            }
            else obj.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb && mb.awoken) { mb.Call("OnDestroy"); Behaviours.Remove(mb); }
            c.destroyed = true;
        }

        /// One frame: scene load, posted callbacks, Start, Update, coroutines, timers and tweens,
        /// LateUpdate, then the frame's Destroy calls.
        public static void Step()
        {
            SceneManager.ApplyPendingLoad();
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            Time.frameCount = ++FrameCount;
            while (posted.TryDequeue(out Action a)) Guard(a);

            foreach (MonoBehaviour b in Behaviours.ToArray())
                if (!b.started && b.Running) { b.started = true; b.Call("Start"); }
            foreach (MonoBehaviour b in Behaviours.ToArray())
                if (b.started && b.Running) b.Call("Update");

            foreach (Coroutine c in Coroutines.ToArray())
                if (c.startFrame != FrameCount && c.owner.gameObject.activeInHierarchy) c.Step();
            Coroutines.RemoveAll(c => c.Done);

            foreach (var t in timers.Where(t => t.Key <= Time.time + 1e-5f).ToArray())
            {
                timers.Remove(t);
                Guard(t.Value);
            }
            FrameUpdate?.Invoke(FrameTime);

            foreach (MonoBehaviour b in Behaviours.ToArray())
                if (b.started && b.Running) b.Call("LateUpdate");

            foreach (var d in toDestroy.Where(d => d.Key <= Time.time + 1e-5f).ToArray())
            {
                toDestroy.Remove(d);
                DestroyNow(d.Value);
            }
            Input.EndFrame();
        }

        public static void RunFrames(int frames) { for (int i = 0; i < frames; i++) Step(); }

        /// Runs game time forward; real time passes too (a little per frame) so HTTP replies arrive.
        public static void RunSeconds(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end - 1e-5f) { Step(); WaitForOtherThreads(); }
        }

        /// Runs frames until the condition holds; false if it did not within the game time given.
        public static bool RunUntil(Func<bool> condition, float maxSeconds = 30f)
        {
            float end = Time.time + maxSeconds;
            while (!condition())
            {
                if (Time.time >= end) return false;
                Step();
                WaitForOtherThreads();
            }
            return true;
        }

        /// While HTTP replies are on their way, a frame waits (a little real time) for one to arrive,
        /// so game time does not run ahead of a busy machine.
        static void WaitForOtherThreads()
        {
            if (posted.IsEmpty && HttpPending > 0) postedSignal.WaitOne(100);
        }

        /// HTTP requests in flight (the BestHTTP stand-in counts them), so the loop gives them real time.
        public static int HttpPending;

        /// Sends OnApplicationPause(paused) to every running behaviour, as the phone would.
        public static void ApplicationPause(bool paused)
        {
            foreach (MonoBehaviour b in Behaviours.ToArray())
                if (b.Running) b.Call("OnApplicationPause", paused);
        }

        /// Drops every object, callback and timer and sets time back to 0 (between tests).
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            objects.Clear();
            Behaviours.Clear();
            Coroutines.Clear();
            while (posted.TryDequeue(out Action _)) { }
            HttpPending = 0;
            Run++;
            toDestroy.Clear();
            timers.Clear();
            Resetting?.Invoke();
            lock (logLock) log.Clear();
            Time.time = 0; Time.frameCount = 0; FrameCount = 0;
            SceneManager.ResetScenes();
            Input.Reset();
        }
    }
}
