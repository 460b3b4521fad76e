// Stand-in for the Unity engine (not a rebuild): time, log, input, screen, application, assets,
// audio, camera and physics, headless. Input and Screen are set by the host (example/ and tests).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// Unlike Unity, realtimeSinceStartup and the unscaled values repeat time and deltaTime
        /// here, so timeScale never makes them differ.
        /// </summary>
        public static float realtimeSinceStartup { get { return time; } }
        public static float unscaledTime { get { return time; } }
        public static float unscaledDeltaTime { get { return deltaTime; } }
    }

    public static class Debug
    {
        static void Write(string kind, object message)
        {
            string line = kind + (message == null ? "Null" : message.ToString());
            EngineHost.AddLog(line);
            if (Quiet) return;
            Console.WriteLine(line);
        }
        /// The tests turn the console echo off; the lines are still kept in EngineHost.Log.
        public static bool Quiet;
        /// False, as in a release build.
        public static bool isDebugBuild;
        public static void Log(object message) { Write("", message); }
        public static void LogFormat(string format, params object[] args) { Write("", string.Format(format, args)); }
        public static void LogWarning(object message) { Write("[warning] ", message); }
        public static void LogError(object message) { Write("[error] ", message); }
        public static void LogErrorFormat(string format, params object[] args) { Write("[error] ", string.Format(format, args)); }
        public static void LogException(Exception e) { Write("[exception] ", e); }
    }

    public static class Input
    {
        static bool mouseUp;
        public static Vector3 mousePosition { get; set; }
        public static bool GetMouseButtonUp(int button) { return mouseUp && button == 0; }
        /// <summary>
        /// Held and pressed buttons are always false and touchCount is always 0 here, while Unity
        /// reports the real device state; only a released button after Tap is seen.
        /// </summary>
        public static bool GetMouseButtonDown(int button) { return false; }
        public static bool GetMouseButton(int button) { return false; }
        public static int touchCount { get { return 0; } }
        /// Host API: a tap at a screen point; GetMouseButtonUp(0) is true during the next frame.
        public static void Tap(Vector3 screenPoint) { mousePosition = screenPoint; mouseUp = true; tapFrame = EngineHost.FrameCount; }
        static int tapFrame = -1;
        internal static void EndFrame()
        {
            if (EngineHost.FrameCount > tapFrame) mouseUp = false;
        }
        internal static void Reset() { mouseUp = false; tapFrame = -1; mousePosition = Vector3.zero; }
    }

    public static class SleepTimeout { public const int NeverSleep = -1; public const int SystemSetting = -2; }

    public static class Screen
    {
        public static int width { get; set; } = 1024;
        public static int height { get; set; } = 576;
        public static int sleepTimeout { get; set; }
    }

    public enum RuntimePlatform { OSXEditor, WindowsEditor, IPhonePlayer, Android, LinuxPlayer }

    public static class Application
    {
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.Android;
        /// <summary>
        /// Always false here, while Unity gives true inside the Editor.
        /// </summary>
        public static bool isEditor { get { return false; } }
        public static string version { get; set; } = "1.0.0";
        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("DRAVOTIX_DATA");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Path.GetTempPath(), "dravotix-data");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        public static string dataPath { get { return AppContext.BaseDirectory; } }
        /// Opening a URL is logged; the host has no browser.
        public static void OpenURL(string url) { Debug.Log("Application.OpenURL " + url); LastOpenedUrl = url; }
        public static string LastOpenedUrl { get; private set; }
        /// <summary>
        /// Only logged here; Unity ends the player.
        /// </summary>
        public static void Quit() { Debug.Log("Application.Quit"); }
    }

    public class TextAsset : Object
    {
        public string text { get; }
        /// <summary>
        /// Unity gives the asset file's raw bytes, while this stub encodes text as UTF-8.
        /// </summary>
        public byte[] bytes { get { return System.Text.Encoding.UTF8.GetBytes(text); } }
        public TextAsset(string text) { this.text = text; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; } = 1;
        public int height { get; protected set; } = 1;
    }

    /// A blank placeholder image: only its size is known.
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public bool LoadImage(byte[] data)
        {
            // PNG: width and height stand big-endian at bytes 16..23.
            if (data == null || data.Length < 24 || data[1] != 'P') return false;
            // Only the PNG size is read and no pixels are decoded; JPEG data returns false here,
            // though Unity's LoadImage also accepts JPG.
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, name = texture == null ? "" : texture.name };
        }
    }

    /// A blank clip: a name and a length, no samples.
    public class AudioClip : Object
    {
        public float length { get; set; } = 1f;
    }

    public class AudioListener : Behaviour { public static float volume { get; set; } = 1f; }

    /// Records what it was told to play; no sound is made.
    public class AudioSource : Behaviour
    {
        bool playing, paused;
        float playEnd;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public bool playOnAwake { get; set; }
        public float time { get; set; }
        public bool isPlaying { get { return playing && !paused && (loop || Time.time < playEnd); } }
        public bool isPaused { get { return paused; } }
        public void Play() { playing = true; paused = false; playEnd = Time.time + (clip == null ? 0 : clip.length); PlayCount++; }
        /// <summary>
        /// The delay is ignored and playback starts at once, unlike Unity, which waits before
        /// playing.
        /// </summary>
        public void Play(ulong delay) { Play(); }
        public void PlayDelayed(float delay) { Play(); }
        public void PlayOneShot(AudioClip c) { LastOneShot = c; PlayCount++; }
        public void PlayOneShot(AudioClip c, float volumeScale) { PlayOneShot(c); }
        public void Stop() { playing = false; paused = false; }
        public void Pause() { paused = true; }
        public void UnPause() { paused = false; }
        /// What was last played with PlayOneShot, and how many plays in all (for the host to read).
        public AudioClip LastOneShot { get; private set; }
        public int PlayCount { get; private set; }
    }

    public class Animator : Behaviour
    {
        public string LastPlayed { get; private set; }
        public void Play(string stateName) { LastPlayed = stateName; }
        public void Play(string stateName, int layer) { LastPlayed = stateName; }
        public void SetTrigger(string name) { LastPlayed = name; }
        /// <summary>
        /// The value is dropped here, while Unity stores the parameter on the Animator.
        /// </summary>
        public void SetBool(string name, bool value) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
    }

    public class ParticleSystem : Component
    {
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new TextureSheetAnimationModule();
        /// <summary>
        /// Play and Stop do nothing in this stub; Unity starts and stops emission.
        /// </summary>
        public void Play() { }
        public void Stop() { }
        public class TextureSheetAnimationModule
        {
            public int rowIndex { get; set; }
            public float startFrame { get; set; }
        }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys = new Keyframe[0];
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        /// <summary>
        /// Straight-line interpolation between keys here, while Unity follows each key's tangents.
        /// </summary>
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, (t - keys[i - 1].time) / (keys[i].time - keys[i - 1].time));
            return keys[keys.Length - 1].value;
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Transform transform { get { return collider == null ? null : collider.transform; } }
        public Vector3 point { get; internal set; }
    }

    public class Collider : Component { public bool enabled { get; set; } = true; }

    /// A box in the x/y plane around its object's position; the host places it.
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
    }
    public class BoxCollider2D : BoxCollider { }

    public static class Physics
    {
        /// Hits the first active box whose x/y area holds the ray's origin.
        public static bool Raycast(Ray ray, out RaycastHit hit)
        {
            // Unlike Unity's 3D cast, this ignores the ray's direction and depth and checks later
            // objects first.
            foreach (GameObject go in EngineHost.AllObjects().Reverse())
            {
                if (!go.activeInHierarchy) continue;
                foreach (BoxCollider box in go.GetComponents<BoxCollider>())
                {
                    Vector3 c = go.transform.position + box.center;
                    if (box.enabled && Math.Abs(ray.origin.x - c.x) <= box.size.x / 2 && Math.Abs(ray.origin.y - c.y) <= box.size.y / 2)
                    {
                        hit = new RaycastHit { collider = box, point = ray.origin };
                        return true;
                    }
                }
            }
            hit = new RaycastHit();
            return false;
        }
    }

    /// A plain 1:1 mapping between screen, viewport and world.
    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                GameObject go = GameObject.FindWithTag("MainCamera");
                return go == null ? Object.FindObjectOfType<Camera>() : go.GetComponent<Camera>();
            }
        }
        public float orthographicSize { get; set; } = 5f;
        public Ray ScreenPointToRay(Vector3 p) { return new Ray(new Vector3(p.x, p.y, 0), Vector3.forward); }
        public Vector3 WorldToScreenPoint(Vector3 p) { return p; }
        public Vector3 ScreenToWorldPoint(Vector3 p) { return p; }
        public Vector3 ViewportToWorldPoint(Vector3 p) { return new Vector3(p.x * Screen.width, p.y * Screen.height, p.z); }
        public Vector3 WorldToViewportPoint(Vector3 p) { return new Vector3(p.x / Screen.width, p.y / Screen.height, p.z); }
    }

    public class Canvas : Behaviour { }
    public class CanvasGroup : Behaviour { public float alpha { get; set; } = 1f; public bool interactable { get; set; } = true; public bool blocksRaycasts { get; set; } = true; }
}
