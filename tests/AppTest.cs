// Test helper: each test starts from a clean app (engine, singletons, store) with its own server
// stand-in and data folder, builds scenes through the example's host part, and runs frames.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Com.Dravotix;
using Dravotix.Example;
using Dravotix.Stubs;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dravotix.Tests
{
    public abstract class AppTest : IDisposable
    {
        protected readonly StubServer Server;
        protected readonly string DataDir;

        protected AppTest()
        {
            EngineHost.Reset();
            Debug.Quiet = Environment.GetEnvironmentVariable("DRAVOTIX_VERBOSE") == null;
            ResetSingletons();
            Server = StubServer.Start();
            DataDir = Path.Combine(Path.GetTempPath(), "dravotix-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("DRAVOTIX_SERVER", Server.BaseUrl);
            Environment.SetEnvironmentVariable("DRAVOTIX_DATA", DataDir);
        }

        public virtual void Dispose()
        {
            EngineHost.Reset();
            Server.Dispose();
        }

        /// The app keeps its state in statics: drop them so each test starts as a fresh launch. The
        /// retry thread of an earlier test keeps running (it never ends), on an emptied queue.
        static void ResetSingletons()
        {
            object queue = typeof(HjRequestQueueManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            if (queue != null)
            {
                lock (queue)
                {
                    foreach (FieldInfo f in queue.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
                        f.FieldType.GetMethod("Clear")?.Invoke(f.GetValue(queue), null);
                }
            }
            foreach (Type t in new[] { typeof(HjGlobal), typeof(HjRequestQueueManager), typeof(HjAssetVersionManager) })
                t.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, null);
            SoundManager.instance = null;
            HjGlobalMessageHandler.instance = null;
            HjInit.requestDataList = null;
            while (HjInit.SaveLocalOnMainThread.TryDequeue(out _)) { }
        }

        /// Loads a scene; the example's host part builds it.
        protected void Load(string scene)
        {
            SceneManager.sceneLoaded -= Build;
            SceneManager.sceneLoaded += Build;
            SceneManager.LoadScene(scene);
            EngineHost.Step();
        }

        protected virtual void Build(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == "Startup") Scenes.BuildStartup();
        }

        protected static bool RunUntil(Func<bool> condition, float seconds = 30f) { return EngineHost.RunUntil(condition, seconds); }
        protected static void Run(float seconds) { EngineHost.RunSeconds(seconds); }

        /// The requests the server stand-in received whose path contains the given part.
        protected ReceivedRequest[] Requests(string pathPart)
        {
            lock (Server.Received) return Server.Received.Where(r => r.Path.Contains(pathPart)).ToArray();
        }

        protected static GameObject Find(string path) { return GameObject.Find(path); }
        protected static T Component<T>(string path) { return GameObject.Find(path).GetComponent<T>(); }
        protected static bool Active(string path) { return GameObject.Find(path) != null; }

        /// The notification text shown under the Canvas, or null.
        protected static string Notification()
        {
            Transform t = GameObject.Find("Canvas")?.transform.Find("hjNotification/Description");
            return t == null ? null : t.GetComponent<UnityEngine.UI.Text>().text;
        }
    }
}
