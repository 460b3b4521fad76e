// Stand-in for DOTween (DG.Tweening): a small working tween engine written from how the app calls it.
// Tweens run on the engine stand-in's frame loop (EngineHost.FrameUpdate, scaled game time); every
// tween starts playing at once and is killed when it completes. A tween's start value is read when
// it first runs (after its delay); tweens nested in a Sequence start when the sequence reaches them.
// From(value, isRelative) sets the start value at once; with isRelative the start is the end value
// plus the given offset ("begins a screen width to the right of its target"). SetRelative makes the
// end value start + the given value. DOPath(..., PathType.CatmullRom) builds a uniform Catmull-Rom
// curve through the target's position and the points; PathGetPoint(t) samples it by length (t 0..1
// along the whole path). A tween whose target object was destroyed is killed quietly; an exception in
// a callback is logged and the tween goes on. EngineHost.Reset drops every tween.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    public enum Ease
    {
        Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo,
        InCirc, OutCirc, InOutCirc, InBack, OutBack, InOutBack
    }

    public enum LoopType { Restart, Yoyo, Incremental }
    public enum PathType { Linear, CatmullRom }
    public enum PathMode { Ignore, Full3D, TopDown2D, Sidescroller2D }

    /// Any tween or sequence. Settings are chained with the extension methods below.
    public abstract class Tween
    {
        internal object target;
        internal float delay;
        internal float duration;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal Ease ease = Ease.OutQuad;
        internal AnimationCurve easeCurve;
        internal bool isRelative;
        internal TweenCallback onUpdate, onComplete;
        internal bool playing = true, started, completed, killed;
        internal float elapsed;
        internal Sequence parent;

        public bool IsActive() { return !killed; }
        public bool IsPlaying() { return !killed && playing && !completed; }
        public bool IsComplete() { return completed; }
        /// <summary>
        /// With infinite loops (loops -1), this returns the duration of one loop. DOTween returns
        /// Infinity for an infinitely looping tween.
        /// </summary>
        public float Duration(bool includeLoops = true) { return includeLoops && loops > 1 ? duration * loops : duration; }

        /// Stops the tween; with complete true it first jumps to its end (OnComplete is called).
        public void Kill(bool complete = false)
        {
            if (killed) return;
            if (complete && !completed && loops >= 0) Goto(FullDuration);
            killed = true;
            DOTween.Remove(this);
        }

        /// Reads the start values now instead of at the first frame (paths are built now).
        public void ForceInit()
        {
            if (!started && !killed) { started = true; Startup(); }
        }

        /// A point along a path tween's curve, t from 0 (start) to 1 (end), by length.
        public virtual Vector3 PathGetPoint(float pathPercentage)
        {
            Debug.LogWarning("DOTween: PathGetPoint on a tween that is not a path");
            return Vector3.zero;
        }

        internal float FullDuration { get { return loops < 0 ? float.PositiveInfinity : delay + duration * Math.Max(1, loops); } }

        internal abstract void Startup();
        /// Applies the value at a position within one loop (0..duration) of the given loop index.
        internal abstract void Apply(int loopIndex, float position);

        /// Moves the tween to a time since it was created (delay included) and fires its callbacks.
        internal void Goto(float time)
        {
            if (killed) return;
            float pos = time - delay;
            if (pos < 0) return;
            if (!started) { started = true; Startup(); }
            int count = Math.Max(1, loops);
            bool complete = loops >= 0 && pos >= duration * count - 1e-6f;
            int loop;
            float p;
            if (complete) { loop = count - 1; p = duration; }
            else if (duration <= 0) { loop = 0; p = 0; }
            else
            {
                loop = (int)(pos / duration);
                p = pos - loop * duration;
            }
            Apply(loop, p);
            if (onUpdate != null) EngineHost.Guard(() => onUpdate());
            if (complete && !completed)
            {
                completed = true;
                if (onComplete != null) EngineHost.Guard(() => onComplete());
            }
        }

        /// One frame for a top-level tween.
        internal void Advance(float dt)
        {
            if (killed || !playing || completed) return;
            if (target is UnityEngine.Object o && o == null) { Kill(); return; }
            elapsed += dt;
            Goto(elapsed);
            if (completed) Kill();
        }

        /// The eased 0..1 progress at a position within a loop (a Yoyo loop runs backwards).
        internal float Progress(int loopIndex, float position)
        {
            if (loopType == LoopType.Yoyo && loopIndex % 2 == 1) position = duration - position;
            float t = duration <= 0 ? 1f : Mathf.Clamp01(position / duration);
            if (easeCurve != null)
            {
                float length = easeCurve.keys.Length > 0 ? easeCurve.keys[easeCurve.keys.Length - 1].time : 1f;
                return easeCurve.Evaluate(t * (length > 0 ? length : 1f));
            }
            return EaseFunctions.Evaluate(ease, t);
        }
    }

    public class Tweener : Tween
    {
        internal override void Startup() { }
        internal override void Apply(int loopIndex, float position) { }
    }

    /// A tween of one value of type T, read and written through a getter and a setter.
    public class TweenerCore<T> : Tweener
    {
        readonly DOGetter<T> getter;
        readonly DOSetter<T> setter;
        readonly Func<T, T, float, T> lerp;
        readonly Func<T, T, T> add;
        T endValue, startValue, endAbsolute;
        bool hasFrom;

        internal TweenerCore(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, T> lerp, Func<T, T, T> add)
        {
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.duration = duration;
            this.lerp = lerp;
            this.add = add;
        }

        /// Starts from the given value (set at once); with isRelative the start is end value + fromValue.
        public TweenerCore<T> From(T fromValue, bool isRelative = false)
        {
            hasFrom = true;
            startValue = isRelative ? add(endValue, fromValue) : fromValue;
            setter(startValue);
            return this;
        }

        /// Starts from the end value (set at once) and goes back to the current value.
        public TweenerCore<T> From()
        {
            T current = getter();
            hasFrom = true;
            startValue = isRelative ? add(current, endValue) : endValue;
            endValue = current;
            isRelative = false;
            setter(startValue);
            return this;
        }

        internal override void Startup()
        {
            if (!hasFrom) startValue = getter();
            endAbsolute = isRelative && !hasFrom ? add(startValue, endValue) : endValue;
        }

        internal override void Apply(int loopIndex, float position)
        {
            float e = Progress(loopIndex, position);
            if (loopType == LoopType.Incremental) e += loopIndex;
            setter(lerp(startValue, endAbsolute, e));
        }
    }

    /// A tween along a path: the target's position and the waypoints, straight or Catmull-Rom.
    public class PathTweener : TweenerCore<Vector3>
    {
        readonly Vector3[] waypoints;
        readonly PathType pathType;
        readonly int resolution;
        readonly Transform transformTarget;
        Vector3[] points;
        float[] lengths;   // cumulative length at each sample
        float[] samples;   // curve parameter (segment index + u) at each sample

        internal PathTweener(Transform t, Vector3[] waypoints, float duration, PathType pathType, int resolution)
            : base(() => t.position, v => t.position = v, Vector3.zero, duration, Vector3.LerpUnclamped, (a, b) => a + b)
        {
            transformTarget = t;
            this.waypoints = waypoints ?? new Vector3[0];
            this.pathType = pathType;
            this.resolution = Math.Max(1, resolution);
        }

        internal override void Startup()
        {
            var list = new List<Vector3>();
            Vector3 start = transformTarget.position;
            if (waypoints.Length == 0 || waypoints[0] != start) list.Add(start);
            list.AddRange(waypoints);
            points = list.ToArray();
            int perSegment = pathType == PathType.Linear ? 1 : Math.Max(20, resolution * 10);
            int segments = Math.Max(1, points.Length - 1);
            lengths = new float[segments * perSegment + 1];
            samples = new float[lengths.Length];
            Vector3 prev = points[0];
            for (int i = 1; i < lengths.Length; i++)
            {
                samples[i] = (float)i / perSegment;
                Vector3 p = Evaluate(samples[i]);
                lengths[i] = lengths[i - 1] + (p - prev).magnitude;
                prev = p;
            }
        }

        /// The curve at parameter s: segment floor(s), local u = s - floor(s).
        Vector3 Evaluate(float s)
        {
            if (points.Length == 1) return points[0];
            int seg = Math.Min((int)s, points.Length - 2);
            float u = s - seg;
            Vector3 p1 = points[seg], p2 = points[seg + 1];
            if (pathType == PathType.Linear) return Vector3.LerpUnclamped(p1, p2, u);
            Vector3 p0 = seg > 0 ? points[seg - 1] : p1;
            Vector3 p3 = seg + 2 < points.Length ? points[seg + 2] : p2;
            float u2 = u * u, u3 = u2 * u;
            return 0.5f * (2f * p1 + (p2 - p0) * u + (2f * p0 - 5f * p1 + 4f * p2 - p3) * u2 + (3f * p1 - p0 - 3f * p2 + p3) * u3);
        }

        public override Vector3 PathGetPoint(float pathPercentage)
        {
            ForceInit();
            if (points == null) return Vector3.zero;
            float total = lengths[lengths.Length - 1];
            if (total <= 0) return points[0];
            float d = Mathf.Clamp01(pathPercentage) * total;
            int i = Array.BinarySearch(lengths, d);
            if (i >= 0) return Evaluate(samples[i]);
            i = ~i;
            if (i >= lengths.Length) return Evaluate(samples[samples.Length - 1]);
            float span = lengths[i] - lengths[i - 1];
            float f = span > 0 ? (d - lengths[i - 1]) / span : 0;
            return Evaluate(samples[i - 1] + (samples[i] - samples[i - 1]) * f);
        }

        internal override void Apply(int loopIndex, float position)
        {
            transformTarget.position = PathGetPoint(Progress(loopIndex, position));
        }
    }

    /// Tweens placed on a timeline (Append, Insert, Join) and played as one.
    public class Sequence : Tween
    {
        readonly List<KeyValuePair<float, Tween>> children = new List<KeyValuePair<float, Tween>>();
        float lastStart;

        public Sequence Append(Tween t) { return Add(duration, t); }
        public Sequence Join(Tween t) { return Add(lastStart, t); }
        public Sequence Insert(float atPosition, Tween t) { return Add(atPosition, t); }
        public Sequence AppendInterval(float interval) { duration += interval; return this; }
        public Sequence AppendCallback(TweenCallback callback) { return InsertCallback(duration, callback); }
        public Sequence InsertCallback(float atPosition, TweenCallback callback)
        {
            return Add(atPosition, new Tweener { onComplete = callback });
        }

        Sequence Add(float at, Tween t)
        {
            if (t == null || t.killed) return this;
            DOTween.Remove(t);
            t.parent = this;
            lastStart = at;
            children.Add(new KeyValuePair<float, Tween>(at, t));
            if (t.loops >= 0) duration = Math.Max(duration, at + t.FullDuration);
            return this;
        }

        internal override void Startup() { }

        internal override void Apply(int loopIndex, float position)
        {
            foreach (var c in children.OrderBy(c => c.Key).ToArray())
                if (position >= c.Key && !c.Value.completed) c.Value.Goto(position - c.Key);
        }

        internal void KillChildren() { foreach (var c in children) c.Value.killed = true; }
    }

    /// The settings every tween takes; each returns the tween so calls chain.
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease == Ease.Unset ? Ease.OutQuad : ease; t.easeCurve = null; return t; }
        public static T SetEase<T>(this T t, AnimationCurve curve) where T : Tween { t.easeCurve = curve; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        public static T SetRelative<T>(this T t) where T : Tween { t.isRelative = true; return t; }
        public static T SetRelative<T>(this T t, bool isRelative) where T : Tween { t.isRelative = isRelative; return t; }
        public static T SetLoops<T>(this T t, int loops) where T : Tween { t.loops = loops == 0 ? 1 : loops; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween { t.loops = loops == 0 ? 1 : loops; t.loopType = loopType; return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.onUpdate = action; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T Pause<T>(this T t) where T : Tween { t.playing = false; return t; }
        public static T Play<T>(this T t) where T : Tween { t.playing = true; return t; }
    }

    public static class DOTween
    {
        static readonly List<Tween> active = new List<Tween>();
        static bool hooked;

        static T Track<T>(T t) where T : Tween
        {
            if (!hooked)
            {
                hooked = true;
                EngineHost.FrameUpdate += Update;
                EngineHost.Resetting += () => { foreach (Tween a in active.ToArray()) a.killed = true; active.Clear(); };
            }
            active.Add(t);
            return t;
        }

        static void Update(float deltaTime)
        {
            float dt = deltaTime * Time.timeScale;
            foreach (Tween t in active.ToArray()) EngineHost.Guard(() => t.Advance(dt));
        }

        internal static void Remove(Tween t)
        {
            active.Remove(t);
            if (t.killed && t is Sequence s) s.KillChildren();
        }

        internal static TweenerCore<T> Create<T>(object target, DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration,
            Func<T, T, float, T> lerp, Func<T, T, T> add)
        {
            return Track(new TweenerCore<T>(getter, setter, endValue, duration, lerp, add) { target = target });
        }

        internal static PathTweener Path(Transform target, Vector3[] path, float duration, PathType pathType, int resolution)
        {
            return Track(new PathTweener(target, path, duration, pathType, resolution) { target = target });
        }

        internal static float LerpFloat(float a, float b, float t) { return a + (b - a) * t; }
        internal static float AddFloat(float a, float b) { return a + b; }

        public static TweenerCore<float> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return Create(null, getter, setter, endValue, duration, LerpFloat, AddFloat);
        }

        public static TweenerCore<Vector3> To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration)
        {
            return Create(null, getter, setter, endValue, duration, Vector3.LerpUnclamped, (a, b) => a + b);
        }

        public static Sequence Sequence() { return Track(new Sequence()); }

        /// Kills every tween (not nested in a sequence) whose target is the given object.
        public static int Kill(object targetOrId, bool complete = false)
        {
            // Only the target is matched by reference, because tweens in this stub carry no id.
            // DOTween's Kill also matches an id set with SetId.
            int n = 0;
            foreach (Tween t in active.ToArray())
                if (t.target != null && ReferenceEquals(t.target, targetOrId)) { t.Kill(complete); n++; }
            return n;
        }

        public static int KillAll(bool complete = false)
        {
            int n = 0;
            foreach (Tween t in active.ToArray()) { t.Kill(complete); n++; }
            return n;
        }

        public static int Pause(object targetOrId)
        {
            // As in Kill, only the target is matched, while DOTween's Pause also matches an id set
            // with SetId.
            int n = 0;
            foreach (Tween t in active)
                if (t.target != null && ReferenceEquals(t.target, targetOrId) && t.playing) { t.playing = false; n++; }
            return n;
        }

        /// Host/test helper: how many top-level tweens are alive and playing.
        public static int TotalPlayingTweens() { return active.Count(t => t.IsPlaying()); }

        /// Host/test helper: the alive top-level tweens whose target is the given object.
        public static List<Tween> TweensById(object target) { return active.Where(t => ReferenceEquals(t.target, target)).ToList(); }
    }

    /// The shortcuts the app calls on transforms and sprites.
    public static class ShortcutExtensions
    {
        public static TweenerCore<Vector3> DOMove(this Transform t, Vector3 endValue, float duration)
        {
            return DOTween.Create(t, () => t.position, v => t.position = v, endValue, duration, Vector3.LerpUnclamped, (a, b) => a + b);
        }

        public static TweenerCore<float> DOMoveX(this Transform t, float endValue, float duration)
        {
            return DOTween.Create(t, () => t.position.x, x => { Vector3 p = t.position; t.position = new Vector3(x, p.y, p.z); },
                endValue, duration, DOTween.LerpFloat, DOTween.AddFloat);
        }

        public static TweenerCore<float> DOMoveY(this Transform t, float endValue, float duration)
        {
            return DOTween.Create(t, () => t.position.y, y => { Vector3 p = t.position; t.position = new Vector3(p.x, y, p.z); },
                endValue, duration, DOTween.LerpFloat, DOTween.AddFloat);
        }

        public static TweenerCore<float> DOLocalMoveX(this Transform t, float endValue, float duration)
        {
            return DOTween.Create(t, () => t.localPosition.x, x => { Vector3 p = t.localPosition; t.localPosition = new Vector3(x, p.y, p.z); },
                endValue, duration, DOTween.LerpFloat, DOTween.AddFloat);
        }

        public static TweenerCore<float> DOLocalMoveY(this Transform t, float endValue, float duration)
        {
            return DOTween.Create(t, () => t.localPosition.y, y => { Vector3 p = t.localPosition; t.localPosition = new Vector3(p.x, y, p.z); },
                endValue, duration, DOTween.LerpFloat, DOTween.AddFloat);
        }

        public static TweenerCore<Vector3> DOScale(this Transform t, Vector3 endValue, float duration)
        {
            return DOTween.Create(t, () => t.localScale, v => t.localScale = v, endValue, duration, Vector3.LerpUnclamped, (a, b) => a + b);
        }

        public static TweenerCore<Vector3> DOScale(this Transform t, float endValue, float duration)
        {
            return t.DOScale(new Vector3(endValue, endValue, endValue), duration);
        }

        /// <summary>
        /// pathMode and gizmoColor are ignored here. In DOTween, pathMode only steers orientation
        /// when SetLookAt is used, and gizmoColor only colours the editor gizmo, so the positions
        /// along the path are the same.
        /// </summary>
        public static PathTweener DOPath(this Transform t, Vector3[] path, float duration, PathType pathType = PathType.Linear,
            PathMode pathMode = PathMode.Full3D, int resolution = 10, Color? gizmoColor = null)
        {
            return DOTween.Path(t, path, duration, pathType, resolution);
        }

        public static TweenerCore<float> DOFade(this SpriteRenderer target, float endValue, float duration)
        {
            return DOTween.Create(target, () => target.color.a, a => { Color c = target.color; target.color = new Color(c.r, c.g, c.b, a); },
                endValue, duration, DOTween.LerpFloat, DOTween.AddFloat);
        }

        public static int DOPause(this Component target) { return DOTween.Pause(target); }
        public static int DOKill(this Component target, bool complete = false) { return DOTween.Kill(target, complete); }
    }

    /// The standard easing formulas, t and result 0..1 (Back overshoots).
    static class EaseFunctions
    {
        const float Back = 1.70158f;

        internal static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - (float)Math.Cos(t * Math.PI / 2);
                case Ease.OutSine: return (float)Math.Sin(t * Math.PI / 2);
                case Ease.InOutSine: return -((float)Math.Cos(Math.PI * t) - 1f) / 2f;
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return 1f - (1f - t) * (1f - t);
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - Pow(-2f * t + 2f, 2) / 2f;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: return 1f - Pow(1f - t, 3);
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - Pow(-2f * t + 2f, 3) / 2f;
                case Ease.InQuart: return Pow(t, 4);
                case Ease.OutQuart: return 1f - Pow(1f - t, 4);
                case Ease.InOutQuart: return t < 0.5f ? 8f * Pow(t, 4) : 1f - Pow(-2f * t + 2f, 4) / 2f;
                case Ease.InQuint: return Pow(t, 5);
                case Ease.OutQuint: return 1f - Pow(1f - t, 5);
                case Ease.InOutQuint: return t < 0.5f ? 16f * Pow(t, 5) : 1f - Pow(-2f * t + 2f, 5) / 2f;
                case Ease.InExpo: return t <= 0 ? 0 : Pow(2f, 10f * t - 10f);
                case Ease.OutExpo: return t >= 1 ? 1 : 1f - Pow(2f, -10f * t);
                case Ease.InOutExpo:
                    if (t <= 0 || t >= 1) return t <= 0 ? 0 : 1;
                    return t < 0.5f ? Pow(2f, 20f * t - 10f) / 2f : (2f - Pow(2f, -20f * t + 10f)) / 2f;
                case Ease.InCirc: return 1f - (float)Math.Sqrt(1f - t * t);
                case Ease.OutCirc: return (float)Math.Sqrt(1f - (t - 1f) * (t - 1f));
                case Ease.InOutCirc:
                    return t < 0.5f ? (1f - (float)Math.Sqrt(1f - Pow(2f * t, 2))) / 2f : ((float)Math.Sqrt(1f - Pow(-2f * t + 2f, 2)) + 1f) / 2f;
                case Ease.InBack: return (Back + 1f) * t * t * t - Back * t * t;
                case Ease.OutBack: return 1f + (Back + 1f) * Pow(t - 1f, 3) + Back * Pow(t - 1f, 2);
                case Ease.InOutBack:
                    {
                        const float c2 = Back * 1.525f;
                        return t < 0.5f
                            ? Pow(2f * t, 2) * ((c2 + 1f) * 2f * t - c2) / 2f
                            : (Pow(2f * t - 2f, 2) * ((c2 + 1f) * (t * 2f - 2f) + c2) + 2f) / 2f;
                    }
                default: return 1f - (1f - t) * (1f - t);
            }
        }

        static float Pow(float x, float p) { return (float)Math.Pow(x, p); }
    }
}
