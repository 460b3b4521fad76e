// Stand-in for the Unity engine (not a rebuild): MonoBehaviour lifecycle and coroutines, driven by
// EngineHost's frame loop. Lifecycle methods are found by reflection, private or public.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, onEnabled, started;

        public bool useGUILayout { get; set; }
        public static void print(object message) { Debug.Log(message); }

        internal void Call(string method, params object[] args)
        {
            MethodInfo m = GameObject.FindMethod(GetType(), method);
            if (m == null) return;
            if (m.GetParameters().Length != args.Length) return;
            EngineHost.Guard(() =>
            {
                object r = m.Invoke(this, args);
                if (r is IEnumerator e) StartCoroutine(e);
            });
        }

        internal override void ActiveChanged(bool nowActive)
        {
            if (destroyed) return;
            if (nowActive)
            {
                if (!awoken) { awoken = true; EngineHost.Behaviours.Add(this); Call("Awake"); }
                if (enabled && !onEnabled && !destroyed) { onEnabled = true; Call("OnEnable"); }
            }
            else
            {
                if (onEnabled) { onEnabled = false; Call("OnDisable"); }
                StopAllCoroutines();
            }
        }

        internal override void EnabledChanged(bool nowEnabled)
        {
            if (nowEnabled && !onEnabled) { onEnabled = true; Call("OnEnable"); }
            else if (!nowEnabled && onEnabled) { onEnabled = false; Call("OnDisable"); }
        }

        internal bool Running { get { return !destroyed && onEnabled && gameObject.activeInHierarchy; } }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            var co = new Coroutine(this, routine);
            EngineHost.Coroutines.Add(co);
            co.Step();
            return co;
        }
        public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = GameObject.FindMethod(GetType(), methodName);
            object[] args = m.GetParameters().Length == 0 ? new object[0] : new[] { value };
            return StartCoroutine((IEnumerator)m.Invoke(this, args));
        }
        public void StopCoroutine(Coroutine co) { if (co != null) co.stopped = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in EngineHost.Coroutines) if (c.owner == this && c.root == routine) c.stopped = true; }
        public void StopCoroutine(string methodName) { foreach (Coroutine c in EngineHost.Coroutines) if (c.owner == this && c.root.GetType().Name.Contains("<" + methodName + ">")) c.stopped = true; }
        public void StopAllCoroutines() { foreach (Coroutine c in EngineHost.Coroutines) if (c.owner == this) c.stopped = true; }

        public void Invoke(string methodName, float time) { StartCoroutine(InvokeLater(methodName, time, -1)); }
        public void InvokeRepeating(string methodName, float time, float repeatRate) { StartCoroutine(InvokeLater(methodName, time, repeatRate)); }
        public void CancelInvoke() { StopCoroutine("InvokeLater"); }
        IEnumerator InvokeLater(string methodName, float time, float repeat)
        {
            yield return new WaitForSeconds(time);
            do
            {
                Call(methodName);
                if (repeat >= 0) yield return new WaitForSeconds(repeat);
            } while (repeat >= 0);
        }
    }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public class WaitForSecondsRealtime : WaitForSeconds { public WaitForSecondsRealtime(float seconds) : base(seconds) { } }
    public class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }
    public class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting { get { return !predicate(); } }
    }
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
        public float progress { get { return isDone ? 1f : 0f; } }
    }

    /// A running coroutine: a stack of enumerators, stepped once a frame by EngineHost.
    public class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool stopped, finished;
        internal readonly int startFrame = EngineHost.FrameCount;
        float waitUntil = -1f;
        object waitingOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            stack.Push(routine);
        }

        internal bool Done { get { return stopped || finished || owner.destroyed; } }

        internal void Step()
        {
            if (Done) return;
            if (waitUntil >= 0f && Time.time < waitUntil - 1e-5f) return;
            if (waitingOn is Coroutine c && !c.Done) return;
            if (waitingOn is AsyncOperation op && !op.isDone) return;
            waitUntil = -1f;
            waitingOn = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); finished = true; return; }
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is WaitForSeconds w) { waitUntil = Time.time + w.seconds; return; }
                if (y is Coroutine || y is AsyncOperation) { waitingOn = y; return; }
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                return;
            }
            finished = true;
        }
    }
}
