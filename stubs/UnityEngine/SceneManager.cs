// Stand-in for the Unity engine (not a rebuild): scenes. LoadScene takes effect at the next frame,
// destroys what is not DontDestroyOnLoad and raises sceneLoaded; the host, listening there,
// builds that scene's objects, as scene files are engine data and are not written here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; }
        public int buildIndex { get; }
        public bool isLoaded { get { return name != null; } }
        public Scene(string name, int buildIndex) { this.name = name; this.buildIndex = buildIndex; }
        public bool IsValid() { return name != null; }
        public static bool operator ==(Scene a, Scene b) { return a.name == b.name; }
        public static bool operator !=(Scene a, Scene b) { return a.name != b.name; }
        public override bool Equals(object o) { return o is Scene s && s == this; }
        public override int GetHashCode() { return (name ?? "").GetHashCode(); }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        /// The build's scene list (names by build index).
        public static readonly List<string> BuildScenes = new List<string> {
            "Startup", "Home", "Chapter", "Library", "Textbook", "Game", "Center", "PetCenter", "ParentCenter", "Player" };
        static Scene active;
        static string pending;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() { return active; }
        public static Scene GetSceneByName(string name) { return active.name == name ? active : new Scene(name, BuildScenes.IndexOf(name)); }
        public static bool SetActiveScene(Scene scene) { active = scene; return true; }
        public static void LoadScene(string name) { pending = name; }
        public static void LoadScene(int buildIndex) { pending = BuildScenes[buildIndex]; }
        public static AsyncOperation LoadSceneAsync(string name) { pending = name; return new AsyncOperation { isDone = true }; }
        public static AsyncOperation UnloadSceneAsync(string name) { return new AsyncOperation { isDone = true }; }
        public static AsyncOperation UnloadSceneAsync(Scene scene) { return new AsyncOperation { isDone = true }; }

        internal static void ApplyPendingLoad()
        {
            if (pending == null) return;
            string name = pending;
            pending = null;
            foreach (GameObject go in EngineHost.AllObjects().Where(g => g.transform.parent == null && !g.keepOnLoad).ToArray())
                EngineHost.DestroyNow(go);
            active = new Scene(name, BuildScenes.IndexOf(name));
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }

        internal static void ResetScenes() { active = default(Scene); pending = null; sceneLoaded = null; }
    }
}
