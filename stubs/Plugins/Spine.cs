// Stand-in for Spine runtime (namespaces Spine and Spine.Unity): plain components that record which
// animation plays on which track; nothing is drawn or posed. SkeletonAnimation.AnimationName sets
// track 0 (looping when the component's loop field is on), like the real property; setting the name
// already playing changes nothing. An animation lasts a fixed 1 s of game time (TrackEntry.IsComplete).
// Host/test API: AnimationState.GetCurrent(track), AnimationState.Played (every name set, in order).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Spine
{
    /// An animation known only by its name; every animation lasts 1 s.
    public class Animation
    {
        public string Name { get; private set; }
        public float Duration { get; set; } = 1f;
        public Animation(string name) { Name = name; }
        public override string ToString() { return Name; }
    }

    /// What a track is playing.
    public class TrackEntry
    {
        readonly float startTime = Time.time;
        public Animation Animation { get; internal set; }
        public int TrackIndex { get; internal set; }
        public bool Loop { get; set; }
        public float TrackTime { get { return Time.time - startTime; } }
        /// A non-looping entry is complete after its animation's duration (1 s) of game time.
        public bool IsComplete { get { return !Loop && TrackTime >= Animation.Duration - 1e-5f; } }
        public override string ToString() { return Animation == null ? "<none>" : Animation.Name; }
    }

    public class AnimationState
    {
        readonly Dictionary<int, TrackEntry> tracks = new Dictionary<int, TrackEntry>();

        /// Host/test API: every animation name set on any track, in order.
        public List<string> Played { get; } = new List<string>();

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        {
            if (string.IsNullOrEmpty(animationName)) throw new ArgumentException("Animation not found: " + animationName, "animationName");
            return SetAnimation(trackIndex, new Animation(animationName), loop);
        }

        public TrackEntry SetAnimation(int trackIndex, Animation animation, bool loop)
        {
            if (animation == null) throw new ArgumentNullException("animation", "animation cannot be null.");
            var entry = new TrackEntry { Animation = animation, TrackIndex = trackIndex, Loop = loop };
            tracks[trackIndex] = entry;
            Played.Add(animation.Name);
            return entry;
        }

        public void ClearTrack(int trackIndex) { tracks.Remove(trackIndex); }
        public void ClearTracks() { tracks.Clear(); }

        /// The entry playing on a track, or null.
        public TrackEntry GetCurrent(int trackIndex)
        {
            tracks.TryGetValue(trackIndex, out TrackEntry e);
            return e;
        }
    }

    public class Skeleton
    {
        public bool FlipX { get; set; }
        public bool FlipY { get; set; }
        public float ScaleX { get { return FlipX ? -1f : 1f; } set { FlipX = value < 0; } }
    }
}

namespace Spine.Unity
{
    /// An animation asset picked in the editor; converts to the animation it names.
    public class AnimationReferenceAsset : UnityEngine.Object
    {
        public string animationName = "";
        public Animation Animation { get { return string.IsNullOrEmpty(animationName) ? null : new Animation(animationName); } }
        public static implicit operator Animation(AnimationReferenceAsset asset) { return asset == null ? null : asset.Animation; }
    }

    /// A skeleton in the world, animated by its AnimationState.
    public class SkeletonAnimation : MonoBehaviour
    {
        public float timeScale = 1f;
        public bool loop = true;
        Spine.AnimationState state;
        Skeleton skel;

        public Spine.AnimationState AnimationState { get { return state ?? (state = new Spine.AnimationState()); } }
        public Skeleton skeleton { get { return skel ?? (skel = new Skeleton()); } }
        public Skeleton Skeleton { get { return skeleton; } }

        /// The name on track 0; setting it plays that animation (empty clears the track).
        public string AnimationName
        {
            get
            {
                TrackEntry e = AnimationState.GetCurrent(0);
                return e == null ? null : e.Animation.Name;
            }
            set
            {
                if (value == AnimationName) return;
                if (string.IsNullOrEmpty(value)) AnimationState.ClearTrack(0);
                else AnimationState.SetAnimation(0, value, loop);
            }
        }
    }

    /// A skeleton drawn in UI, animated by its AnimationState.
    public class SkeletonGraphic : MaskableGraphic
    {
        public float timeScale = 1f;
        Spine.AnimationState state;
        Skeleton skel;

        public Spine.AnimationState AnimationState { get { return state ?? (state = new Spine.AnimationState()); } }
        public Skeleton Skeleton { get { return skel ?? (skel = new Skeleton()); } }
    }
}
